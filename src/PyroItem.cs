/*
 * Runs one pyro item from its toggle to its removal. Start resolves the definition and builds the
 * fuse spark, light and hiss. Update, on the master, watches the toggle and per kind unpacks,
 * launches or ignites, then burns the fuse down and hands over to ActiveTick for the main phase.
 * Every state change goes through a [PunRPC] method, called on all peers in multiplayer or
 * directly in singleplayer, so each peer flips the same flags. The sent flag keeps the master from
 * sending a transition twice; IgniteRPC, PhaseRPC and LaunchRPC clear it for the next one, and
 * done stops everything.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

namespace PyroOverdrive;

// Brain of one pyro: ignition state machine, effects and networking. Every peer runs the visual half; only the master
// client sends the boom and frees the object.
public class PyroItem : MonoBehaviourPun
{
    /// <summary>
    /// Stays null when no definition is found, and then Update, FixedUpdate, collisions and every
    /// RPC return early.
    /// </summary>
    private Def d;
    /// <summary>
    /// Index into Plugin.Defs; any value outside its range, the default -1 included, makes Start
    /// fall back to matching the object's name.
    /// </summary>
    public int defIndex = -1;
    private ItemToggle toggle;
    private PhysGrabObject pgo;
    private Rigidbody rb;
    private ParticleScriptExplosion pse;
    private AudioMixerGroup grp;
    private Transform vis, fx;
    private ParticleSystem spark, jet;
    private Light glow;
    private AudioSource hiss;
    /// <summary>
    /// lit: the fuse burns or the item was launched; active: main phase; sent: the master has sent
    /// the current transition; stuck: a dart pinned by a joint; whistling: heuler effects started;
    /// spent: a cluster has burst.
    /// </summary>
    private bool lit, active, done, sent, stuck, whistling, spent;
    /// <summary>
    /// timer counts the fuse down from fuseDur; phaseT counts up from the main phase; shotT counts
    /// down to the next shot; tick paces heuler pulses; endT is the wait before Kill.
    /// </summary>
    private float timer, fuseDur, phaseT, shotT, tick, endT;
    private Vector3 flyDir;
    private int shotsFired;
    private FixedJoint joint;
    private GameObject cloud;

    void Start()
    {
        if (defIndex >= 0 && defIndex < Plugin.Defs.Length) { d = Plugin.Defs[defIndex]; }
        else
        {
            // The loop does not break, so when several names match, for example when one name is a
            // prefix of another, the last matching index wins.
            for (var i = 0; i < Plugin.Defs.Length; i++) { if (name.Contains("Item " + Plugin.Defs[i].Name)) { d = Plugin.Defs[i]; } }
        }
        if (d == null) { Plugin.Log.LogWarning("PyroItem without definition: " + name); return; }
        toggle = GetComponent<ItemToggle>();
        pgo = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
        pse = GetComponent<ParticleScriptExplosion>();
        // Includes inactive children.
        if (pse == null) { pse = GetComponentInChildren<ParticleScriptExplosion>(true); }
        foreach (var au in GetComponentsInChildren<AudioSource>(true))
        {
            // The first mixer group found is kept and also shared through Fx.Grp for the other
            // effects.
            if (au.outputAudioMixerGroup != null) { grp = au.outputAudioMixerGroup; break; }
        }
        if (grp != null) { Fx.Grp = grp; }
        vis = transform.Find("PyroVisual");
        // Without a separate visual child, effects attach to the root.
        if (vis == null) { vis = transform; }
        // A zero Com keeps the center of mass Unity computes itself.
        if (rb != null && d.Com != Vector3.zero) { rb.centerOfMass = d.Com; }
        // the fuse visual: a spark and a little hissing until the ignition sound
        GameObject fxo = new GameObject("PyroFuseFX");
        fxo.transform.SetParent(vis, false);
        // The spark starts at FuseA; Update slides it toward FuseB as the fuse burns.
        fxo.transform.localPosition = d.FuseA;
        fx = fxo.transform;
        glow = fxo.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(1f, 0.7f, 0.3f);
        glow.range = 1.5f;
        // Dark and disabled until IgniteRPC turns it on.
        glow.intensity = 0f;
        glow.enabled = false;
        hiss = fxo.AddComponent<AudioSource>();
        hiss.clip = Plugin.Hiss;
        hiss.loop = true;
        hiss.spatialBlend = 1f;
        hiss.outputAudioMixerGroup = grp;
        hiss.rolloffMode = AudioRolloffMode.Linear;
        hiss.minDistance = 1f;
        hiss.maxDistance = 25f;
        hiss.playOnAwake = false;
        hiss.volume = 0.85f;
        // Built stopped here; IgniteRPC plays it.
        spark = Fx.Sparks(fx, Vector3.zero, 60, 0.6f, 1.6f, 0.05f, 0.35f, new Color(1f, 0.85f, 0.4f), new Color(1f, 0.45f, 0.1f), 0.6f, 0);
    }

    private bool Grabbed() { return pgo != null && pgo.grabbed; }

    void Update()
    {
        if (d == null || done) { return; }
        bool m = SemiFunc.IsMasterClientOrSingleplayer();
        if (!lit)
        {
            // Master only; sent makes a held toggle act once.
            if (m && !sent && toggle != null && toggle.toggleState)
            {
                sent = true;
                if (d.Kind == Kind.Box)
                {
                    // Boxes and rockets skip the fuse: the box unpacks and the rocket launches
                    // right away.
                    if (SemiFunc.IsMultiplayer()) { photonView.RPC("UnpackRPC", RpcTarget.All, transform.position); }
                    else { UnpackRPC(transform.position); }
                    return;
                }
                if (d.Kind == Kind.Rocket)
                {
                    Vector3 dir = AimDir();
                    if (SemiFunc.IsMultiplayer()) { photonView.RPC("LaunchRPC", RpcTarget.All, dir); }
                    else { LaunchRPC(dir); }
                    return;
                }
                // The Max guards a FuseMax below FuseMin: min 3 and max 2 give Range(3, 3), so
                // exactly 3 seconds.
                float dur = Random.Range(Plugin.FuseMin.Value, Mathf.Max(Plugin.FuseMin.Value, Plugin.FuseMax.Value));
                if (SemiFunc.IsMultiplayer()) { photonView.RPC("IgniteRPC", RpcTarget.All, dur); }
                else { IgniteRPC(dur); }
            }
            // Unlit items wait here each frame; clients change only through the RPCs.
            return;
        }
        if (!active)
        {
            timer -= Time.deltaTime;
            // Progress is 1 - timer/fuseDur: duration 4 with timer 1 puts the spark 0.75 of the
            // way to FuseB; the clamp holds it at FuseB once timer goes negative.
            fx.localPosition = Vector3.Lerp(d.FuseA, d.FuseB, 1f - Mathf.Clamp01(timer / fuseDur));
            // Flickers between 1.5 and 4.
            glow.intensity = 1.5f + Random.value * 2.5f;
            // The heuler starts in the last 4.5 s (Var 1) or 2 s of its fuse, or at once if the
            // fuse is shorter; it runs on every peer, and HeulerTick keeps the physics to the
            // master.
            if (d.Kind == Kind.Heuler && timer <= (d.Var == 1 ? 4.5f : 2f)) { HeulerTick(m); }
            // Grabbing a pinned dart frees it.
            if (stuck && Grabbed() && joint != null) { Destroy(joint); stuck = false; }
            // Clients keep counting past zero but only the master acts, and sent makes it act
            // once.
            if (timer <= 0f && m && !sent)
            {
                sent = true;
                // Heuler and Shell explode when the fuse ends; Rocket, Dart and Cluster launch,
                // the cluster straight up; every other kind enters the main phase.
                if (d.Kind == Kind.Heuler || d.Kind == Kind.Shell) { SendBoom(); }
                else if (d.Kind == Kind.Rocket || d.Kind == Kind.Dart || d.Kind == Kind.Cluster)
                {
                    Vector3 dir = d.Kind == Kind.Cluster ? Vector3.up : AimDir();
                    if (SemiFunc.IsMultiplayer()) { photonView.RPC("LaunchRPC", RpcTarget.All, dir); }
                    else { LaunchRPC(dir); }
                }
                else
                {
                    if (SemiFunc.IsMultiplayer()) { photonView.RPC("PhaseRPC", RpcTarget.All); }
                    else { PhaseRPC(); }
                }
            }
            return;
        }
        ActiveTick(m);
    }

    void FixedUpdate()
    {
        // Only the master drives the body here.
        if (d == null || done || rb == null || !SemiFunc.IsMasterClientOrSingleplayer()) { return; }
        if (active && (d.Kind == Kind.Rocket || d.Kind == Kind.Dart || d.Kind == Kind.Cluster))
        {
            // A short override renewed every physics step, so it lapses soon after the flight
            // ends.
            if (pgo != null) { pgo.OverrideZeroGravity(0.2f); } // hovers while in flight
            // After a cluster bursts, it hangs still until Kill.
            if (spent) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; return; }
            // Velocity is set every step, not added, so contacts do not slow it: 22 for rockets,
            // 26 for darts, 14 for clusters.
            rb.velocity = flyDir * (d.Kind == Kind.Rocket ? 22f : d.Kind == Kind.Dart ? 26f : 14f);
            rb.angularVelocity = Vector3.zero;
            // Turns the body so its up axis lies along flyDir.
            rb.MoveRotation(Quaternion.FromToRotation(transform.up, flyDir) * rb.rotation);
            return;
        }
        // the dart's tip keeps pointing along its flight while it falls
        if (d.Kind == Kind.Dart && !stuck && !Grabbed())
        {
            Vector3 vel = rb.velocity;
            // Only above 3 m/s, since 9 is the squared speed.
            if (vel.sqrMagnitude > 9f)
            {
                Quaternion target = Quaternion.FromToRotation(transform.up, vel.normalized) * rb.rotation;
                // At a 0.02 s step the factor is 0.24, so the tip closes about a quarter of the
                // gap each step.
                rb.MoveRotation(Quaternion.Slerp(rb.rotation, target, 12f * Time.fixedDeltaTime));
                rb.angularVelocity *= 0.8f;
            }
        }
    }

    private Vector3 AimDir()
    {
        // Used when nobody holds it: the item's own up axis.
        Vector3 dir = transform.up;
        if (Grabbed() && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)
        {
            PhysGrabber g = pgo.playerGrabbing[0];
            PlayerAvatar p = g != null ? g.playerAvatar : null;
            if (p != null)
            {
                // Only the first grabber counts; the local player aims with the camera, a remote
                // one with the avatar's eye transform.
                if (p == SemiFunc.PlayerAvatarLocal() && GameDirector.instance != null && GameDirector.instance.MainCamera != null)
                {
                    dir = GameDirector.instance.MainCamera.transform.forward;
                }
                else
                {
                    Transform eye = SemiFunc.PlayerGetFaceEyeTransform(p);
                    if (eye != null) { dir = eye.forward; }
                }
            }
        }
        return dir.normalized;
    }

    // a heuler whistles, draws enemies to it and jitters around; the big one whistles longer and louder
    private void HeulerTick(bool master)
    {
        if (!whistling)
        {
            // Effects start once on each peer.
            whistling = true;
            Fx.Sound(transform.position, d.Var == 1 ? Plugin.WhistleLong : Plugin.Whistle, 1f, d.Var == 1 ? 8f : 4f, d.Var == 1 ? 120f : 65f, grp, 1f, transform);
            jet = Fx.Sparks(vis, d.FuseB, 220, 2.5f, 5f, 0.08f, 0.4f, Color.white, new Color(1f, 0.9f, 0.4f), 0.3f, 1);
            jet.Play();
        }
        if (!master) { return; }
        tick -= Time.deltaTime;
        if (tick > 0f) { return; }
        // The master pulses every 0.15 s with an enemy call and a random shove.
        tick = 0.15f;
        // Radius 40 for the big heuler, 25 otherwise.
        SemiFunc.EnemyInvestigate(transform.position, d.Var == 1 ? 40f : 25f, false);
        if (rb != null && !Grabbed())
        {
            // Each pulse adds 0.3 upward and up to 0.6 sideways on each axis.
            rb.AddForce(new Vector3(Random.Range(-1f, 1f), 0.5f, Random.Range(-1f, 1f)) * 0.6f, ForceMode.VelocityChange);
            // a little sideways twist, so with the drag it coils into a helix
            rb.AddTorque(Random.insideUnitSphere * 2f, ForceMode.VelocityChange);
        }
    }

    private void ActiveTick(bool master)
    {
        phaseT += Time.deltaTime;
        if (d.Kind == Kind.Rocket || d.Kind == Kind.Dart)
        {
            // Explodes 1.4 s after launch unless a collision came first.
            if (master && phaseT >= 1.4f && !sent) { sent = true; SendBoom(); }
            return;
        }
        if (d.Kind == Kind.Cluster)
        {
            // Bursts at 0.7 s if no collision did; after that endT, set to 4.5 in SplitRPC, counts
            // down to Kill.
            if (master && !spent && !sent && phaseT >= 0.7f) { sent = true; SendSplit(); }
            if (master && spent) { endT -= Time.deltaTime; if (endT <= 0f) { Kill(); } }
            return;
        }
        if (d.Kind == Kind.Chain)
        {
            if (!master || sent) { return; }
            shotT -= Time.deltaTime;
            if (shotT > 0f) { return; }
            // PhaseRPC set shotT to 0 for chains, so the first crack comes at once.
            shotT = d.Var == 1 ? 0.6f : 0.45f;
            // Shots - 1 cracks, then the boom: Shots 5 gives four ChainRPC calls and the fifth
            // tick calls SendBoom; each crack hops the item up.
            if (shotsFired < d.Shots - 1)
            {
                if (SemiFunc.IsMultiplayer()) { photonView.RPC("ChainRPC", RpcTarget.All, transform.position); }
                else { ChainRPC(transform.position); }
                shotsFired++;
                if (rb != null) { rb.AddForce(new Vector3(Random.Range(-1f, 1f), 1.5f, Random.Range(-1f, 1f)) * 2.5f, ForceMode.VelocityChange); }
            }
            else { sent = true; SendBoom(); }
            return;
        }
        if (d.Kind == Kind.Smoke)
        {
            // Runs on every peer so the local cloud follows the item.
            if (cloud != null) { cloud.transform.position = transform.position; }
            // The master ends it after SmokeTime seconds.
            if (master && phaseT >= Plugin.SmokeTime.Value) { Kill(); }
            return;
        }
        bool candle = d.Kind == Kind.Candle;
        if (!master) { return; }
        // Candles, mortars and all other kinds fire d.Shots shots, the first 0.3 s after PhaseRPC.
        if (shotsFired < d.Shots)
        {
            shotT -= Time.deltaTime;
            if (shotT > 0f) { return; }
            Vector3 pos, dir;
            if (candle || d.Kind == Kind.Mortar)
            {
                // out of the tube's mouth, straight along it
                pos = transform.position + transform.up * (candle ? 0.37f : d.Var * 0.01f + 0.03f) * d.Scale;
                dir = transform.up;
            }
            else
            {
                // Other kinds get a small random spread in origin and direction.
                pos = transform.position + (transform.up * 0.16f + transform.right * Random.Range(-0.05f, 0.05f) + transform.forward * Random.Range(-0.05f, 0.05f)) * d.Scale;
                dir = (transform.up + Random.insideUnitSphere * 0.22f).normalized;
            }
            if (SemiFunc.IsMultiplayer()) { photonView.RPC("ShotRPC", RpcTarget.All, pos, dir, shotsFired); }
            else { ShotRPC(pos, dir, shotsFired); }
            shotsFired++;
            // Candles wait 0.55 s with Xfx or 0.8 s; Var 1 fires volleys of three 0.16 s apart and
            // pauses 1.2 s whenever the count reaches 3, 6 and so on; Var 2 waits 0.25 s; the rest
            // 0.5 s.
            shotT = candle
                ? (d.Xfx > 0 ? 0.55f : 0.8f)
                : (d.Var == 1 ? (shotsFired % 3 == 0 ? 1.2f : 0.16f) : (d.Var == 2 ? 0.25f : 0.5f));
            // Reset on each shot, so the wait before Kill runs from the last shot: 7 s candle, 5 s
            // mortar, 2 s otherwise.
            endT = candle ? 7f : d.Kind == Kind.Mortar ? 5f : 2f;
        }
        else
        {
            endT -= Time.deltaTime;
            if (endT <= 0f) { Kill(); }
        }
    }

    void OnCollisionEnter(Collision c)
    {
        // Collisions matter only once lit and only on the master.
        if (d == null || done || !lit || !SemiFunc.IsMasterClientOrSingleplayer()) { return; }
        if (d.Kind == Kind.Cluster && active)
        {
            // The 0.12 s grace keeps the launch contact from bursting it at once.
            if (phaseT > 0.12f && !sent && !spent) { sent = true; SendSplit(); }
            return;
        }
        if ((d.Kind == Kind.Rocket || d.Kind == Kind.Dart) && active)
        {
            if (phaseT > 0.12f && !sent) { sent = true; SendBoom(); }
            return;
        }
        // A dart still on its fuse sticks when it hits faster than 4 m/s with its tip into the
        // surface, a dot above 0.4 meaning within about 66 degrees of head-on; a hit on static
        // geometry leaves connectedBody null, which joins it to the world.
        if (d.Kind == Kind.Dart && !stuck && !Grabbed() && c.contactCount > 0 && c.relativeVelocity.magnitude > 4f && Vector3.Dot(transform.up, -c.GetContact(0).normal) > 0.4f)
        {
            stuck = true;
            joint = gameObject.AddComponent<FixedJoint>();
            joint.connectedBody = c.rigidbody;
        }
    }

    private void SendBoom()
    {
        if (SemiFunc.IsMultiplayer()) { photonView.RPC("BoomRPC", RpcTarget.All, transform.position); }
        else { BoomRPC(transform.position); }
    }

    private void SendSplit()
    {
        if (SemiFunc.IsMultiplayer()) { photonView.RPC("SplitRPC", RpcTarget.All, transform.position); }
        else { SplitRPC(transform.position); }
    }

    private void Kill()
    {
        // Repeat calls do nothing.
        if (done) { return; }
        done = true;
        if (joint != null) { Destroy(joint); }
        // Goes through PhysGrabObject when present, otherwise destroys the object.
        if (pgo != null) { pgo.DestroyPhysGrabObject(); }
        else { Destroy(gameObject); }
    }

    [PunRPC]
    public void IgniteRPC(float duration)
    {
        // Ignores repeats once lit.
        if (lit || d == null) { return; }
        lit = true;
        // Clears sent so the master can send the fuse-end transition.
        sent = false;
        timer = duration;
        fuseDur = duration;
        if (spark != null) { spark.Play(); }
        if (glow != null) { glow.enabled = true; }
        if (hiss != null && hiss.clip != null) { hiss.Play(); }
        Snd.Ignite(transform.position, grp, transform);
    }

    [PunRPC]
    public void PhaseRPC()
    {
        if (active || d == null) { return; }
        active = true;
        sent = false;
        phaseT = 0f;
        // Chains crack at once; other kinds wait 0.3 s.
        shotT = d.Kind == Kind.Chain ? 0f : 0.3f;
        tick = 0f;
        if (spark != null) { spark.Stop(); }
        if (glow != null) { glow.enabled = false; }
        if (d.Kind == Kind.Smoke)
        {
            // the cap keeps hissing, a little lower
            if (hiss != null) { hiss.pitch = 0.6f; }
            // Smoke keeps the hiss going; every other kind stops it.
            cloud = Fx.Smoke(transform.position, Plugin.SmokeTime.Value, d.Col);
        }
        else if (hiss != null) { hiss.Stop(); }
    }

    [PunRPC]
    public void LaunchRPC(Vector3 dir)
    {
        if (active || d == null) { return; }
        active = true;
        // Sets lit too, since rockets come here straight from the toggle without IgniteRPC.
        lit = true;
        sent = false;
        phaseT = 0f;
        flyDir = dir;
        if (spark != null) { spark.Stop(); }
        if (glow != null) { glow.enabled = false; }
        if (hiss != null) { hiss.Stop(); }
        // Frees a pinned dart so it can fly.
        if (joint != null) { Destroy(joint); stuck = false; }
        if (pgo != null) { pgo.OverrideGrabDisable(2.5f); } // nobody can hold on to it while it flies
        // True for Cluster as well as Rocket; it picks the sound pitch and the exhaust size.
        bool rocket = d.Kind != Kind.Dart;
        // the dart's launch sound is pitched up
        Fx.Sound(transform.position, Plugin.Piu, 1f, 3f, 65f, grp, rocket ? 1f : 1.35f, transform);
        if (rocket)
        {
            Fx.Sound(transform.position, Plugin.Jet, 1f, 4f, 80f, grp, d.Kind == Kind.Cluster ? 0.8f : 1f, transform);
        }
        // the exhaust sprays from the fuse end
        jet = Fx.Sparks(vis, d.FuseB, rocket ? 260 : 160, 3f, 7f, rocket ? 0.12f : 0.09f, 0.5f, d.Kind == Kind.Rocket ? d.Col : new Color(1f, 0.9f, 0.5f), d.Kind == Kind.Rocket ? Color.Lerp(d.Col, Color.white, 0.3f) : d.Col, 0.2f, -1);
        jet.Play();
    }

    [PunRPC]
    public void ShotRPC(Vector3 pos, Vector3 dir, int idx)
    {
        if (d == null) { return; }
        // 0 pyro, 1 candle, 2 mortar
        int k = d.Kind == Kind.Candle ? 1 : d.Kind == Kind.Mortar ? 2 : 0;
        // Mortars always use d.Col; Xfx cycles d.Col, d.Col2 and gold by idx % 3; plain candles
        // are red; other kinds take Pal by idx % 5.
        Color col = k == 2 ? d.Col : d.Xfx > 0
            ? (idx % 3 == 0 ? d.Col : idx % 3 == 1 ? d.Col2 : new Color(1f, 0.85f, 0.3f))
            : (k == 1 ? new Color(1f, 0.06f, 0.03f) : Pal[idx % Pal.Length]);
        if (k == 2)
        {
            Fx.Sound(pos, Snd.Get("thump_1"), 1f, 5f, 120f, grp, d.Var > 24 ? 0.85f : 1f, null);
            Fx.Sound(pos, Snd.Get("sub_1"), 0.7f, 5f, 120f, grp, 1f, null);
            PyroShake.Kick(pos, 3.5f);
            // the tube kicks back a little
            if (rb != null && SemiFunc.IsMasterClientOrSingleplayer()) { rb.AddForce(-dir * 1.5f, ForceMode.VelocityChange); }
        }
        else { Fx.Sound(pos, Plugin.Thump, 1f, 5f, 90f, grp, k == 1 ? 1.4f : 1f + 0.04f * (idx % 4), null); }
        Fx.Burst(pos, new Color(1f, 0.9f, 0.6f), k == 2 ? 50 : 14, k == 2 ? 5f : 2.5f, 0.25f, 0.04f, k == 2 ? 8f : 3f);
        // Small shots vary in size: idx 1 gives (37 % 10) = 7, so 0.55 + 0.21 = 0.76.
        PyroStar.Spawn(pos, dir, col, k, k == 2 ? 1.6f : k == 1 ? 1.5f : 0.55f + 0.03f * ((idx * 37) % 10), pse, d, transform, grp);
    }

    [PunRPC]
    public void ChainRPC(Vector3 pos)
    {
        if (d == null) { return; }
        float m = Plugin.DamageMult.Value;
        // Damage is scaled by DamageMult and truncated: Dmg 30 at 1.5 gives 45.
        if (pse != null) { Fx.Hide(pse.Spawn(pos, d.Size, (int)(d.Dmg * m), (int)(d.EnemyDmg * m), d.Force, false, true, d.Shake, d.Inv)); }
        Snd.Boom(pos, d.Clip2, d.Pitch, d.SubV, d.Vol, d.Size, grp);
        Fx.Explode(pos, d, 0.8f, 0);
    }

    [PunRPC]
    public void SplitRPC(Vector3 pos)
    {
        // the firework shell bursts in the air: not a thunder boom, just a pop and a little light, then it fizzles out
        if (spent || d == null) { return; }
        // Once spent, FixedUpdate freezes it and ActiveTick counts endT down to Kill.
        spent = true;
        endT = 4.5f;
        if (jet != null) { jet.Stop(); }
        // Hides only a separate visual child, never the root.
        if (vis != null && vis != transform) { vis.gameObject.SetActive(false); }
        Fx.Sound(pos, Snd.Get("fw_02"), 1f, 4f, 80f, grp, 1.5f);
        // one ring of colored stars, shot outwards and a little downwards
        Fx.Burst(pos, d.Col, 60, 5f, 0.6f, 0.08f, 10f);
        for (int i = 0; i < d.Shots; i++)
        {
            // Stars sit evenly round the ring, 45 degrees apart for Shots 8, with the downward
            // tilt cycling -0.25, -0.37, -0.49.
            float a = i * Mathf.PI * 2f / d.Shots;
            Vector3 dir = new Vector3(Mathf.Cos(a), -0.25f - 0.12f * (i % 3), Mathf.Sin(a)).normalized;
            PyroStar.Spawn(pos + dir * 0.15f, dir, d.Col, 3, 3f, pse, d, transform, grp);
        }
    }

    [PunRPC]
    public void UnpackRPC(Vector3 pos)
    {
        if (done || d == null) { return; }
        Fx.Sound(pos, Snd.Get("rip"), 1f, 1.5f, 30f, grp, Random.Range(0.9f, 1.1f));
        Fx.Unpack(pos, d.Col);
        // the box goes away at once: on the clients too
        if (vis != null && vis != transform) { vis.gameObject.SetActive(false); }
        // Clients just stop; only the master spawns the contents.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { done = true; return; }
        // Var picks the content item in Bootstrap.Made; an invalid index spawns nothing, but the
        // box is still killed.
        Item content = Bootstrap.Made != null && d.Var >= 0 && d.Var < Bootstrap.Made.Length ? Bootstrap.Made[d.Var] : null;
        for (int i = 0; content != null && i < d.Shots; i++)
        {
            float a = i * Mathf.PI * 2f / d.Shots;
            // A y of 1.2 fans the items up and outwards.
            Vector3 dir = new Vector3(Mathf.Cos(a), 1.2f, Mathf.Sin(a)).normalized;
            // Each spawn is guarded on its own, so one failure neither stops the rest nor skips
            // Kill.
            try
            {
                GameObject w = global::REPOLib.Modules.Items.SpawnItem(content, pos + dir * 0.18f * d.Scale, Quaternion.Euler(Random.Range(0f, 360f), Random.Range(0f, 360f), 0f));
                if (w != null && !w.activeSelf) { w.SetActive(true); }
                Rigidbody wr = w != null ? w.GetComponent<Rigidbody>() : null;
                if (wr != null) { wr.AddForce(dir * 2.5f, ForceMode.VelocityChange); }
            }
            catch (Exception e) { Plugin.Log.LogError("PyroOverdrive unpack: " + e.Message); }
        }
        Kill();
    }

    [PunRPC]
    public void BoomRPC(Vector3 pos)
    {
        if (done || d == null) { return; }
        if (hiss != null) { hiss.Stop(); }
        if (spark != null) { spark.Stop(); }
        if (jet != null) { jet.Stop(); }
        float m = Plugin.DamageMult.Value;
        if (pse != null) { Fx.Hide(pse.Spawn(pos, d.Size, (int)(d.Dmg * m), (int)(d.EnemyDmg * m), d.Force, false, true, d.Shake, d.Inv)); }
        bool crack3 = d.Kind == Kind.Chain && d.Var == 1;
        if (crack3) { Snd.Boom(pos, "crack_3", 0.8f, d.SubV, d.Vol, d.Size, grp); }
        else if (d.Kind == Kind.Heuler && d.Var == 1) { Snd.Boom(pos, d.Clip2, d.Pitch, d.SubV, d.Vol, d.Size, grp, "bang_03", 0.6f); }
        else { Snd.Boom(pos, d.Clip2, d.Pitch, d.SubV, d.Vol, d.Size, grp); }
        Fx.Explode(pos, d, 1f, crack3 ? 1 : 0);
        // the big bang cracks everything within a radius: all the valuables go to pieces
        if (d.Kind == Kind.Heuler && d.Var == 1 && SemiFunc.IsMasterClientOrSingleplayer())
        {
            ValuableObject[] all = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
            foreach (ValuableObject v in all)
            {
                if (v == null) { continue; }
                // An 18 m radius, compared squared.
                if ((v.transform.position - pos).sqrMagnitude > 18f * 18f) { continue; }
                PhysGrabObjectImpactDetector ivd = v.GetComponent<PhysGrabObjectImpactDetector>();
                if (ivd != null) { ivd.DestroyObject(true, true); }
            }
        }
        // The master frees the object; clients only stop updating.
        if (SemiFunc.IsMasterClientOrSingleplayer()) { Kill(); } else { done = true; }
    }

    /// <summary>
    /// Five colors for plain shots, picked by idx % 5.
    /// </summary>
    private static readonly Color[] Pal = { new Color(1f, 0.25f, 0.25f), new Color(0.3f, 0.55f, 1f), new Color(0.35f, 1f, 0.35f), new Color(1f, 0.9f, 0.2f), new Color(0.8f, 0.4f, 1f) };
}
