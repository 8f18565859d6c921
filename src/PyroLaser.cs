/*
 * Drives a handheld laser tool. Start picks its Def, caches visual parts and builds a detached,
 * hidden beam object made of two line renderers, a point light and sparks. Each Update adjusts the
 * held pose, turns toggle presses into on/off requests, drains battery and builds heat while on,
 * recovers both while off, and updates the LED, lens and holder's HUD. Every on/off change goes
 * through Send and LaserRPC, which copy the sender's battery and heat to each client. While on,
 * Beam draws the beam on every client, but only the master applies damage.
 */
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
namespace PyroOverdrive
{
    public class PyroLaser : MonoBehaviourPun
    {
        /// <summary>
        /// Fallback colour; Start replaces it with d.Col.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.08f, 0.05f);
        /// <summary>
        /// Used only when it indexes into Plugin.Defs; otherwise Start matches the object name
        /// instead.
        /// </summary>
        public int defIndex = -1;
        private Color bc = Red;
        /// <summary>
        /// Static, so all instances share one buffer for OverlapSphereNonAlloc; colliders beyond 64
        /// in one query are dropped.
        /// </summary>
        private static readonly Collider[] ob = new Collider[64];
        /// <summary>
        /// Reused by Hits and returned directly, so its contents are valid only until the next Hits
        /// call.
        /// </summary>
        private readonly List<EnemyHealth> hs = new List<EnemyHealth>();
        private float ringT;
        private Def d;
        private ItemToggle toggle;
        private PhysGrabObject pgo;
        private AudioMixerGroup grp;
        private Transform vis;
        private Transform button;
        private Vector3 lensLocal;
        private Material ledM;
        private Material lensM;
        private GameObject root;
        private LineRenderer core;
        private LineRenderer glow;
        private Light hitLight;
        private ParticleSystem hitPs;
        private AudioSource hum;
        /// <summary>
        /// Battery and heat both run 0 to 100 and are clamped every Update.
        /// </summary>
        private float battery = 100f;
        private float heat;
        private float dmgT;
        private float sizT;
        private float truckT;
        /// <summary>
        /// -1 means no button animation is running; otherwise this is seconds since the last
        /// toggle.
        /// </summary>
        private float pressT = -1f;
        private bool on;
        private bool hot;
        private bool lastToggle;
        private bool inTruck;
        private int mask;
        private ItemEquippable equip;
        private void Start()
        {
            if (defIndex >= 0 && defIndex < Plugin.Defs.Length) { d = Plugin.Defs[defIndex]; }
            else for (int k = 0; k < Plugin.Defs.Length; k++) if (name.Contains("Item " + Plugin.Defs[k].Name)) d = Plugin.Defs[k];
            // Without a Def, root stays null, so Update and LaserRPC return early and the
            // component does nothing.
            if (d == null) { Plugin.Log.LogWarning("PyroLaser without definition: " + name); return; }
            bc = d.Col;
            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            grp = PyroUtil.Group(this);
            equip = GetComponent<ItemEquippable>();
            vis = transform.Find("PyroVisual");
            if (vis == null) vis = transform;
            button = vis.Find("Button");
            // Stored in vis-local space so Beam and LaserRPC can re-project it with TransformPoint
            // as the tool moves.
            lensLocal = PyroUtil.Center(vis, "Lens", new Vector3(0f, 0.164f, 0f));
            ledM = PyroUtil.Paint(vis, "LED_Status", Color.green);
            lensM = PyroUtil.Paint(vis, "Lens", new Color(0.25f, 0.02f, 0.02f));
            // Seeds the last state so the initial toggle value is not mistaken for a press.
            if (toggle != null) lastToggle = toggle.toggleState;
            mask = SemiFunc.LayerMaskGetShouldHits();
            // An empty mask would hit nothing; -1 selects every layer.
            if (mask == 0) mask = -1;
            // Not parented to the tool, so OnDestroy must destroy it explicitly.
            root = new GameObject("PyroLaserBeam");
            // Widths scale with tier: Tier 2 gives a 0.18 glow and a 0.044 core. Beam later
            // flickers the glow width around this base.
            glow = Fx.Line(root.transform, new Color(bc.r, bc.g, bc.b, 0.75f), 0.09f * d.Tier, 2, false);
            core = Fx.Line(root.transform, Color.Lerp(bc, Color.white, 0.8f), 0.022f * d.Tier, 2, false);
            GameObject hl = new GameObject("PyroLaserHit"); hl.transform.SetParent(root.transform, false);
            hitLight = hl.AddComponent<Light>(); hitLight.type = LightType.Point; hitLight.color = bc;
            hitLight.range = 3.5f * d.Tier; hitLight.intensity = 4f;
            // Spark settings scale with d.Tier, one linearly and one by its square root. Tier 4
            // gives 280 and 0.14.
            hitPs = Fx.Sparks(root.transform, Vector3.zero, 70f * d.Tier, 1f, 3.5f, 0.07f * Mathf.Sqrt(d.Tier), 0.4f, new Color(1f, 0.7f, 0.3f), bc, 0.8f, 0);
            // Hidden until LaserRPC switches it on.
            root.SetActive(false);
        }
        private void Update()
        {
            if (d == null) return;
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            float dt = Time.deltaTime;
            bool held = pgo != null && pgo.grabbed;
            bool mine = pgo != null && pgo.grabbedLocal;
            if (held)
            {
                // Only the local holder shortens its own grab distance; the pose overrides below
                // are applied by the master alone.
                if (mine && PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDistance(0.9f);
                if (master)
                {
                    pgo.TurnXYZ(Quaternion.Euler(88f, 0f, 0f), Quaternion.identity, Quaternion.identity);
                    pgo.OverrideTorqueStrength(12f, 0.1f);
                    pgo.OverrideAngularDrag(20f, 0.1f);
                    pgo.OverrideGrabVerticalPosition(-0.2f);
                }
            }
            if (pressT >= 0f)
            {
                pressT += dt;
                // Button travel ramps 0 to 1 over 0.05 s, then back over 0.2 s. At pressT 0.15, pp
                // = 1 - 0.1/0.2 = 0.5, an offset of 0.0015.
                float pp = pressT < 0.05f ? pressT / 0.05f : Mathf.Clamp01(1f - (pressT - 0.05f) / 0.2f);
                if (button != null) button.localPosition = new Vector3(0f, 0f, 0.003f * pp);
                if (pressT > 0.3f) { pressT = -1f; if (button != null) button.localPosition = Vector3.zero; }
            }
            bool tgl = toggle != null && toggle.toggleState;
            // Every client sees the toggle change and plays the click locally. The pitch is lower
            // when the laser is already on.
            if (tgl != lastToggle)
            {
                lastToggle = tgl;
                pressT = 0f;
                Fx.Sound(transform.position, Snd.Get("lp_click"), 1f, 0.8f, 10f, grp, on ? 0.9f : 1.15f, transform);
                // want is true only when the laser is off, held and outside the shop, so any
                // toggle while it is on asks to turn it off.
                bool want = !on && held && !SemiFunc.RunIsShop();
                if (master)
                {
                    // Refused starts use reason 3. A normal start is sent, or a stop when already
                    // on. If the laser is off and the start isn't allowed, nothing is sent.
                    if (want && (hot || battery <= 0.5f)) Send(false, 3);
                    else if (want || on) Send(want, 0);
                }
            }
            if (on)
            {
                // Drain of 2.5 per second empties a full battery in 40 s. Heat of 14 per second
                // reaches 100 from cold in about 7.1 s, so overheating (reason 1) normally cuts in
                // first.
                battery -= dt * 2.5f;
                heat += dt * 14f;
                if (master && heat >= 100f) Send(false, 1);
                else if (master && battery <= 0f) Send(false, 2);
                else if (master && equip != null && equip.IsEquipped()) Send(false, 0);
            }
            else
            {
                heat -= dt * 10f;
                // The hot latch clears only below 30. At 10 per second, cooling from 100 takes 7 s
                // before a restart is allowed.
                if (hot && heat < 30f) hot = false;
                truckT -= dt;
                // Checks truck presence every 0.5 s. Inside it charges at 8 per second (empty to
                // full in 12.5 s), outside at 0.3.
                if (truckT <= 0f) { truckT = 0.5f; inTruck = PyroUtil.InTruck(pgo); }
                battery += dt * (inTruck ? 8f : 0.3f);
            }
            battery = Mathf.Clamp(battery, 0f, 100f);
            heat = Mathf.Clamp(heat, 0f, 100f);
            // Five blink cycles per second, each lit for half the cycle.
            bool blink = Mathf.Repeat(Time.time * 5f, 1f) < 0.5f;
            // Priority: blinking when hot, black when empty, orange below 20, beam colour when on,
            // otherwise green.
            if (ledM != null)
                ledM.color = hot ? (blink ? bc : Color.black) : battery <= 0.5f ? Color.black : battery < 20f ? new Color(1f, 0.55f, 0f) : on ? bc : new Color(0.2f, 1f, 0.3f);
            if (lensM != null)
                lensM.color = on ? Color.Lerp(bc, Color.white, 0.3f) : new Color(bc.r * 0.25f, bc.g * 0.25f, bc.b * 0.25f, 1f);
            if (mine)
            {
                // Battery rounds up to 5 and heat down to 10. Battery 41.2 shows 45; heat 57 shows
                // 50.
                string inf = "AKKU " + Mathf.CeilToInt(battery / 5f) * 5 + "%   HITZE " + Mathf.FloorToInt(heat / 10f) * 10 + "%";
                PyroUtil.Info(hot ? "UEBERHITZT - KUEHLT AB" : battery <= 0.5f ? "AKKU LEER - IM TRUCK LADEN" : inf, hot || battery < 20f ? new Color(1f, 0.5f, 0.1f) : bc);
            }
            // Runs on every client for visuals; Beam gates the damage on master.
            if (on) Beam(master, dt);
        }
        private void Send(bool o, int why)
        {
            // RpcTarget.All includes the sender, so the master takes the same LaserRPC path as
            // everyone else.
            if (SemiFunc.IsMultiplayer()) photonView.RPC("LaserRPC", RpcTarget.All, o, why, battery, heat);
            else LaserRPC(o, why, battery, heat);
        }
        [PunRPC]
        public void LaserRPC(bool o, int why, float b, float h)
        {
            if (d == null || root == null) return;
            // The incoming values are the sender's. Zeroing dmgT delays the first damage tick by
            // 0.2 s; zeroing sizT makes the sizzle play on the first hit frame.
            battery = b; heat = h; on = o; dmgT = 0f; sizT = 0f;
            Vector3 lensPos = vis.TransformPoint(lensLocal);
            // Reason 1 latches hot and plays the overheat effects. Reasons 2 and 3 (empty,
            // refused) only play a soft ready sound.
            if (why == 1)
            {
                hot = true;
                Fx.Sound(lensPos, Snd.Get("lp_hot"), 1f, 1.5f, 30f, grp, 1f, transform);
                Fx.Puffs(lensPos, 0.3f, 6, 0.65f, 1.4f);
                Fx.Streaks(lensPos, new Color(1f, 0.8f, 0.4f), bc, 24, 3f, 0.5f, 0.8f);
            }
            else if (why >= 2) Fx.Sound(lensPos, Snd.Get("ol_ready"), 0.6f, 1f, 10f, grp, 0.5f, transform);
            root.SetActive(o);
            // The loop sound is created once per switch-on and destroyed on switch-off.
            if (o && hum == null) hum = Fx.Loop(transform, Snd.Get("lp_loop"), 0.55f, 1.5f, 24f, grp);
            if (!o && hum != null) { Destroy(hum.gameObject); hum = null; }
        }
        private void Beam(bool master, float dt)
        {
            Vector3 dir = transform.up;
            // Starts 1 cm past the lens, along the tool's up axis, and reaches d.Size at most.
            Vector3 start = vis.TransformPoint(lensLocal) + dir * 0.01f;
            float len = d.Size;
            bool hit = PyroUtil.Ray(start, dir, len, transform, mask, out RaycastHit h);
            Vector3 end = hit ? h.point : start + dir * len;
            // Flicker factor of roughly 0.85 to 1.15, applied to the glow width and the light
            // intensity.
            float fl = 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 40f, 0f);
            core.SetPosition(0, start); core.SetPosition(1, end);
            glow.SetPosition(0, start); glow.SetPosition(1, end);
            glow.widthMultiplier = 0.09f * d.Tier * fl;
            hitLight.enabled = hit;
            // With no hit, the light and sparks stop and no damage is dealt.
            if (!hit) { if (hitPs.isPlaying) hitPs.Stop(); return; }
            hitLight.transform.position = h.point + h.normal * 0.08f;
            hitLight.intensity = 4f * fl;
            hitPs.transform.position = h.point + h.normal * 0.02f;
            if (!hitPs.isPlaying) hitPs.Play();
            // Tier 1 or below gives radius 0, which means single-target; Tier 2 gives a 0.7 m
            // splash and rings.
            float r = d.Tier > 1f ? 0.35f * d.Tier : 0f;
            if (r > 0f)
            {
                ringT -= dt;
                if (ringT <= 0f) { ringT = 0.3f; PyroWave.Spawn(h.point + h.normal * 0.04f, 0.05f, r, 0.3f, bc, 0.05f * d.Tier); }
            }
            List<EnemyHealth> hl = Hits(h.point, r, PyroUtil.Health(h.collider));
            if (hl.Count == 0) return;
            // Sizzle sound and puffs repeat every 0.55 s while an enemy is hit, on all clients.
            sizT -= dt;
            if (sizT <= 0f) { sizT = 0.55f; Fx.Sound(h.point, Snd.Get("lp_sizzle"), 0.8f, 2f, 35f, grp, Random.Range(0.9f, 1.15f)); Fx.Puffs(h.point, 0.3f * d.Tier, 3, 0.25f, 1f); }
            if (!master) return;
            dmgT += dt;
            if (dmgT >= 0.2f)
            {
                // Subtracting 0.2 instead of resetting keeps the leftover time, holding the rate
                // at five ticks per second.
                dmgT -= 0.2f;
                // LaserDps 20, Tier 2 and DamageMult 1 give 8 per tick, or 40 per second. Any
                // positive result below 1 is raised to 1.
                int dmg = Mathf.Max(1, Mathf.RoundToInt(Plugin.LaserDps.Value * d.Tier * 0.2f * Plugin.DamageMult.Value));
                for (int i = 0; i < hl.Count; i++) if (hl[i] != null) hl[i].Hurt(dmg, dir);
            }
        }
        private List<EnemyHealth> Hits(Vector3 p, float r, EnemyHealth direct)
        {
            // Direct target first, then sphere results over all layers, ignoring triggers and
            // duplicates.
            hs.Clear();
            if (direct != null) hs.Add(direct);
            if (r <= 0f) return hs;
            int n = Physics.OverlapSphereNonAlloc(p, r, ob, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                EnemyHealth q = PyroUtil.Health(ob[i]);
                if (q != null && !hs.Contains(q)) hs.Add(q);
            }
            return hs;
        }
        private void OnDestroy() { if (root != null) Object.Destroy(root); }
    }
}
