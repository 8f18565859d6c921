/*
 * Provides stateless helpers shared by the mod's items: physics raycasts, enemy lookups,
 * recolouring and pivoting of model parts, grab overrides, charge timing and audio mixer routing.
 * Several helpers read non-public game fields by reflection, cache the FieldInfo in static fields,
 * and fall back to false or null when the field is missing or the read throws. Textures are cached
 * by file name, and the raycast buffer is one static array reused by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using PhotonView = Photon.Pun.PhotonView;

namespace PyroOverdrive
{
    // all-purpose helpers (ray, grabbed hold, materials, clock, etc.).
    public static class PyroUtil
    {
        /// <summary>
        /// Shared by every Ray call. Only the first 32 hits of a cast are examined.
        /// </summary>
        private static readonly RaycastHit[] buf = new RaycastHit[32];

        /// <summary>
        /// Returns the nearest hit that is not part of self and not on a player avatar or
        /// controller, skipping triggers. The hit list is filtered by hand because RaycastNonAlloc
        /// returns hits in no set order.
        /// </summary>
        public static bool Ray(Vector3 origin, Vector3 dir, float max, Transform self, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            float d = float.MaxValue;
            bool found = false;
            int n = Physics.RaycastNonAlloc(origin, dir, buf, max, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider cc = buf[i].collider;
                if (cc == null || buf[i].distance >= d) continue;
                if (self != null && cc.transform.IsChildOf(self)) continue;
                if (cc.GetComponentInParent<PlayerAvatar>() != null || cc.GetComponentInParent<PlayerController>() != null) continue;
                d = buf[i].distance; best = buf[i]; found = true;
            }
            return found;
        }

        public static EnemyHealth Health(Component c)
        {
            if (c == null) return null;
            EnemyParent p = c.GetComponentInParent<EnemyParent>();
            // Goes up to the enemy root and then searches down, including inactive children,
            // because the health component need not be an ancestor of the collider that was hit.
            return p == null ? null : p.GetComponentInChildren<EnemyHealth>(true);
        }

        private static FieldInfo fRoom, fTruck;
        public static bool InTruck(PhysGrabObject pgo)
        {
            try
            {
                if (pgo == null) return false;
                BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                if (fRoom == null) { fRoom = typeof(PhysGrabObject).GetField("roomVolumeCheck", all); }
                if (fTruck == null) { fTruck = typeof(RoomVolumeCheck).GetField("inTruck", all); }
                // Any missing field, null check object or reflection exception gives false, so a
                // game update that renames these fields turns truck detection off instead of
                // throwing.
                if (fRoom == null || fTruck == null) return false;
                object o = fRoom.GetValue(pgo);
                return o != null && (bool)fTruck.GetValue(o);
            }
            catch (Exception) { return false; }
        }

        // paint a sub-part (child name)
        public static Material Paint(Transform vis, string name, Color c)
        {
            Transform p = vis != null ? vis.Find(name) : null;
            MeshRenderer r = p != null ? p.GetComponent<MeshRenderer>() : null;
            if (r == null) return null;
            // Each call makes a new material with a white texture, so the colour shows unshaded by
            // any previous texture. It is set as sharedMaterial on that one renderer. Returns null
            // when the child or its MeshRenderer is absent.
            Material m = new Material(Fx.Mat().shader);
            m.mainTexture = Texture2D.whiteTexture; m.color = c;
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return m;
        }

        public static Vector3 Center(Transform vis, string name, Vector3 fallback)
        {
            Transform p = vis != null ? vis.Find(name) : null;
            MeshFilter f = p != null ? p.GetComponent<MeshFilter>() : null;
            // The result is in the mesh's own local space, not world space.
            if (f != null && f.sharedMesh != null) return f.sharedMesh.bounds.center;
            return fallback;
        }

        public static void Info(string msg, Color c)
        {
            try { if (ItemInfoExtraUI.instance != null) ItemInfoExtraUI.instance.ItemInfoText(msg, c); }
            catch (Exception) { }
        }

        private static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        public static Texture2D Tex(string file)
        {
            Texture2D t;
            // The t != null check catches a cached texture that Unity has already destroyed and
            // reloads it. A file that returns no bytes is not cached, so it is tried again on the
            // next call.
            if (texCache.TryGetValue(file, out t) && t != null) return t;
            byte[] b = Plugin.Bytes(file);
            if (b == null) return null;
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            t.LoadImage(b);
            t.wrapMode = TextureWrapMode.Clamp;
            texCache[file] = t;
            return t;
        }

        public static Material PaintTex(Transform vis, string name, Texture2D tex, Color c)
        {
            Material m = Paint(vis, name, c);
            if (m != null && tex != null) m.mainTexture = tex;
            return m;
        }

        private static FieldInfo fNoVis, fTarget;
        public static IList NoVision()
        {
            if (EnemyDirector.instance == null) return null;
            if (fNoVis == null) { fNoVis = typeof(EnemyDirector).GetField("debugNoVision", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
            // Returns null when there is no director, when the field is missing, or when its value
            // is not an IList.
            return fNoVis == null ? null : fNoVis.GetValue(EnemyDirector.instance) as IList;
        }

        public static PlayerAvatar Target(Enemy en)
        {
            try
            {
                if (fTarget == null) { fTarget = typeof(Enemy).GetField("TargetPlayerAvatar", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
                return fTarget == null ? null : fTarget.GetValue(en) as PlayerAvatar;
            }
            catch (Exception) { return null; }
        }

        public static void Hold(PhysGrabObject pgo, float dist, float vert, bool stiff)
        {
            if (pgo == null || !pgo.grabbed) return;
            // The grab distance is overridden only on the client that holds the object. The
            // rotation, height and torque overrides below run only on the master client or in
            // single player.
            if (pgo.grabbedLocal && PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDistance(dist);
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            pgo.TurnXYZ(Quaternion.identity, Quaternion.identity, Quaternion.identity);
            pgo.OverrideGrabVerticalPosition(vert);
            if (stiff) { pgo.OverrideTorqueStrength(12f, 0.1f); pgo.OverrideAngularDrag(20f, 0.1f); }
            else { pgo.OverrideTorqueStrengthX(2f, 0.1f); }
        }

        // spin art child around a pivot (local-space coords)
        public static void Spin(Transform t, Vector3 pivot, Quaternion q)
        {
            if (t == null) return;
            t.localRotation = q;
            // Rotates about pivot instead of the origin, assuming the rest position is zero. For
            // example, pivot (0,1,0) with a 180° turn about Z gives q * pivot = (0,-1,0) and
            // position (0,2,0), so the pivot point stays at (0,1,0).
            t.localPosition = pivot - q * pivot;
        }

        public static void Off(Transform vis, string name)
        {
            // Unlike Paint, vis must not be null here.
            Transform t = vis.Find(name);
            if (t != null) t.gameObject.SetActive(false);
        }

        public static Def Find(Component c, int idx)
        {
            // A valid index wins. Otherwise the first definition whose "Item <Name>" appears in
            // the object's name is used, and null is returned only after a logged warning.
            if (idx >= 0 && idx < Plugin.Defs.Length) return Plugin.Defs[idx];
            for (int i = 0; i < Plugin.Defs.Length; i++)
                if (c.name.Contains("Item " + Plugin.Defs[i].Name)) return Plugin.Defs[i];
            Plugin.Log.LogWarning("Pyro item without definition: " + c.name);
            return null;
        }

        // charge regen; in-truck state polled every 0.5 s, triple rate in the truck
        public static int Recharge(ref float charge, ref float truckT, ref bool inTruck, PhysGrabObject pgo,
            float total, float dt)
        {
            truckT -= dt;
            // The reflection-based truck check runs at most every 0.5 s of accumulated dt instead
            // of every frame.
            if (truckT <= 0f) { truckT = 0.5f; inTruck = InTruck(pgo); }
            float mul = inTruck ? 3f : 1f;
            // A full recharge takes total seconds outside the truck, with a minimum of 5, and
            // total / 3 inside. For example, with total 60, in the truck, at charge 0.5: the
            // return value is ceil(0.5 * 60 / 3) = 10 seconds, and a 0.02 s frame adds 0.001 of
            // charge.
            total = Mathf.Max(5f, total);
            charge = Mathf.Min(1f, charge + dt / total * mul);
            return Mathf.CeilToInt((1f - charge) * total / mul); // secs until full
        }

        public static string Clock(int secs)
        {
            int m = secs / 60;
            // Formats as MM:SS. For example 125 gives "02:05", and minutes above 99 just print
            // more digits.
            return m.ToString("00") + ":" + (secs % 60).ToString("00");
        }

        // an enemy's rigidbody transform (fallback: the Enemy component's)
        public static Transform Anchor(EnemyParent ep)
        {
            if (ep == null) return null;
            // Only active children are searched. Without an active Enemy the result is null even
            // if a rigidbody exists.
            Enemy e = ep.GetComponentInChildren<Enemy>(false);
            if (e == null) return null;
            EnemyRigidbody r = ep.GetComponentInChildren<EnemyRigidbody>(false);
            return r != null ? r.transform : e.transform;
        }

        // snap a point to the ground below/at it (Default and
        // StaticGrabObject layers; unchanged on a miss)
        public static Vector3 Ground(Vector3 p)
        {
            int mask = LayerMask.GetMask("Default", "StaticGrabObject");
            // GetMask returns 0 when neither layer name exists, and a zero mask would hit nothing,
            // so every layer is used instead.
            if (mask == 0) mask = ~0; // missing layer names -> any ground
            RaycastHit h;
            // The ray starts 0.6 above the point, so a point slightly below a floor still lands on
            // top of it. Ray also skips players, so a point is never snapped onto one.
            if (!Ray(p + Vector3.up * 0.6f, Vector3.down, 30f, null, mask, out h)) return p;
            return h.point;
        }

        // mixer group: take it from any AudioSource on the component,
        // else keep the cached one
        public static AudioMixerGroup Group(Component c)
        {
            AudioSource[] all = c.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // The first source with a group overwrites the shared Fx.Grp. If none has one,
                // whatever Fx.Grp already held is returned, which may be null.
                if (all[i].outputAudioMixerGroup != null) { Fx.Grp = all[i].outputAudioMixerGroup; break; }
            }
            return Fx.Grp;
        }
    }
}
