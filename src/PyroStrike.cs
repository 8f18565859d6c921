/*
 * Runs a timed area strike at an anchor, as a two-phase state machine driven by the hit and landed
 * flags. Spawn fills the fields and builds the warning ring. Update then follows the anchor and
 * speeds up the ring until markT. Impact builds the beam lines, Land fires Drop seconds later with
 * the burst and the first Damage call, and timed waves call Damage again. At BeamTime plus
 * FadeTime, Finish leaves a scorch disc and destroys the object along with the ring and beam
 * objects parented under it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive
{
    // Marked strike: a pulsing warning ring tracks the anchor until the mark time runs out,
    // then a beam drops, bursts and damages every enemy in the radius (the marked target always)
    // for a few ticks, plus the local player close to the center.
    public class PyroStrike : MonoBehaviour
    {
        /// <summary>
        /// A new GameObject sits at the world origin, so a null anchor grounds the strike there.
        /// All fields are set before BuildRing because it reads R for the ring sizes and the light
        /// range.
        /// </summary>
        public static PyroStrike Spawn(EnemyParent ep, Transform anchor, float radius, float markTime,
            int enemyDmg, int playerDmg, bool loud, AudioMixerGroup grp, ParticleScriptExplosion pse)
        {
            GameObject go = new GameObject("PyroStrike");
            var s = go.AddComponent<PyroStrike>();
            s.target = ep; s.anchor = anchor; s.R = radius; s.markT = markTime;
            s.dmgE = enemyDmg; s.dmgP = playerDmg; s.loud = loud; s.grp = grp; s.pse = pse;
            s.pos = PyroUtil.Ground(anchor != null ? anchor.position : go.transform.position);
            s.BuildRing();
            return s;
        }

        void BuildRing()
        {
            ringRoot = new GameObject("PyroStrikeRing");
            ringRoot.transform.SetParent(transform, false);
            // outer threat ring + inner tracking ring + 4 ranging ticks
            float[] rr = { R, R * 0.6f };
            float[] rw = { 0.3f, 0.16f };
            rings = new LineRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                rings[i] = Fx.Line(ringRoot.transform, Neon, rw[i], 56, true, true);
                for (int k = 0; k < 56; k++)
                {
                    // Points lie in the local XY plane with z = 0, so Update's -90° X rotation is
                    // what lays the rings flat on the ground.
                    float a = k * Mathf.PI * 2f / 56;
                    rings[i].SetPosition(k, new Vector3(Mathf.Cos(a) * rr[i], Mathf.Sin(a) * rr[i], 0));
                }
            }
            marks = new LineRenderer[4];
            for (int k = 0; k < 4; k++)
            {
                marks[k] = Fx.Line(ringRoot.transform, Neon, 0.14f, 2, false, true);
                // Ticks sit at 0°, 90°, 180° and 270° and run from 0.12R to 0.45R; for example, R
                // = 5 gives 0.6 to 2.25.
                float a = k * Mathf.PI * 0.5f;
                Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                marks[k].SetPosition(0, dir * R * 0.12f);
                marks[k].SetPosition(1, dir * R * 0.45f);
            }
            GameObject lo = new GameObject("PyroStrikeLight");
            lo.transform.SetParent(ringRoot.transform, false);
            // After the -90° tilt, local z becomes world up, so the light hangs 1.5 units above
            // the ring, times the ring's scale.
            lo.transform.localPosition = new Vector3(0, 0, 1.5f);
            glow = lo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = Neon;
            glow.range = R * 2f;
            glow.intensity = 5f;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            if (!hit)
            {
                // If the anchor is null or inactive, pos keeps its last value, so the mark freezes
                // where the anchor was last seen.
                if (anchor != null && anchor.gameObject.activeInHierarchy) pos = PyroUtil.Ground(anchor.position);
                float appear = Mathf.Clamp01(t / 0.3f);
                // Pop-in over 0.3 s with a small overshoot: appear 0.5 gives 0.65, appear 0.8
                // about 1.05, and appear 1 settles at exactly 1.
                float sc = Mathf.SmoothStep(0f, 1f, appear) * (1f + 0.3f * Mathf.Sin(appear * Mathf.PI));
                float urgency = Mathf.Clamp01(t / markT);
                // Spin speed rises from 140 to 560 degrees per second as the mark time runs out.
                spin += dt * Mathf.Lerp(140f, 560f, urgency);
                ringRoot.transform.position = pos + Vector3.up * 0.06f;
                ringRoot.transform.rotation = Quaternion.Euler(0, spin, 0) * Quaternion.Euler(-90, 0, 0);
                // The 0.01 floor avoids a zero scale on the first frames, when t is near 0.
                ringRoot.transform.localScale = Vector3.one * Mathf.Max(0.01f, sc);
                // pulse swings between 0.55 and 1, and its frequency climbs from 10 to 24 as
                // urgency grows.
                float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * (10f + 14f * urgency)));
                Color c = new Color(Neon.r, Neon.g + 0.2f * pulse * urgency, Neon.b, 0.6f + 0.4f * pulse);
                for (int i = 0; i < rings.Length; i++) Fx.LineCol(rings[i], c);
                for (int i = 0; i < marks.Length; i++) Fx.LineCol(marks[i], c);
                // inner ring contracts
                rings[1].transform.localScale = Vector3.one * (1f - Mathf.Repeat(Time.time * 1.6f, 1f) * 0.8f);
                // For example, urgency 1 at full pulse gives 4 + 19 = 23.
                glow.intensity = 4f + pulse * (5f + 14f * urgency);
                // Impact sets hit in this same frame, and the return skips the beam code, so beams
                // are first positioned on the next Update.
                if (t >= markT) Impact();
                return;
            }

            // --- beam strobe ---
            float lt = t - markT;
            // For example, lt = 2.4 is 0.2 s into the fade, which gives 0.5; fade reaches 0 at lt
            // = 2.6.
            float fade = lt < BeamTime ? 1f : Mathf.Clamp01(1f - (lt - BeamTime) / FadeTime);
            // Point 1 stays at 80, so the beam grows downward from 80 units above pos to just
            // below the ground over Drop seconds.
            float top = Mathf.Lerp(80f, -0.5f, Mathf.Clamp01(lt / Drop));
            // The flicker factor stays within 0.78 to 1.22.
            float flick = 1f + 0.14f * Mathf.Sin(Time.time * 47f) + 0.08f * Mathf.Sin(Time.time * 113f);
            for (int i = 0; i < beams.Length; i++)
            {
                beams[i].SetPosition(0, new Vector3(0, top, 0));
                beams[i].widthMultiplier = BeamW[i] * flick * fade;
            }
            // The landed flag makes Land run exactly once.
            if (!landed && lt >= Drop) Land();
            if (landed)
            {
                // pos.x seeds the noise, so strikes at different spots flicker differently;
                // intensity ranges from 22 to 42 before fade.
                glow.intensity = (22f + 20f * Mathf.PerlinNoise(Time.time * 18f, pos.x)) * fade;
                if (disc != null)
                {
                    // The scorch glow disc breathes between 1.0R and 1.4R across, shrinking with
                    // fade.
                    float dr = R * (1.2f + 0.2f * Mathf.Sin(Time.time * 31f)) * fade;
                    disc.transform.localScale = new Vector3(dr, 1f, dr);
                }
                spin += dt * 420f;
                ringRoot.transform.rotation = Quaternion.Euler(0, spin, 0) * Quaternion.Euler(-90, 0, 0);
                for (int i = 0; i < rings.Length; i++) Fx.LineCol(rings[i], new Color(Neon.r, Neon.g, Neon.b, fade));
                for (int i = 0; i < marks.Length; i++) Fx.LineCol(marks[i], new Color(Neon.r, Neon.g, Neon.b, fade));
                if (lt < BeamTime)
                {
                    // This countdown runs only after landing and before BeamTime, so waves stop
                    // once the fade begins.
                    ringT -= dt;
                    if (ringT <= 0f)
                    {
                        ringT = 0.45f;
                        ticks++;
                        PyroWave.Spawn(pos + Vector3.up * 0.08f, R * 0.2f, R * 1.7f, 0.65f, Neon, 0.8f);
                        Fx.Streaks(pos + Vector3.up * 0.3f, Core, Neon, 36, 20f, 1f, 1.4f);
                        // ticks counts every wave, so waves after the third keep their visuals but
                        // skip Damage.
                        if (ticks <= 3) Damage();
                    }
                }
            }
            // Finish comes markT + 2.6 s after spawn.
            if (lt >= BeamTime + FadeTime) Finish();
        }

        void Impact()
        {
            hit = true;
            col = new GameObject("PyroStrikeBeam");
            col.transform.SetParent(transform, false);
            col.transform.position = pos;
            // Colors go from the wide, faint outer beam to the white core, matched index for index
            // with BeamW.
            Color[] cc = { new Color(1f, 0.05f, 0.03f, 0.35f), new Color(1f, 0.18f, 0.1f, 0.8f), Core };
            beams = new LineRenderer[3];
            for (int i = 0; i < 3; i++)
            {
                beams[i] = Fx.Line(col.transform, cc[i], BeamW[i], 2, false, false);
                // Both ends start at 80, so the beam has zero length until Update moves point 0.
                beams[i].SetPosition(0, new Vector3(0, 80f, 0));
                beams[i].SetPosition(1, new Vector3(0, 80f, 0));
            }
        }

        void Land()
        {
            landed = true;
            Vector3 burst = pos + Vector3.up;
            // The light moves from ringRoot to the beam object with local values kept, then sits
            // 2.5 units above its base; its range becomes a fixed 38 instead of depending on R.
            glow.transform.SetParent(col.transform, false);
            glow.transform.localPosition = new Vector3(0, 2.5f, 0);
            glow.color = new Color(1f, 0.3f, 0.2f);
            glow.range = 38f;
            disc = Fx.Disc(pos + Vector3.up * 0.05f, R, Fx.SoftMat(true, Core));
            // Passing true keeps the disc's world position at the ground where it was created.
            disc.transform.SetParent(col.transform, true);
            column = Fx.Sparks(col.transform, Vector3.zero, 180f, 22f, 50f, 0.32f, 0.9f,
                Core, new Color(1f, 0.25f, 0.1f), 0, 1);
            // A narrow 2° cone with stretched particles forms the column; Play runs only after
            // this setup.
            var sh = column.shape;
            sh.angle = 2f;
            sh.radius = 0.9f;
            var pr = column.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.05f;
            pr.lengthScale = 2.5f;
            column.Play();
            // loud gates only the two sounds; every visual still plays.
            if (loud)
            {
                Fx.Sound(burst, Snd.Get("ol_blast"), 0.9f, 12f, 260f, grp, UnityEngine.Random.Range(0.92f, 1.06f));
                Fx.Sound(burst, Snd.Get("ol_beam"), 0.7f, 8f, 160f, grp, 1f);
            }
            Fx.Flash(burst, new Color(1f, 0.45f, 0.3f), 34f, 26f);
            Fx.Ring(burst, R * 1.1f);
            PyroWave.Spawn(pos + Vector3.up * 0.08f, R * 0.2f, R * 2.2f, 0.8f, Core, 1.2f);
            Fx.Fire(burst, R * 0.55f, Neon);
            Fx.Puffs(burst, R * 0.5f, 10, 0.07f, 3.5f);
            Fx.Streaks(pos + Vector3.up * 0.3f, Core, Neon, 110, 28f, 1.3f, 1.2f);
            Fx.Debris(pos + Vector3.up * 0.3f, new Color(0.12f, 0.1f, 0.09f), 45, 15f, 0.28f, 1.4f, true);
            Fx.Stars(pos + Vector3.up * 0.3f, new Color(1f, 0.5f, 0.2f), Neon, 40, 15f, 2f, 0.5f, 0.9f, 0.5f, 2);
            PyroShake.Kick(pos, 12f);
            if (pse != null) Fx.Hide(pse.Spawn(pos + Vector3.up * 0.5f, 3.5f, 0, 0, 6f));
            // Impact counts as tick 1 and damages at once. ringT starts at 0.4 s as the
            // first delay, counted only after landing, so ticks 2 and 3 fall near 0.5 s and 0.95 s
            // after impact. Later 0.45 s waves still play but deal no damage, so a strike hurts at
            // most three times.
            ticks = 1;
            ringT = 0.4f;
            Damage();
        }

        // Enemies in the radius (and the marked target) take damage; the local player only near the center
        void Damage()
        {
            // Only the host or a single-player game applies enemy damage; the disintegration burst
            // plays on every client.
            bool auth = SemiFunc.IsMasterClientOrSingleplayer();
            var mult = Plugin.DamageMult.Value;
            var ed = EnemyDirector.instance;
            if (ed != null && ed.enemiesSpawned != null)
            {
                for (int i = 0; i < ed.enemiesSpawned.Count; i++)
                {
                    var ep = ed.enemiesSpawned[i];
                    var tra = PyroUtil.Anchor(ep);
                    // Enemies without an anchor are skipped, the marked target included.
                    if (tra == null) continue;
                    Vector3 dl = tra.position - pos;
                    float dy = dl.y;
                    dl.y = 0;
                    // The check uses horizontal distance against R², with a vertical window of -3
                    // to 40; the target skips both. For example, with R = 6 an enemy 7 units away
                    // is skipped.
                    if (ep != target && (dl.sqrMagnitude > R * R || dy < -3f || dy > 40f)) continue;
                    // HashSet.Add returns false for an instance ID already seen in this strike, so
                    // each enemy bursts once across all ticks.
                    if (burned.Add(ep.GetInstanceID()))
                    {
                        // disintegration micro-burst, once per unit
                        Vector3 up = tra.position + Vector3.up * 0.8f;
                        Fx.Sound(up, Snd.Get("ol_disint"), 1f, 4f, 70f, grp, UnityEngine.Random.Range(0.9f, 1.1f));
                        Fx.Flash(up, new Color(1f, 0.5f, 0.25f), 9f, 12f);
                        Fx.Streaks(up, new Color(1f, 0.75f, 0.35f), Neon, 90, 9f, 1.2f, -0.25f);
                        Fx.Debris(up, new Color(0.08f, 0.07f, 0.07f), 60, 5f, 0.12f, 0.35f);
                        Fx.Puffs(up, 1.6f, 8, 0.1f, 2.6f);
                    }
                    if (auth)
                    {
                        var eh = ep.GetComponentInChildren<EnemyHealth>(true);
                        // The int cast truncates; for example, 30 × 0.55 = 16.5 becomes 16.
                        if (eh != null) eh.Hurt((int)(dmgE * mult), Vector3.down);
                    }
                }
            }
            // Player damage is switched on or off entirely by the AocPlayers setting.
            if (!Plugin.AocPlayers.Value) return;
            var pl = SemiFunc.PlayerAvatarLocal();
            if (pl == null || pl.playerHealth == null) return;
            Vector3 pp = pl.playerTransform != null ? pl.playerTransform.position : pl.transform.position;
            Vector3 dp = pp - pos;
            float pdy = dp.y;
            dp.y = 0;
            // The local player is hurt only within CoreR (2.5 m) horizontally,
            // whatever R is. Each client checks just its own avatar.
            if (dp.sqrMagnitude <= CoreR * CoreR && pdy > -3f && pdy < 40f)
                pl.playerHealth.Hurt((int)(dmgP * mult), false, -1);
        }

        void Finish()
        {
            Color soot = new Color(0.03f, 0.02f, 0.02f, 0.85f);
            // The scorch is not parented to the strike, so it survives the Destroy below; PyroFade
            // receives its color and timings.
            GameObject scorch = Fx.Disc(pos + Vector3.up * 0.04f, R * 1.3f, Fx.SoftMat(false, soot));
            var f = scorch.AddComponent<PyroFade>();
            f.col = soot;
            f.life = 40f;
            f.hold = 20f;
            Fx.Puffs(pos + Vector3.up, R * 0.4f, 8, 0.12f, 4.5f);
            // Destroying the root removes the ring, beam, light, glow disc and spark column, since
            // all of them are children.
            Destroy(gameObject);
        }

        Transform anchor;
        EnemyParent target;
        ParticleScriptExplosion pse;
        AudioMixerGroup grp;
        /// <summary>
        /// t is the time since spawn, spin the accumulated yaw in degrees, and ringT the countdown
        /// to the next damage wave.
        /// </summary>
        float R, markT, t, spin, ringT;
        int dmgE, dmgP, ticks;
        bool hit, landed, loud;
        Vector3 pos;
        GameObject ringRoot, col, disc;
        LineRenderer[] rings, marks, beams;
        Light glow;
        ParticleSystem column;
        /// <summary>
        /// Holds the enemy instance IDs already given the disintegration burst by this strike.
        /// </summary>
        readonly HashSet<int> burned = new HashSet<int>();

        static readonly Color Neon = new Color(1f, 0.05f, 0.04f);
        static readonly Color Core = new Color(1f, 0.9f, 0.85f);
        /// <summary>
        /// Beam widths from outer to core; Update multiplies them by flicker and fade.
        /// </summary>
        static readonly float[] BeamW = { 6.5f, 3.2f, 1.3f };

        /// <summary>
        /// Beam phase timing, measured from impact: landing at Drop, waves until BeamTime, then
        /// FadeTime to fade out.
        /// </summary>
        const float BeamTime = 2.2f;
        const float FadeTime = 0.4f;
        const float Drop = 0.1f;
        /// <summary>
        /// The horizontal radius within which the local player is hurt.
        /// </summary>
        const float CoreR = 2.5f;
    }
}
