/*
 * Sets up a BepInEx plugin that reads its settings, loads audio, and then, once the game's item
 * catalogue exists, copies a vanilla grenade item once for each entry in Plugin.Defs to make new
 * shop items. Awake binds every config entry, builds the definition table, applies the size
 * setting, prepares sound clips and adds a Bootstrap component. Bootstrap polls once per second
 * until it finds a grenade to copy. It then clones that item and its prefab, replaces the mesh,
 * colliders and material with ones loaded from embedded OBJ, PNG and JPG resources, attaches a
 * behaviour chosen by Kind, and registers the result through REPOLib. Obj, Wav and Synth turn
 * embedded bytes or maths into Unity meshes and AudioClips; all embedded assets are read through
 * Plugin.Bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace PyroOverdrive
{
    /// <summary>
    /// Declared as a hard dependency, so BepInEx loads this plugin only when REPOLib is present.
    /// </summary>
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("ValneBex.PyroOverdrive", "PyroOverdrive", "2.6.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared logger, assigned first in Awake so that Bytes, Wav and Bootstrap can log during
        /// the rest of startup.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static config entries that other components read through the .Value property. They are
        /// null until Awake has bound them.
        /// </summary>
        internal static ConfigEntry<float> FuseMin, FuseMax, DamageMult, SmokeTime, BurnDps,
            OrbRecharge, OrbTruck, LaserDps, AocRecharge, AocTruck, RingTime, RingCool, DomeTime, DomeCool;
        internal static ConfigEntry<bool> SmokeInvincible, VanillaFx, RealSize, OrbPlayers, AocPlayers, AocView;

        /// <summary>
        /// Clips prepared once in Awake. Any of them can be null if its resource failed to load.
        /// </summary>
        internal static AudioClip Hiss, Whistle, WhistleLong, Piu, Jet, Thump;
        /// <summary>
        /// Definition table shared by index: Bootstrap.Made and each added component's defIndex
        /// refer to positions in this array.
        /// </summary>
        internal static Def[] Defs;

        void Awake()
        {
            Log = Logger;
            FuseMin = Config.Bind("Fuse", "FuseMin", 5f, "Shortest fuse time in seconds");
            FuseMax = Config.Bind("Fuse", "FuseMax", 7f, "Longest fuse time in seconds");
            DamageMult = Config.Bind("Balance", "DamageMultiplier", 1f, "Multiplies every damage value");
            SmokeTime = Config.Bind("Balance", "SmokeDuration", 25f, "Smoke duration in seconds");
            BurnDps = Config.Bind("Balance", "BurnDamagePerSecond", 25f, "Roman candle burn damage per second (5 s)");
            SmokeInvincible = Config.Bind("Balance", "SmokeInvincible", true, "Players inside the smoke take no damage");
            VanillaFx = Config.Bind("Effects", "VanillaExplosionVisuals", false,
                "Also show the game's own orange explosion cloud on top of the PyroOverdrive effects");
            RealSize = Config.Bind("Effects", "RealLifeSize", true,
                "Scale the fireworks up to real-life size (false = small models of 1.2.x)");
            OrbRecharge = Config.Bind("OrbitalLaser", "RechargeSeconds", 300f, "Recharge time of the Orbital Strike Remote in seconds");
            OrbTruck = Config.Bind("OrbitalLaser", "TruckRechargeMultiplier", 3f, "The remote recharges this much faster inside the truck");
            OrbPlayers = Config.Bind("OrbitalLaser", "HurtsPlayers", true, "Players standing in the red circle die");
            LaserDps = Config.Bind("Balance", "LaserPointerDamagePerSecond", 25f, "Laser pointer damage per second against monsters");
            AocRecharge = Config.Bind("ApocalypseCannon", "RechargeSeconds", 300f, "Cooldown of the Apocalypse Orbital Cannon in seconds");
            AocTruck = Config.Bind("ApocalypseCannon", "TruckRechargeMultiplier", 3f, "The cannon recharges this much faster inside the truck");
            AocPlayers = Config.Bind("ApocalypseCannon", "HurtsPlayers", true, "Players standing in the core of a strike beam (2.5 m) die");
            AocView = Config.Bind("ApocalypseCannon", "XRayScreenEffect", true,
                "Desaturated x-ray look on screen while the cannon scans");
            RingTime = Config.Bind("Rings", "EffectSeconds", 30f, "How long a ring effect lasts");
            RingCool = Config.Bind("Rings", "RechargeSeconds", 180f, "Recharge time of a ring after its effect ended (3x faster in the truck)");
            DomeTime = Config.Bind("Artifacts", "DomeSeconds", 25f, "How long the Chronos stasis dome and the Aegis shield last");
            DomeCool = Config.Bind("Artifacts", "RechargeSeconds", 240f, "Recharge time of Chronos Clock and Aegis Shield Orb (3x faster in the truck)");

            // When RealLifeSize is off, each Scale is forced to 1 before any item is built,
            // because Bootstrap reads Scale only later when it builds the items.
            Defs = DefTable.All();
            if (!RealSize.Value)
                for (int i = 0; i < Defs.Length; i++) Defs[i].Scale = 1f;

            Hiss = Wav.Load("fuse_hiss.wav");
            Snd.LoadAll();
            Thump = Snd.Get("thump_2");
            Whistle = Synth.Whistle(2f);
            WhistleLong = Synth.Whistle(4.5f);
            Piu = Snd.Get("piu");
            Jet = Snd.Get("jet");

            // The Bootstrap component goes on the plugin's own GameObject. Its Update does the
            // item building once the game's StatsManager is ready.
            gameObject.AddComponent<Bootstrap>();
            Log.LogInfo("PyroOverdrive " + "2.6.0" + " loaded (" + Defs.Length + " items)");
        }

        /// <summary>
        /// Reads an embedded manifest resource by its exact name. It returns null when the resource
        /// does not exist or reading throws, so every caller must handle null.
        /// </summary>
        internal static byte[] Bytes(string file)
        {
            try
            {
                using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(file);
                if (s == null) { Log.LogWarning("Asset missing: " + file); return null; }
                using (var m = new MemoryStream())
                {
                    // Copies the resource in 80 KB blocks into a MemoryStream until Read returns
                    // 0, then returns one array holding the whole resource.
                    var buf = new byte[81920];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) m.Write(buf, 0, n);
                    return m.ToArray();
                }
            }
            catch (Exception e)
            {
                Log.LogError("Asset error " + file + ": " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Builds the items once: it retries each second until a grenade item and its prefab are
    /// available, then builds everything in one pass.
    /// </summary>
    public class Bootstrap : MonoBehaviour
    {
        private bool done;
        /// <summary>
        /// Countdown in seconds between attempts. It starts at 0, so the first Update tries right
        /// away.
        /// </summary>
        private float retry;
        /// <summary>
        /// Static references to every cloned Item and prefab, kept for as long as the domain lives.
        /// </summary>
        private static readonly List<UnityEngine.Object> keep = new List<UnityEngine.Object>();
        /// <summary>
        /// Built items, indexed like Plugin.Defs. Slots whose build was skipped or threw stay null.
        /// </summary>
        internal static Item[] Made;

        void Update()
        {
            if (done) return;
            retry -= Time.deltaTime;
            if (retry > 0f) return;
            retry = 1f;

            var sm = StatsManager.instance;
            // The item catalogue can be null or empty early in startup. In that case it waits
            // another second.
            if (sm == null || sm.itemDictionary == null || sm.itemDictionary.Count == 0) return;

            Item source = null;
            int bestPrio = -1;
            // Picks the grenade to copy by priority. A name containing "explosive" scores 2. A
            // name without "duct", "human" or "stun" scores 1. Anything else scores 0. The strict
            // > means the first item reaching the top score is kept. For example, a stun grenade
            // followed by an explosive grenade ends with the explosive one (score 2 beats 0).
            foreach (var kv in sm.itemDictionary)
            {
                var it = kv.Value;
                if (it == null || it.itemType != SemiFunc.itemType.grenade) continue;
                string nm = it.itemName != null ? it.itemName.ToLower() : "";
                int prio = 0;
                if (!nm.Contains("duct") && !nm.Contains("human") && !nm.Contains("stun")) prio = 1;
                if (nm.Contains("explosive")) prio = 2;
                if (prio > bestPrio) { bestPrio = prio; source = it; }
            }
            if (source == null) return;

            GameObject srcPrefab = null;
            try { if (source.prefab != null) srcPrefab = source.prefab.Prefab; } catch (Exception) { }
            // If the prefab cannot be resolved, done stays false and the next attempt comes one
            // second later.
            if (srcPrefab == null) return;

            // done is set before building, so a build that throws does not retry the whole set.
            // Each failure is logged and left out of the ok count.
            done = true;
            Made = new Item[Plugin.Defs.Length];
            int ok = 0;
            for (int i = 0; i < Plugin.Defs.Length; i++)
            {
                var k = Plugin.Defs[i].Kind;
                // Definitions with Kind values 14 to 19 are skipped here and get no Item.
                if ((int)k >= 14 && (int)k <= 19) continue;
                try { BuildOne(source, srcPrefab, Plugin.Defs[i], i); ok++; }
                catch (Exception e) { Plugin.Log.LogError("PyroOverdrive build error (" + Plugin.Defs[i].Name + "): " + e); }
            }
            Plugin.Log.LogInfo("PyroOverdrive: " + ok + "/" + Plugin.Defs.Length + " items registered (source: " + source.itemName + ")");
        }

        /// <summary>
        /// Clones one item and prefab for definition d and stores the Item at Made[index]. The
        /// order of steps matters: the old collider's tag, layer and physics material are read
        /// before the old colliders are destroyed, and the new colliders exist before that
        /// destruction happens.
        /// </summary>
        static void BuildOne(Item src, GameObject srcPrefab, Def d, int index)
        {
            var item = UnityEngine.Object.Instantiate(src);
            item.name = "Item " + d.Name;
            item.itemName = d.Name;
            item.itemNameLocalized = null;
            // Instantiating the Item copies its reference to the value asset. The value asset is
            // cloned separately so that setting the price does not change the source grenade's
            // value.
            item.value = UnityEngine.Object.Instantiate(src.value);
            // Min and max are both set to Price, which gives the item a fixed price.
            item.value.valueMin = d.Price;
            item.value.valueMax = d.Price;
            item.maxAmount = 6;
            item.maxAmountInShop = 2;
            item.maxPurchase = false;
            item.disabled = false;
            // Remotes, cannons and every Kind numbered 14 or higher are limited to one owned and
            // one in the shop.
            if (d.Kind == Kind.Remote || d.Kind == Kind.Cannon || (int)d.Kind >= 14) { item.maxAmount = 1; item.maxAmountInShop = 1; }
            keep.Add(item);
            Made[index] = item;

            var go = UnityEngine.Object.Instantiate(srcPrefab);
            go.name = "Item " + d.Name;
            // The prefab clone is deactivated and kept across scene loads, so it acts only as a
            // template and never runs as a live object in the scene.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            keep.Add(go);

            var attr = go.GetComponent<ItemAttributes>();
            // Points the prefab's attributes at the new Item. Without this the prefab would still
            // describe the source grenade.
            attr.item = item;

            // Icon from resources
            var icon = LoadTex(d.File + "_icon.png");
            // With no icon resource, the cloned grenade's icon stays. Otherwise the sprite covers
            // the whole texture, with its pivot at the centre and 100 pixels per unit.
            if (icon != null)
                attr.icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);

            // remove the grenade's explosion
            var gren = go.GetComponentInChildren<ItemGrenade>(true);
            // DestroyImmediate is used because the prefab is an inactive template. The component
            // must be gone before the prefab is registered and later copied.
            if (gren != null) UnityEngine.Object.DestroyImmediate(gren);

            // read material + hide vanilla mesh
            Material baseMat = null;
            var mrs = go.GetComponentsInChildren<MeshRenderer>(true);
            for (int m = 0; m < mrs.Length; m++)
            {
                // The first renderer with a material supplies the base material for MakeMat. All
                // vanilla renderers are then hidden, but not removed.
                if (baseMat == null && mrs[m].sharedMaterial != null) baseMat = mrs[m].sharedMaterial;
                mrs[m].enabled = false;
            }

            // Obj.Load returns an empty dictionary when the resource is missing, so the item would
            // get no custom meshes.
            var objFile = Obj.Load(Plugin.Bytes(d.File + ".obj"));
            // Texture from resources
            var packTex = LoadTex(d.File + ".jpg");
            var mat = MakeMat(baseMat, Color.white, packTex);

            var vis = new GameObject("PyroVisual");
            vis.transform.SetParent(go.transform, false);
            float g0 = go.transform.localScale.x;
            // Divides by the prefab's own scale so that the visual ends up at d.Scale relative to
            // the prefab's parent. For example, Scale 2 on a prefab scaled 0.5 gives a local scale
            // of 4. Scales below 0.0001 are treated as 1 to avoid a divide by nearly zero.
            vis.transform.localScale = Vector3.one * (d.Scale / (g0 > 0.0001f ? g0 : 1f));

            var oldCols = go.GetComponentsInChildren<Collider>(true);
            int phys = -1;
            // Only the first solid (non-trigger) collider is used as the template. If there is
            // none, the prefab root's tag and layer are used and no physics material is set.
            for (int c = 0; c < oldCols.Length; c++) if (!oldCols[c].isTrigger) { phys = c; break; }
            string ctag = phys >= 0 ? oldCols[phys].gameObject.tag : go.tag;
            int clayer = phys >= 0 ? oldCols[phys].gameObject.layer : go.layer;
            var pm = phys >= 0 ? oldCols[phys].sharedMaterial : null;

            int made = 0;
            foreach (var kv in objFile)
            {
                // OBJ objects whose names start with "Col_" become convex mesh colliders. All
                // other objects become visible meshes sharing one material.
                if (!kv.Key.StartsWith("Col_")) { AddMesh(vis, kv.Value, mat, kv.Key); continue; }
                var child = NewCol(vis, ctag, clayer);
                var mc = child.AddComponent<MeshCollider>();
                mc.sharedMesh = kv.Value;
                mc.convex = true;
                mc.sharedMaterial = pm;
                made++;
            }
            // A positive Sphere value adds a sphere collider with that radius, in addition to any
            // "Col_" meshes.
            if (d.Sphere > 0f)
            {
                var child = NewCol(vis, ctag, clayer);
                var sc = child.AddComponent<SphereCollider>();
                sc.radius = d.Sphere;
                sc.sharedMaterial = pm;
                made++;
            }
            // The grenade's solid colliders and their PhysGrabObjectCollider components are
            // removed only when at least one replacement collider was made. Trigger colliders
            // always stay.
            if (made > 0)
            {
                for (int c = 0; c < oldCols.Length; c++)
                {
                    if (oldCols[c].isTrigger) continue;
                    var pgoc = oldCols[c].GetComponent<PhysGrabObjectCollider>();
                    UnityEngine.Object.DestroyImmediate(oldCols[c]);
                    if (pgoc != null) UnityEngine.Object.DestroyImmediate(pgoc);
                }
            }
            else Plugin.Log.LogWarning("PyroOverdrive: no colliders for " + d.Name + ", keeping grenade collider");

            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.mass = d.Mass; rb.drag = d.Drag; rb.angularDrag = d.Ang; }

            // Exactly one behaviour is added, chosen by Kind. Every Kind not listed gets PyroItem.
            // defIndex lets the behaviour look up its definition in Plugin.Defs.
            if (d.Kind == Kind.Remote) go.AddComponent<PyroRemote>().defIndex = index;
            else if (d.Kind == Kind.Laser) go.AddComponent<PyroLaser>().defIndex = index;
            else if (d.Kind == Kind.Cannon) go.AddComponent<PyroCannon>().defIndex = index;
            else if (d.Kind == Kind.RingShadow || d.Kind == Kind.RingGravity) go.AddComponent<PyroRing>().defIndex = index;
            else if (d.Kind == Kind.Launcher) go.AddComponent<PyroLauncher>().defIndex = index;
            else if (d.Kind == Kind.Rifter) go.AddComponent<PyroRifter>().defIndex = index;
            else if (d.Kind == Kind.Clock) go.AddComponent<PyroClock>().defIndex = index;
            else if (d.Kind == Kind.Orb) go.AddComponent<PyroOrb>().defIndex = index;
            else go.AddComponent<PyroItem>().defIndex = index;

            // Hands the finished attributes to REPOLib's item registration.
            Items.RegisterItem(attr);
        }

        /// <summary>
        /// Creates a child collider holder that copies the old collider's tag and layer. It also
        /// gets a PhysGrabObjectCollider, like the ones that are removed from the old colliders.
        /// </summary>
        static GameObject NewCol(GameObject vis, string tag, int layer)
        {
            var c = new GameObject("PyroCol");
            c.transform.SetParent(vis.transform, false);
            c.tag = tag;
            c.layer = layer;
            c.AddComponent<PhysGrabObjectCollider>();
            return c;
        }

        /// <summary>
        /// Property names are tried in order, and the first one the material has is used.
        /// </summary>
        static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseColorMap", "_AlbedoTex" };
        static readonly string[] ColProps = { "_Color", "_BaseColor", "_Tint" };
        static readonly string[] FallbackShaders = {
            "Standard", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Unlit", "Unlit/Texture", "Sprites/Default", "UI/Default"
        };

        /// <summary>
        /// Copies the base material and puts the texture and colour into its first matching slots.
        /// It switches to a new material on the first fallback shader found when there is no base
        /// material, when the texture found no slot, or when the colour found no slot. If no
        /// fallback shader exists, the copied base material (or null) is returned as it is.
        /// </summary>
        static Material MakeMat(Material baseMat, Color c, Texture2D tex)
        {
            Material m = baseMat != null ? new Material(baseMat) : null;
            // hasTex starts true when no texture is passed, so a missing texture never by itself
            // forces the fallback shader.
            bool hasTex = tex == null;
            bool hasCol = false;
            if (m != null)
            {
                if (tex != null)
                {
                    for (int i = 0; i < TexProps.Length; i++)
                        if (m.HasProperty(TexProps[i])) { m.SetTexture(TexProps[i], tex); hasTex = true; break; }
                }
                for (int i = 0; i < ColProps.Length; i++)
                    if (m.HasProperty(ColProps[i])) { m.SetColor(ColProps[i], c); hasCol = true; break; }
            }
            // Vanilla material lacks texture or color slot -> known good shader
            if (m == null || !hasTex || !hasCol)
            {
                Shader sh = null;
                for (int i = 0; i < FallbackShaders.Length && sh == null; i++) sh = Shader.Find(FallbackShaders[i]);
                if (sh != null)
                {
                    m = new Material(sh);
                    if (tex != null) m.mainTexture = tex;
                    for (int i = 0; i < ColProps.Length; i++)
                        if (m.HasProperty(ColProps[i])) { m.SetColor(ColProps[i], c); break; }
                    // Low glossiness is applied only on shaders that have the _Glossiness
                    // property.
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
                }
            }
            return m;
        }

        static void AddMesh(GameObject parent, Mesh m, Material mat, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        static Texture2D LoadTex(string file)
        {
            byte[] d = Plugin.Bytes(file);
            if (d == null) return null;
            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // decoded image. Mipmaps are enabled.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(t, d);
            return t;
        }
    }

    // Wavefront OBJ -> Unity Mesh (mirrored X, vertices shared)
    public static class Obj
    {
        /// <summary>
        /// Parses OBJ text into one Mesh per "o" object, keyed by object name; a later object with
        /// the same name replaces the earlier one. Positions, normals and UVs are stored in
        /// file-wide lists, because OBJ indices are global across objects.
        /// </summary>
        public static Dictionary<string, Mesh> Load(byte[] data)
        {
            var res = new Dictionary<string, Mesh>();
            if (data == null) return res;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var vT = new List<Vector3>();
            var nT = new List<Vector3>();
            var tT = new List<Vector2>();
            string name = null;
            List<Vector3> verts = null, norms = null;
            List<Vector2> uvs = null;
            List<int> tris = null;
            Dictionary<string, int> map = null;
            // Finishes the current object. It is skipped before the first "o" line and for objects
            // with no faces. File normals are used only when every vertex got one; otherwise
            // normals are recalculated.
            void Emit()
            {
                if (name != null && tris.Count > 0)
                {
                    var m = new Mesh();
                    m.name = name;
                    m.SetVertices(verts);
                    m.SetUVs(0, uvs);
                    m.SetTriangles(tris, 0);
                    if (norms.Count == verts.Count) m.SetNormals(norms);
                    else m.RecalculateNormals();
                    m.RecalculateBounds();
                    res[name] = m;
                }
            }
            // Splitting only on '\n' works for CRLF files too, because each line is trimmed before
            // use.
            string[] lines = System.Text.Encoding.UTF8.GetString(data).Split('\n');
            // The loop runs one step past the end and feeds a fake "o " line, so Emit also
            // finishes the last object.
            for (int l = 0; l <= lines.Length; l++)
            {
                string line = l < lines.Length ? lines[l].Trim() : "o ";
                if (line.StartsWith("o "))
                {
                    Emit();
                    name = line.Substring(2).Trim();
                    verts = new List<Vector3>(); norms = new List<Vector3>();
                    uvs = new List<Vector2>(); tris = new List<int>();
                    map = new Dictionary<string, int>();
                    continue;
                }
                var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than three tokens (blank lines, comments, "s", "usemtl") are
                // ignored.
                if (p.Length < 3) continue;
                // X is negated for positions and normals to mirror between the OBJ and Unity
                // coordinate systems.
                if (p[0] == "v") vT.Add(new Vector3(-float.Parse(p[1], ci), float.Parse(p[2], ci), float.Parse(p[3], ci)));
                else if (p[0] == "vn") nT.Add(new Vector3(-float.Parse(p[1], ci), float.Parse(p[2], ci), float.Parse(p[3], ci)));
                else if (p[0] == "vt") tT.Add(new Vector2(float.Parse(p[1], ci), float.Parse(p[2], ci)));
                else if (p[0] == "f" && name != null && p.Length >= 4)
                {
                    var idx = new int[p.Length - 1];
                    for (int i = 0; i < idx.Length; i++)
                    {
                        string key = p[i + 1];
                        int v;
                        // Vertices are shared by their exact "v/vt/vn" text. For example, "3/5/2"
                        // used by two faces becomes one vertex. Indices are read as 1-based
                        // positive numbers, and a corner without a UV gets (0, 0).
                        if (!map.TryGetValue(key, out v))
                        {
                            var f = key.Split('/');
                            v = verts.Count;
                            map[key] = v;
                            verts.Add(vT[int.Parse(f[0], ci) - 1]);
                            uvs.Add(f.Length > 1 && f[1].Length > 0 ? tT[int.Parse(f[1], ci) - 1] : Vector2.zero);
                            if (f.Length > 2 && f[2].Length > 0) norms.Add(nT[int.Parse(f[2], ci) - 1]);
                        }
                        idx[i] = v;
                    }
                    // The X axis was mirrored on read, which flips handedness, so the corners are
                    // stored as 0, 2, 1 to keep faces pointing outward. A polygon is split into a
                    // fan of such triangles from its first corner.
                    for (int k = 1; k + 1 < idx.Length; k++) { tris.Add(idx[0]); tris.Add(idx[k + 1]); tris.Add(idx[k]); }
                }
            }
            return res;
        }
    }

    // WAV -> AudioClip
    public static class Wav
    {
        /// <summary>
        /// Decodes an embedded WAV file as 16-bit PCM. Any parse error is logged and returns null.
        /// </summary>
        public static AudioClip Load(string file)
        {
            try
            {
                byte[] d = Plugin.Bytes(file);
                if (d == null) return null;
                // The channel count and sample rate are read at offsets 22 and 24, where a
                // standard header keeps its fmt fields.
                int ch = BitConverter.ToInt16(d, 22);
                int sr = BitConverter.ToInt32(d, 24);
                // Chunk walking starts at byte 12, right after the RIFF header. Each chunk has an
                // 8-byte header: a 4-byte id followed by a 4-byte size.
                int pos = 12, len = 0;
                // chunk loop
                while (pos < d.Length - 8)
                {
                    int sz = BitConverter.ToInt32(d, pos + 4);
                    bool data = d[pos] == 'd' && d[pos + 1] == 'a' && d[pos + 2] == 't' && d[pos + 3] == 'a';
                    if (data) { pos += 8; len = sz; break; }
                    pos += 8 + sz;
                }
                // If no data chunk was found, or its size runs past the end of the file,
                // everything from pos to the end is used as samples.
                if (len <= 0 || pos + len > d.Length) len = d.Length - pos;
                int n = len / 2;
                float[] s = new float[n];
                // Each 16-bit sample is scaled into about -1 to 1 by dividing by 32768.
                for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(d, pos + i * 2) / 32768f;
                // The clip length is given in frames, so the sample count is divided by the
                // channel count. For example, 88200 stereo samples make 44100 frames.
                AudioClip c = AudioClip.Create(file, n / ch, ch, sr, false);
                c.SetData(s, 0);
                return c;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("WAV error " + file + ": " + e.Message);
                return null;
            }
        }
    }

    // Procedural sound effects
    public static class Synth
    {
        /// <summary>
        /// Every generated clip is mono at this sample rate.
        /// </summary>
        const int SR = 44100;

        static AudioClip Make(string n, float[] d)
        {
            var c = AudioClip.Create(n, d.Length, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        // Rising tone (whistle)
        public static AudioClip Whistle(float secs)
        {
            int n = (int)(SR * secs);
            float[] d = new float[n];
            double ph = 0;
            // A fixed seed makes the noise, and so the whole clip, identical on every run.
            var rnd = new System.Random(1);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // The pitch rises from 1700 to 3700 Hz along t², so it climbs slowly at first. A
                // 140 Hz sine wobble is added on top. The phase is accumulated so the sweep has no
                // clicks.
                float f = Mathf.Lerp(1700f, 3700f, t * t) + 140f * Mathf.Sin(i * 0.011f);
                ph += 2 * Math.PI * f / SR;
                float s = (float)Math.Sin(ph);
                // sign·√|s| pushes the sine towards a square wave, which gives a harsher tone.
                s = Mathf.Sign(s) * Mathf.Sqrt(Mathf.Abs(s));
                // The amplitude ramps in over the first 4% of the clip. For a 2 s whistle, that is
                // 3528 samples (0.08 s).
                d[i] = (s * 0.45f + ((float)rnd.NextDouble() - 0.5f) * 0.18f) * Mathf.Min(1f, t * 25f);
            }
            return Make("pyro_whistle", d);
        }

        // Short falling chirp
        public static AudioClip Piu()
        {
            int n = (int)(SR * 0.9f);
            float[] d = new float[n];
            double ph = 0;
            var rnd = new System.Random(2);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // The frequency falls exponentially from 3400 Hz to 680 Hz (3400 × 0.2) by the
                // end.
                ph += 2 * Math.PI * (3400f * Mathf.Pow(0.2f, t)) / SR;
                float noise = ((float)rnd.NextDouble() - 0.5f) * 0.25f;
                // It fades in over the first 2.5% and fades out over the last third.
                d[i] = ((float)Math.Sin(ph) * 0.55f + noise) * Mathf.Min(1, t * 40f) * Mathf.Clamp01((1f - t) * 3f);
            }
            return Make("pyro_piu", d);
        }

        // jet engine
        public static AudioClip Jet()
        {
            int n = (int)(SR * 1.6f);
            float[] d = new float[n];
            float lp1 = 0, lp2 = 0;
            var rnd = new System.Random(4);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float w = (float)rnd.NextDouble() * 2f - 1f;
                // Two one-pole low-pass filters run on white noise. lp1 follows it quickly and lp2
                // slowly, so lp1 − lp2 keeps a middle band of hiss while lp2 adds a low rumble.
                lp1 += 0.5f * (w - lp1);
                lp2 += 0.03f * (w - lp2);
                float s = (lp1 - lp2) * 1.6f + lp2 * 2.5f + Mathf.Sin(i * 0.02f) * 0.25f;
                // After the fade-in over the first 1/60 of the clip and the fade-out over the last
                // third, the result is clamped to the valid −1 to 1 range.
                d[i] = Mathf.Clamp(s * Mathf.Min(1f, t * 60f) * Mathf.Clamp01((1f - t) * 3f), -1f, 1f);
            }
            return Make("pyro_jet", d);
        }
    }
}
