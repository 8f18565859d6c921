/*
 * Runs an ability ring item and the timed effect it starts on a player. On Start, PyroRing
 * resolves its Def, paints its materials and adds a gem light. Each frame it animates spin and
 * glow by state (active, ready or charging), counts down the active time, recharges toward full
 * and shows status text while held locally. A toggle change leads to Press; the local holder with
 * a full charge sends RingRPC to every client, which starts PyroRingFx for the chosen avatar.
 * PyroRingFx follows that avatar and either hides it from enemies (shadow) or lets its local owner
 * stick to and climb steep surfaces (gravity). When time runs out it restores what it changed.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive {

    /// <summary>Ability ring: gravity lock or shadow invisibility, recharging over time (faster in the truck).</summary>
    public class PyroRing : MonoBehaviourPun {
        /// <summary>
        /// -1 means the Def is found by matching the object's name instead.
        /// </summary>
        public int defIndex = -1;
        Def d; ItemToggle toggle; PhysGrabObject pgo;
        AudioMixerGroup grp;
        Transform vis, vortex, crystal;
        Vector3 vPivot, cPivot;
        Material glowM, vortexM, crystalM;
        Light gem;
        float charge = 1f, activeT, spin, truckT;
        bool lastToggle, inTruck, shadow;

        void Start() {
            // In the name fallback every Def is checked, so the last one whose "Item " + Name
            // appears in the object name wins.
            if (defIndex >= 0 && defIndex < Plugin.Defs.Length) d = Plugin.Defs[defIndex];
            else
                for (int i = 0; i < Plugin.Defs.Length; i++)
                    if (name.Contains("Item " + Plugin.Defs[i].Name)) d = Plugin.Defs[i];
            // Leaving d null makes Update return at once, so the ring stays inert.
            if (d == null) { Plugin.Log.LogWarning("PyroRing without definition: " + name); return; }
            shadow = d.Kind == Kind.RingShadow;
            toggle = GetComponent<ItemToggle>();
            pgo = GetComponent<PhysGrabObject>();
            grp = PyroUtil.Group(this);

            // Uses the ring's own transform when there is no PyroVisual child.
            vis = transform.Find("PyroVisual") ?? transform;
            glowM = PyroUtil.PaintTex(vis, "Glow", PyroUtil.Tex(d.File + ".jpg"), Color.white);
            vortexM = PyroUtil.PaintTex(vis, "Vortex", PyroUtil.Tex(d.File + "_vortex.png"), Color.white);
            crystalM = PyroUtil.Paint(vis, "Crystal", d.Col);
            vortex = vis.Find("Vortex"); crystal = vis.Find("Crystal");
            vPivot = PyroUtil.Center(vis, "Vortex", new Vector3(0, 0.09f, 0));
            cPivot = PyroUtil.Center(vis, "Crystal", new Vector3(0, 0.07f, 0));

            var lo = new GameObject("PyroRingLight");
            lo.transform.SetParent(vis, false);
            lo.transform.localPosition = vPivot + Vector3.up * 0.04f;
            gem = lo.AddComponent<Light>(); gem.type = LightType.Point; gem.color = d.Col;
            gem.range = 1.8f; gem.intensity = 1.5f;

            if (toggle != null) lastToggle = toggle.toggleState;
        }

        void Update() {
            if (d == null) return;
            float dt = Time.deltaTime;
            bool hold = pgo != null && pgo.grabbedLocal;
            // Ready needs a full charge and no effect still running.
            bool ready = charge >= 1f && activeT <= 0f;
            // Spin speed in degrees per second: 540 while active, 120 when ready, 25 while
            // charging.
            spin += dt * (activeT > 0f ? 540 : ready ? 120 : 25);
            if (vortex != null) {
                var q = Quaternion.AngleAxis(spin, Vector3.up);
                vortex.localRotation = q;
                // Setting the position to pivot − q·pivot turns the part about vPivot instead of
                // about its local origin.
                vortex.localPosition = vPivot - q * vPivot;
            }
            if (crystal != null) {
                var q = Quaternion.AngleAxis(-spin * .6f, Vector3.up);
                crystal.localRotation = q;
                crystal.localPosition = cPivot - q * cPivot + Vector3.up * (.006f * Mathf.Sin(Time.time * 2.2f));
            }
            // g is 1 while active, pulses between .3 and 1.0 when ready, and rises from .12 to .37
            // with charge while charging.
            float g = activeT > 0 ? 1f : ready ? .65f + .35f * Mathf.Sin(Time.time * 3f) : .12f + .25f * charge;
            if (glowM != null) glowM.color = new Color(g, g, g, 1);
            if (vortexM != null) vortexM.color = new Color(1, 1, 1, Mathf.Clamp01(.25f + g));
            if (crystalM != null)
                crystalM.color = new Color(d.Col.r * g + .25f * g, d.Col.g * g + .25f * g, d.Col.b * g, 1);
            if (gem != null) gem.intensity = .3f + 2.2f * g;

            bool tog = toggle != null && toggle.toggleState;
            // A flip of the toggle in either direction counts as one press; hold is passed on as
            // whether this client holds the ring.
            if (tog != lastToggle) { lastToggle = tog; Press(hold, ready); }

            if (activeT > 0) {
                activeT -= dt;
                // The charge stays at 1 during the effect and drops to 0 only when the effect
                // ends, so recharging starts from empty.
                if (activeT <= 0) charge = 0;
            } else if (charge < 1f) {
                truckT -= dt;
                // The truck check runs at most every .5 s; truckT starts at 0, so the first
                // charging frame checks right away.
                if (truckT <= 0) { truckT = .5f; inTruck = PyroUtil.InTruck(pgo); }
                // The cooldown is at least 5 s and three times shorter in the truck, e.g. RingCool
                // 60 takes 60 s outside and 20 s inside.
                charge += dt / Mathf.Max(5, Plugin.RingCool.Value) * (inTruck ? 3 : 1);
                if (charge >= 1) {
                    charge = 1;
                    // Clamping to 1 makes this sound play once per recharge.
                    Fx.Sound(transform.position, Snd.Get("ol_ready"), 1, 1.5f, 20, grp, 1.2f, transform);
                }
            }

            if (hold) {
                // Seconds left, rounded up, use the last sampled truck state; e.g. charge .5 with
                // a 60 s cooldown outside gives 30, shown as 00:30.
                int rem = Mathf.CeilToInt((1 - charge) * Mathf.Max(5, Plugin.RingCool.Value) / (inTruck ? 3 : 1));
                if (activeT > 0) PyroUtil.Info("ACTIVE " + Mathf.CeilToInt(activeT) + "s", d.Col);
                else if (ready) PyroUtil.Info(shadow ? "READY - [E] INVISIBILITY" : "READY - [E] GRAVITY LOCK", d.Col);
                else PyroUtil.Info("RECHARGING " + (rem / 60).ToString("00") + ":" + (rem % 60).ToString("00"),
                    new Color(1f, 0.75f, .2f));
            }
        }

        void Press(bool mine, bool ready) {
            // Every client whose toggle changed hears the click; only the holder goes on.
            Fx.Sound(transform.position, Snd.Get("lp_click"), 1, .8f, 10, grp, .8f, transform);
            if (!mine) return;
            // When not ready, or while in the shop, it plays the ready clip with other settings
            // and does nothing else.
            if (!ready || SemiFunc.RunIsShop()) {
                Fx.Sound(transform.position, Snd.Get("ol_ready"), .7f, 1, 10, grp, .55f, transform);
                return;
            }
            int id = SemiFunc.PhotonViewIDPlayerAvatarLocal();
            // Sending to all makes every client run RingRPC and spawn its own copy of the effect.
            if (SemiFunc.IsMultiplayer()) photonView.RPC("RingRPC", RpcTarget.All, id);
            else RingRPC(id);
        }

        [PunRPC]
        public void RingRPC(int playerViewId) {
            // A second call while the effect runs is ignored.
            if (activeT > 0 || d == null) return;
            PlayerAvatar pa = SemiFunc.IsMultiplayer() ?
                SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId) : SemiFunc.PlayerAvatarLocal();
            if (pa == null) return;
            // The effect lasts at least 3 s whatever the config says.
            activeT = Mathf.Max(3, Plugin.RingTime.Value);
            charge = 1;
            PyroRingFx.Begin(shadow, pa, activeT, grp, d.Col);
        }
    }

    /// <summary>Timed ring effect. Everyone sees it; the wearer feels it.</summary>
    public class PyroRingFx : MonoBehaviour {
        /// <summary>
        /// wasActive records that the avatar mesh was visible and hidden by this effect, so only
        /// then is it shown again; stuck means the gravity lock holds a surface.
        /// </summary>
        bool shadow, mine, wasActive, stuck;
        PlayerAvatar pa; float life, t, tick, detachT;
        AudioMixerGroup grp; Color col; GameObject mesh; string steam;
        Vector3 normal;

        public static void Begin(bool shadow, PlayerAvatar pa, float life,
            AudioMixerGroup grp, Color col) {
            var g = new GameObject("PyroRingFx");
            var f = g.AddComponent<PyroRingFx>();
            f.shadow = shadow; f.pa = pa; f.life = life; f.grp = grp; f.col = col;
            // Only the local avatar's copy drives HUD text, screen effects and movement.
            f.mine = pa == SemiFunc.PlayerAvatarLocal();
            // Errors in Init are logged so the object still updates and cleans up through Finish.
            try { f.Init(); } catch (Exception e) { Plugin.Log.LogError("PyroRingFx: " + e); }
        }

        Vector3 Pos() {
            return pa.playerTransform != null ? pa.playerTransform.position :
                pa.transform.position;
        }

        void Init() {
            Vector3 p = Pos() + Vector3.up * .8f;
            transform.position = p;
            if (shadow) {
                Fx.Sound(p, Snd.Get("rg_shadow_on"), 1, 2, 45, grp);
                Fx.Flash(p, col, 6, 8);
                Fx.Puffs(p, 1.6f, 14, .05f, 1.6f);
                Fx.Streaks(p, col, new Color(.1f, 0, .2f), 60, 5, .9f, -.2f);
                if (pa.playerAvatarVisuals != null) mesh = pa.playerAvatarVisuals.meshParent;
                // The mesh is hidden only if it was visible.
                if (mesh != null) { wasActive = mesh.activeSelf; if (wasActive) mesh.SetActive(false); }
                // The player's id is kept for the enemy no-vision list.
                steam = SemiFunc.PlayerGetSteamID(pa);
            } else {
                Fx.Sound(p, Snd.Get("rg_grav_on"), 1, 2, 45, grp);
                Fx.Flash(p, col, 6, 8);
                PyroWave.Spawn(Pos() + Vector3.up * .06f, .3f, 4.5f, .7f, col, .5f);
                var v = Fx.Sparks(transform, Vector3.zero, 45, .3f, 1.2f, .09f, .9f, col, Color.white, -.25f);
                var sh = v.shape; sh.radius = .5f;
                v.Play();
                Fx.Loop(transform, Snd.Get("rg_grav_loop"), .45f, 1.5f, 20, grp);
                var li = gameObject.AddComponent<Light>();
                li.type = LightType.Point; li.color = col; li.range = 3.5f; li.intensity = 1.6f;
            }
        }

        void Update() {
            // If the avatar is gone, the effect ends at once.
            if (pa == null) { Finish(); return; }
            float dt = Time.deltaTime;
            t += dt;
            transform.position = Pos() + Vector3.up * .6f;
            try {
                if (shadow) ShadowTick(dt);
                else GravityTick(dt);
            } catch (Exception e) { Plugin.Log.LogError("PyroRingFx tick: " + e); t = life; }
            if (t >= life) Finish();
        }

        void ShadowTick(float dt) {
            // The mesh is hidden again each frame in case something else turned it back on.
            if (wasActive && mesh != null && mesh.activeSelf) mesh.SetActive(false);
            if (mine) {
                PyroUtil.Info("SHADOW VOID " + Mathf.CeilToInt(life - t) + "s", col);
                var pp = PostProcessing.Instance;
                if (pp != null) {
                    pp.VignetteOverride(new Color(.3f, .05f, .55f), .55f, .7f, 5, 2, .15f, gameObject);
                    pp.SaturationOverride(-40, 5, 2, .15f, gameObject);
                }
            }
            tick -= dt;
            // Enemy handling runs only on the master client or in single player, every .25 s.
            if (tick > 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            tick = .25f;
            System.Collections.IList noVision = PyroUtil.NoVision();
            // The Contains check keeps the id from being added twice.
            if (noVision != null && steam != null && !noVision.Contains(steam)) noVision.Add(steam);
            // The .6 s overrides outlast the .25 s interval, so they never lapse while the effect
            // runs.
            pa.OverrideDisableEnemyInvestigate(.6f);
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            for (int i = 0; i < ed.enemiesSpawned.Count; i++) {
                EnemyParent ep = ed.enemiesSpawned[i];
                if (ep == null) continue;
                Enemy en = ep.GetComponentInChildren<Enemy>(false);
                // Only enemies whose current target is this avatar stop chasing.
                if (en != null && PyroUtil.Target(en) == pa) en.DisableChase(.6f);
            }
        }

        void GravityTick(float dt) {
            if (!mine) return;
            PyroUtil.Info("GRAVITY LOCK " + Mathf.CeilToInt(life - t) + "s" + (stuck ? "  [JUMP] PUSH OFF" : ""),
                col);
            var pp = PostProcessing.Instance;
            if (pp != null) pp.VignetteOverride(new Color(.1f, .4f, 1), .35f, .7f, 5, 2, .15f, gameObject);

            PlayerController pc = PlayerController.instance;
            Camera cam = SemiFunc.MainCamera();
            if (pc == null || pc.rb == null || cam == null) return;

            // C is the body centre from the collider bounds, or .5 above the transform when there
            // is no collider.
            Vector3 C = pc.col != null ? pc.col.bounds.center : pc.transform.position + Vector3.up * .5f;
            int mask = LayerMask.GetMask("Default", "StaticGrabObject");
            // If neither layer exists, the rays test every layer.
            if (mask == 0) mask = ~0;
            Vector3 f = cam.transform.forward, r = cam.transform.right;
            Vector3 stick = f * SemiFunc.InputMovementY() + r * SemiFunc.InputMovementX();
            Vector3 sd = stick.sqrMagnitude > .01f ? stick.normalized : Vector3.zero;
            bool grounded = pc.CollisionController != null && pc.CollisionController.Grounded;
            detachT -= dt;

            if (stuck) {
                if (SemiFunc.InputDown(InputKey.Jump)) {
                    // Push off away from the wall and half as much upward, then wait .5 s before
                    // sticking again.
                    pc.MoveForce((normal + Vector3.up * .5f).normalized, 6, .2f);
                    Detach(.5f, pc);
                    return;
                }
                if (SemiFunc.InputDown(InputKey.Crouch) ||
                    (grounded && Vector3.Dot(sd, normal) > .5f)) {
                    Detach(.5f, pc);
                    return;
                }
                RaycastHit hit;
                // Re-probe behind; a steep surface (normal.y < .6) blends the normal 60% toward
                // the new one so curved walls are followed, otherwise it detaches with a .3 s
                // wait.
                if (PyroUtil.Ray(C, -normal, 1.5f, null, mask, out hit) && hit.normal.y < .6f)
                    normal = Vector3.Slerp(normal, hit.normal, .6f).normalized;
                else { Detach(.3f, pc); return; }
            } else {
                // After a detach, nothing can stick until detachT runs out.
                if (detachT > 0) return;
                Vector3 hf = new Vector3(f.x, 0, f.z);
                // When looking straight up or down, the flat forward falls back to world forward.
                hf = hf.sqrMagnitude > .001f ? hf.normalized : Vector3.forward;
                Vector3[] dirs = { hf, r, -r, -hf };
                float best = float.MaxValue;
                Vector3 bn = Vector3.zero;
                for (int k = 0; k < dirs.Length; k++) {
                    RaycastHit hit;
                    if (!PyroUtil.Ray(C, dirs[k], .95f, null, mask, out hit)) continue;
                    // Only wall-like surfaces (|normal.y| ≤ .6) count, and the nearest one wins.
                    if (Mathf.Abs(hit.normal.y) > .6f || hit.distance >= best) continue;
                    // On the ground a wall counts only when the stick points toward it (dot ≥ .3),
                    // so plain walking never sticks.
                    if (grounded && Vector3.Dot(sd, dirs[k]) < .3f) continue;
                    best = hit.distance;
                    bn = hit.normal;
                }
                // In the air, a ceiling overhead that is nearer than any wall takes priority.
                if (!grounded && PyroUtil.Ray(C, Vector3.up, 1.5f, null, mask, out RaycastHit cr) &&
                    cr.normal.y < -.5f && cr.distance < best)
                    bn = cr.normal;
                if (bn == Vector3.zero) return;         // no usable surface

                stuck = true;
                normal = bn;
                Fx.Sound(C, Snd.Get("lp_click"), .8f, 1, 12, grp, .7f);
            }

            pc.AntiGravity(.15f);

            // Movement slides along the surface; on a wall, pushing into it turns into climbing,
            // e.g. a full push straight at the wall gives an upward move of 1.
            Vector3 mv = Vector3.ProjectOnPlane(stick, normal);
            if (Mathf.Abs(normal.y) < .6f)
                mv += Vector3.up * Mathf.Max(0f, Vector3.Dot(stick, -normal));

            // One probe along the travel: a steep surface ahead at a clearly different angle becomes the new one.
            if (mv.sqrMagnitude > .01f &&
                PyroUtil.Ray(C, mv.normalized, .8f, null, mask, out RaycastHit ah) &&
                ah.normal.y < .6f && Vector3.Angle(ah.normal, normal) > 30f)
                normal = ah.normal;

            float speed = SemiFunc.InputHold(InputKey.Sprint) ? pc.SprintSpeed : pc.MoveSpeed;
            // Planar input is clamped to length 1 and scaled by walk or sprint speed, and a fixed
            // 1.2 press toward the surface keeps contact.
            Vector3 push = Vector3.ClampMagnitude(mv, 1) * speed - normal * 1.2f;
            pc.MoveForce(push.normalized, push.magnitude, .1f);
        }

        /// <summary>
        /// The wait stops the next frame's search from sticking again right away.
        /// </summary>
        void Detach(float cool, PlayerController pc) {
            stuck = false;
            detachT = cool;
            if (pc != null) pc.Feather(1.2f);
        }

        void Finish() {
            if (pa != null) {
                Vector3 p = Pos() + Vector3.up * .8f;
                if (shadow) {
                    if (wasActive && mesh != null) mesh.SetActive(true);
                    Fx.Sound(p, Snd.Get("rg_shadow_off"), 1, 2, 45, grp);
                    Fx.Flash(p, col, 5, 6);
                    Fx.Puffs(p, 1.3f, 10, .08f, 1.4f);
                } else {
                    Fx.Sound(p, Snd.Get("rg_off"), 1, 2, 45, grp);
                    if (mine && PlayerController.instance != null) PlayerController.instance.Feather(2.5f);
                }
            }
            // Only the master client or single player edits the no-vision list, as in ShadowTick.
            if (shadow && steam != null && SemiFunc.IsMasterClientOrSingleplayer()) {
                System.Collections.IList noVision = PyroUtil.NoVision();
                if (noVision != null) noVision.Remove(steam);
            }
            // Clearing these keeps OnDestroy from restoring the mesh or removing the id a second
            // time.
            wasActive = false;
            steam = null;
            pa = null;
            enabled = false;
            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction that skips Finish, restoring the mesh and the list; errors from the
        /// list are swallowed.
        /// </summary>
        void OnDestroy() {
            if (wasActive && mesh != null) mesh.SetActive(true);
            if (steam != null) try {
                    System.Collections.IList n = PyroUtil.NoVision();
                    if (n != null) n.Remove(steam);
                } catch (Exception) { }
        }
    }
}
