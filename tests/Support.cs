using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PyroOverdrive.Example;
using UnityEngine;
using Xunit;

// The engine stand-in is one world per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyroOverdrive.Tests
{
    static class Play
    {
        /// <summary>The level and the plug-in loaded, with the given lines as its config file.</summary>
        public static Host Start(params string[] config)
        {
            var h = Host.Build();
            string dir = null;
            if (config.Length > 0)
            {
                dir = Path.Combine(Path.GetTempPath(), "pyro-cfg-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, "ValneBex.PyroOverdrive.cfg"), config);
            }
            h.Load(dir);
            return h;
        }

        public static Def Def(string name) => Plugin.Defs.First(d => d.Name == name);
        public static EnemyHealth EnemyHealth(this Host h) => h.Enemy.GetComponentInChildren<EnemyHealth>();
        public static Enemy EnemyBrain(this Host h) => h.Enemy.GetComponentInChildren<Enemy>();
        public static Transform Anchor(this Host h) => h.Enemy.GetComponentInChildren<EnemyRigidbody>().transform;
        public static int Health(this Host h) => h.Player.playerHealth.health;
        public static string Info => ItemInfoExtraUI.instance.text;
        public static int Count(string name) => FrameLoop.Objects().Count(g => g.name == name && g.activeInHierarchy);

        /// <summary>Steps the given seconds and counts the different objects of that name seen.</summary>
        public static int Seen(string name, float seconds)
        {
            var ids = new HashSet<int>();
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                FrameLoop.Step(0.02f);
                foreach (var g in FrameLoop.Objects()) if (g.name == name) ids.Add(g.GetInstanceID());
            }
            return ids.Count;
        }

        /// <summary>Turns the item's up axis toward the enemy's body.</summary>
        public static void AimUpAt(this Host h, GameObject item) =>
            item.transform.rotation = Quaternion.FromToRotation(Vector3.up, h.Anchor().position - item.transform.position);
    }
}
