/*
 * Builds a stand-alone scene for running the plug-in outside the game, then drives it frame by
 * frame. Build first clears shared static state: the frame loop, registered items, network and
 * shop flags, and input. It then fills the game's singleton instance fields and creates a floor, a
 * wall, a player with its camera, one enemy, one valuable and the grenade item. Calls go in the
 * order Build, Load, Hold, then Press and Run. Hold aims with the Camera that Build set and looks
 * up names among the items Load waited for.
 */
using System.Linq;
using BepInEx;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive.Example
{
    /// <summary>
    /// The host's part, which BepInEx inside the game plays for real: a small level with the local
    /// player, one enemy and a valuable, the game's grenade in the item dictionary, the plug-in
    /// loaded, and an item spawned, held and switched with [E].
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Set by Build. Program reads Valuable as broken once it compares equal to null.
        /// </summary>
        public PlayerAvatar Player;
        public Camera Camera;
        public EnemyParent Enemy;
        public GameObject Valuable, Grenade;
        public Item GrenadeItem;

        /// <summary>Builds the level: floor, wall, player, enemy 5 m ahead and a valuable.</summary>
        public static Host Build()
        {
            // The resets come first so each Build starts single-player, with IsMultiplayer false
            // and IsMasterClientOrSingleplayer true. It also starts outside the shop, with no key
            // down or held and the stick at rest.
            FrameLoop.Reset();
            Items.Clear();
            PhotonNetwork.InRoom = false;
            SemiFunc.inShop = false;
            SemiFunc.keysDown.Clear(); SemiFunc.keysHeld.Clear(); SemiFunc.movement = Vector2.zero;
            var h = new Host();
            // The floor's top face sits at y 0 (centre -0.5, height 1). The wall spans z 12 to
            // 12.5, so it stands 12 m in front of the player.
            Block("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            Block("Wall", new Vector3(0f, 3f, 12.25f), new Vector3(30f, 6f, 0.5f));

            var game = new GameObject("Game");
            StatsManager.instance = game.AddComponent<StatsManager>();
            EnemyDirector.instance = game.AddComponent<EnemyDirector>();
            GameDirector.instance = game.AddComponent<GameDirector>();
            // Shake and impact are two separate components, so SemiFunc.CameraShake and
            // CameraShakeImpact count into separate tallies.
            GameDirector.instance.CameraShake = game.AddComponent<CameraShake>();
            GameDirector.instance.CameraImpact = game.AddComponent<CameraShake>();
            ItemInfoExtraUI.instance = game.AddComponent<ItemInfoExtraUI>();
            PostProcessing.Instance = game.AddComponent<PostProcessing>();

            var p = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
            h.Player = PlayerAvatar.instance = p.AddComponent<PlayerAvatar>();
            // A fixed, non-empty ID, so SemiFunc.PlayerGetSteamID has something to return for the
            // local player.
            h.Player.steamID = "76561190000000001";
            // PlayerLocalDistance measures from this transform, so a blast reaches the player by
            // its distance to the avatar's origin at floor level.
            h.Player.playerTransform = p.transform;
            h.Player.playerHealth = p.AddComponent<PlayerHealth>();
            h.Player.playerAvatarVisuals = p.AddComponent<PlayerAvatarVisuals>();
            h.Player.playerAvatarVisuals.meshParent = new GameObject("Mesh");
            h.Player.playerAvatarVisuals.meshParent.transform.SetParent(p.transform, false);
            // Gives PhotonViewIDPlayerAvatarLocal a view to read; without it that call returns -1.
            p.AddComponent<PhotonView>();
            var pc = PlayerController.instance = p.AddComponent<PlayerController>();
            pc.rb = p.AddComponent<Rigidbody>();
            var body = p.AddComponent<BoxCollider>();
            // A centre of 0.9 and a height of 1.8 put the box between y 0 and 1.8, standing on the
            // floor.
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            pc.col = body;
            pc.CollisionController = p.AddComponent<PlayerCollisionController>();
            // Nothing here updates Grounded, so the player counts as on the ground for the whole
            // run.
            pc.CollisionController.Grounded = true;
            PhysGrabber.instance = p.AddComponent<PhysGrabber>();
            PhysGrabber.instance.playerAvatar = h.Player;
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(p.transform, false);
            // Eye height is 1.6 m with a 15° downward pitch. Making this GameDirector's MainCamera
            // means SemiFunc.MainCamera returns it rather than falling back to Camera.main.
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            cam.transform.localRotation = Quaternion.Euler(15f, 0f, 0f);
            h.Camera = GameDirector.instance.MainCamera = cam.AddComponent<Camera>();

            var e = new GameObject("Enemy");
            // z 5 because the player stands at the origin looking along +z.
            e.transform.position = new Vector3(0f, 0f, 5f);
            h.Enemy = e.AddComponent<EnemyParent>();
            h.Enemy.enemyName = "Enemy";
            var brain = new GameObject("Brain");
            brain.transform.SetParent(e.transform, false);
            // The Enemy, health, vision and animator sit on a child. The explosion and Program
            // reach the health through GetComponentInChildren on the parent.
            brain.AddComponent<Enemy>().TargetPlayerAvatar = h.Player;
            brain.AddComponent<EnemyHealth>();
            brain.AddComponent<EnemyVision>();
            brain.AddComponent<Animator>();
            var rb = new GameObject("Rigidbody") { layer = LayerMask.NameToLayer("Enemy") };
            rb.transform.SetParent(e.transform, false);
            // The explosion measures distance from the EnemyRigidbody, here at (0, 1, 5). From the
            // player's feet that is about 5.1 m, so a blast of size 4 there misses and one of size
            // 5.5 hits.
            rb.transform.localPosition = new Vector3(0f, 1f, 0f);
            rb.AddComponent<EnemyRigidbody>();
            rb.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.6f, 0.8f);
            // The explosion walks only enemiesSpawned, so an enemy left out of this list is never
            // hurt.
            EnemyDirector.instance.enemiesSpawned.Add(h.Enemy);

            h.Valuable = new GameObject("Valuable Vase") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            h.Valuable.transform.position = new Vector3(3f, 0.2f, 4f);
            h.Valuable.AddComponent<ValuableObject>();
            h.Valuable.AddComponent<PhysGrabObjectImpactDetector>();
            // The Rigidbody must come before PhysGrabObject. Its Awake runs on AddComponent for an
            // active object and looks up rb only then.
            h.Valuable.AddComponent<Rigidbody>();
            h.Valuable.AddComponent<PhysGrabObject>();
            h.Valuable.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.4f, 0.3f);

            h.GrenadeItem = h.AddGrenade("Item Grenade Explosive");
            h.Grenade = h.GrenadeItem.prefab.Prefab;
            return h;
        }

        /// <summary>
        /// Static colliders only, with no renderer or Rigidbody.
        /// </summary>
        static void Block(string name, Vector3 pos, Vector3 size)
        {
            var g = new GameObject(name) { layer = LayerMask.NameToLayer("Default") };
            g.transform.position = pos;
            g.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>A grenade as the game holds it: an Item of type grenade and its prefab.</summary>
        public Item AddGrenade(string itemName)
        {
            var go = new GameObject(itemName) { layer = LayerMask.NameToLayer("PhysGrabObject") };
            // Deactivated before any component is added, so none of them wakes while the object
            // only serves as a prefab.
            go.SetActive(false);
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = itemName;
            item.itemType = SemiFunc.itemType.grenade;
            item.value = ScriptableObject.CreateInstance<Value>();
            // Min and max are both 1000, so the value has no spread.
            item.value.valueMin = item.value.valueMax = 1000f;
            item.prefab = new PrefabRef { Prefab = go };
            go.AddComponent<ItemAttributes>().item = item;
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemEquippable>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<RoomVolumeCheck>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ParticleScriptExplosion>();
            go.AddComponent<ItemGrenade>();
            go.AddComponent<PhotonView>();
            go.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "Sound Effects" };
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(go.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var col = new GameObject("Collider") { layer = go.layer };
            col.transform.SetParent(go.transform, false);
            col.AddComponent<BoxCollider>().size = new Vector3(0.08f, 0.12f, 0.08f);
            col.AddComponent<PhysGrabObjectCollider>();
            // Needs StatsManager.instance, so AddGrenade works only after Build has set it. A
            // second call with the same name replaces the earlier dictionary entry.
            StatsManager.instance.itemDictionary[itemName] = item;
            return item;
        }

        /// <summary>Loads the plug-in as BepInEx does and steps frames until its items are registered.</summary>
        public Plugin Load(string configDir = null)
        {
            // Must be set before AddComponent<Plugin>, because BaseUnityPlugin's constructor
            // builds the config path from Paths.ConfigPath. With no folder given, a temp subfolder
            // is used; where no GUID.cfg exists, every Bind returns its default.
            Paths.ConfigPath = configDir ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pyro-no-config");
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // At most 50 steps of 0.1, about 5 s. The loop ends as soon as one item is registered,
            // not when all are, and the plug-in is returned even if none were.
            for (int i = 0; i < 50 && Items.RegisteredItems.Count == 0; i++) FrameLoop.Step(0.1f);
            return plugin;
        }

        /// <summary>
        /// Null when no registered item has exactly this name; Program checks for that.
        /// </summary>
        public static Item Find(string name) => Items.RegisteredItems.FirstOrDefault(i => i.itemName == name);

        /// <summary>
        /// Spawns the item in front of the player, held by the player and pointing where the player
        /// looks. Parts name pieces of the item's model (no art ships) to stand under its visual.
        /// </summary>
        public GameObject Hold(string name, params string[] parts)
        {
            var t = Camera.transform;
            // With the camera at (0, 1.6, 0) pitched 15° down, forward is about (0, -0.26, 0.97).
            // So the item appears near (0, 1.39, 0.77), turned the way the camera faces.
            var go = Items.SpawnItem(Find(name), t.position + t.forward * 0.8f, t.rotation);
            foreach (var part in parts)
            {
                var g = new GameObject(part);
                // If the spawned item has no PyroVisual child, Find gives null and the part lands
                // at the scene root.
                g.transform.SetParent(go.transform.Find("PyroVisual"), false);
                g.AddComponent<MeshRenderer>();
            }
            go.SetActive(true);
            var pgo = go.GetComponent<PhysGrabObject>();
            // Marking it grabbed makes PhysGrabObject keep it kinematic and lets TurnXYZ turn it
            // with the camera. Adding the grabber ties the hold to the local player.
            pgo.grabbed = pgo.grabbedLocal = true;
            pgo.playerGrabbing.Add(PhysGrabber.instance);
            FrameLoop.Step(0.02f);
            return go;
        }

        /// <summary>One [E] press on the item.</summary>
        public static void Press(GameObject item)
        {
            var toggle = item.GetComponent<ItemToggle>();
            // Only the flag flips, so two presses in a row restore it.
            toggle.toggleState = !toggle.toggleState;
        }

        /// <summary>
        /// Uses the same 0.02 step as Hold.
        /// </summary>
        public static void Run(float seconds) => FrameLoop.Run(seconds, 0.02f);
    }
}
