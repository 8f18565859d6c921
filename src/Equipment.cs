/*
 * Three held gadgets share one cycle: a full charge lets the local holder flip the item's toggle,
 * which sends an RPC to every client that sets an active timer, empties the charge and spawns a
 * dome effect at the item. PyroClock shows a clock face set from local time, and its effect is a
 * PyroStasis dome that stops the animators of enemies inside its radius and, on the master or in
 * single player, calls Freeze on them. PyroOrb's effect is a PyroShield dome that keeps each
 * client's own player invincible and lets the master push enemies out past the edge. The shield
 * reports each push through the orb held in the static PyroOrb.Net, which replays the hit effect
 * on all clients. Both items recharge through PyroUtil.Recharge with Plugin.DomeCool, and both
 * domes last for Plugin.DomeTime, with a minimum of 3 seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace PyroOverdrive
{
    // PYRO-CLOCK ----------------------------------------------------------

    public class PyroClock : MonoBehaviourPun
    {
        /// <summary>
        /// Index passed to PyroUtil.Find in Start. If no Def comes back, Start, Update and CkRPC
        /// all return at once and the item does nothing.
        /// </summary>
        public int defIndex = -1;
        private Def d;
        private ItemToggle toggle;
        private PhysGrabObject pgo;
        private UnityEngine.Audio.AudioMixerGroup grp;
        private Transform vis, lid, hH, hM, hS, gA, gB;
        private Vector3 hinge, dial, pA, pB;
        /// <summary>
        /// Runs from 0 to 1 and starts full, so the item can be used at once. Being ready also
        /// needs the active timer to have run out.
        /// </summary>
        private float charge = 1f;
        private float truckT, activeT, lidK;
        private float secA, gearA, tickT;
        private bool lastToggle, inTruck;

        void Start()
        {
            d = PyroUtil.Find(this, defIndex);
            if (d == null) return;
            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            grp = PyroUtil.Group(this);
            vis = transform.Find("PyroVisual");
            if (vis == null) vis = transform;
            lid = vis.Find("Lid");
            hH = vis.Find("Hand_Hour");
            hM = vis.Find("Hand_Min");
            hS = vis.Find("Hand_Sec");
            gA = vis.Find("Gear_A");
            gB = vis.Find("Gear_B");
            hinge = PyroUtil.Center(vis, "Lid_Hinge", new Vector3(-0.073f, 0f, -0.0145f));
            dial = PyroUtil.Center(vis, "Dial_Center", new Vector3(0f, 0f, -0.013f));
            pA = PyroUtil.Center(vis, "Gear_A", new Vector3(-0.016f, -0.030f, -0.0125f));
            pB = PyroUtil.Center(vis, "Gear_B", new Vector3(0.016f, -0.036f, -0.0125f));
            PyroUtil.Off(vis, "Lid_Hinge"); PyroUtil.Off(vis, "Dial_Center");
            DateTime n = DateTime.Now;
            // Second-hand angle in degrees since twelve o'clock. At 3:25:10 this gives
            // (10800+1500+10)*6 = 73860°. That is 60° on the dial, which is 10 seconds.
            secA = ((n.Hour % 12) * 3600 + n.Minute * 60 + n.Second) * 6f;
            // Seeds the edge detector so the toggle state at spawn is not read as a press.
            if (toggle != null) lastToggle = toggle.toggleState;
        }

        void Update()
        {
            if (d == null) return;
            float dt = Time.deltaTime;
            bool holder = pgo != null && pgo.grabbedLocal;
            bool anyhold = pgo != null && pgo.grabbed;
            // Taken before this frame's timers change, so a stasis that ends this frame cannot be
            // retriggered on the same frame.
            bool ready = charge >= 1f && activeT <= 0f;
            PyroUtil.Hold(pgo, 0.7f, -0.15f, false);

            // While active, the hands spin backwards at 2160°/s (six clock-minutes per second) and
            // the ticking and recharging pause.
            if (activeT > 0f)
            {
                activeT -= dt;
                secA -= dt * 2160f; gearA -= dt * 400f;
                if (activeT <= 0f) charge = 0f;
            }
            else
            {
                tickT += dt;
                // Subtracting 1 rather than zeroing keeps the leftover time, so ticks stay one
                // second apart. Each tick moves the second hand one second (6°) and the gears 15°.
                // The tick is only heard while someone holds the clock.
                if (tickT >= 1f) { tickT -= 1f; secA += 6f; gearA += 15f; if (anyhold) Fx.Sound(transform.position, Snd.Get("ck_tick"), 0.45f, 0.5f, 6f, grp, 1f, transform); }
                if (charge < 1f)
                {
                    // The ready chime plays on the frame the charge reaches 1, provided Recharge's
                    // returned value is not positive.
                    int tt = PyroUtil.Recharge(ref charge, ref truckT, ref inTruck, pgo, Plugin.DomeCool.Value, dt);
                    if (tt <= 0 && charge >= 1f) Fx.Sound(transform.position, Snd.Get("ol_ready"), 1f, 1.5f, 20f, grp, 1.3f, transform);
                }
            }

            // The lid aims for 130° while active, 100° while held and 0° otherwise. It opens fast
            // while active, so 0° to 130° takes about 0.14 s at 900°/s.
            lidK = Mathf.MoveTowards(lidK, activeT > 0f ? 130f : (anyhold ? 100f : 0f), dt * (activeT > 0f ? 900f : 300f));
            PyroUtil.Spin(lid, hinge, Quaternion.AngleAxis(lidK, Vector3.up));
            float sa = secA;
            PyroUtil.Spin(hS, dial, Quaternion.AngleAxis(sa, Vector3.forward));
            // The minute hand turns 1/60 and the hour hand 1/720 of the second hand's angle, the
            // usual clock ratios.
            PyroUtil.Spin(hM, dial, Quaternion.AngleAxis(sa / 60f, Vector3.forward));
            PyroUtil.Spin(hH, dial, Quaternion.AngleAxis(sa / 720f, Vector3.forward));
            PyroUtil.Spin(gA, pA, Quaternion.AngleAxis(gearA, Vector3.forward));
            // Gear B turns the other way, 1.4 times as fast, so the pair looks meshed.
            PyroUtil.Spin(gB, pB, Quaternion.AngleAxis(-gearA * 1.4f, Vector3.forward));

            bool ts = toggle != null && toggle.toggleState;
            // Any flip of toggleState counts as a press, in either direction. Only the client
            // whose player holds the item sends the activation. RpcTarget.All includes the sender,
            // so this client also runs it.
            if (ts != lastToggle)
            {
                lastToggle = ts;
                if (holder && ready && !SemiFunc.RunIsShop())
                {
                    if (SemiFunc.IsMultiplayer()) photonView.RPC("CkRPC", RpcTarget.All, transform.position);
                    else CkRPC(transform.position);
                }
            }

            if (holder)
            {
                if (activeT > 0f) PyroUtil.Info("STASIS " + Mathf.CeilToInt(activeT) + "s", d.Col);
                else if (ready) PyroUtil.Info(SemiFunc.RunIsShop() ? "NOT IN THE SHOP" : "READY - [E] TIME STASIS", d.Col);
                else PyroUtil.Info("REWINDING " + PyroUtil.Clock(Mathf.CeilToInt((1f - charge) * Mathf.Max(5f, Plugin.DomeCool.Value) / (inTruck ? 3f : 1f))), new Color(0.6f, 0.5f, 0.3f));
            }
        }

        [PunRPC]
        public void CkRPC(Vector3 pos)
        {
            if (d == null) return;
            // Runs on every client, so each client sets its own timer and spawns its own local
            // stasis dome.
            activeT = Mathf.Max(3f, Plugin.DomeTime.Value);
            charge = 0f;
            Fx.Sound(pos, Snd.Get("ck_bell"), 1f, 4f, 120f, grp);
            PyroStasis.Begin(pos, d.Size, activeT, grp);
        }
    }

    public class PyroStasis : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1f, 0.72f, 0.2f);

        /// <summary>
        /// The dome is placed on the ground below pos. Both shells start at 0.01 scale and Update
        /// grows them to radius r. The light sits 2 m up and reaches 1.2 r.
        /// </summary>
        public static void Begin(Vector3 pos, float r, float life, UnityEngine.Audio.AudioMixerGroup grp)
        {
            Vector3 g = PyroUtil.Ground(pos);
            GameObject go = new GameObject("PyroStasis");
            go.transform.position = g;
            PyroStasis s = go.AddComponent<PyroStasis>();
            s.r = r; s.life = life; s.grp = grp;
            Texture2D tex = PyroUtil.Tex("fx_stasis.png");
            s.d1 = Fx.Dome(go.transform, tex, new Color(Gold.r, Gold.g, Gold.b, 0.35f), 6, 3, out s.m1);
            s.d2 = Fx.Dome(go.transform, tex, new Color(1f, 1f, 1f, 0.15f), 4, 2, out s.m2);
            s.d1.localScale = Vector3.one * 0.01f;
            s.d2.localScale = Vector3.one * 0.01f;
            GameObject lo = new GameObject("PyroStasisLight");
            lo.transform.SetParent(go.transform, false);
            lo.transform.localPosition = Vector3.up * 2f;
            s.l = lo.AddComponent<Light>();
            s.l.type = LightType.Point;
            s.l.color = Gold;
            s.l.range = r * 1.2f;
            s.l.intensity = 2f;
            s.hb = Fx.Loop(go.transform, Snd.Get("ck_heart"), 0.8f, 3f, r * 3f, grp);
            Fx.Flash(pos, Gold, r, 8f);
            Fx.Burst(pos, Gold, 80, 9f, 0.6f, 0.1f, 0f);
            PyroShake.Kick(pos, 3.0f);
            PyroWave.Spawn(g + Vector3.up * 0.1f, 0.5f, r, 0.8f, Gold, 0.5f);
        }

        private float r, life, t, tick;
        /// <summary>
        /// Starts at -1 so the first frame, where beat 0 is computed, already spawns a wave.
        /// </summary>
        private int beat = -1;
        private bool ended;
        private Material m1, m2;
        private Transform d1, d2;
        private Light l;
        private UnityEngine.Audio.AudioMixerGroup grp;
        private AudioSource hb;
        /// <summary>
        /// Enemies already handled, so each enemy is caught once per dome.
        /// </summary>
        private readonly List<EnemyParent> frozen = new List<EnemyParent>();
        /// <summary>
        /// Each animator's speed from before it was frozen, restored by Release.
        /// </summary>
        private readonly Dictionary<Animator, float> anims = new Dictionary<Animator, float>();

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            float grow = t < life ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.6f)) : Mathf.Clamp01(1f - (t - life) / 0.45f);
            float ph = t % 1.4f;
            // Heartbeat with a 1.4 s period: a main beat decays from 1, and a second beat 0.28 s
            // later adds 0.6. At ph=0.28, P = e^-1.96 + 0.6 ≈ 0.74. The dome swells by up to 2.5%
            // and the alpha and light brighten with it.
            float P = Mathf.Exp(-ph * 7f) + (ph > 0.28f ? 0.6f * Mathf.Exp(-(ph - 0.28f) * 7f) : 0f);
            float sz = r * grow * (1f + 0.025f * P);
            if (d1 != null) { d1.localScale = Vector3.one * Mathf.Max(0.01f, sz); d1.localRotation = Quaternion.AngleAxis(t * 8f, Vector3.up); }
            if (d2 != null) { d2.localScale = Vector3.one * Mathf.Max(0.01f, sz * 0.97f); d2.localRotation = Quaternion.AngleAxis(-t * 13f, Vector3.up); }
            if (m1 != null) m1.color = new Color(Gold.r, Gold.g, Gold.b, 0.22f + 0.25f * P);
            if (m2 != null) m2.color = new Color(1f, 1f, 1f, 0.08f + 0.22f * P);
            if (l != null) l.intensity = (1.2f + 2f * P) * grow;
            // One wave per 1.4 s beat, only while the dome is alive.
            int b = Mathf.FloorToInt(t / 1.4f);
            if (b != beat && t < life)
            {
                beat = b;
                PyroWave.Spawn(transform.position + Vector3.up * 0.15f, r * 0.15f, r, 1.1f, new Color(1f, 1f, 1f, 0.8f), 0.25f);
            }

            if (t < life)
            {
                tick -= dt;
                // tick starts at 0, so the first scan happens on the first frame, then every 0.2
                // s.
                if (tick <= 0f) { tick = 0.2f; Scan(); }
            }
            else if (!ended)
            {
                // The flag makes the release, the heartbeat stop and the end sound happen once.
                // The dome then shrinks for 0.45 s before the object is destroyed.
                ended = true;
                Release();
                if (hb != null) hb.Stop();
                Fx.Sound(transform.position, Snd.Get("ck_end"), 1f, 4f, 120f, grp);
            }

            if (t >= life + 0.45f)
            {
                Vector3 e = transform.position + Vector3.up;
                Fx.Flash(e, Color.white, r, 10f);
                Fx.Ring(e, r * 0.4f);
                Fx.Burst(e, Gold, 60, 6f, 0.5f, 0.08f, 0f);
                PyroShake.Kick(e, 3.5f);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Enemies that walk in during the dome's life are caught on a later scan. Caught enemies
        /// stay frozen until Release, even if they leave the radius.
        /// </summary>
        void Scan()
        {
            EnemyDirector d = EnemyDirector.instance;
            if (d == null || d.enemiesSpawned == null) return;
            Vector3 p = transform.position;
            float r2 = r * r;
            for (int i = 0; i < d.enemiesSpawned.Count; i++)
            {
                EnemyParent e = d.enemiesSpawned[i];
                if (e == null || frozen.Contains(e)) continue;
                Transform a = PyroUtil.Anchor(e);
                if (a == null) continue;
                // Squared distances are compared, so no square root is needed.
                if ((a.position - p).sqrMagnitude > r2) continue;
                frozen.Add(e);
                Animator[] ans = e.GetComponentsInChildren<Animator>(true);
                for (int j = 0; j < ans.Length; j++)
                    if (ans[j] != null && !anims.ContainsKey(ans[j])) { anims[ans[j]] = ans[j].speed; ans[j].speed = 0f; }
                Fx.Burst(a.position, Gold, 30, 3f, 0.6f, 0.06f, 3f);
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Enemy ee = e.GetComponentInChildren<Enemy>(false);
                    // Freezes for the dome's remaining time plus 0.2 s. With life 8 at t 3, that
                    // is 5.2 s.
                    if (ee != null) ee.Freeze(life - t + 0.2f);
                }
            }
        }

        /// <summary>
        /// Runs after every Update, so any speed another script set this frame is zeroed again
        /// before rendering. It stops once the dome has ended.
        /// </summary>
        void LateUpdate()
        {
            if (ended) return;
            foreach (KeyValuePair<Animator, float> kv in anims)
                if (kv.Key != null) kv.Key.speed = 0f;
        }

        void Release()
        {
            foreach (KeyValuePair<Animator, float> kv in anims)
                if (kv.Key != null) kv.Key.speed = kv.Value > 0f ? kv.Value : 1f;
            anims.Clear();
            frozen.Clear();
        }

        void OnDestroy()
        {
            // Also covers the dome being destroyed before its life ends. After Release has run at
            // the end, the collections are empty, so this call changes nothing.
            Release();
        }
    }

    // PYRO-ORB ------------------------------------------------------------

    public class PyroOrb : MonoBehaviourPun
    {
        /// <summary>
        /// The most recent orb whose Start ran. Update reclaims it if it is null, and OnDestroy
        /// clears it only if it points to this orb. PyroShield plays its bounce effects through it.
        /// </summary>
        public static PyroOrb Net;
        public int defIndex = -1;
        private Def d;
        private ItemToggle toggle;
        private PhysGrabObject pgo;
        private UnityEngine.Audio.AudioMixerGroup grp;
        private Transform vis, gyro, core, eye;
        private Vector3 gyroC;
        private Material coreM, gyroM, eyeM;
        private readonly Transform[] shells = new Transform[8];
        private readonly Vector3[] sDir = new Vector3[8];
        private float charge = 1f;
        private float truckT, activeT, openK, wob;
        private bool lastToggle, inTruck;
        private AudioSource hum;

        void Start()
        {
            d = PyroUtil.Find(this, defIndex);
            if (d == null) return;
            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            grp = PyroUtil.Group(this);
            vis = transform.Find("PyroVisual");
            if (vis == null) vis = transform;
            for (int i = 0; i < 8; i++)
            {
                shells[i] = vis.Find("Shell_" + i);
                Vector3 dv = PyroUtil.Center(vis, "Shell_" + i, Vector3.up);
                // A shell with no offset from the centre falls back to moving straight up.
                sDir[i] = dv.sqrMagnitude > 1e-6f ? dv.normalized : Vector3.up;
            }
            gyro = vis.Find("Gyro");
            core = vis.Find("Core");
            eye = vis.Find("Eye");
            gyroC = PyroUtil.Center(vis, "Gyro", Vector3.zero);
            coreM = PyroUtil.Paint(vis, "Core", d.Col);
            gyroM = PyroUtil.Paint(vis, "Gyro", d.Col);
            eyeM = PyroUtil.Paint(vis, "Eye", d.Col);
            if (toggle != null) lastToggle = toggle.toggleState;
            Net = this;
        }

        void Update()
        {
            if (d == null) return;
            float dt = Time.deltaTime;
            bool holder = pgo != null && pgo.grabbedLocal;
            bool anyhold = pgo != null && pgo.grabbed;
            bool ready = charge >= 1f && activeT <= 0f;
            if (Net == null) Net = this;
            PyroUtil.Hold(pgo, 0.8f, -0.1f, false);
            // The hum exists only while someone holds the orb. Its pitch tells active, ready and
            // charging apart.
            if (anyhold && hum == null) hum = Fx.Loop(transform, Snd.Get("ae_loop"), 0.18f, 0.5f, 8f, grp);
            if (!anyhold && hum != null) { Destroy(hum.gameObject); hum = null; }
            if (hum != null) hum.pitch = activeT > 0f ? 1.25f : (ready ? 1.0f : 0.8f);

            // Accumulated gyro angle in degrees, at 720, 240 or 50 °/s for active, held or idle.
            wob += dt * (activeT > 0f ? 720f : (anyhold ? 240f : 50f));
            PyroUtil.Spin(gyro, gyroC, Quaternion.AngleAxis(wob, Vector3.up) * Quaternion.AngleAxis(22f * Mathf.Sin(Time.time * 1.3f), Vector3.right));
            // Opens over about a third of a second at rate 3, eased by SmoothStep.
            openK = Mathf.MoveTowards(openK, activeT > 0f ? 1f : 0f, dt * 3f);
            float op = Mathf.SmoothStep(0f, 1f, openK);
            for (int i = 0; i < 8; i++)
            {
                // Fully open, each shell sits 3.5 cm out along its own direction.
                if (shells[i] != null) shells[i].localPosition = sDir[i] * (0.035f * op);
            }
            if (core != null)
            {
                core.localRotation = Quaternion.AngleAxis(wob * 0.5f, Vector3.up);
                // The core rises 14 cm and bobs by 4 mm, both scaled by op, so it stays put when
                // closed.
                core.localPosition = Vector3.up * (0.14f * op + 0.004f * Mathf.Sin(Time.time * 3f) * op);
            }
            if (eye != null) eye.localPosition = Vector3.up * (0.02f * op);

            // Glow is 1.2 while active, pulses between 0.4 and 1.0 when ready, and rises from 0.15
            // to 0.45 with charge while charging. At charge 0.5 it is 0.3.
            float inten = activeT > 0f ? 1.2f : (ready ? 0.7f + 0.3f * Mathf.Sin(Time.time * 2.5f) : 0.15f + 0.3f * charge);
            Color ec = new Color(d.Col.r * inten, d.Col.g * inten, d.Col.b * inten, 1f);
            if (coreM != null) coreM.color = ec;
            if (gyroM != null) gyroM.color = ec;
            if (eyeM != null) eyeM.color = ec;

            if (activeT > 0f)
            {
                activeT -= dt;
                if (activeT <= 0f) charge = 0f;
            }
            else if (charge < 1f)
            {
                int t = PyroUtil.Recharge(ref charge, ref truckT, ref inTruck, pgo, Plugin.DomeCool.Value, dt);
                if (t <= 0 && charge >= 1f) Fx.Sound(transform.position, Snd.Get("ol_ready"), 1f, 1.5f, 20f, grp, 1.1f, transform);
            }

            bool ts = toggle != null && toggle.toggleState;
            if (ts != lastToggle)
            {
                lastToggle = ts;
                // The same edge-triggered activation as the clock: a flip by the local holder,
                // ready, outside the shop.
                if (holder && ready && !SemiFunc.RunIsShop())
                {
                    if (SemiFunc.IsMultiplayer()) photonView.RPC("AeRPC", RpcTarget.All, transform.position);
                    else AeRPC(transform.position);
                }
            }

            if (holder)
            {
                if (activeT > 0f) PyroUtil.Info("SHIELD " + Mathf.CeilToInt(activeT) + "s", d.Col);
                else if (ready) PyroUtil.Info(SemiFunc.RunIsShop() ? "NOT IN THE SHOP" : "READY - [E] AEGIS SHIELD", d.Col);
                else PyroUtil.Info("CHARGING " + PyroUtil.Clock(Mathf.CeilToInt((1f - charge) * Mathf.Max(5f, Plugin.DomeCool.Value) / (inTruck ? 3f : 1f))), new Color(0.4f, 0.55f, 0.65f));
            }
        }

        [PunRPC]
        public void AeRPC(Vector3 pos)
        {
            if (d == null) return;
            activeT = Mathf.Max(3f, Plugin.DomeTime.Value);
            charge = 0f;
            Fx.Sound(pos, Snd.Get("ae_on"), 1f, 4f, 100f, grp);
            // The shield takes the Def's size as its radius and its colour for the dome and light.
            PyroShield.Begin(pos, d.Size, activeT, d.Col, grp);
        }

        [PunRPC]
        public void AeBounceRPC(Vector3 p)
        {
            Fx.Sound(p, Snd.Get("ae_hit"), 1f, 3f, 50f, grp, UnityEngine.Random.Range(0.9f, 1.1f));
            // Falls back to cyan when this orb has no Def.
            Fx.Burst(p, d != null ? d.Col : Color.cyan, 50, 6f, 0.4f, 0.07f, 4f);
            Fx.Flash(p, Color.cyan, 5f, 6f);
        }

        void OnDestroy()
        {
            if (Net == this) Net = null;
        }
    }

    // PYRO-SHIELD ---------------------------------------------------------

    public class PyroShield : MonoBehaviour
    {
        /// <summary>
        /// Same grow-in pattern as the stasis dome, but untextured and with one shell. Its material
        /// is discarded, so the colour never pulses.
        /// </summary>
        public static void Begin(Vector3 pos, float r, float life, Color c, UnityEngine.Audio.AudioMixerGroup grp)
        {
            Vector3 g = PyroUtil.Ground(pos);
            GameObject go = new GameObject("PyroShield");
            go.transform.position = g;
            PyroShield s = go.AddComponent<PyroShield>();
            s.r = r; s.life = life;
            s.dome = Fx.Dome(go.transform, null, new Color(c.r, c.g, c.b, 0.3f), 6, 3, out _);
            // Starts nearly invisible until the first Update scales it.
            s.dome.localScale = Vector3.one * 0.01f;
            GameObject lo = new GameObject("PyroShieldLight");
            lo.transform.SetParent(go.transform, false);
            lo.transform.localPosition = Vector3.up * 2f;
            s.l = lo.AddComponent<Light>();
            s.l.type = LightType.Point;
            s.l.color = c;
            s.l.range = r * 1.2f;
            s.l.intensity = 2f;
            s.hum = Fx.Loop(go.transform, Snd.Get("ae_loop"), 0.7f, 3f, r * 3f, grp);
            Fx.Flash(pos, c, r, 8f);
            PyroWave.Spawn(g + Vector3.up * 0.1f, 0.5f, r, 0.8f, c, 0.5f);
        }

        private float r, life, t, tick;
        private Transform dome;
        private Light l;
        private AudioSource hum;

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Grows in over 0.6 s and shrinks over 0.45 s after life.
            float grow = t < life ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.6f)) : Mathf.Clamp01(1f - (t - life) / 0.45f);
            if (dome != null) dome.localScale = Vector3.one * Mathf.Max(0.01f, r * grow);
            // The light fades in and out with the dome's scale.
            if (l != null) l.intensity = 2f * grow;
            if (t < life)
            {
                tick -= dt;
                if (tick <= 0f) { tick = 0.2f; Guard(); }
            }
            else if (hum != null) { hum.Stop(); hum = null; }
            if (t >= life + 0.45f) Destroy(gameObject);
        }

        /// <summary>
        /// Runs every 0.2 s and grants 0.5 s of invincibility each time, so protection overlaps. It
        /// lapses about 0.5 s after leaving the dome or after it ends.
        /// </summary>
        void Guard()
        {
            Vector3 p = transform.position;
            // Every client shields its own local player; the enemies are pushed out by the master
            // or in single player.
            PlayerAvatar pa = SemiFunc.PlayerAvatarLocal();
            if (pa != null && ((pa.playerTransform != null ? pa.playerTransform.position : pa.transform.position) - p).sqrMagnitude < r * r)
            {
                PlayerHealth ph = pa.GetComponentInChildren<PlayerHealth>(true);
                // PlayerHealth is looked for first below the avatar, then above it.
                if (ph == null) ph = pa.GetComponentInParent<PlayerHealth>();
                if (ph != null) ph.InvincibleSet(0.5f);
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            int mask = LayerMask.GetMask("Default", "StaticGrabObject");
            // GetMask returns 0 when neither layer exists. The ray then hits every layer.
            if (mask == 0) mask = ~0;
            for (int i = 0; i < ed.enemiesSpawned.Count; i++)
            {
                EnemyParent ep = ed.enemiesSpawned[i];
                Transform a = PyroUtil.Anchor(ep);
                if (a == null || (a.position - p).sqrMagnitude > r * r) continue;
                Enemy e = ep.GetComponentInChildren<Enemy>(false);
                if (e == null) continue;
                Vector3 o = a.position - p;
                o.y = 0f;
                // An enemy standing on the centre is pushed out along world forward.
                Vector3 dir = o.sqrMagnitude > 0.0001f ? o.normalized : Vector3.forward;
                // A wall or obstacle on the way out stops the push half a metre short of it.
                float reach = r + 1f;
                // The ray starts 0.5 m above the centre. With r 6, reach is 7. A hit at 4 m cuts
                // reach to 3.5, and a hit closer than 0.5 m cuts it to 0.
                if (PyroUtil.Ray(p + Vector3.up * 0.5f, dir, reach, null, mask, out RaycastHit w)) reach = Mathf.Max(0f, w.distance - 0.5f);
                Vector3 q = PyroUtil.Ground(p + dir * reach);
                // Any enemy still within r, for example one stopped short by a wall, is pushed
                // again on the next 0.2 s pass.
                e.EnemyTeleported(q);
                // With no orb in Net, the push still happens but no hit effect plays.
                if (PyroOrb.Net == null) continue;
                if (SemiFunc.IsMultiplayer()) PyroOrb.Net.photonView.RPC(nameof(PyroOrb.AeBounceRPC), RpcTarget.All, q);
                else PyroOrb.Net.AeBounceRPC(q);
            }
        }
    }
}
