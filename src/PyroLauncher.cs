/*
 * Drives a held grenade launcher. On the host, each flip of the item toggle either fires, if ammo
 * remains, or starts a reload. The choice is sent by RPC to all clients in multiplayer, or the RPC
 * method is called directly in singleplayer. The RPCs set shared state on each client: ammo,
 * cooldown, drum spin target and reload timer. Update animates from that state: the drum turns per
 * shot and swings out while reloading, the bipod unfolds while the launcher is grabbed, and the
 * local holder sees a status line.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Linq;

namespace PyroOverdrive
{
    public class PyroLauncher : MonoBehaviourPun
    {
        public int defIndex = -1;
        private Def d;
        private ItemToggle toggle;
        private PhysGrabObject pgo;
        private Rigidbody rb;
        private ParticleScriptExplosion pse;
        private AudioMixerGroup grp;
        private Transform vis, drum, bipod;
        private Vector3 drumC, hinge, bipodP, muzzle;
        private Mesh nadeMesh;
        private Material nadeMat;
        private int ammo = 6;
        /// <summary>
        /// A negative reloadT means no reload is running. spinT starts at 1 so the drum rests at
        /// its target and no click sounds on spawn.
        /// </summary>
        private float spinT = 1f, spinFrom, spinTo, coolT, reloadT = -1f, bipK;
        private bool clicked = true, lastToggle, shells, snap;

        void Start()
        {
            d = PyroUtil.Find(this, defIndex);
            if (d == null) return;
            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            rb = GetComponent<Rigidbody>();
            grp = PyroUtil.Group(this);
            pse = GetComponent<ParticleScriptExplosion>();
            if (pse == null) pse = GetComponentInChildren<ParticleScriptExplosion>(true);
            vis = transform.Find("PyroVisual");
            if (vis == null) vis = transform;
            drum = vis.Find("Drum");
            bipod = vis.Find("Bipod");
            // The launcher always holds at least one round, even if d.Shots is zero or negative.
            ammo = Mathf.Max(1, d.Shots);
            drumC = PyroUtil.Center(vis, "Drum", new Vector3(0f, -0.017f, 0.023f));
            hinge = PyroUtil.Center(vis, "Drum_Hinge", drumC + new Vector3(-0.062f, -0.05f, 0f));
            bipodP = PyroUtil.Center(vis, "Bipod_Pivot", new Vector3(0f, -0.03f, 0.300f));
            muzzle = PyroUtil.Center(vis, "Muzzle", new Vector3(0f, 0.03f, 0.475f));
            // The Grenade child's mesh and material are kept for fired grenades, and the child
            // itself is hidden.
            Transform n = vis.Find("Grenade");
            if (n != null)
            {
                MeshFilter f = n.GetComponent<MeshFilter>();
                MeshRenderer r = n.GetComponent<MeshRenderer>();
                if (f != null) nadeMesh = f.sharedMesh;
                if (r != null) nadeMat = r.sharedMaterial;
                n.gameObject.SetActive(false);
            }
            PyroUtil.Off(vis, "Drum_Hinge");
            PyroUtil.Off(vis, "Bipod_Pivot");
            PyroUtil.Off(vis, "Muzzle");
            // Seeding lastToggle keeps an already-set toggle from counting as a flip on the first
            // frame.
            if (toggle != null) lastToggle = toggle.toggleState;
        }

        void Update()
        {
            if (d == null) return;
            float dt = Time.deltaTime;
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            bool grabbed = pgo != null && pgo.grabbed;
            bool local = pgo != null && pgo.grabbedLocal;
            PyroUtil.Hold(pgo, 1f, -0.25f, true);
            coolT -= dt;
            bool state = toggle != null && toggle.toggleState;
            if (state != lastToggle)
            {
                lastToggle = state;
                // Only the host acts, and only when the launcher is grabbed, no reload is running,
                // the 0.55 s cooldown from LnFireRPC has passed and the run is not in the shop.
                if (host && grabbed && reloadT < 0f && coolT <= 0f && !SemiFunc.RunIsShop())
                {
                    if (ammo <= 0)
                    {
                        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(LnReloadRPC), RpcTarget.All);
                        else LnReloadRPC();
                    }
                    else
                    {
                        Vector3 pos = vis.TransformPoint(muzzle);
                        Vector3 dir = transform.forward;
                        // The remaining count is computed once here and sent, so every client sets
                        // the same ammo value instead of decrementing its own.
                        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(LnFireRPC), RpcTarget.All, pos, dir, ammo - 1);
                        else LnFireRPC(pos, dir, ammo - 1);
                    }
                }
            }
            // After a shot spinT restarts at -0.4. At this rate it takes 0.088 s to reach 0,
            // during which the clamped drum stays still. It then turns for 0.22 s and clicks when
            // spinT reaches 1.
            spinT += dt / 0.22f;
            if (!clicked && spinT >= 1f)
            {
                clicked = true;
                Fx.Sound(transform.position, Snd.Get("gl_click"), 1f, 1.5f, 25f, grp, 1f, transform);
            }
            float k = 0f;
            if (reloadT >= 0f)
            {
                reloadT += dt;
                // k ramps from 0 to 1 over the first 0.35 s, holds, then falls from 2.2 s to 2.5
                // s. For example, reloadT 2.35 gives k = 0.5.
                k = reloadT < 0.35f ? reloadT / 0.35f : reloadT > 2.2f ? Mathf.Clamp01(1f - (reloadT - 2.2f) / 0.3f) : 1f;
                if (!shells && reloadT > 0.5f)
                {
                    shells = true;
                    Vector3 pp = vis.TransformPoint(drumC);
                    Fx.Debris(pp, new Color(0.78f, 0.6f, 0.25f), 6, 1.5f, 0.07f, 1.6f, true);
                    Fx.Sound(pp, Snd.Get("gl_shells"), 1f, 1.5f, 25f, grp);
                }
                if (!snap && reloadT > 2.25f)
                {
                    snap = true;
                    Fx.Sound(transform.position, Snd.Get("gl_click"), 1f, 1.5f, 25f, grp, 0.75f, transform);
                }
                if (reloadT >= 2.6f) { reloadT = -1f; ammo = Mathf.Max(1, d.Shots); }
            }
            if (drum != null)
            {
                float dAng = Mathf.Lerp(spinFrom, spinTo, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(spinT)));
                // sp spins the drum about its own centre. Adding drumC - sp*drumC cancels the
                // drift caused by rotating about the local origin. op then swings the whole drum
                // up to 70 degrees about the hinge. With k = 0, op is the identity and the drum
                // only spins.
                Quaternion sp = Quaternion.AngleAxis(dAng, Vector3.forward);
                Quaternion op = Quaternion.AngleAxis(-70f * Mathf.SmoothStep(0f, 1f, k), Vector3.forward);
                drum.localRotation = op * sp;
                drum.localPosition = hinge + (op * (drumC - sp * drumC - hinge));
            }
            // At 3 per second the bipod takes about a third of a second to fold fully in or out.
            bipK = Mathf.MoveTowards(bipK, grabbed ? 1f : 0f, dt * 3f);
            PyroUtil.Spin(bipod, bipodP, Quaternion.AngleAxis(80f * Mathf.SmoothStep(0f, 1f, bipK), Vector3.right));
            if (local)
                PyroUtil.Info(reloadT >= 0f ? "RELOADING..." : (ammo <= 0 ? "EMPTY - [E] RELOAD" : "40MM  " + ammo + " / " + Mathf.Max(1, d.Shots) + "  [E] FIRE"), ammo <= 0 ? new Color(1f, 0.3f, 0.2f) : d.Col);
        }

        [PunRPC]
        public void LnFireRPC(Vector3 pos, Vector3 dir, int left)
        {
            if (d == null) return;
            ammo = left;
            coolT = 0.55f;
            // Each shot adds another 60 degree turn from the previous target. Resetting clicked
            // re-arms the click in Update.
            spinFrom = spinTo;
            spinTo += 60f;
            spinT = -0.4f;
            clicked = false;
            Fx.Sound(pos, Snd.Get("gl_fire"), 1f, 5f, 120f, grp, UnityEngine.Random.Range(0.95f, 1.05f));
            Fx.Flash(pos + dir * 0.2f, new Color(1f, 0.75f, 0.4f), 6f, 12f);
            Fx.Burst(pos, new Color(1f, 0.85f, 0.5f), 40, 7f, 0.25f, 0.06f);
            Fx.Streaks(pos, new Color(1f, 0.9f, 0.6f), new Color(1f, 0.4f, 0.1f), 30, 14f, 0.25f, 0.2f);
            Fx.Puffs(pos + dir * 0.35f, 0.55f, 7, 0.45f, 1.3f);
            PyroShake.Kick(pos, 2.6f);
            PyroNade.Spawn(pos + dir * 0.15f, dir, nadeMesh, nadeMat, d, pse, transform, grp);
            // Recoil is applied only on the host, so the impulse is added once.
            if (rb != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                rb.AddForce(-dir * 3f + Vector3.up * 1.2f, ForceMode.VelocityChange);
                rb.AddTorque(-transform.right * 4f, ForceMode.VelocityChange);
            }
        }

        [PunRPC]
        public void LnReloadRPC()
        {
            // A second reload call during a reload is ignored, so the timer and the shell and snap
            // flags are not reset.
            if (d == null || reloadT >= 0f) return;
            reloadT = 0f;
            shells = false;
            snap = false;
            Fx.Sound(transform.position, Snd.Get("gl_reload"), 1f, 1.5f, 30f, grp, 1f, transform);
        }
    }
}
