/*
 * Keeps up to two linked portals, one per slot in P, and opening a slot destroys any portal
 * already there. Each portal grows in over 0.35 s, lives 120 s, then shrinks for 0.3 s and
 * destroys itself. Once the other slot is filled and this portal is 0.4 s old, it moves the local
 * player through each frame. On the host it also teleports loose grab objects and spawned enemies
 * to the other portal every 0.1 s. Static cooldowns keyed by instance id are shared by both
 * portals, so an arrival is not sent straight back.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;
using System.Linq;

namespace PyroOverdrive
{
    public class PyroPortal : MonoBehaviour
    {
        public static readonly PyroPortal[] P = new PyroPortal[2];

        /// <summary>
        /// Static, so the one-second player delay holds across both portals and the exit cannot
        /// throw the player straight back.
        /// </summary>
        private static float playerNext;
        private static readonly Dictionary<int, float> cool = new Dictionary<int, float>();
        private Vector3 n;
        private float t, tick, spin, w = 0.8f, h = 1.15f;
        private int slot;
        private Transform s1, s2;
        private Color col;
        private AudioMixerGroup grp;
        private bool closing;

        public static void Open(int slot, Vector3 p, Vector3 nrm, Color c, AudioMixerGroup grp)
        {
            if (P[slot] != null) Destroy(P[slot].gameObject);
            GameObject root = new GameObject("PyroPortal");
            root.transform.position = p + nrm * 0.05f;
            // For floor or ceiling normals, Vector3.up is nearly parallel to the look direction,
            // so forward serves as the up hint instead.
            root.transform.rotation = Quaternion.LookRotation(nrm, Mathf.Abs(nrm.y) > 0.7f ? Vector3.forward : Vector3.up);
            PyroPortal pp = root.AddComponent<PyroPortal>();
            pp.n = nrm;
            pp.col = c;
            pp.slot = slot;
            pp.grp = grp;
            // Floors and ceilings get a round 1 by 1 opening; walls get a 0.8 by 1.15 oval.
            if (Mathf.Abs(nrm.y) > 0.7f) { pp.w = 1f; pp.h = 1f; }
            Texture2D tex = PyroUtil.Tex("fx_portal.png");
            for (int i = 0; i < 2; i++)
            {
                Material m = new Material(Fx.Mat().shader);
                m.mainTexture = tex != null ? tex : Fx.Mat().mainTexture;
                m.color = i == 0 ? c : new Color(1f, 1f, 1f, 0.55f);
                GameObject g = Fx.Disc(root.transform.position, i == 0 ? 2f : 1.35f, m);
                g.transform.SetParent(root.transform, false);
                g.transform.localPosition = new Vector3(0f, 0f, i * 0.01f);
                if (i == 0) pp.s1 = g.transform;
                else pp.s2 = g.transform;
            }
            LineRenderer lr = Fx.Line(root.transform, c, 0.1f, 40, true, true);
            // The ring is a unit circle in local space, and the root's scale stretches it to the w
            // by h shape.
            for (int i = 0; i < 40; i++)
            {
                float a = i * Mathf.PI * 2f / 40f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
            }
            GameObject lg = new GameObject("PyroPortalLight");
            lg.transform.SetParent(root.transform, false);
            lg.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 6f;
            l.intensity = 3f;
            Fx.Loop(root.transform, Snd.Get("rf_loop"), 0.4f, 1.5f, 18f, grp);
            Fx.Sound(p, Snd.Get("rf_open"), 1f, 3f, 60f, grp, slot == 0 ? 1f : 1.15f);
            Fx.Burst(p + nrm * 0.2f, c, 50, 5f, 0.5f, 0.08f, 6f);
            root.transform.localScale = new Vector3(0.01f, 0.01f, 1f);
            P[slot] = pp;
        }

        bool Inside(Vector3 world, float depth)
        {
            // InverseTransformPoint applies the root's scale, so the unit-circle test matches the
            // stretched shape while depth stays in metres. On a full-size wall portal (x scale
            // 0.8), a point 0.7 m sideways maps to x = 0.875 and is inside; a point 0.9 m sideways
            // maps to 1.125 and is outside.
            Vector3 p = transform.InverseTransformPoint(world);
            return p.x * p.x + p.y * p.y <= 1f && Mathf.Abs(p.z) <= depth;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            spin += dt * 200f;
            // Closing starts only after t passes 120, so this term runs from 1 down to 0 over 0.3
            // s.
            float s = closing ? Mathf.Clamp01(1f - (t - 120f) / 0.3f) : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.35f));
            transform.localScale = new Vector3(Mathf.Max(0.01f, w * s), Mathf.Max(0.01f, h * s), 1f);
            if (s1 != null) s1.localRotation = Quaternion.AngleAxis(spin, Vector3.forward) * Quaternion.AngleAxis(-90f, Vector3.right);
            if (s2 != null) s2.localRotation = Quaternion.AngleAxis(-spin * 1.7f, Vector3.forward) * Quaternion.AngleAxis(-90f, Vector3.right);
            if (t > 120f)
            {
                closing = true;
                if (t > 120.3f) { Destroy(gameObject); return; }
            }
            PyroPortal o = P[1 - slot];
            if (o == null || t < 0.4f || closing) return;
            // Maps the direction into this portal (-n) onto the exit normal, so motion into this
            // surface leaves along o.n.
            Quaternion rot = Quaternion.FromToRotation(-n, o.n);
            PlayerController pc = PlayerController.instance;
            if (pc != null && pc.rb != null && Time.time > playerNext)
            {
                Vector3 fp = pc.col != null ? pc.col.bounds.center : pc.transform.position + Vector3.up * 0.5f;
                if (Inside(fp, 0.75f))
                {
                    playerNext = Time.time + 1f;
                    Vector3 v = rot * pc.rb.velocity;
                    // If the outward speed is under 2.5 m/s, 2.5 is added along the exit normal.
                    // For example, an outward speed of 1 becomes 3.5.
                    if (Vector3.Dot(v, o.n) < 2.5f) v += o.n * 2.5f;
                    Vector3 dest = o.transform.position + o.n * (Mathf.Abs(o.n.y) > 0.7f ? 1.1f : 0.8f);
                    // The whole player is shifted so the tested point lands on dest. The rigidbody
                    // position is set as well so physics agrees.
                    pc.transform.position += dest - fp;
                    pc.rb.position = pc.transform.position;
                    pc.rb.velocity = v;
                    pc.MoveForce(v.normalized, v.magnitude, 0.25f);
                    Fx.Sound(dest, Snd.Get("rf_tele"), 1f, 2f, 40f, grp);
                    Fx.Flash(dest, o.col, 5f, 7f);
                }
            }
            tick -= dt;
            if (tick > 0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            tick = 0.1f;
            int m = SemiFunc.LayerMaskGetPhysGrabObject();
            foreach (Collider c in Physics.OverlapSphere(transform.position, 1.3f, m, QueryTriggerInteraction.Ignore))
            {
                PhysGrabObject po = c.GetComponentInParent<PhysGrabObject>();
                // Held items, enemies and player parts are never teleported here.
                if (po == null || po.grabbed || po.rb == null) continue;
                if (po.GetComponentInParent<EnemyParent>() != null || po.GetComponentInParent<PlayerAvatar>() != null || po.GetComponent<PlayerTumble>() != null) continue;
                int id = po.GetInstanceID();
                if (cool.TryGetValue(id, out float u) && Time.time < u) continue;
                if (!Inside(po.rb.worldCenterOfMass, 0.45f)) continue;
                // Only objects moving into the portal faster than 0.2 m/s along -n pass, which
                // keeps arrivals from being caught on the way out.
                if (Vector3.Dot(po.rb.velocity, -n) < 0.2f) continue;
                cool[id] = Time.time + 1f;
                Vector3 dest = o.transform.position + o.n * 0.7f;
                Vector3 v2 = rot * po.rb.velocity;
                Quaternion rq = rot * po.transform.rotation;
                PhotonView pv = po.GetComponent<PhotonView>();
                // In multiplayer the teleport goes through the rifter's PhotonView, so every
                // client calls Teleport. The new velocity is still set only here on the host.
                if (SemiFunc.IsMultiplayer() && PyroRifter.Net != null && pv != null)
                    PyroRifter.Net.photonView.RPC(nameof(PyroRifter.RfTeleRPC), RpcTarget.All, pv.ViewID, dest, rq);
                else po.Teleport(dest, rq);
                po.rb.velocity = v2;
                Fx.Sound(dest, Snd.Get("rf_tele"), 0.8f, 2f, 40f, grp, 1.2f);
            }
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            for (int i = 0; i < ed.enemiesSpawned.Count; i++)
            {
                EnemyParent ep = ed.enemiesSpawned[i];
                Transform an = PyroUtil.Anchor(ep);
                if (an == null || !Inside(an.position, 1f)) continue;
                int id = ep.GetInstanceID();
                if (cool.TryGetValue(id, out float u) && Time.time < u) continue;
                Enemy e = ep.GetComponentInChildren<Enemy>(false);
                if (e == null) continue;
                // An enemy is moved only if a NavMesh point lies within 4 m of the PyroUtil.Ground
                // result for a spot 1.4 m out from the exit. If none is found, no cooldown is set
                // and the enemy is retried next tick.
                if (!UnityEngine.AI.NavMesh.SamplePosition(PyroUtil.Ground(o.transform.position + o.n * 1.4f), out UnityEngine.AI.NavMeshHit nh, 4f, UnityEngine.AI.NavMesh.AllAreas)) continue;
                cool[id] = Time.time + 2.5f;
                e.EnemyTeleported(nh.position);
                Fx.Sound(nh.position, Snd.Get("rf_tele"), 1f, 2f, 40f, grp, 0.8f);
            }
        }
    }
}
