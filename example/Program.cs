/*
 * Runs one named item from the command line. It builds the scene, loads the plug-in, lists the
 * registered items, holds the item, presses [E] and lets time pass. It then prints the enemy and
 * player health, whether the valuable is gone, the item info text and the Pyro root objects still
 * alive.
 */
using System;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace PyroOverdrive.Example
{
    // Usage: dotnet run --project example -- "<item name>" [presses] [seconds]
    public static class Program
    {
        public static int Main(string[] args)
        {
            var h = Host.Build();
            // The config is read from the program's own folder.
            h.Load(AppContext.BaseDirectory);
            Console.WriteLine("Registered items:");
            foreach (var i in Items.RegisteredItems) Console.WriteLine("  " + i.itemName + "  $" + i.value.valueMin);

            // A missing or unknown name exits with code 1.
            if (args.Length == 0 || Host.Find(args[0]) == null)
            {
                Console.WriteLine(args.Length == 0 ? "Name an item." : "Unknown item: " + args[0]);
                return 1;
            }
            int presses = args.Length > 1 ? int.Parse(args[1]) : 1;
            // Invariant culture, so "2.5" parses the same in any locale.
            float seconds = args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 8f;

            var enemy = h.Enemy.GetComponentInChildren<EnemyHealth>();
            var item = h.Hold(args[0]);
            Console.WriteLine("Holding " + args[0] + "; pressing [E] " + presses + " time(s), then " + seconds + " s.");
            for (int i = 0; i < presses; i++) { if (item != null) Host.Press(item); Host.Run(1f); }
            // Each press already took 1 s. So 3 presses with 8 s run 3 + 5 s, while 10 presses
            // with 8 s run 10 s, since the rest cannot go below 0.
            Host.Run(Math.Max(0f, seconds - presses));

            Console.WriteLine("Enemy health:   " + enemy.healthCurrent + " / " + enemy.health);
            Console.WriteLine("Player health:  " + h.Player.playerHealth.health + " / " + h.Player.playerHealth.maxHealth);
            Console.WriteLine("Valuables broken: " + (h.Valuable == null ? 1 : 0));
            Console.WriteLine("Item info text: " + ItemInfoExtraUI.instance.text);
            var alive = FrameLoop.Objects().Where(g => g.transform.parent == null && g.name.StartsWith("Pyro")).GroupBy(g => g.name);
            Console.WriteLine("Pyro objects alive: " + string.Join(", ", alive.Select(g => g.Key + " x" + g.Count())));
            return 0;
        }
    }
}
