/*
 * Runs a held portal gun. When the local holder flips the item toggle, it raycasts from the main
 * camera (or from the item if there is no camera) up to d.Size. It then sends the end point,
 * normal, current colour and whether anything was hit to every client. RfShotRPC plays the shot,
 * opens the orange (slot 0) or blue (slot 1) portal on a hit or bursts on a miss, and flips the
 * colour so shots alternate. Net points at a live instance so portals can route object teleports
 * through RfTeleRPC. Update animates the claws, core spin and glow from the time since the last
 * shot.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using System.Linq;

namespace PyroOverdrive
{
    public class PyroRifter : MonoBehaviourPun
    {
        public int defIndex = -1;
        /// <summary>
        /// Set in Start, re-claimed in Update if it becomes null, and cleared in OnDestroy only by
        /// the instance it points to.
        /// </summary>
        public static PyroRifter Net;
        private static readonly Color Org = new Color(0.98f, 0.45f, 0.09f);
        private static readonly Color Blu = new Color(0.22f, 0.74f, 0.97f);
        private Def d;
        private ItemToggle toggle;
        private PhysGrabObject pgo;
        private Rigidbody rb;
        private AudioMixerGroup grp;
        private Transform vis, core;
        private Transform[] claws = new Transform[3];
        private Vector3[] clawDir = new Vector3[3];
        private Vector3 coreC, muzzle;
        private Material coreM, ringM;
        /// <summary>
        /// shotT starts high so the first press passes the 0.6 s gate and no firing animation plays
        /// on spawn.
        /// </summary>
        private float shotT = 9f, spin;
        private bool blue, lastToggle;

        void Start()
        {
            d = PyroUtil.Find(this, defIndex);
            if (d == null) return;
            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            rb = GetComponent<Rigidbody>();
            grp = PyroUtil.Group(this);
            vis = transform.Find("PyroVisual");
            if (vis == null) vis = transform;
            core = vis.Find("Core");
            coreC = PyroUtil.Center(vis, "Core", new Vector3(0f, 0f, 0.15f));
            muzzle = PyroUtil.Center(vis, "Muzzle", new Vector3(0f, 0f, 0.25f));
            for (int i = 0; i < 3; i++)
            {
                claws[i] = vis.Find("Claw_" + i);
                // Each claw's outward direction is taken in the x-y plane from the core centre,
                // with up as the fallback when a claw sits on the centre.
                Vector3 dir = PyroUtil.Center(vis, "Claw_" + i, coreC + Vector3.up * 0.08f) - coreC;
                dir.z = 0f;
                clawDir[i] = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
            }
            coreM = PyroUtil.Paint(vis, "Core", Org);
            ringM = PyroUtil.Paint(vis, "Ring", Org);
            PyroUtil.Off(vis, "Muzzle");
            if (toggle != null) lastToggle = toggle.toggleState;
            Net = this;
        }

        void Update()
        {
            if (d == null) return;
            float dt = Time.deltaTime;
            bool local = pgo != null && pgo.grabbedLocal;
            PyroUtil.Hold(pgo, 0.9f, -0.2f, true);
            if (Net == null) Net = this;
            bool state = toggle != null && toggle.toggleState;
            if (state != lastToggle)
            {
                lastToggle = state;
                // Unlike the launcher, the local holder decides when to fire, at most once per 0.6
                // s.
                if (local && shotT > 0.6f && !SemiFunc.RunIsShop())
                {
                    Camera mc = SemiFunc.MainCamera();
                    Vector3 ro = mc != null ? mc.transform.position : transform.position;
                    Vector3 rd = mc != null ? mc.transform.forward : transform.forward;
                    int mask = LayerMask.GetMask("Default", "StaticGrabObject");
                    // If neither layer exists the mask would be 0 and hit nothing, so every layer
                    // is used instead.
                    if (mask == 0) mask = ~0;
                    bool hit = PyroUtil.Ray(ro, rd, d.Size, transform, mask, out RaycastHit h);
                    Vector3 p = hit ? h.point : ro + rd * d.Size;
                    // On a miss the point sits at full range with a normal facing the shooter, and
                    // the false flag stops a portal from opening there.
                    Vector3 n = hit ? h.normal : -rd;
                    if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(RfShotRPC), RpcTarget.All, p, n, blue, hit);
                    else RfShotRPC(p, n, blue, hit);
                }
            }
            shotT += dt;
            // e rises from 0 to 1 over 0.08 s, then falls back to 0 by 0.58 s. For example, shotT
            // = 0.33 gives e = 0.5.
            float e = shotT < 0.08f ? shotT / 0.08f : Mathf.Clamp01(1f - (shotT - 0.08f) / 0.5f);
            for (int i = 0; i < 3; i++)
                if (claws[i] != null) claws[i].localPosition = clawDir[i] * (0.03f * e) + Vector3.forward * (0.02f * e);
            // The core spins at 140 degrees per second at rest and up to 1640 at the firing peak.
            spin += dt * (140f + 1500f * e);
            PyroUtil.Spin(core, coreC, Quaternion.AngleAxis(spin, Vector3.forward));
            Color c = blue ? Blu : Org;
            // g swings between 0.5 and 1 at rest and reaches up to 2 just after a shot, so colour
            // channels can exceed 1.
            float g = 0.75f + 0.25f * Mathf.Sin(Time.time * 5f) + e;
            if (coreM != null) coreM.color = new Color(c.r * g, c.g * g, c.b * g, 1f);
            if (ringM != null) ringM.color = new Color(c.r * g, c.g * g, c.b * g, 1f);
            if (local) PyroUtil.Info(blue ? "[E] BLUE PORTAL (EXIT)" : "[E] ORANGE PORTAL (ENTRANCE)", c);
        }

        [PunRPC]
        public void RfShotRPC(Vector3 p, Vector3 n, bool wasBlue, bool ok)
        {
            if (d == null) return;
            shotT = 0f;
            // Each client takes the sender's value and inverts it, so all of them alternate
            // colours in step.
            blue = !wasBlue;
            Color c = wasBlue ? Blu : Org;
            Vector3 m = vis.TransformPoint(muzzle);
            Fx.Sound(m, Snd.Get("rf_shot"), 1f, 3f, 70f, grp, wasBlue ? 1.12f : 1f);
            Fx.Flash(m, c, 5f, 9f);
            Fx.Ring(m, 1.3f);
            PyroBolt.Spawn(m, p, c);
            for (int i = -1; i <= 1; i += 2)
                Fx.Puffs(vis.TransformPoint(coreC + new Vector3(i * 0.08f, 0.02f, -0.12f)), 0.3f, 4, 0.8f, 0.9f);
            Fx.Sound(m, Snd.Get("lp_hot"), 0.5f, 1.5f, 20f, grp, 1.3f);
            // Recoil is applied only on the host, so the impulse is added once.
            if (rb != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                rb.AddForce(-transform.forward * 2.2f + Vector3.up * 0.6f, ForceMode.VelocityChange);
                rb.AddTorque(-transform.right * 2.5f, ForceMode.VelocityChange);
            }
            if (ok) PyroPortal.Open(wasBlue ? 1 : 0, p, n, c, grp);
            else Fx.Burst(p, c, 20, 3f, 0.4f, 0.08f, 3f);
        }

        [PunRPC]
        public void RfTeleRPC(int viewId, Vector3 pos, Quaternion rot)
        {
            PhotonView pv = PhotonView.Find(viewId);
            PhysGrabObject po = pv != null ? pv.GetComponent<PhysGrabObject>() : null;
            if (po != null) po.Teleport(pos, rot);
        }

        void OnDestroy()
        {
            if (Net == this) Net = null;
        }
    }
}
