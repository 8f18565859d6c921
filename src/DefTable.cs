/*
 * Holds the mod's item list as plain data, one Def per item. Each Def gives a display name, a File
 * stem, a Kind, a Price and the physics and effect numbers under their own field names. There are
 * 22 entries with Idx 0 to 21 in order, and any field an entry leaves out keeps Def's default. The
 * explosives mostly set Size, Dmg, EnemyDmg, Force, Shake, Vol, Clip2 and two colours, as does the
 * Grenade Launcher. Smoke Bomb, Rocket Box and the other gadgets set few of these or none.
 */
using UnityEngine;

namespace PyroOverdrive
{
    /// <summary>
    /// The item table, one line a definition. Idx is the line's own index; a Box's Var is the index
    /// of the item it unpacks into.
    /// </summary>
    public static class DefTable
    {
        /// <summary>
        /// Builds a new array of new entries on each call, so a caller that edits an entry does not
        /// change what the next call returns. Names and File stems are all distinct. Prices run
        /// from 1200 (Firecracker Chain) to 60000 (Apocalypse Orbital Cannon), and every Kind value
        /// appears: Heuler and Chain twice each, the rest once.
        /// </summary>
        public static Def[] All()
        {
            // Idx must equal the entry's position, because a Box's Var points into this array by
            // index. Rocket Box has Var 1 and Shots 4, so it refers to Sky Rocket at position 1.
            // Inserting an entry ahead of it moves that target unless Var changes with it. On
            // other kinds Var is not such an index: Mortar Tube's 30 lies past the last index, 21.
            // Mega Howler and Thunder Chain set 1, while Howler and Firecracker Chain leave it
            // unset.
            return new[]
            {
                new Def { Idx = 0, Name = "Aerial Shell", File = "shell", Kind = Kind.Shell, Price = 3000, Mass = 0.5f, Drag = 0.1f, Ang = 0.5f, Sphere = 0.09f, FuseA = new Vector3(0f, 0.12f, 0f), FuseB = new Vector3(0f, 0.09f, 0f), Size = 3f, Dmg = 30, EnemyDmg = 150, Force = 2f, Shake = 1f, Vol = 1.2f, Clip2 = "boom_m1", SubV = 0.6f, FxS = 7, Col = new Color(1f, 0.35f, 0.2f), Col2 = new Color(1f, 0.9f, 0.5f) },
                new Def { Idx = 1, Name = "Sky Rocket", File = "rocket", Kind = Kind.Rocket, Price = 2500, Mass = 0.4f, Drag = 0.2f, Ang = 2f, FuseA = new Vector3(0f, -0.2f, 0f), FuseB = new Vector3(0f, -0.24f, 0f), Com = new Vector3(0f, 0.08f, 0f), Size = 2.5f, Dmg = 25, EnemyDmg = 120, Force = 1.5f, Shake = 1f, Vol = 1f, Clip2 = "sk_crack", SubV = 0.4f, FxS = 2, Col = new Color(0.3f, 0.6f, 1f), Col2 = Color.white, Scale = 1.6f },
                new Def { Idx = 2, Name = "Howler", File = "heuler", Kind = Kind.Heuler, Price = 1500, Mass = 0.2f, Drag = 1.5f, Ang = 1f, FuseA = new Vector3(0f, 0.05f, 0f), FuseB = new Vector3(0f, -0.04f, 0f), Size = 2f, Dmg = 20, EnemyDmg = 100, Force = 1f, Shake = 0.8f, Vol = 1f, Clip2 = "boom_m2", SubV = 0.3f, FxS = 4, Col = new Color(1f, 0.85f, 0.3f), Col2 = Color.white },
                new Def { Idx = 3, Name = "Mega Howler", File = "heuler_big", Kind = Kind.Heuler, Var = 1, Price = 6000, Mass = 0.6f, Drag = 1.2f, Ang = 1f, FuseA = new Vector3(0f, 0.1f, 0f), FuseB = new Vector3(0f, -0.08f, 0f), Size = 8f, Dmg = 60, EnemyDmg = 400, Force = 4f, Shake = 2f, Inv = 0.5f, Vol = 1.6f, Clip2 = "boom_l1", SubV = 1f, Pitch = 0.8f, FxS = 8, Xfx = 1, Col = new Color(1f, 0.3f, 0.1f), Col2 = new Color(1f, 0.8f, 0.3f), Scale = 1.5f },
                new Def { Idx = 4, Name = "Sky Dart", File = "dart", Kind = Kind.Dart, Price = 2000, Mass = 0.3f, Drag = 0.1f, Ang = 0.5f, FuseA = new Vector3(0f, -0.12f, 0f), FuseB = new Vector3(0f, -0.16f, 0f), Com = new Vector3(0f, 0.12f, 0f), Size = 2.5f, Dmg = 25, EnemyDmg = 140, Force = 1.5f, Shake = 1f, Vol = 1f, Clip2 = "dk_boom", SubV = 0.4f, Pitch = 1.1f, FxS = 5, Col = new Color(0.4f, 1f, 0.4f), Col2 = Color.white },
                new Def { Idx = 5, Name = "Cluster Star", File = "cluster", Kind = Kind.Cluster, Price = 3500, Mass = 0.5f, Drag = 0.3f, Ang = 1f, FuseA = new Vector3(0f, -0.1f, 0f), FuseB = new Vector3(0f, -0.14f, 0f), Size = 1.5f, Dmg = 10, EnemyDmg = 50, Force = 1f, Shake = 0.5f, Vol = 0.8f, Clip2 = "burst_1", SubV = 0.2f, FxS = 3, Shots = 12, Col = new Color(0.9f, 0.3f, 1f), Col2 = new Color(1f, 0.8f, 1f) },
                new Def { Idx = 6, Name = "Firecracker Chain", File = "chain", Kind = Kind.Chain, Price = 1200, Mass = 0.3f, Drag = 0.5f, Ang = 1f, FuseA = new Vector3(0f, 0.15f, 0f), FuseB = new Vector3(0f, 0.1f, 0f), Size = 1.5f, Dmg = 10, EnemyDmg = 40, Force = 1f, Shake = 0.6f, Vol = 0.9f, Clip2 = "crack_1", SubV = 0.2f, FxS = 1, Shots = 8, Col = new Color(1f, 0.15f, 0.1f), Col2 = new Color(1f, 0.7f, 0.2f) },
                new Def { Idx = 7, Name = "Thunder Chain", File = "chain_thunder", Kind = Kind.Chain, Var = 1, Price = 2200, Mass = 0.4f, Drag = 0.5f, Ang = 1f, FuseA = new Vector3(0f, 0.18f, 0f), FuseB = new Vector3(0f, 0.12f, 0f), Size = 2.5f, Dmg = 15, EnemyDmg = 60, Force = 1.5f, Shake = 1f, Vol = 1.2f, Clip2 = "crack_2", SubV = 0.5f, FxS = 0, Shots = 6, Col = Color.white, Col2 = new Color(0.8f, 0.85f, 1f) },
                new Def { Idx = 8, Name = "Smoke Bomb", File = "smoke", Kind = Kind.Smoke, Price = 1800, Mass = 0.4f, Drag = 0.5f, Ang = 1f, FuseA = new Vector3(0f, 0.1f, 0f), FuseB = new Vector3(0f, 0.07f, 0f), Col = new Color(0.55f, 0.57f, 0.6f) },
                new Def { Idx = 9, Name = "Roman Candle", File = "candle", Kind = Kind.Candle, Price = 2800, Mass = 0.6f, Drag = 0.3f, Ang = 2f, FuseA = new Vector3(0f, 0.36f, 0f), FuseB = new Vector3(0f, 0.33f, 0f), Com = new Vector3(0f, -0.1f, 0f), Size = 1.2f, Dmg = 10, EnemyDmg = 45, Force = 0.5f, Shake = 0.3f, Vol = 0.8f, Clip2 = "pop_1", FxS = 6, Shots = 8, Col = new Color(1f, 0.1f, 0.05f), Col2 = new Color(1f, 0.8f, 0.2f) },
                new Def { Idx = 10, Name = "Mortar Tube", File = "mortar", Kind = Kind.Mortar, Var = 30, Price = 5000, Mass = 1.5f, Drag = 0.5f, Ang = 3f, FuseA = new Vector3(0f, 0.05f, 0.06f), FuseB = new Vector3(0f, 0.02f, 0.06f), Com = new Vector3(0f, -0.1f, 0f), Size = 5f, Dmg = 40, EnemyDmg = 250, Force = 3f, Shake = 1.5f, Vol = 1.4f, Clip2 = "mr_boom", SubV = 0.8f, FxS = 8, Xfx = 1, Shots = 3, Col = new Color(1f, 0.75f, 0.2f), Col2 = new Color(1f, 0.4f, 0.1f), Scale = 1.4f },
                new Def { Idx = 11, Name = "Firework Battery", File = "battery", Kind = Kind.Battery, Price = 4500, Mass = 2f, Drag = 0.5f, Ang = 3f, FuseA = new Vector3(0.1f, 0.05f, 0f), FuseB = new Vector3(0.06f, 0.05f, 0f), Size = 1.2f, Dmg = 8, EnemyDmg = 35, Force = 0.5f, Shake = 0.3f, Vol = 0.8f, Clip2 = "bt_pop", FxS = 3, Shots = 16, Col = new Color(0.3f, 1f, 0.8f), Col2 = Color.white, Scale = 1.3f },
                new Def { Idx = 12, Name = "Rocket Box", File = "box", Kind = Kind.Box, Var = 1, Shots = 4, Price = 8000, Mass = 1.2f, Drag = 0.5f, Ang = 1f, Col = new Color(0.85f, 0.2f, 0.15f), Scale = 1.2f },
                new Def { Idx = 13, Name = "Orbital Strike Remote", File = "remote", Kind = Kind.Remote, Price = 25000, Mass = 0.4f, Drag = 0.5f, Ang = 2f, Size = 7.5f, Dmg = 999, EnemyDmg = 250, Col = new Color(0.1f, 0.85f, 1f) },
                new Def { Idx = 14, Name = "Apocalypse Orbital Cannon", File = "cannon", Kind = Kind.Cannon, Price = 60000, Mass = 2.5f, Drag = 0.5f, Ang = 3f, Size = 4f, Dmg = 999, EnemyDmg = 10000, Col = new Color(1f, 0.55f, 0.1f) },
                new Def { Idx = 15, Name = "Laser Pointer", File = "laser", Kind = Kind.Laser, Price = 4000, Mass = 0.2f, Drag = 0.5f, Ang = 2f, Size = 30f, Tier = 1f, Col = new Color(1f, 0.08f, 0.05f) },
                new Def { Idx = 16, Name = "Shadow Ring", File = "ring_shadow", Kind = Kind.RingShadow, Price = 12000, Mass = 0.1f, Drag = 0.5f, Ang = 1f, Col = new Color(0.6f, 0.2f, 1f) },
                new Def { Idx = 17, Name = "Gravity Ring", File = "ring_gravity", Kind = Kind.RingGravity, Price = 12000, Mass = 0.1f, Drag = 0.5f, Ang = 1f, Col = new Color(0.2f, 0.5f, 1f) },
                new Def { Idx = 18, Name = "Grenade Launcher", File = "launcher", Kind = Kind.Launcher, Price = 15000, Mass = 3f, Drag = 0.5f, Ang = 4f, Shots = 6, Size = 3f, Dmg = 20, EnemyDmg = 120, Force = 2f, Shake = 1f, Vol = 1.1f, Clip2 = "lb_burst", SubV = 0.5f, FxS = 1, Col = new Color(0.9f, 0.8f, 0.3f), Col2 = new Color(1f, 0.5f, 0.1f) },
                new Def { Idx = 19, Name = "Portal Rifter", File = "rifter", Kind = Kind.Rifter, Price = 20000, Mass = 2f, Drag = 0.5f, Ang = 4f, Size = 40f, Col = new Color(0.98f, 0.45f, 0.09f) },
                new Def { Idx = 20, Name = "Chronos Clock", File = "clock", Kind = Kind.Clock, Price = 18000, Mass = 0.4f, Drag = 0.5f, Ang = 2f, Size = 6f, Col = new Color(1f, 0.72f, 0.2f) },
                new Def { Idx = 21, Name = "Aegis Shield Orb", File = "orb", Kind = Kind.Orb, Price = 18000, Mass = 0.5f, Drag = 0.5f, Ang = 2f, Sphere = 0.09f, Size = 5f, Col = new Color(0.3f, 0.85f, 1f) },
            };
        }
    }
}
