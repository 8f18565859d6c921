/*
 * A held scanner item for a Photon multiplayer Unity game: pressing its toggle starts a
 * synchronized cycle that finds spawned enemies, locks onto them, marks each for a strike, and
 * then recharges. The holder's Press sends AocScanRPC to every client. Each client times the scan,
 * but only the master builds the target index list in ScanTick and broadcasts AocStrikeRPC. Each
 * client then runs the marking and strike phases on its own timers. Update drives the dish,
 * button, recharge and per-state ticks, and StatusTick then refreshes the LEDs, hint text and LCD.
 * The state, stateT, charge and blips fields are shared by the gameplay and display code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace PyroOverdrive
{
    public class PyroCannon : MonoBehaviourPun
    {
        /// <summary>
        /// Index into Plugin.Defs; any value outside the array makes Start fall back to matching
        /// the object name.
        /// </summary>
        public int defIndex = -1;

        // Scan cycle: 3s radar sweep, 1.25s lock-on, then a 3.2s strike.
        const float ScanTime = 3f, MarkTime = 1.25f, PulseAt = 0.3f, StrikeTime = 3.2f;
        /// <summary>
        /// Caps how many enemy indices ScanTick sends, counting only enemies that have an anchor.
        /// </summary>
        const int MaxTargets = 24;
        static readonly Color Orange = new Color(1f, 0.55f, 0.1f), Neon = new Color(1f, 0.06f, 0.05f);

        Def d;
        ItemToggle toggle;
        PhysGrabObject pgo;
        ParticleScriptExplosion pse;
        UnityEngine.Audio.AudioMixerGroup grp;
        Transform vis, button, dish;
        Vector3 pivot, feedLocal;
        Material ledA, ledB, optics, screen;
        PyroLcd lcd;
        PyroXray xray;

        /// <summary>
        /// charge runs from 0 (empty) to 1 (ready). A negative pressT means no button animation is
        /// playing. The other floats are countdowns or accumulators advanced in Update.
        /// </summary>
        float charge = 1f, dishK, spin, stateT, truckT, drawT, pressT = -1f, shakeT, msgT, sweep;
        int state; // 0 rest, 1 scan, 2 marking, 3 strike
        int targetCount;
        bool lastToggle, inTruck;

        /// <summary>
        /// During a scan this holds every anchor found at scan start. After lock-on it holds only
        /// the anchors resolved from the received indices. It is cleared when a strike ends or a
        /// lock-on comes back empty.
        /// </summary>
        readonly List<Transform> blips = new List<Transform>();
        bool pulsed;
        /// <summary>
        /// Scan radius in metres, at least 40. AocScanRPC widens it to reach the farthest contact.
        /// </summary>
        float range = 40f;
        Vector3 scanPos;

        void Start()
        {
            // With no valid index, every definition is tested and the last whose name matches
            // wins.
            if (defIndex >= 0 && defIndex < Plugin.Defs.Length) d = Plugin.Defs[defIndex];
            else for (int i = 0; i < Plugin.Defs.Length; i++) if (name.Contains("Item " + Plugin.Defs[i].Name)) d = Plugin.Defs[i];
            // Returning here leaves d null, so Update and both RPCs do nothing for this object.
            if (d == null) { Plugin.Log.LogWarning("PyroCannon without definition: " + name); return; }

            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            pse = GetComponent<ParticleScriptExplosion>();
            // Falls back to a child search that includes inactive objects.
            if (pse == null) pse = GetComponentInChildren<ParticleScriptExplosion>(true);
            grp = PyroUtil.Group(this);

            vis = transform.Find("PyroVisual"); if (vis == null) vis = transform;
            button = vis.Find("Button_Scan");
            dish = vis.Find("Dish");
            pivot = PyroUtil.Center(vis, "Dish_Pivot", new Vector3(0.20f, 0.186f, 0.045f));
            feedLocal = PyroUtil.Center(vis, "Dish", new Vector3(0.20f, 0.227f, 0f));
            var dp = vis.Find("Dish_Pivot"); if (dp != null) dp.gameObject.SetActive(false); // mount hidden from view

            ledA = PyroUtil.Paint(vis, "LED_A", Color.black);
            ledB = PyroUtil.Paint(vis, "LED_B", Color.black);
            optics = PyroUtil.Paint(vis, "Optics", Orange);
            // The 320x208 size matches the pixel coordinates hard-coded in Draw.
            lcd = new PyroLcd(320, 208);
            screen = PyroUtil.Paint(vis, "Screen", Color.white);
            if (screen != null) screen.mainTexture = lcd.Tex;

            // Seeding lastToggle keeps the initial toggle state from counting as a press on the
            // first frame.
            if (toggle != null) lastToggle = toggle.toggleState;
        }


        void Update()
        {
            if (d == null) return;
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            bool held = pgo != null && pgo.grabbed, mine = pgo != null && pgo.grabbedLocal;
            float dt = Time.deltaTime;

            // While held: pull it in close; the host keeps it upright.
            if (held)
            {
                // Only the local holder's grabber is pulled in. The upright torque below runs only
                // on the host.
                if (mine && PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDistance(1.1f);
                if (master)
                {
                    pgo.TurnXYZ(Quaternion.identity, Quaternion.identity, Quaternion.identity);
                    pgo.OverrideTorqueStrengthX(2f, 0.1f);
                    pgo.OverrideGrabVerticalPosition(-0.3f);
                }
            }

            // Dish: pitch 0->55 over 0.7s while active, spinning during the scan, coast back on stop.
            dishK = Mathf.MoveTowards(dishK, state == 0 ? 0f : 1f, dt / 0.7f);
            // The dish spins only once it is fully raised. Otherwise it winds back to zero at 360
            // deg/s.
            if (state == 1 && dishK >= 1f) spin += dt * 300f; // 300 deg/s
            else spin = Mathf.MoveTowardsAngle(spin, 0f, dt * 360f);
            if (dish != null)
            {
                // Spin (yaw) is applied on top of the eased 0 to 55 degree pitch.
                var rot = Quaternion.AngleAxis(spin, Vector3.up) * Quaternion.AngleAxis(55f * Mathf.SmoothStep(0f, 1f, dishK), Vector3.right);
                dish.localRotation = rot;
                dish.localPosition = pivot - rot * pivot; // orbit about the hidden mount
            }

            // Button press: in over 60ms, back out over 0.3s, reset after 0.4s.
            if (pressT >= 0f)
            {
                pressT += dt;
                // t rises to 1 over 60ms, then falls back. For example, pressT 0.03 gives 0.5, and
                // pressT 0.21 gives 1 - 0.15/0.3 = 0.5.
                float t = pressT < 0.06f ? pressT / 0.06f : Mathf.Clamp01(1f - (pressT - 0.06f) / 0.3f);
                if (button != null) button.localPosition = new Vector3(0f, 0f, 0.007f * t);
                if (pressT > 0.4f) { pressT = -1f; if (button != null) button.localPosition = Vector3.zero; }
            }
            bool tog = toggle != null && toggle.toggleState;
            // A change in either direction counts as a press. Non-holders pass mine=false, so they
            // only play the click and animation.
            if (tog != lastToggle) { lastToggle = tog; Press(mine); }
            if (msgT > 0f) msgT -= dt;

            if (state == 0 && charge < 1f)
            {
                // The truck check runs at most every 0.5s rather than every frame.
                if ((truckT -= dt) <= 0f) { truckT = 0.5f; inTruck = PyroUtil.InTruck(pgo); }
                // Recharge takes AocRecharge seconds (at least 5), divided by the truck factor.
                // For example, 60s with a factor of 3 refills in 20s.
                charge += dt / Mathf.Max(5f, Plugin.AocRecharge.Value) * (inTruck ? Mathf.Max(1f, Plugin.AocTruck.Value) : 1f);
                // Clamped to exactly 1 so the ready sound plays once.
                if (charge >= 1f) { charge = 1f; Fx.Sound(transform.position, Snd.Get("ol_ready"), 1f, 1.5f, 20f, grp, 1f, transform); }
            }
            else if (state == 1) ScanTick(dt, master);
            else if (state == 2) MarkTick(dt);
            else if (state == 3) StrikeTick(dt);

            StatusTick(mine, held, dt);
        }


        void Press(bool mine)
        {
            pressT = 0f;
            Fx.Sound(transform.position, Snd.Get("ol_click"), 1f, 1f, 14f, grp, 0.9f, transform);
            // In single-player this guard is skipped, but the mine check below still requires the
            // item to be held.
            if (!mine && SemiFunc.IsMultiplayer()) return; // only the holder starts a scan
            if (state != 0) return; // in flight: the press registers but is ignored
            // An empty charge, an unheld item or the shop each play a muted tone instead of
            // scanning.
            if (charge < 1f || !mine || SemiFunc.RunIsShop())
            {
                Fx.Sound(transform.position, Snd.Get("ol_ready"), 0.7f, 1f, 10f, grp, 0.55f, transform);
                return;
            }
            // RpcTarget.All includes the sender, so the scan runs through AocScanRPC everywhere.
            if (SemiFunc.IsMultiplayer()) photonView.RPC("AocScanRPC", RpcTarget.All, transform.position);
            else AocScanRPC(transform.position);
        }


        // Start of the scan: collect heat signatures, rig the X-ray, wake enemies. 3s sweep then AocStrikeRPC commits.
        [PunRPC]
        public void AocScanRPC(Vector3 from)
        {
            // Ignores repeat scans while a cycle is already running.
            if (state != 0 || d == null) return;
            // Charge is set full rather than spent, so an empty or aborted scan keeps it. It is
            // emptied only when the strike starts in MarkTick.
            state = 1; stateT = 0f; charge = 1f; scanPos = from; pulsed = false; msgT = 0f;
            blips.Clear(); range = 40f;

            var spawned = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (spawned != null)
                for (int k = 0; k < spawned.Count; k++)
                {
                    var a = PyroUtil.Anchor(spawned[k]);
                    if (a == null) continue;
                    blips.Add(a);
                    // A contact 100m away raises range to 108. The 220 cap is applied after the
                    // loop.
                    range = Mathf.Max(range, Vector3.Distance(a.position, from) + 8f); // ring reaches the farthest contact
                }
            range = Mathf.Min(range, 220f); // cap the scan radius

            Fx.Sound(transform.position, Snd.Get("ac_deploy"), 1f, 2f, 40f, grp, 1f, transform);
            Fx.Sound(transform.position, Snd.Get("ac_scan"), 1f, 3f, 70f, grp, 1f, transform);
            Fx.Sound2D(Snd.Get("ac_scan"), 0.3f, 1f, grp);
            xray = PyroXray.Begin(from, ScanTime, range);
            // Only the master triggers enemy investigation, so it happens once per scan.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                SemiFunc.EnemyInvestigate(from, 20f, false); // enemies investigate the scan point
        }


        // Scan-complete: ship the contact list to every client. Idle state 0 if nothing answers.
        void ScanTick(float dt, bool master)
        {
            // Nothing happens until the scan time has elapsed.
            if ((stateT += dt) < ScanTime) return;
            // Non-masters wait up to 4s more for AocStrikeRPC. If it never arrives, they go idle
            // with the no-signature message for 2.5s.
            if (!master) { if (stateT > ScanTime + 4f) { state = 0; msgT = 2.5f; targetCount = 0; } return; }

            // Indices into enemiesSpawned are sent rather than objects, and each client resolves
            // them against its own list.
            var tgt = new List<int>();
            var spawned = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (spawned != null)
                for (int i = 0; i < spawned.Count && tgt.Count < MaxTargets; i++)
                    if (PyroUtil.Anchor(spawned[i]) != null) tgt.Add(i);

            var arr = tgt.ToArray();
            if (SemiFunc.IsMultiplayer()) photonView.RPC("AocStrikeRPC", RpcTarget.All, arr);
            else AocStrikeRPC(arr);
        }


        // Every client: lock onto the chosen enemies and mark each for the strike.
        [PunRPC]
        public void AocStrikeRPC(int[] idx)
        {
            // Accepted only during a scan, so late or duplicate strike calls are dropped.
            if (state != 1 || d == null) return;
            targetCount = idx != null ? idx.Length : 0;
            blips.Clear();
            // An empty list returns to rest with a 3s message. Charge stays at 1 from AocScanRPC.
            if (targetCount == 0)
            {
                state = 0; msgT = 3f;
                Fx.Sound(transform.position, Snd.Get("ol_ready"), 1f, 1.5f, 20f, grp, 0.5f, transform);
                return;
            }
            state = 2; stateT = 0f; pulsed = false;

            var ed = EnemyDirector.instance;
            int marked = 0;
            for (int k = 0; k < idx.Length; k++)
            {
                // Indices are bounds-checked against this client's list, since it may differ from
                // the master's.
                if (ed == null || ed.enemiesSpawned == null || idx[k] < 0 || idx[k] >= ed.enemiesSpawned.Count) continue;
                var parent = ed.enemiesSpawned[idx[k]];
                var blip = PyroUtil.Anchor(parent);
                if (blip == null) continue;
                blips.Add(blip);
                // The boolean is true only for the first five strikes actually spawned. Skipped
                // indices do not advance the counter.
                PyroStrike.Spawn(parent, blip, d.Size, MarkTime, d.EnemyDmg, d.Dmg, marked++ < 5, grp, pse);
            }

            Fx.Sound(transform.position, Snd.Get("ol_lock"), 1f, 2f, 50f, grp, 1f, transform);
            Fx.Sound2D(Snd.Get("ol_lock"), 0.5f, 0.8f, grp);
        }


        // 1.25s lock-on: feed pulse at PulseAt, then the strike begins at MarkTime.
        void MarkTick(float dt)
        {
            // The pulse fires once, on the first frame at or after PulseAt.
            if ((stateT += dt) >= PulseAt && !pulsed)
            {
                pulsed = true;
                // The feed point follows the dish's current rotation, or the visual root if there
                // is no dish.
                Vector3 feed = dish != null ? dish.TransformPoint(feedLocal) : vis.TransformPoint(feedLocal);
                Fx.Sound(feed, Snd.Get("ac_pulse"), 1f, 4f, 120f, grp, 1f, null);
                var rig = new GameObject("PyroAocPulse");
                rig.transform.position = feed;
                var beam = Fx.Line(rig.transform, new Color(1f, 0.6f, 0.2f, 0.7f), 0.5f, 2, false, false);
                var core = Fx.Line(rig.transform, new Color(1f, 0.95f, 0.85f, 1f), 0.14f, 2, false, false);
                // Each beam's far end is set 90 units up on its second point.
                beam.SetPosition(1, new Vector3(0f, 90f, 0f));
                core.SetPosition(1, new Vector3(0f, 90f, 0f));
                var lt = rig.AddComponent<Light>();
                lt.type = LightType.Point; lt.color = Orange; lt.range = 14f; lt.intensity = 12f;
                rig.AddComponent<LightFade>().life = 0.4f;
                // The rig is destroyed just after its 0.4s light fade ends.
                UnityEngine.Object.Destroy(rig, 0.42f);
                Fx.Flash(feed, Orange, 6f, 10f);
                Fx.Streaks(feed, new Color(1f, 0.9f, 0.6f), Orange, 40, 8f, 0.5f, 0.3f);
                SemiFunc.CameraShakeImpactDistance(feed, 3f, 0.15f, 2f, 12f);
            }
            if (stateT < MarkTime) return;
            // Charge is emptied here, at the strike, not when the scan begins.
            state = 3; stateT = 0f; shakeT = 0f; charge = 0f;
            Fx.Sound2D(Snd.Get("ac_thunder"), 1f, 1f, grp);
            Fx.Sound2D(Snd.Get("ac_hum"), 0.8f, 1f, grp);
            SemiFunc.CameraShakeImpact(14f, 0.4f);
        }

        // Strike: camera shake fading out over StrikeTime, then back to rest with an empty charge.
        void StrikeTick(float dt)
        {
            stateT += dt;
            // Fade falls linearly from 1 to 0. For example, stateT 1.6 gives 0.5.
            float fade = Mathf.Clamp01(1f - stateT / StrikeTime);
            if ((shakeT -= dt) <= 0f)
            {
                // Shake is re-issued every 0.1s, scaled by fade.
                shakeT = 0.1f;
                SemiFunc.CameraShake(5f * fade, 0.25f);
                SemiFunc.CameraShakeImpact(4f * fade, 0.12f);
            }
            if (stateT >= StrikeTime) { state = 0; charge = 0f; blips.Clear(); }
        }

        int SecondsLeft()
        {
            float r = inTruck ? Mathf.Max(1f, Plugin.AocTruck.Value) : 1f;
            // Uses the same rate formula as the recharge in Update. For example, charge 0.5 with a
            // 60s recharge and no truck gives ceil(30) = 30 seconds.
            return Mathf.CeilToInt((1f - charge) * Mathf.Max(5f, Plugin.AocRecharge.Value) / r);
        }


        void StatusTick(bool mine, bool held, float dt)
        {
            bool ready = state == 0 && charge >= 1f;
            // Blinks at 1.5 Hz at rest and 6 Hz during a cycle.
            bool blink = Mathf.Repeat(Time.time * (state == 0 ? 1.5f : 6f), 1f) < 0.5f;
            if (ledA != null) ledA.color = ready ? new Color(0.2f, 1f, 0.35f) : new Color(0.02f, 0.08f, 0.03f);
            if (ledB != null) ledB.color = !ready && blink ? new Color(1f, 0.1f, 0.08f) : new Color(0.1f, 0.02f, 0.02f);
            if (optics != null) optics.color = state >= 2 ? Neon : state == 1 ? Color.Lerp(Orange, Color.white, 0.4f) : ready ? Orange : new Color(0.2f, 0.09f, 0.02f);

            int secs = SecondsLeft();
            // Formats as mm:ss, so 75 seconds becomes "01:15".
            string tm = (secs / 60).ToString("00") + ":" + (secs % 60).ToString("00");
            if (mine)
            {
                // Hint text is shown only to the holder. The scan percentage moves in 10% steps:
                // stateT 1.7 gives floor(5.67)*10 = 50%.
                if (state == 3) PyroUtil.Info("MULTI-STRIKE!", Neon);
                else if (state == 2) PyroUtil.Info("LOCK-ON: " + targetCount + " TARGETS", Neon);
                else if (state == 1) PyroUtil.Info("X-RAY SCAN " + Mathf.Min(100, Mathf.FloorToInt(stateT / ScanTime * 10f) * 10) + "%", Orange);
                else if (msgT > 0f) PyroUtil.Info("NO HEAT SIGNATURES", Orange);
                else if (ready) PyroUtil.Info("READY - [E] SCAN LEVEL", Orange);
                else PyroUtil.Info("RECHARGING " + tm, new Color(1f, 0.75f, 0.2f));
            }

            if (lcd == null || screen == null) return;
            // The LCD redraws every 0.07s during a cycle, every 0.12s while held, and every 0.5s
            // otherwise.
            if ((drawT -= dt) > 0f) return;
            drawT = state != 0 ? 0.07f : held ? 0.12f : 0.5f;
            // Advancing by rate times interval keeps the sweep speed the same whatever the redraw
            // rate.
            sweep += (state == 1 ? 420f : 70f) * drawT; // sweep turns faster while scanning
            Draw(ready, blink, tm);
        }


        // 320x208 HUD: radar on the left, status panel on the right; strike gets its own full-screen overlay.
        void Draw(bool ready, bool blink, string tm)
        {
            // Palette: bright, mid and dim orange, background, red and pale text.
            Color32 O = new Color32(255, 150, 30, 255), O2 = new Color32(120, 62, 10, 255), O3 = new Color32(58, 28, 4, 255),
                    F = new Color32(22, 8, 0, 255), R = new Color32(255, 55, 35, 255), T = new Color32(255, 235, 215, 255);

            // The strike replaces the whole radar with a blinking overlay.
            if (state == 3) // strike overlay
            {
                lcd.Clear(blink ? R : new Color32(40, 4, 4, 255));
                Color32 A = blink ? new Color32(30, 0, 0, 255) : R;
                lcd.Mid("ORBITAL", 30, 2, A);
                lcd.Mid("MULTI-STRIKE", 92, 1, A);
                lcd.Mid(targetCount + " TARGETS", 140, 1, A);
                lcd.Apply();
                return;
            }
            lcd.Clear(F);
            for (int x = 24; x <= 192; x += 21) lcd.Line(x, 32, x, 200, O3); // 8x8 grid
            for (int y = 32; y <= 200; y += 21) lcd.Line(24, y, 192, y, O3);
            lcd.Ring(108, 116, 84, O2); lcd.Ring(108, 116, 56, O2); lcd.Ring(108, 116, 28, O2); // range rings
            lcd.Line(24, 116, 192, 116, O2); lcd.Line(108, 32, 108, 200, O2);
            // Compass sweep with a 6-segment gradient trail: one bright leading sector, five progressively fading.
            float ang = sweep * Mathf.Deg2Rad;
            // Each trail segment trails the previous one by 0.07 rad and is blended further toward
            // the background.
            for (int k = 0; k < 6; k++)
            {
                float a = ang - k * 0.07f; Color32 c = k == 0 ? O : Color32.Lerp(O, F, 0.35f + k * 0.12f);
                // Sin gives x and cos gives upward y, so an angle of 0 points to the top of the
                // radar.
                lcd.Line(108, 116, 108 + Mathf.RoundToInt(Mathf.Sin(a) * 84f), 116 - Mathf.RoundToInt(Mathf.Cos(a) * 84f), c);
            }
            lcd.Rect(106, 114, 5, 5, T);

            // sweepR is in metres. While scanning it follows the X-ray wave, or grows to range
            // over 2.61s if there is none. During lock-on it is the full range. Otherwise it is
            // -1.
            float sweepR = state == 1 ? (xray != null ? xray.Wave : Mathf.Min(1f, stateT / 2.61f) * range) : state == 2 ? range : -1f;
            // Converts metres to pixels of the 84px radius. For example, 54m of a 108m range draws
            // at 42px.
            if (state == 1 && range > 0f) lcd.Ring(108, 116, Mathf.Clamp(Mathf.RoundToInt(sweepR / range * 84f), 1, 84), O);
            int shown = 0;
            // The forward direction is flattened to the ground. It falls back to world forward
            // when the item points straight up or down.
            Vector3 fwd = transform.forward; fwd.y = 0; fwd = fwd.sqrMagnitude > .001f ? fwd.normalized : Vector3.forward;
            // right is fwd turned 90 degrees clockwise seen from above. The radar centres on the
            // scan point while scanning and on the item afterwards.
            Vector3 right = new Vector3(fwd.z, 0, -fwd.x), centre = state == 1 ? scanPos : transform.position;
            for (int i = 0; i < blips.Count; i++)
            {
                var t = blips[i]; if (t == null || !t.gameObject.activeInHierarchy) continue;
                Vector3 rel = t.position - centre; float rd = new Vector2(rel.x, rel.z).magnitude;
                // During the scan, contacts appear only once the ring has passed them.
                if (state == 1 && rd > sweepR) continue;
                // Distance is normalised to range and clamped, so far contacts sit on the outer
                // ring.
                float rn = Mathf.Min(1f, rd / Mathf.Max(1f, range));
                Vector2 dir2 = rd > 0.01f ? new Vector2(Vector3.Dot(rel, right), Vector3.Dot(rel, fwd)) / rd : Vector2.zero;
                int x = 108 + Mathf.RoundToInt(dir2.x * rn * 84f), y2 = 116 - Mathf.RoundToInt(dir2.y * rn * 84f);
                lcd.Rect(x - 2, y2 - 2, 5, 5, R);
                if (state == 2 || blink) lcd.Frame(x - 6, y2 - 6, 13, 13, R);
                shown++;
                // Only the first nine contacts are labelled, in 15px rows of the side panel.
                if (shown <= 9)
                {
                    lcd.Small("T" + shown, x + 8, y2 - 7, R);
                    // Vertical offsets beyond ±2.5m are tagged UP or DN.
                    lcd.Small("T" + shown + " " + Mathf.RoundToInt(rd).ToString("000") + "M " + (rel.y > 2.5f ? "UP" : rel.y < -2.5f ? "DN" : "--"), 208, 44 + (shown - 1) * 15, R);
                }
            }

            lcd.Frame(202, 20, 116, 186, O2);
            if (state == 1)
            {
                // The LCD shows 1% steps, finer than the 10% hint text.
                lcd.Small("LIVE X-RAY SCAN " + Mathf.Min(100, Mathf.FloorToInt(stateT / ScanTime * 100f)) + "%", 4, 3, O);
                lcd.Small("HEAT SIG: " + shown, 208, 25, T);
                lcd.Rect(4, 200, 196, 4, O3);
                lcd.Rect(4, 200, (int)(196 * Mathf.Clamp01(stateT / ScanTime)), 4, O);
            }
            else if (state == 2)
            {
                if (blink) lcd.Small("WARNING: ORBITAL STRIKE INBOUND", 4, 3, R);
                lcd.Small("LOCKED: " + shown, 208, 25, T);
                // The invariant culture keeps the countdown decimal as a dot.
                lcd.Small("STRIKE " + Mathf.Max(0f, MarkTime - stateT).ToString("0.0", CultureInfo.InvariantCulture), 208, 188, T);
            }
            else if (msgT > 0f)
            {
                lcd.Small("SCAN COMPLETE", 4, 3, O);
                lcd.Small("NO HEAT", 208, 60, T);
                lcd.Small("SIGNATURES", 208, 76, T);
                lcd.Small("CHARGE KEPT", 208, 108, O);
            }
            else if (ready)
            {
                lcd.Small("A.O.C. GLOBAL STRIKE SYSTEM", 4, 3, O);
                lcd.Small("SYS:  READY", 208, 28, T);
                lcd.Small("SAT:  LINKED", 208, 46, O);
                lcd.Small("CHG:  100%", 208, 64, O);
                lcd.Rect(208, 84, 104, 8, O2); lcd.Rect(209, 85, 102, 6, O);
                lcd.Small("RANGE: LEVEL", 208, 104, O);
                lcd.Small("DMG:  10000", 208, 122, O);
                if (blink) lcd.Small("[E] SCAN", 208, 170, T);
            }
            else
            {
                lcd.Small(inTruck ? "FAST CHARGE (TRUCK)" : "RECHARGING ORBITAL CAPACITORS", 4, 3, O2);
                lcd.Small("SYS:  COOLDOWN", 208, 28, O2);
                lcd.Text(tm, 220, 52, 1, O);
                lcd.Small("CHG:  " + Mathf.FloorToInt(charge * 100) + "%", 208, 92, O);
                // Bar width is 102px times charge, so 0.5 fills 51px.
                lcd.Rect(208, 110, 104, 8, O2); lcd.Rect(209, 111, (int)(102 * charge), 6, O);
            }
            lcd.Apply();
        }
        /// <summary>
        /// The LCD texture is destroyed with the item.
        /// </summary>
        void OnDestroy() { if (lcd != null && lcd.Tex != null) UnityEngine.Object.Destroy(lcd.Tex); }
    }
}
