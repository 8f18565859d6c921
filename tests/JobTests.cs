/*
 * xUnit tests that drive the plug-in end to end: each test builds the game host through Host or
 * Play, holds an item by its definition name, presses it with Host.Press, lets time pass with
 * Host.Run, FrameLoop.Step or Play.Seen, and then checks health, the info text, object counts or
 * enemy state. Expected numbers are read back from the definition table through Play.Def where
 * possible, so changing a definition's damage or shot count does not break the tests. Plugin
 * settings are static, so tests that shorten a fuse or a duration set them right after Play.Start.
 */
using System;
using System.Linq;
using PyroOverdrive.Example;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace PyroOverdrive.Tests
{
    // One test a job of shared/DESIGN.md, each through the plug-in as the game joins it.
    public class LoadAndRegister
    {
        /// <summary>
        /// The Plugin component is added to a GameObject named "BepInEx_Manager", and Bootstrap is
        /// then expected on that same object. The asserted values are defaults: a 5 s minimum fuse,
        /// a 240 s dome cooldown, and generated sounds of 2 s and 4.5 s, compared to 3 decimals.
        /// </summary>
        [Fact]
        public void Load_binds_the_settings_builds_the_table_makes_the_sounds_and_starts_bootstrap()
        {
            Host.Build();
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Assert.Equal(DefTable.All().Length, Plugin.Defs.Length);
            Assert.Equal(5f, Plugin.FuseMin.Value);
            Assert.Equal(240f, Plugin.DomeCool.Value);
            Assert.Equal(2f, Plugin.Whistle.length, 3);
            Assert.Equal(4.5f, Plugin.WhistleLong.length, 3);
            Assert.NotNull(plugin.GetComponent<Bootstrap>());
        }

        /// <summary>
        /// Each definition must become exactly one registered item whose minimum and maximum value
        /// both equal its price, and whose spawned object carries the behaviour chosen by its Kind
        /// and the definition's mass.
        /// </summary>
        [Fact]
        public void Registers_one_item_per_definition_with_its_behaviour_at_its_price()
        {
            var h = Play.Start();
            Assert.Equal(Plugin.Defs.Length, Items.RegisteredItems.Count);
            foreach (var d in Plugin.Defs)
            {
                var item = Host.Find(d.Name);
                Assert.Equal(d.Price, item.value.valueMin);
                Assert.Equal(d.Price, item.value.valueMax);
                // Remote, Cannon and every Kind numbered 14 or higher allow one per stack; all
                // others allow 6. For example, a Kind with ordinal 3 that is not Remote or Cannon
                // expects maxAmount 6.
                bool one = d.Kind == Kind.Remote || d.Kind == Kind.Cannon || (int)d.Kind >= 14;
                Assert.Equal(one ? 1 : 6, item.maxAmount);
                var go = Items.SpawnItem(item, Vector3.zero, Quaternion.identity);
                Type want = d.Kind switch
                {
                    Kind.Remote => typeof(PyroRemote), Kind.Laser => typeof(PyroLaser), Kind.Cannon => typeof(PyroCannon),
                    Kind.RingShadow or Kind.RingGravity => typeof(PyroRing), Kind.Launcher => typeof(PyroLauncher),
                    Kind.Rifter => typeof(PyroRifter), Kind.Clock => typeof(PyroClock), Kind.Orb => typeof(PyroOrb),
                    _ => typeof(PyroItem)
                };
                Assert.Contains(go.GetComponents<MonoBehaviour>(), c => c.GetType() == want);
                // Passing true also searches inactive children, so no ItemGrenade may survive
                // anywhere in the spawned item.
                Assert.Null(go.GetComponentInChildren<ItemGrenade>(true));
                Assert.Equal(d.Mass, go.GetComponent<Rigidbody>().mass);
            }
            // The host's own grenade item must end with a minimum value of 1000 after all
            // registrations.
            Assert.Equal(1000f, h.GrenadeItem.value.valueMin);
        }
    }

    public class Fireworks
    {
        /// <summary>
        /// Setting both fuse bounds to 1 s fixes every fuse at one second, so the timings below are
        /// exact: for example, a shell pressed at 0 s must still exist at 0.9 s and be gone by 1.2
        /// s.
        /// </summary>
        static Host Start()
        {
            var h = Play.Start();
            Plugin.FuseMin.Value = Plugin.FuseMax.Value = 1f;
            return h;
        }

        [Fact]
        public void Box_unpacks_into_the_items_it_holds()
        {
            var h = Start();
            var box = h.Hold("Rocket Box");
            Host.Press(box);
            Host.Run(0.1f);
            // Compared with null the Unity way, so an object destroyed after unpacking counts as
            // null.
            Assert.True(box == null);
            var d = Play.Def("Rocket Box");
            // d.Var indexes Plugin.Defs to name the item the box holds, and its spawned copies
            // must number d.Shots.
            Assert.Equal(d.Shots, Play.Count("Item " + Plugin.Defs[d.Var].Name));
        }

        [Fact]
        public void Rocket_launches_at_once_along_the_aim_and_bursts_on_the_enemy_ahead()
        {
            var h = Start();
            var rocket = h.Hold("Sky Rocket");
            Host.Press(rocket);
            Host.Run(0.1f);
            // After only 0.1 s, far less than the 1 s fuse, the rocket is already moving along the
            // camera's forward at 22 units per second and is no longer grabbed.
            Assert.Equal(h.Camera.transform.forward * 22f, rocket.GetComponent<Rigidbody>().velocity);
            Assert.False(rocket.GetComponent<PhysGrabObject>().grabbed);
            Host.Run(0.2f);
            Assert.True(rocket == null);
            // The burst kills the enemy ahead, but the player at health 100 stays unhurt.
            Assert.Equal(0, h.EnemyHealth().healthCurrent);
            Assert.Equal(100, h.Health());
        }

        [Fact]
        public void Heuler_whistles_draws_enemies_and_bursts_without_breaking_valuables()
        {
            var h = Start();
            var heuler = h.Hold("Howler");
            Host.Press(heuler);
            Host.Run(0.5f);
            // Within 0.5 s the whistle has posted an investigation with a 25 m range; the big
            // version below posts one with 40 m.
            Assert.Contains(EnemyDirector.instance.investigations, i => i.range == 25f);
            Host.Run(1f);
            Assert.True(heuler == null);
            Assert.Equal(100 - Play.Def("Howler").Dmg, h.Health());
            Assert.True(h.Valuable != null);
        }

        [Fact]
        public void Big_heuler_draws_from_further_and_breaks_valuables_within_18_m_only()
        {
            var h = Start();
            // This copy sits 25 m ahead, beyond the 18 m break radius, so it must survive while
            // the nearby valuable breaks.
            var far = UnityEngine.Object.Instantiate(h.Valuable, new Vector3(0f, 0.2f, 25f), Quaternion.identity);
            var heuler = h.Hold("Mega Howler");
            Host.Press(heuler);
            Host.Run(0.5f);
            Assert.Contains(EnemyDirector.instance.investigations, i => i.range == 40f);
            Host.Run(1f);
            Assert.True(heuler == null);
            Assert.True(h.Valuable == null);
            Assert.True(far != null);
        }

        [Fact]
        public void Shell_bursts_when_the_fuse_has_burnt()
        {
            var h = Start();
            var shell = h.Hold("Aerial Shell");
            Host.Press(shell);
            Host.Run(0.9f);
            Assert.True(shell != null);
            Assert.Equal(100, h.Health());
            Host.Run(0.3f);
            Assert.True(shell == null);
            Assert.Equal(100 - Play.Def("Aerial Shell").Dmg, h.Health());
        }

        /// <summary>
        /// The aim is recorded before the press; running 1.06 s takes the dart just past its 1 s
        /// fuse, when it must fly at 26 units per second along that aim.
        /// </summary>
        [Fact]
        public void Dart_flies_along_the_aim_after_its_fuse_and_bursts_on_the_enemy_ahead()
        {
            var h = Start();
            var dart = h.Hold("Sky Dart");
            var aim = h.Camera.transform.forward;
            Host.Press(dart);
            Host.Run(1.06f);
            Assert.Equal(aim * 26f, dart.GetComponent<Rigidbody>().velocity);
            Host.Run(0.3f);
            Assert.True(dart == null);
            Assert.Equal(0, h.EnemyHealth().healthCurrent);
            Assert.Equal(100, h.Health());
        }

        /// <summary>
        /// At 1.2 s the cluster climbs at 14 units per second with no stars yet; Play.Seen then
        /// watches 0.6 s for all of its Shots stars, and by then it must have risen more than 9 m
        /// above its start.
        /// </summary>
        [Fact]
        public void Cluster_rises_and_splits_high_above_into_its_stars()
        {
            var h = Start();
            var cluster = h.Hold("Cluster Star");
            float start = cluster.transform.position.y;
            Host.Press(cluster);
            Host.Run(1.2f);
            Assert.Equal(Vector3.up * 14f, cluster.GetComponent<Rigidbody>().velocity);
            Assert.Equal(0, Play.Count("PyroStar"));
            Assert.Equal(Play.Def("Cluster Star").Shots, Play.Seen("PyroStar", 0.6f));
            Assert.True(cluster.transform.position.y > start + 9f);
            Host.Run(5f);
            Assert.True(cluster == null);
        }

        [Fact]
        public void Chain_blasts_several_times_then_the_last()
        {
            var h = Start();
            var chain = h.Hold("Firecracker Chain");
            Host.Press(chain);
            // No Host.Run follows the press; the chain is expected to be gone once Play.Seen has
            // watched 6 s, having counted one explosion per Shot.
            int blasts = Play.Seen("Explosion", 6f);
            Assert.Equal(Play.Def("Firecracker Chain").Shots, blasts);
            Assert.True(chain == null);
        }

        [Fact]
        public void Smoke_hides_the_players_inside_and_shields_them_until_it_clears()
        {
            var h = Start();
            // A 3 s smoke checked at 1.5 s must hide the player, make them invincible and stop the
            // enemy's chase; a 40-point hit then leaves health at 100. Eight seconds later the
            // smoke is gone and no one is hidden.
            Plugin.SmokeTime.Value = 3f;
            var smoke = h.Hold("Smoke Bomb");
            Host.Press(smoke);
            Host.Run(1.5f);
            Assert.Contains(h.Player.steamID, EnemyDirector.instance.debugNoVision);
            Assert.True(h.Player.playerHealth.invincibleUntil > Time.time);
            Assert.True(h.EnemyBrain().chaseDisabledUntil > Time.time);
            h.Player.playerHealth.Hurt(40, false);
            Assert.Equal(100, h.Health());
            Host.Run(8f);
            Assert.True(smoke == null);
            Assert.Empty(EnemyDirector.instance.debugNoVision);
        }

        [Fact]
        public void Candle_shoots_burning_stars()
        {
            var h = Start();
            var candle = h.Hold("Roman Candle");
            h.AimUpAt(candle);
            Host.Press(candle);
            Host.Run(2f);
            Assert.True(Play.Count("PyroFire") > 0);
            Host.Run(1.2f);
            // Strictly below 100 minus one EnemyDmg, so the enemy must have taken more than one
            // star's damage.
            Assert.True(h.EnemyHealth().healthCurrent < 100 - Play.Def("Roman Candle").EnemyDmg);
        }

        [Fact]
        public void Mortar_shoots_its_shells()
        {
            var h = Start();
            var mortar = h.Hold("Mortar Tube");
            h.AimUpAt(mortar);
            Host.Press(mortar);
            Assert.Equal(Play.Def("Mortar Tube").Shots, Play.Seen("PyroStar", 4f));
            Assert.Equal(0, h.EnemyHealth().healthCurrent);
        }

        [Fact]
        public void Battery_shoots_all_its_stars_then_goes()
        {
            var h = Start();
            var battery = h.Hold("Firework Battery");
            Host.Press(battery);
            Assert.Equal(Play.Def("Firework Battery").Shots, Play.Seen("PyroStar", 12f));
            Assert.True(battery == null);
        }
    }

    public class Gadgets
    {
        [Fact]
        public void Remote_aims_locks_beams_damages_the_circle_and_recharges()
        {
            // Play.Start alone keeps the default fuse, since the gadgets below do not use the
            // Fireworks helper.
            var h = Play.Start();
            var remote = h.Hold("Orbital Strike Remote", "LCD");
            var lcd = (Texture2D)remote.transform.Find("PyroVisual/LCD").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Host.Run(0.2f);
            Assert.Equal("READY - [E] LOCK TARGET", Play.Info);
            // 172 - 1 - 110 turns row 110 counted from the top into Texture2D's bottom-up y of 61;
            // row 144 further down becomes y 27 in the recharging check.
            Assert.Equal(new Color32(60, 235, 255, 255), (Color32)lcd.GetPixel(100, 172 - 1 - 110));
            Host.Press(remote);
            Host.Run(0.1f);
            Assert.Equal("TARGET LOCKED", Play.Info);
            Assert.Equal(100, h.EnemyHealth().healthCurrent);
            // The strike lands 2.6 s after locking: the enemy and the player standing in the
            // circle both drop to 0, and 3.5 s later the info text counts the recharge.
            Host.Run(2.6f);
            Assert.Equal("ORBITAL STRIKE!", Play.Info);
            Assert.Equal(0, h.EnemyHealth().healthCurrent);
            Assert.Equal(0, h.Health());
            Host.Run(3.5f);
            Assert.StartsWith("RECHARGING 0", Play.Info);
            Assert.Equal(new Color32(20, 110, 130, 255), (Color32)lcd.GetPixel(100, 172 - 1 - 144));
        }

        /// <summary>
        /// The first press switches the beam on, and 1.1 s of burning leaves the enemy at 75. The
        /// second press switches it off, so another 1.1 s changes nothing and no beam object
        /// remains.
        /// </summary>
        [Fact]
        public void Laser_switches_on_burns_the_enemy_in_its_beam_and_switches_off()
        {
            var h = Play.Start();
            var laser = h.Hold("Laser Pointer");
            Host.Press(laser);
            Host.Run(1.1f);
            Assert.Equal(75, h.EnemyHealth().healthCurrent);
            Assert.Equal("AKKU 100%   HITZE 10%", Play.Info);
            Host.Press(laser);
            Host.Run(1.1f);
            Assert.Equal(75, h.EnemyHealth().healthCurrent);
            Assert.Equal(0, Play.Count("PyroLaserBeam"));
        }

        [Fact]
        public void Cannon_scans_marks_every_enemy_and_strikes_them()
        {
            var h = Play.Start();
            // The copy is added to enemiesSpawned by hand, so the cannon has two targets to mark,
            // as the lock-on text and the two strike objects show at 3.1 s.
            var second = UnityEngine.Object.Instantiate(h.Enemy.gameObject, new Vector3(20f, 0f, 30f), Quaternion.identity).GetComponent<EnemyParent>();
            EnemyDirector.instance.enemiesSpawned.Add(second);
            var cannon = h.Hold("Apocalypse Orbital Cannon");
            Host.Press(cannon);
            Host.Run(3.1f);
            Assert.Equal("LOCK-ON: 2 TARGETS", Play.Info);
            Assert.Equal(2, Play.Count("PyroStrike"));
            Host.Run(1.5f);
            Assert.Equal(0, h.EnemyHealth().healthCurrent);
            Assert.Equal(0, second.GetComponentInChildren<EnemyHealth>().healthCurrent);
            Host.Run(3.5f);
            Assert.StartsWith("RECHARGING", Play.Info);
        }

        [Fact]
        public void Shadow_ring_hides_the_player_and_enemies_lose_them_until_it_ends()
        {
            var h = Play.Start();
            // With a 3 s ring checked at 0.5 s, the avatar mesh is hidden; 3 s later it is visible
            // again and the no-vision list is empty.
            Plugin.RingTime.Value = 3f;
            var ring = h.Hold("Shadow Ring");
            Host.Press(ring);
            Host.Run(0.5f);
            Assert.False(h.Player.playerAvatarVisuals.meshParent.activeSelf);
            Assert.Contains(h.Player.steamID, EnemyDirector.instance.debugNoVision);
            Assert.True(h.EnemyBrain().chaseDisabledUntil > Time.time);
            Assert.StartsWith("SHADOW VOID", Play.Info);
            Host.Run(3f);
            Assert.True(h.Player.playerAvatarVisuals.meshParent.activeSelf);
            Assert.Empty(EnemyDirector.instance.debugNoVision);
            Assert.StartsWith("RECHARGING", Play.Info);
        }

        [Fact]
        public void Gravity_ring_sticks_the_player_to_a_wall()
        {
            var h = Play.Start();
            // The player is placed at z 11.2 with Grounded cleared so they count as airborne; the
            // ring must then set a 0.15 s anti-gravity timer and push along world forward.
            h.Player.transform.position = new Vector3(0f, 0f, 11.2f);
            PlayerController.instance.CollisionController.Grounded = false;
            var ring = h.Hold("Gravity Ring");
            Host.Press(ring);
            Host.Run(0.1f);
            Assert.StartsWith("GRAVITY LOCK", Play.Info);
            Assert.Equal(0.15f, PlayerController.instance.antiGravityTimer);
            Assert.Equal(Vector3.forward, PlayerController.instance.moveForceDirection);
        }

        [Fact]
        public void Launcher_fires_a_grenade_that_bounces_and_bursts()
        {
            var h = Play.Start();
            // One 0.02 s step after the press the grenade exists and the text shows 5 of 6 rounds
            // left.
            h.Camera.transform.localRotation = Quaternion.Euler(15f, 90f, 0f);
            var launcher = h.Hold("Grenade Launcher");
            Host.Press(launcher);
            FrameLoop.Step(0.02f);
            Assert.Equal("40MM  5 / 6  [E] FIRE", Play.Info);
            var nade = FrameLoop.Objects().Single(g => g.name == "PyroNade");
            float low = float.MaxValue;
            bool rose = false;
            // low tracks the lowest height seen; rose is set only when the grenade climbs again
            // after having dropped below 0.5, which is the bounce. The 10 s time limit ends the
            // loop even if the grenade never bursts.
            while (nade != null && Time.time < 10f)
            {
                float y = nade.transform.position.y;
                FrameLoop.Step(0.02f);
                if (nade != null && nade.transform.position.y > y && low < 0.5f) rose = true;
                low = Mathf.Min(low, y);
            }
            Assert.True(rose);
            Assert.Equal(1, Play.Count("Explosion"));
        }

        [Fact]
        public void Portal_gun_opens_orange_then_blue_and_sends_players_objects_and_enemies_through()
        {
            var h = Play.Start();
            h.Enemy.transform.position = new Vector3(-10f, 0f, 0f);
            var gun = h.Hold("Portal Rifter");
            // The first shot uses the default aim and opens orange about 6 m along z; after the
            // camera turns 90 degrees, the second opens blue about 6 m along x. Precision 0
            // compares the rounded values.
            Host.Press(gun);
            Host.Run(1f);
            h.Camera.transform.localRotation = Quaternion.Euler(15f, 90f, 0f);
            Host.Press(gun);
            Host.Run(0.5f);
            Vector3 orange = PyroPortal.P[0].transform.position, blue = PyroPortal.P[1].transform.position;
            Assert.Equal(6f, orange.z, 0);
            Assert.Equal(6f, blue.x, 0);

            // Enemy, valuable and player are all put into the orange portal at once; the valuable
            // starts above it moving down so that it falls in.
            h.Enemy.transform.position = new Vector3(orange.x, 0f, orange.z);
            h.Valuable.transform.position = orange + Vector3.up * 0.6f;
            h.Valuable.GetComponent<Rigidbody>().velocity = Vector3.down;
            h.Player.transform.position = new Vector3(orange.x, -0.3f, orange.z + 0.3f);
            FrameLoop.Step(0.02f);
            // A single step must move the player's collider centre to 1.1 m above blue; the
            // valuable is stepped until it nears blue and must leave 0.7 m above it moving
            // straight up.
            Assert.True(Vector3.Distance(PlayerController.instance.col.bounds.center, blue + Vector3.up * 1.1f) < 0.1f);
            while (h.Valuable.transform.position.x < blue.x - 1f && Time.time < 10f) FrameLoop.Step(0.02f);
            Assert.True(Vector3.Distance(h.Valuable.transform.position, blue + Vector3.up * 0.7f) < 0.1f);
            Assert.Equal(Vector3.up, h.Valuable.GetComponent<Rigidbody>().velocity.normalized);
            Host.Run(0.2f);
            Assert.True(Vector3.Distance(h.Anchor().position, new Vector3(blue.x, 0f, blue.z)) < 0.1f);
        }

        [Fact]
        public void Clock_dome_freezes_the_enemies_inside_until_it_ends()
        {
            var h = Play.Start();
            // A 3 s dome checked at 0.5 s must freeze the enemy and set its animator speed to 0; 3
            // s later the speed is back to 1.
            Plugin.DomeTime.Value = 3f;
            var clock = h.Hold("Chronos Clock");
            Host.Press(clock);
            Host.Run(0.5f);
            Assert.True(h.EnemyBrain().frozenUntil > Time.time);
            Assert.Equal(0f, h.Enemy.GetComponentInChildren<Animator>().speed);
            Assert.StartsWith("STASIS", Play.Info);
            Host.Run(3f);
            Assert.Equal(1f, h.Enemy.GetComponentInChildren<Animator>().speed);
            Assert.StartsWith("REWINDING", Play.Info);
        }

        [Fact]
        public void Shield_orb_keeps_the_player_safe_and_puts_enemies_out_of_the_dome()
        {
            var h = Play.Start();
            var orb = h.Hold("Aegis Shield Orb");
            // The centre is taken before the press, on the ground below the orb's held position.
            var centre = PyroUtil.Ground(orb.transform.position);
            Host.Press(orb);
            Host.Run(0.5f);
            Assert.Equal("SHIELD 25s", Play.Info);
            h.Player.playerHealth.Hurt(50, false);
            Assert.Equal(100, h.Health());
            // Only the horizontal offset counts: the enemy must end outside the dome's Size after
            // exactly one teleport, and an x offset of 0 to 3 decimals means it was pushed
            // straight along z.
            var away = h.Anchor().position - centre;
            away.y = 0f;
            Assert.True(away.magnitude > Play.Def("Aegis Shield Orb").Size);
            Assert.Equal(1, h.EnemyBrain().teleports);
            Assert.Equal(0f, away.x, 3);
        }
    }

    // Job 12: every bound setting changes what its description says.
    public class Settings
    {
        [Fact]
        public void DamageMultiplier_multiplies_every_damage_value()
        {
            // The section header and setting line given to Play.Start set the multiplier to 2, so
            // the 1 s shell at 1.5 s must take twice its Dmg.
            var h = Play.Start("[Balance]", "DamageMultiplier = 2");
            Plugin.FuseMin.Value = Plugin.FuseMax.Value = 1f;
            Host.Press(h.Hold("Aerial Shell"));
            Host.Run(1.5f);
            Assert.Equal(100 - 2 * Play.Def("Aerial Shell").Dmg, h.Health());
        }

        [Fact]
        public void RealLifeSize_off_keeps_the_small_models()
        {
            var h = Play.Start("[Effects]", "RealLifeSize = false");
            var rocket = h.Hold("Sky Rocket");
            // The definition itself scales the rocket above 1, so the visual's scale of exactly
            // one shows that the setting skipped that scaling.
            Assert.True(DefTable.All().First(d => d.Name == "Sky Rocket").Scale > 1f);
            Assert.Equal(Vector3.one, rocket.transform.Find("PyroVisual").localScale);
        }

        [Fact]
        public void SmokeInvincible_off_leaves_players_in_the_smoke_hurtable()
        {
            // Hiding still happens, but the same 40-point hit that the smoke test blocks now takes
            // health from 100 to 60.
            var h = Play.Start("[Balance]", "SmokeInvincible = false");
            Plugin.FuseMin.Value = Plugin.FuseMax.Value = 1f;
            Host.Press(h.Hold("Smoke Bomb"));
            Host.Run(1.5f);
            Assert.Contains(h.Player.steamID, EnemyDirector.instance.debugNoVision);
            h.Player.playerHealth.Hurt(40, false);
            Assert.Equal(60, h.Health());
        }

        [Fact]
        public void HurtsPlayers_off_spares_players_in_the_orbital_circle()
        {
            // The strike still kills the enemy within 4 s of the press, while the player in the
            // circle keeps 100 health.
            var h = Play.Start("[OrbitalLaser]", "HurtsPlayers = false");
            var remote = h.Hold("Orbital Strike Remote");
            Host.Run(0.2f);
            Host.Press(remote);
            Host.Run(4f);
            Assert.Equal(0, h.EnemyHealth().healthCurrent);
            Assert.Equal(100, h.Health());
        }
    }
}
