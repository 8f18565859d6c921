/*
 * Exercises the mod through xUnit tests: the OBJ loader, LCD drawing and recharge maths are called
 * directly, while item tests build a level with Play.Start or Host.Build, take an item with Hold,
 * press it, advance time with Host.Run or FrameLoop.Step, and then read the shared info text or
 * count active objects by name. Everything runs in one shared world, which is why the assembly
 * turns off parallel test runs.
 */
using System.Linq;
using System.Text;
using PyroOverdrive.Example;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace PyroOverdrive.Tests
{
    // The rules the jobs rest on.
    public class Models
    {
        [Fact]
        public void Obj_mirrors_x_keeps_faces_outward_and_shares_identical_corners()
        {
            // Four vertices with one shared texture coordinate and one shared normal make two
            // faces. The six face corners reuse the same v/vt/vn triples, so only four vertices
            // come back.
            const string obj = "v 1 0 0\nv 0 1 0\nv 0 0 1\nv 1 1 0\nvt 0.5 0.25\nvn 1 0 0\no Body\nf 1/1/1 2/1/1 3/1/1\nf 1/1/1 3/1/1 4/1/1\n";
            var m = Obj.Load(Encoding.UTF8.GetBytes(obj))["Body"];
            // The x coordinate is negated on load: (1,0,0) becomes (-1,0,0) and (1,1,0) becomes
            // (-1,1,0).
            Assert.Equal(new[] { new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(-1, 1, 0) }, m.vertices);
            // Mirroring flips handedness, so each face's winding is reversed to keep it facing
            // outward: face 1 2 3 becomes corners 0,1,2 and is stored as 0,2,1; face 1 3 4 becomes
            // 0,2,3 and is stored as 0,3,2.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, m.triangles);
            // Normals are mirrored like positions, so vn (1,0,0) becomes (-1,0,0).
            Assert.All(m.normals, n => Assert.Equal(new Vector3(-1, 0, 0), n));
            Assert.Equal(new Vector2(0.5f, 0.25f), m.uv[3]);
        }

        [Fact]
        public void Obj_skips_faces_before_the_first_object_and_objects_without_faces()
        {
            // The first face comes before any "o" line, and "Empty" has no faces, so neither
            // yields a mesh. A name such as Col_Hull is still returned as its own entry.
            const string obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\no Empty\no Col_Hull\nf 1 2 3\no Part\nf 3 2 1\n";
            var res = Obj.Load(Encoding.UTF8.GetBytes(obj));
            Assert.Equal(new[] { "Col_Hull", "Part" }, res.Keys.OrderBy(k => k));
            Assert.Equal(3, res["Part"].vertices.Length);
            // Part has no vn entries, yet it still gets one normal per vertex.
            Assert.Equal(3, res["Part"].normals.Length);
            // Null input gives an empty result rather than throwing.
            Assert.Empty(Obj.Load(null));
        }
    }

    public class Screens
    {
        [Fact]
        public void Lcd_rows_are_bottom_up_and_drawing_is_clipped_to_the_screen()
        {
            // Play.Start loads the level and plug-in before the LCD is created.
            Play.Start();
            var lcd = new PyroLcd(8, 6);
            Color32 red = new Color32(255, 0, 0, 255), bg = new Color32(0, 0, 0, 255);
            lcd.Clear(bg);
            // Reading the asserted pixels, x and y count from the top-left with a width and
            // height. This rect spans x -2..1 and y -2..0, so only x 0..1 in the top row survive
            // clipping.
            lcd.Rect(-2, -2, 4, 3, red);
            // Spans x 6..15 and y 4..13, which clips to x 6..7 in the bottom two rows (y 4..5).
            lcd.Rect(6, 4, 10, 10, red);
            // Both dots lie outside the 8-pixel width, so they draw nothing.
            lcd.Dot(9, 1, red);
            lcd.Dot(-1, 0, red);
            lcd.Apply();
            var px = lcd.Tex.GetPixels32();
            // Texture rows run bottom-up, so index i is column i % 8 and top-down row 5 - i / 8.
            // The results come out in index order, bottom row first.
            var lit = Enumerable.Range(0, px.Length).Where(i => px[i].r == 255).Select(i => (x: i % 8, top: 5 - i / 8)).ToArray();
            Assert.Equal(new[] { (6, 5), (7, 5), (6, 4), (7, 4), (0, 0), (1, 0) }, lit);
        }

        [Fact]
        public void Recharge_is_three_times_faster_in_the_truck_and_takes_at_least_five_seconds()
        {
            var go = new GameObject("Item");
            var pgo = go.AddComponent<PhysGrabObject>();
            pgo.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
            pgo.roomVolumeCheck.inTruck = true;
            // charge, truckT and inTruck are passed by ref, so whatever state Recharge keeps
            // carries from one call to the next.
            float charge = 0.4f, truckT = 0f;
            bool inTruck = false;
            // In the truck a 30 s charge takes 10 s, so one 1-second step adds 0.1 (0.4 to 0.5).
            // The remaining 0.5 × 10 s gives 5.
            Assert.Equal(5, PyroUtil.Recharge(ref charge, ref truckT, ref inTruck, pgo, 30f, 1f));
            Assert.Equal(0.5f, charge, 4);
            pgo.roomVolumeCheck.inTruck = false;
            // Outside the truck the rate is 1/30 per second, so charge goes 0.5 to about 0.533.
            // The remaining 0.467 × 30 s gives 14.
            Assert.Equal(14, PyroUtil.Recharge(ref charge, ref truckT, ref inTruck, pgo, 30f, 1f));
            charge = 0f;
            // A 2 s duration is raised to the 5 s minimum: charge goes 0 to 0.2, and the remaining
            // 0.8 × 5 s gives 4.
            Assert.Equal(4, PyroUtil.Recharge(ref charge, ref truckT, ref inTruck, pgo, 2f, 1f));
            Assert.Equal("02:05", PyroUtil.Clock(125));
            // Minutes are not limited to two digits: 6000 s gives 100 minutes.
            Assert.Equal("100:00", PyroUtil.Clock(6000));
        }
    }

    public class Definitions
    {
        [Fact]
        public void A_definition_is_found_by_a_valid_index_else_by_the_item_name()
        {
            Play.Start();
            var c = new GameObject("Item Laser Pointer(Clone)").AddComponent<ItemToggle>();
            // A valid index wins outright.
            Assert.Same(Plugin.Defs[0], PyroUtil.Find(c, 0));
            // An index of -1 or one equal to Defs.Length is out of range, so lookup falls back to
            // the object name. The "Item " prefix and "(Clone)" suffix are ignored to match "Laser
            // Pointer".
            Assert.Same(Play.Def("Laser Pointer"), PyroUtil.Find(c, -1));
            Assert.Same(Play.Def("Laser Pointer"), PyroUtil.Find(c, Plugin.Defs.Length));
            c.name = "Item Unknown";
            Assert.Null(PyroUtil.Find(c, -1));
        }

        /// <summary>
        /// Across these cases Explosive beats Shockwave, Duct Taped and Human, Shockwave beats Stun
        /// and Toxic, and Stun beats Duct Taped.
        /// </summary>
        [Theory]
        [InlineData(new[] { "Item Grenade Duct Taped", "Item Grenade Shockwave", "Item Grenade Explosive", "Item Grenade Human" }, "Item Grenade Explosive")]
        [InlineData(new[] { "Item Grenade Stun", "Item Grenade Shockwave", "Item Grenade Toxic" }, "Item Grenade Shockwave")]
        [InlineData(new[] { "Item Grenade Stun", "Item Grenade Duct Taped" }, "Item Grenade Stun")]
        public void Bootstrap_builds_from_the_grenade_its_priority_rule_picks(string[] grenades, string picked)
        {
            var h = Host.Build();
            // Emptying the dictionary means only the items added below are candidates.
            StatsManager.instance.itemDictionary.Clear();
            // The explosive cart is registered with the cart item type and is never the one
            // picked.
            h.AddGrenade("Item Explosive Cart").itemType = SemiFunc.itemType.cart;
            // Each prefab is tagged with its own name, so the tag on a spawned Aerial Shell shows
            // which grenade it was built from.
            foreach (var g in grenades) h.AddGrenade(g).prefab.Prefab.tag = g;
            h.Load();
            Assert.Equal(picked, Items.SpawnItem(Host.Find("Aerial Shell"), Vector3.zero, Quaternion.identity).tag);
        }

        [Fact]
        public void Bootstrap_waits_until_the_dictionary_holds_a_grenade()
        {
            var h = Host.Build();
            StatsManager.instance.itemDictionary.Clear();
            h.Load();
            // With no grenade available, loading registers nothing.
            Assert.Empty(Items.RegisteredItems);
            h.AddGrenade("Item Grenade Explosive");
            // About a second later the plug-in retries, finds the grenade and registers every
            // definition.
            Host.Run(1.1f);
            Assert.Equal(Plugin.Defs.Length, Items.RegisteredItems.Count);
        }
    }

    public class FireworkRules
    {
        [Fact]
        public void Lit_dart_thrown_at_a_wall_turns_nose_first_sticks_and_comes_loose_when_grabbed()
        {
            var h = Play.Start();
            var dart = h.Hold("Sky Dart");
            Host.Press(dart);
            Host.Run(0.1f);
            var pgo = dart.GetComponent<PhysGrabObject>();
            // The dart is released so it flies freely after being lit.
            pgo.grabbed = pgo.grabbedLocal = false;
            dart.transform.position = new Vector3(0f, 1.5f, 10.5f);
            dart.transform.rotation = Quaternion.identity;
            dart.GetComponent<Rigidbody>().velocity = Vector3.forward * 8f;
            Host.Run(0.4f);
            // A dot product above 0.4 means the up axis has turned toward the direction of travel.
            Assert.True(Vector3.Dot(dart.transform.up, Vector3.forward) > 0.4f);
            Assert.NotNull(dart.GetComponent<FixedJoint>());
            var at = dart.transform.position;
            Host.Run(1f);
            // The fixed joint holds it exactly in place for the next second.
            Assert.Equal(at, dart.transform.position);
            pgo.grabbed = true;
            Host.Run(0.1f);
            // Grabbing it again removes the joint.
            Assert.Null(dart.GetComponent<FixedJoint>());
        }
    }

    public class GadgetRules
    {
        [Fact]
        public void Remote_refuses_a_lock_without_aim_or_without_charge()
        {
            var h = Play.Start();
            // A -60 degree pitch looks upward, so there is no aim point and no strike is created.
            h.Camera.transform.localRotation = Quaternion.Euler(-60f, 0f, 0f);
            var remote = h.Hold("Orbital Strike Remote");
            Host.Press(remote);
            Host.Run(0.2f);
            Assert.Equal(0, Play.Count("PyroOrbitalStrike"));
            Assert.Equal("READY - [E] LOCK TARGET", Play.Info);
            // A 15 degree downward pitch gives an aim point; this press uses up the charge.
            h.Camera.transform.localRotation = Quaternion.Euler(15f, 0f, 0f);
            Host.Run(0.2f);
            Host.Press(remote);
            Host.Run(10f);
            Assert.Equal(0, Play.Count("PyroOrbitalStrike"));
            Host.Press(remote);
            Host.Run(0.2f);
            Assert.Equal(0, Play.Count("PyroOrbitalStrike"));
            // Pressing again right after reports recharging rather than locking a new target.
            Assert.StartsWith("RECHARGING", Play.Info);
        }

        [Fact]
        public void Laser_overheats_and_stays_locked_out_until_it_has_cooled()
        {
            var h = Play.Start();
            var laser = h.Hold("Laser Pointer");
            Host.Press(laser);
            // After 7.3 s of continuous firing the laser overheats, and the beam is gone.
            Host.Run(7.3f);
            Assert.Equal("UEBERHITZT - KUEHLT AB", Play.Info);
            Assert.Equal(0, Play.Count("PyroLaserBeam"));
            // A press while overheated is ignored.
            Host.Press(laser);
            Host.Run(0.5f);
            Assert.Equal(0, Play.Count("PyroLaserBeam"));
            // Once it has cooled, the status returns to the battery display and a new press fires
            // one beam.
            Host.Run(7f);
            Assert.StartsWith("AKKU", Play.Info);
            Host.Press(laser);
            Host.Run(0.2f);
            Assert.Equal(1, Play.Count("PyroLaserBeam"));
        }

        [Fact]
        public void Laser_battery_runs_empty_and_charges_fast_in_the_truck()
        {
            var h = Play.Start();
            var laser = h.Hold("Laser Pointer");
            // Fires repeatedly for up to 600 half-second steps (300 s). The laser is re-pressed
            // whenever no beam is active and the status is the normal battery line rather than the
            // overheat message.
            for (int i = 0; i < 600 && Play.Info != "AKKU LEER - IM TRUCK LADEN"; i++)
            {
                if (Play.Count("PyroLaserBeam") == 0 && Play.Info.StartsWith("AKKU ")) Host.Press(laser);
                Host.Run(0.5f);
            }
            Assert.Equal("AKKU LEER - IM TRUCK LADEN", Play.Info);
            Assert.Equal(0, Play.Count("PyroLaserBeam"));
            laser.GetComponent<RoomVolumeCheck>().inTruck = true;
            Host.Run(2f);
            // The status reads "AKKU nn%…"; the digits between index 5 and the '%' must land in
            // 15..20 after 2 s in the truck.
            Assert.InRange(int.Parse(Play.Info.Substring(5, Play.Info.IndexOf('%') - 5)), 15, 20);
        }

        [Fact]
        public void Cannon_keeps_its_charge_when_the_scan_finds_no_enemies()
        {
            var h = Play.Start();
            // With no spawned enemies, the scan finds no targets.
            EnemyDirector.instance.enemiesSpawned.Clear();
            var cannon = h.Hold("Apocalypse Orbital Cannon");
            Host.Press(cannon);
            Host.Run(3.2f);
            Assert.Equal("NO HEAT SIGNATURES", Play.Info);
            // No strike is created.
            Assert.Equal(0, Play.Count("PyroStrike"));
            Host.Run(3f);
            // The cannon returns to ready, and the next press starts a scan at once, so the charge
            // was not spent.
            Assert.Equal("READY - [E] SCAN LEVEL", Play.Info);
            Host.Press(cannon);
            Host.Run(0.5f);
            Assert.StartsWith("X-RAY SCAN", Play.Info);
        }

        [Fact]
        public void Cannon_xray_draws_a_scaled_enemy_body_at_its_own_size()
        {
            var h = Play.Start();
            var body = new GameObject("Body");
            body.transform.SetParent(h.Enemy.transform, false);
            // The body is doubled in size, so the triangle's 1-unit base should draw 2 units long.
            body.transform.localScale = new Vector3(2f, 2f, 2f);
            var mesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, 1f, 0f) }, triangles = new[] { 0, 1, 2 } };
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            var cannon = h.Hold("Apocalypse Orbital Cannon");
            Host.Press(cannon);
            Host.Run(0.5f);
            var m = Graphics.LastMesh;
            // Drawing with the last matrix must carry that scale: the distance between vertices 0
            // and 1 comes out as 2.
            Assert.Equal(2f, (Graphics.LastMatrix.MultiplyPoint3x4(m.vertices[1]) - Graphics.LastMatrix.MultiplyPoint3x4(m.vertices[0])).magnitude, 3);
        }

        [Fact]
        public void Gravity_ring_walks_along_the_wall_at_move_or_sprint_speed_and_jump_or_crouch_lets_go()
        {
            var h = Play.Start();
            var pc = PlayerController.instance;
            // The player is placed in the air near a wall, facing it.
            h.Player.transform.position = new Vector3(0f, 0f, 11.2f);
            h.Camera.transform.localRotation = Quaternion.identity;
            pc.CollisionController.Grounded = false;
            Host.Press(h.Hold("Gravity Ring"));
            Host.Run(0.1f);
            Vector3 wall = -Vector3.forward;
            SemiFunc.movement = new Vector2(0f, 1f);
            FrameLoop.Step(0.02f);
            Vector3 push = pc.moveForceDirection * pc.moveForceSpeed;
            // Forward input moves the player up the wall at MoveSpeed, plus 1.2 pressing into the
            // wall (-wall).
            Assert.True(Vector3.Distance(Vector3.up * pc.MoveSpeed - wall * 1.2f, push) < 1e-3f);
            SemiFunc.keysHeld.Add(InputKey.Sprint);
            FrameLoop.Step(0.02f);
            push = pc.moveForceDirection * pc.moveForceSpeed;
            // Holding sprint switches the speed to SprintSpeed.
            Assert.True(Vector3.Distance(Vector3.up * pc.SprintSpeed - wall * 1.2f, push) < 1e-3f);
            Assert.EndsWith("[JUMP] PUSH OFF", Play.Info);

            SemiFunc.keysDown.Add(InputKey.Jump);
            FrameLoop.Step(0.02f);
            SemiFunc.keysDown.Clear();
            // Jump pushes away from the wall and upward: (0, 0.5, -1) normalized, at speed 6.
            Assert.Equal((wall + Vector3.up * 0.5f).normalized, pc.moveForceDirection);
            Assert.Equal(6f, pc.moveForceSpeed);
            // One more step lets the info text reflect that the player has let go.
            FrameLoop.Step(0.02f);
            Assert.DoesNotContain("PUSH OFF", Play.Info);

            // After 0.6 s the ring holds the wall again, and a crouch press lets go the same way.
            Host.Run(0.6f);
            Assert.EndsWith("[JUMP] PUSH OFF", Play.Info);
            SemiFunc.keysDown.Add(InputKey.Crouch);
            FrameLoop.Step(0.02f);
            SemiFunc.keysDown.Clear();
            FrameLoop.Step(0.02f);
            Assert.DoesNotContain("PUSH OFF", Play.Info);
        }

        [Fact]
        public void Shield_pushes_an_enemy_out_only_as_far_as_a_wall_behind_it()
        {
            var h = Play.Start();
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Default") };
            // The box is 0.5 deep centred on z 6.5, so its near face sits at z 6.25.
            wall.transform.position = new Vector3(0f, 1.5f, 6.5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.5f);
            var orb = h.Hold("Aegis Shield Orb");
            var centre = PyroUtil.Ground(orb.transform.position);
            Host.Press(orb);
            Host.Run(0.5f);
            h.Player.playerHealth.Hurt(50, false);
            // While the shield is up, the 50 damage leaves health at 100.
            Assert.Equal(100, h.Health());
            Assert.True(h.EnemyBrain().teleports > 0);
            float z = h.Anchor().position.z;
            // The enemy has been teleported away from the orb's ground point but stays in front of
            // the wall face at 6.25.
            Assert.True(z > centre.z && z < 6.25f);
        }

        [Fact]
        public void Launcher_reloads_when_empty()
        {
            var h = Play.Start();
            h.Camera.transform.localRotation = Quaternion.Euler(15f, 90f, 0f);
            var launcher = h.Hold("Grenade Launcher");
            // Five shots 0.6 s apart leave 1 of 6 rounds.
            for (int i = 0; i < 5; i++) { Host.Press(launcher); Host.Run(0.6f); }
            Assert.Equal("40MM  1 / 6  [E] FIRE", Play.Info);
            Host.Press(launcher);
            Host.Run(0.6f);
            // The sixth shot empties it, and the next press starts a reload.
            Assert.Equal("EMPTY - [E] RELOAD", Play.Info);
            Host.Press(launcher);
            Host.Run(0.5f);
            Assert.Equal("RELOADING...", Play.Info);
            // The reload completes within 2.7 s of the press and restores all 6 rounds.
            Host.Run(2.2f);
            Assert.Equal("40MM  6 / 6  [E] FIRE", Play.Info);
        }
    }
}
