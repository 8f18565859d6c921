/*
 * A held remote runs an orbital strike in three phases. While idle and fully charged, the holder's
 * camera ray picks a ground point, which is shown as a spinning ring and a cone from the lens.
 * Toggling the item locks that point on every client, builds up effects for ChargeUp seconds, then
 * fires a beam column that deals periodic damage inside a cylinder for FireTime seconds, fades
 * over FadeTime and leaves a scorch mark before recharging. Update drives this state machine on
 * each client with local timers; aim is shared through OrbAimRPC and the lock through OrbLockRPC,
 * while enemy damage is applied only on the master client. Each frame also updates the LEDs, lens
 * colour, hint text and an LCD texture, which is redrawn only when its state key changes.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PyroOverdrive;

public class PyroRemote : MonoBehaviourPun
{
    /// <summary>
    /// Index into Plugin.Defs; any value outside the array makes Start match the GameObject name
    /// against "Item " + each definition's Name instead.
    /// </summary>
    public int defIndex = -1;
    /// <summary>
    /// Null means the component is inactive: Update returns at once, so Start and BuildTargeting
    /// failures leave the item inert.
    /// </summary>
    private Def d;
    private ItemToggle toggle;
    private PhysGrabObject pgo;
    private ParticleScriptExplosion pse;
    private UnityEngine.Audio.AudioMixerGroup grp;

    private Transform vis;
    private Transform button, antenna;
    /// <summary>
    /// Lens point in vis-local space, computed in Start; ConeTick converts it to world space each
    /// frame as the cone apex and scan-line origin.
    /// </summary>
    private Vector3 lensLocal;
    private Material ledG, ledR, lensMat, lcdMat, coneMat;
    private PyroLcd lcd;
    /// <summary>
    /// Key of what the LCD last drew; StatusTick skips redrawing while the key is unchanged, and
    /// EndStrike empties it to force a redraw.
    /// </summary>
    private string lcdKey = "";

    // 0 = idle, 1 = locking, 2 = firing
    private int state;
    /// <summary>
    /// charge runs from 0 to 1, where 1 means ready; antK eases the antenna between 0 (retracted)
    /// and 1; pressT counts seconds since a button press and is -1 when no press animation is
    /// running.
    /// </summary>
    private float charge = 1f, antK, pressT = -1f;
    private bool lastToggle;
    private const float ChargeUp = 2.5f, FireTime = 3.0f, FadeTime = 0.45f;

    /// <summary>
    /// preview means a target zone is shown, either from this client's aim or from received
    /// OrbAimRPC calls; localAim marks the former so that losing aim clears it at once; inTruck is
    /// cached and refreshed every 0.5 s while recharging.
    /// </summary>
    private bool preview, localAim, inTruck;
    /// <summary>
    /// aim is the latest target, aimShown the smoothed point the ring follows while idle, and
    /// strike the locked point used from lock to end.
    /// </summary>
    private Vector3 aim, aimShown, strike;
    private float sendT, seenT, stateT, tickT, ringT, shakeT, truckT, spin;

    private GameObject ringRoot, coneGo, strikeRoot, coreDisc;
    private LineRenderer[] rings, ticks, scans, beams;
    private Mesh coneMesh;
    private Vector3[] coneV;
    private Light ringLight, beamLight;
    private AudioSource scan;
    private ParticleSystem rise, column;
    /// <summary>
    /// Instance IDs of enemies that already showed the disintegrate effect in this strike;
    /// OrbLockRPC clears it so each enemy gets the effect once per strike while still taking damage
    /// every tick.
    /// </summary>
    private readonly HashSet<int> burned = new HashSet<int>();

    private static readonly Color Cyan = new Color(0.1f, 0.85f, 1f);
    private static readonly Color Neon = new Color(1f, 0.06f, 0.05f);
    private static readonly Color Core = new Color(1f, 0.9f, 0.85f);
    /// <summary>
    /// Widths per ring from outer to inner; BeamW goes from the wide outer glow to the narrow core,
    /// matching the colours built in Fire.
    /// </summary>
    private static readonly float[] RingW = { 0.28f, 0.16f, 0.12f };
    private static readonly float[] BeamW = { 7.5f, 3.6f, 1.5f };
    private const int Seg = 64;
    private const int ConeSeg = 24;

    private void Start()
    {
        if (defIndex >= 0 && defIndex < Plugin.Defs.Length)
        {
            // If several definitions match by name, the loop below keeps the last one.
            d = Plugin.Defs[defIndex];
        }
        else
        {
            for (var i = 0; i < Plugin.Defs.Length; i++)
                if (name.Contains("Item " + Plugin.Defs[i].Name)) d = Plugin.Defs[i];
        }
        if (d == null)
        {
            Plugin.Log.LogWarning("PyroRemote without definition: " + name);
            return;
        }

        toggle = GetComponent<ItemToggle>();
        pgo = GetComponent<PhysGrabObject>();
        pse = GetComponent<ParticleScriptExplosion>();
        // The true argument lets the lookup include inactive children.
        if (pse == null) pse = GetComponentInChildren<ParticleScriptExplosion>(true);
        grp = PyroUtil.Group(this);

        vis = transform.Find("PyroVisual");
        if (vis == null) vis = transform;
        button = vis.Find("Button_Fire");
        antenna = vis.Find("Antenna");
        lensLocal = PyroUtil.Center(vis, "Lens", new Vector3(0, 0.08f, 0.03f));
        ledG = PyroUtil.Paint(vis, "LED_Green", Color.black);
        ledR = PyroUtil.Paint(vis, "LED_Red", Color.black);
        lensMat = PyroUtil.Paint(vis, "Lens", Cyan);
        // The 256x172 texture size bounds every coordinate StatusTick draws, e.g. the 232-wide bar
        // starting at x 12 ends at 244.
        lcd = new PyroLcd(256, 172);
        lcdMat = PyroUtil.Paint(vis, "LCD", Color.white);
        if (lcdMat != null) lcdMat.mainTexture = lcd.Tex;

        if (toggle != null) lastToggle = toggle.toggleState;

        try
        {
            // A failure here nulls d so Update never touches the partly built ring or cone fields.
            BuildTargeting();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("PyroRemote targeting: " + e);
            d = null;
        }
    }

    private void BuildTargeting()
    {
        ringRoot = new GameObject("PyroOrbitalRing");
        // Rings are drawn in the local XY plane; the -90 degree X rotation maps (x, y, 0) to (x,
        // 0, -y), laying them flat on the ground.
        ringRoot.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        float size = d.Size;
        // Three concentric radii, e.g. Size 6 gives 6, 3.96 and 1.98.
        float[] radii = { size, size * 0.66f, size * 0.33f };
        rings = new LineRenderer[3];
        for (var r = 0; r < rings.Length; r++)
        {
            rings[r] = Fx.Line(ringRoot.transform, Cyan, RingW[r], Seg, true, true);
            for (var i = 0; i < Seg; i++)
            {
                float a = i * Mathf.PI * 2f / Seg;
                rings[r].SetPosition(i, new Vector3(Mathf.Cos(a) * radii[r], Mathf.Sin(a) * radii[r], 0f));
            }
        }
        // The first four ticks are inner spokes at 0/90/180/270 degrees from 0.08 to 0.30 of Size;
        // the last four sit at 45/135/225/315 degrees from 0.86 to 1.08 of Size, crossing the
        // outer ring.
        ticks = new LineRenderer[8];
        for (var i = 0; i < ticks.Length; i++)
        {
            ticks[i] = Fx.Line(ringRoot.transform, Cyan, i < 4 ? 0.14f : 0.1f, 2, false, true);
            float a = i * Mathf.PI * 0.5f + (i < 4 ? 0f : Mathf.PI * 0.25f);
            var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            ticks[i].SetPosition(0, dir * (i < 4 ? size * 0.08f : size * 0.86f));
            ticks[i].SetPosition(1, dir * (i < 4 ? size * 0.30f : size * 1.08f));
        }
        var lightGo = new GameObject("PyroOrbitalLight");
        lightGo.transform.SetParent(ringRoot.transform, false);
        // Because of the ring's -90 degree X rotation, local +Z points up, so the light hangs 1.5
        // above the ring's centre.
        lightGo.transform.localPosition = new Vector3(0, 0, 1.5f);
        ringLight = lightGo.AddComponent<Light>();
        ringLight.type = LightType.Point;
        ringLight.color = Cyan;
        ringLight.range = size * 2.2f;
        ringLight.intensity = 2.5f;

        coneGo = new GameObject("PyroOrbitalCone");
        coneMesh = new Mesh();
        // The vertices are rewritten every frame in ConeTick.
        coneMesh.MarkDynamic();
        // Vertex 0 is the apex at the lens and vertices 1..ConeSeg form the rim; each fan triangle
        // is (0, 1+i, 1+(i+1)%ConeSeg), and the modulo closes the last one as (0, 24, 1). All
        // vertices stay at zero until ConeTick fills them.
        coneV = new Vector3[1 + ConeSeg];
        var tris = new int[ConeSeg * 3];
        for (var i = 0; i < ConeSeg; i++)
        {
            tris[i * 3] = 0;
            tris[i * 3 + 1] = 1 + i;
            tris[i * 3 + 2] = 1 + (i + 1) % ConeSeg;
        }
        coneMesh.vertices = coneV;
        coneMesh.triangles = tris;
        coneGo.AddComponent<MeshFilter>().sharedMesh = coneMesh;
        var cr = coneGo.AddComponent<MeshRenderer>();
        coneMat = new Material(Fx.GlowShader());
        coneMat.mainTexture = Texture2D.whiteTexture;
        Fx.Tint(coneMat, new Color(Cyan.r, Cyan.g, Cyan.b, 0.07f));
        cr.sharedMaterial = coneMat;
        cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        cr.receiveShadows = false;

        scans = new LineRenderer[3];
        for (var i = 0; i < scans.Length; i++)
        {
            // The scan lines are children of coneGo, so they show and hide together with the cone.
            scans[i] = Fx.Line(coneGo.transform, Cyan, 0.05f, 2, false, false);
        }

        // Both stay hidden until Update's visibility checks turn them on.
        ringRoot.SetActive(false);
        coneGo.SetActive(false);
    }

    private void Update()
    {
        if (d == null) return;
        var master = SemiFunc.IsMasterClientOrSingleplayer();
        bool grabbed = pgo != null && pgo.grabbed, mine = pgo != null && pgo.grabbedLocal;
        float dt = Time.deltaTime;

        // While the item is grabbed, the holder's client sets the grab distance and only the
        // master client applies the physics overrides.
        if (grabbed)
        {
            if (mine && PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDistance(0.8f);
            if (master)
            {
                pgo.TurnXYZ(Quaternion.identity, Quaternion.identity, Quaternion.identity);
                pgo.OverrideTorqueStrengthX(2f, 0.1f);
                pgo.OverrideGrabVerticalPosition(-0.2f);
            }
        }
        // antK moves at 3 per second, so the antenna fully extends in about a third of a second
        // while the item is held or a strike runs, sliding from local y -0.1 up to 0.
        antK = Mathf.MoveTowards(antK, grabbed || state != 0 ? 1f : 0f, dt * 3f);
        if (antenna != null)
            antenna.localPosition = new Vector3(0f, -0.1f * (1f - Mathf.SmoothStep(0f, 1f, antK)), 0f);

        if (pressT >= 0f)
        {
            pressT += dt;
            // Press curve: from 0 to 0.06 s the button pushes in from 0 to 1, then eases back to 0
            // by 0.36 s; at pressT 0.21, push = 1 - 0.15/0.3 = 0.5, giving a depth of 0.00325.
            float push = pressT < 0.06f ? pressT / 0.06f : Mathf.Clamp01(1f - (pressT - 0.06f) / 0.3f);
            if (button != null) button.localPosition = new Vector3(0f, 0f, 0.0065f * push);
            if (pressT > 0.4f)
            {
                pressT = -1f;
                if (button != null) button.localPosition = Vector3.zero;
            }
        }
        var on = toggle != null && toggle.toggleState;
        // Any change of the toggle state counts as a press, in either direction; Press uses mine
        // to decide which client may act.
        if (on != lastToggle)
        {
            lastToggle = on;
            Press(mine);
        }

        Vector3 aimPoint;
        if (state == 0)
        {
            // Recharging only happens while idle, so Fire's charge of 0 starts counting after
            // EndStrike.
            if (charge < 1f)
            {
                truckT -= dt;
                if (truckT <= 0f)
                {
                    truckT = 0.5f;
                    inTruck = PyroUtil.InTruck(pgo);
                }
                // Charge per second is 1 / max(5, OrbRecharge), times max(1, OrbTruck) inside the
                // truck; with OrbRecharge 60 and OrbTruck 3, a full recharge takes 20 s in the
                // truck.
                charge += dt / Mathf.Max(5f, Plugin.OrbRecharge.Value) * (inTruck ? Mathf.Max(1f, Plugin.OrbTruck.Value) : 1f);
                if (charge >= 1f)
                {
                    charge = 1f;
                    Fx.Sound(transform.position, Snd.Get("ol_ready"), 1f, 1.5f, 20f, grp, 1f, transform);
                }
            }
            // Only the holder aims; the point goes to other clients at most every 0.15 s, and only
            // in multiplayer.
            if (mine && charge >= 1f && AimPoint(out aimPoint))
            {
                aim = aimPoint;
                seenT = 0f;
                localAim = true;
                if (!preview)
                {
                    preview = true;
                    aimShown = aim;
                }
                sendT -= dt;
                if (sendT <= 0f && SemiFunc.IsMultiplayer())
                {
                    sendT = 0.15f;
                    photonView.RPC("OrbAimRPC", RpcTarget.Others, aim);
                }
            }
            else if (localAim)
            {
                // When the holder loses a valid aim point, the preview clears right away instead
                // of waiting for the 0.6 s timeout.
                localAim = false;
                preview = false;
            }
            if (preview)
            {
                // Other clients' previews expire 0.6 s after the last OrbAimRPC; local aiming
                // resets seenT every frame it succeeds.
                seenT += dt;
                if (seenT > 0.6f) preview = false;
            }
        }

        // Idle with a preview shows ring, cone and scan sound; locking shows ring and cone; firing
        // shows only the ring.
        bool showRing = preview || state != 0;
        bool showCone = preview && state == 0 || state == 1;
        bool scanning = preview && state == 0;
        if (ringRoot.activeSelf != showRing) ringRoot.SetActive(showRing);
        if (coneGo.activeSelf != showCone) coneGo.SetActive(showCone);
        // The looping scan sound is created once and destroyed when scanning stops, so at most one
        // exists.
        if (scanning && scan == null) scan = Fx.Loop(transform, Snd.Get("ol_scan"), 0.5f, 1.5f, 18f, grp);
        if (!scanning && scan != null)
        {
            Destroy(scan.gameObject);
            scan = null;
        }
        if (showRing) RingTick(dt);
        if (showCone) ConeTick();

        // Lock and fire timers run on every client; master limits enemy damage and enemy alerts to
        // one client.
        if (state == 1) LockTick(dt, master);
        else if (state == 2) FireTick(dt, master);

        StatusTick(mine, dt);
    }

    private void Press(bool mine)
    {
        // Click sound and button animation play on every client; only the holder, or the single
        // player, goes on to try a lock.
        pressT = 0f;
        Fx.Sound(transform.position, Snd.Get("ol_click"), 1f, 1.0f, 14f, grp, 1f, transform);
        if (!mine && SemiFunc.IsMultiplayer()) return;
        if (state != 0) return;
        // A refused press (not charged, no target shown, or in the shop) plays the ready sound at
        // a lower volume instead of locking.
        if (charge < 1f || !preview || SemiFunc.RunIsShop())
        {
            Fx.Sound(transform.position, Snd.Get("ol_ready"), 0.7f, 1f, 10f, grp, 0.55f, transform);
            return;
        }
        if (SemiFunc.IsMultiplayer())
            photonView.RPC("OrbLockRPC", RpcTarget.All, aim);
        else
            OrbLockRPC(aim);
    }

    private bool AimPoint(out Vector3 p)
    {
        p = Vector3.zero;
        var cam = SemiFunc.MainCamera();
        var o = cam != null ? cam.transform.position : transform.position;
        var dir = cam != null ? cam.transform.forward : transform.forward;
        int mask = LayerMask.GetMask("Default", "StaticGrabObject");
        // If neither layer exists the mask would be 0, so it falls back to all layers.
        if (mask == 0) mask = ~0;
        if (PyroUtil.Ray(o, dir, 45f, transform, mask, out var hit))
        {
            // Only surfaces facing mostly upward (normal y above 0.6, slopes up to about 53
            // degrees) are accepted directly.
            if (hit.normal.y > 0.6f)
            {
                p = hit.point;
                return true;
            }
            // For a wall or ceiling hit, the next ray starts 0.4 away from the surface; with no
            // hit it starts at the end of the 45 m ray. Either way the second cast looks straight
            // down for floor below that point.
            o = hit.point + hit.normal * 0.4f;
        }
        else
        {
            o = o + dir * 45f;
        }
        if (PyroUtil.Ray(o + Vector3.up * 0.2f, Vector3.down, 40f, transform, mask, out hit))
        {
            p = hit.point;
            return true;
        }
        return false;
    }

    private void RingTick(float dt)
    {
        // Easing factor dt*14 moves the ring about 23% of the remaining distance per frame at 60
        // fps.
        if (state == 0) aimShown = Vector3.Lerp(aimShown, aim, Mathf.Clamp01(dt * 14f));
        var target = state == 0 ? aimShown : strike;
        float pc = state == 1 ? Mathf.Clamp01(stateT / ChargeUp) : 0f;
        // Spin in degrees per second: 22 idle, 420 firing, and during lock 90 rising to 620 by pc
        // squared, e.g. pc 0.5 gives 222.5.
        spin += dt * (state == 0 ? 22f : state == 1 ? Mathf.Lerp(90f, 620f, pc * pc) : 420f);
        ringRoot.transform.position = target + Vector3.up * 0.06f;
        ringRoot.transform.rotation = Quaternion.Euler(0f, spin, 0f) * Quaternion.Euler(-90f, 0f, 0f);

        if (state == 0)
        {
            var col = new Color(Cyan.r, Cyan.g, Cyan.b, 0.8f + 0.2f * Mathf.Sin(Time.time * 4f));
            for (var r = 0; r < rings.Length; r++)
            {
                Fx.LineCol(rings[r], col);
                rings[r].transform.localScale = Vector3.one;
                rings[r].widthMultiplier = RingW[r];
            }
            for (var i = 0; i < ticks.Length; i++) Fx.LineCol(ticks[i], col);
            ringLight.color = Cyan;
            ringLight.intensity = 2.5f;
        }
        else
        {
            // flash stays between 0.55 and 1.0, pulsing at 9 + 14*pc during lock and 22 while
            // firing; pc is 0 while firing, so the colour stays pure Neon then.
            float flash = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * (state == 1 ? 9f + 14f * pc : 22f)));
            var col = new Color(Neon.r, Neon.g + 0.25f * flash * pc, Neon.b, 0.6f + 0.4f * flash);
            for (var r = 0; r < rings.Length; r++)
            {
                Fx.LineCol(rings[r], col);
                // The outer ring keeps full size; inner rings repeatedly shrink from 1 to 0.15, at
                // 0.85 and 1.2 cycles per second, times (1 + 2*pc).
                float k = r == 0 ? 1f : 1f - Mathf.Repeat(Time.time * (0.5f + 0.35f * r) * (1f + 2f * pc), 1f) * 0.85f;
                rings[r].transform.localScale = new Vector3(k, k, 1f);
                rings[r].widthMultiplier = RingW[r] * (1f + flash * (0.5f + pc));
            }
            for (var i = 0; i < ticks.Length; i++) Fx.LineCol(ticks[i], col);
            ringLight.color = Neon;
            ringLight.intensity = 4f + flash * (6f + 18f * pc);
        }
    }

    private void ConeTick()
    {
        // Apex at the lens and a rim circle of radius Size around the target, 6 cm up so it is not
        // buried in the floor.
        var o = vis.TransformPoint(lensLocal);
        var c = (state == 0 ? aimShown : strike) + Vector3.up * 0.06f;
        float size = d.Size;
        coneV[0] = o;
        for (var i = 0; i < ConeSeg; i++)
        {
            float a = i * Mathf.PI * 2f / ConeSeg;
            coneV[1 + i] = c + new Vector3(Mathf.Cos(a) * size, 0f, Mathf.Sin(a) * size);
        }
        coneMesh.vertices = coneV;
        // The bounds must follow the moved vertices or the cone could be culled while still in
        // view.
        coneMesh.RecalculateBounds();
        var col = state == 0 ? Cyan : Neon;
        col.a = state == 0 ? 0.06f + 0.02f * Mathf.Sin(Time.time * 6f) : 0.1f;
        Fx.Tint(coneMat, col);
        var lc = state == 0 ? Cyan : Neon;
        lc.a = 0.7f;
        for (var i = 0; i < scans.Length; i++)
        {
            float a = (spin * 2.5f + i * 120f) * Mathf.Deg2Rad;
            scans[i].SetPosition(0, o);
            scans[i].SetPosition(1, c + new Vector3(Mathf.Cos(a) * size, 0f, Mathf.Sin(a) * size));
            Fx.LineCol(scans[i], lc);
        }
    }

    [PunRPC]
    public void OrbAimRPC(Vector3 p)
    {
        // Aim updates are ignored once a lock or strike is running, and on items without a
        // definition.
        if (state != 0 || d == null) return;
        aim = p;
        seenT = 0f;
        if (!preview)
        {
            preview = true;
            aimShown = p;
        }
    }

    [PunRPC]
    public void OrbLockRPC(Vector3 p)
    {
        // The state guard makes repeated lock calls no-ops until the strike has ended.
        if (state != 0 || d == null) return;
        state = 1;
        stateT = 0f;
        strike = p;
        // Clients track charge separately; setting it to full keeps every client consistent until
        // Fire resets it to 0.
        charge = 1f;
        preview = false;
        localAim = false;
        shakeT = 0f;
        burned.Clear();

        Fx.Sound(transform.position, Snd.Get("ol_lock"), 1f, 2f, 40f, grp, 1f, transform);
        Fx.Sound(transform.position, Snd.Get("ol_charge"), 0.35f, 1.5f, 25f, grp, 1f, transform);
        Fx.Sound(p + Vector3.up, Snd.Get("ol_charge"), 1f, 9f, 110f, grp, 1f, null);

        strikeRoot = new GameObject("PyroOrbitalStrike");
        strikeRoot.transform.position = p;
        // The rising sparks are emitted from a thin circle of radius Size around the strike point.
        rise = Fx.Sparks(strikeRoot.transform, new Vector3(0f, 0.1f, 0f), 160, 0.05f, 0.4f, 0.16f, 1.3f, Neon, new Color(1f, 0.6f, 0.4f), -0.9f, 1);
        var sh = rise.shape;
        sh.shapeType = ParticleSystemShapeType.Circle;
        sh.radius = d.Size;
        sh.radiusThickness = 0.05f;
        rise.Play();

        coreDisc = Fx.Disc(p + Vector3.up * 0.05f, 0.6f, Fx.SoftMat(true, Core));
        coreDisc.transform.SetParent(strikeRoot.transform, true);

        // Only the master client alerts enemies, with radius 30.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            SemiFunc.EnemyInvestigate(p, 30f, false);
    }

    private void LockTick(float dt, bool master)
    {
        stateT += dt;
        float pc = Mathf.Clamp01(stateT / ChargeUp);
        if (coreDisc != null)
        {
            // The core disc grows from 0.6 to 0.9*Size along pc squared, with an 8% fast wobble.
            float s = Mathf.Lerp(0.6f, d.Size * 0.9f, pc * pc) * (1f + 0.08f * Mathf.Sin(Time.time * 40f));
            coreDisc.transform.localScale = new Vector3(s, 1f, s);
        }
        shakeT -= dt;
        // Shakes start past pc 0.45 (about 1.1 s) every 0.12 s, with strength rising from 0.6 to
        // 2.25 at pc 1.
        if (pc > 0.45f && shakeT <= 0f)
        {
            shakeT = 0.12f;
            SemiFunc.CameraShakeImpactDistance(strike, 0.6f + 3f * (pc - 0.45f), 0.1f, 4f, 30f);
        }
        // The step from lock to fire happens independently on each client once its own stateT
        // reaches ChargeUp.
        if (stateT >= ChargeUp) Fire(master);
    }

    private void Fire(bool master)
    {
        state = 2;
        stateT = 0f;
        tickT = 0f;
        // tickT 0 makes the first damage tick run on the next FireTick; ringT 0.5 delays the first
        // repeat wave by half a second after the opening wave spawned here.
        ringT = 0.5f;
        shakeT = 0f;
        charge = 0f;
        var p = strike;
        float size = d.Size;
        if (rise != null)
        {
            var em = rise.emission;
            em.rateOverTime = 420f;
            var main = rise.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 9f);
        }

        Color[] bc = { new Color(1f, 0.05f, 0.03f, 0.35f), new Color(1f, 0.18f, 0.1f, 0.8f), Core };
        beams = new LineRenderer[3];
        for (var i = 0; i < 3; i++)
        {
            // Vertical beams from 0.5 below to 80 above the strike point, in strikeRoot space.
            beams[i] = Fx.Line(strikeRoot.transform, bc[i], BeamW[i], 2, false, false);
            beams[i].SetPosition(0, new Vector3(0f, -0.5f, 0f));
            beams[i].SetPosition(1, new Vector3(0f, 80f, 0f));
        }
        var blGo = new GameObject("PyroBeamLight");
        blGo.transform.SetParent(strikeRoot.transform, false);
        blGo.transform.localPosition = new Vector3(0, 2.5f, 0);
        beamLight = blGo.AddComponent<Light>();
        beamLight.type = LightType.Point;
        beamLight.color = new Color(1f, 0.3f, 0.2f);
        beamLight.range = 45f;
        beamLight.intensity = 30f;

        column = Fx.Sparks(strikeRoot.transform, Vector3.zero, 260, 25f, 55f, 0.35f, 0.9f, Core, new Color(1f, 0.25f, 0.1f), 0f, 1);
        var sh = column.shape;
        sh.angle = 2f;
        sh.radius = 1.1f;
        var shr = column.GetComponent<ParticleSystemRenderer>();
        shr.renderMode = ParticleSystemRenderMode.Stretch;
        shr.velocityScale = 0.05f;
        shr.lengthScale = 2.5f;
        column.Play();

        var burst = p + Vector3.up;
        Fx.Sound(burst, Snd.Get("ol_blast"), 1f, 14f, 320f, grp, 1f, null);
        Fx.Sound(burst, Snd.Get("ol_beam"), 1f, 10f, 220f, grp, 1f, null);
        Fx.Sound(burst, Snd.Get("sub_2"), 1f, 14f, 320f, grp, 0.8f, null);
        Fx.Flash(burst, new Color(1f, 0.45f, 0.3f), 40f, 30f);
        Fx.Ring(burst, size * 1.3f);
        PyroWave.Spawn(p + Vector3.up * 0.08f, size * 0.2f, size * 2.4f, 0.8f, Core, 1.4f);
        Fx.Fire(burst, size * 0.75f, Neon);
        Fx.Puffs(burst, size * 0.6f, 14, 0.07f, 4f);
        Fx.Streaks(p + Vector3.up * 0.3f, Core, Neon, 160, 30f, 1.4f, 1.2f);
        Fx.Debris(p + Vector3.up * 0.3f, new Color(0.12f, 0.10f, 0.09f), 70, 16f, 0.3f, 1.4f, true);
        Fx.Stars(p + Vector3.up * 0.3f, new Color(1f, 0.5f, 0.2f), Neon, 60, 16f, 2.2f, 0.5f, 0.9f, 0.5f, 2);
        PyroShake.Kick(p, 14f);
        if (pse != null)
            Fx.Hide(pse.Spawn(p + Vector3.up * 0.5f, 4f, 0, 0, 6f, false, spawnImpact: true));
        // The master client also alerts enemies in a wider 60 radius when the beam fires.
        if (master)
            SemiFunc.EnemyInvestigate(p, 60f, false);
    }

    private void FireTick(float dt, bool master)
    {
        stateT += dt;
        float size = d.Size;
        var p = strike;
        // fade stays 1 until FireTime, then falls linearly to 0 over FadeTime; at stateT 3.225 it
        // is 0.5.
        float fade = stateT < FireTime ? 1f : Mathf.Clamp01(1f - (stateT - FireTime) / FadeTime);

        float flicker = 1f + 0.14f * Mathf.Sin(Time.time * 47f) + 0.08f * Mathf.Sin(Time.time * 113f);
        if (beams != null)
            for (var i = 0; i < beams.Length; i++)
                beams[i].widthMultiplier = BeamW[i] * flicker * fade;
        if (beamLight != null)
            beamLight.intensity = (24f + 22f * Mathf.PerlinNoise(Time.time * 18f, 0.3f)) * fade;
        if (coreDisc != null)
        {
            float s = size * (1.5f + 0.25f * Mathf.Sin(Time.time * 31f)) * fade;
            coreDisc.transform.localScale = new Vector3(s, 1f, s);
        }

        // Damage, shakes and waves stop at FireTime; only the fade continues after that. Damage
        // ticks every 0.25 s starting at 0, about 12 ticks per strike.
        if (stateT < FireTime)
        {
            shakeT -= dt;
            if (shakeT <= 0f)
            {
                shakeT = 0.1f;
                SemiFunc.CameraShakeImpactDistance(p, 4f, 0.12f, 6f, 55f);
                SemiFunc.CameraShakeDistance(p, 2.5f, 0.2f, 6f, 55f);
            }
            ringT -= dt;
            if (ringT <= 0f)
            {
                ringT = 0.5f;
                PyroWave.Spawn(p + Vector3.up * 0.08f, size * 0.2f, size * 1.9f, 0.7f, Neon, 0.9f);
                Fx.Streaks(p + Vector3.up * 0.3f, Core, Neon, 50, 22f, 1.1f, 1.4f);
                Fx.Debris(p + Vector3.up * 0.3f, new Color(0.12f, 0.10f, 0.09f), 14, 13f, 0.25f, 1.4f, true);
            }
            tickT -= dt;
            if (tickT <= 0f)
            {
                tickT = 0.25f;
                DamageTick(master);
            }
        }

        // EndStrike runs at 3.45 s after firing.
        if (stateT >= FireTime + FadeTime) EndStrike();
    }

    /// Hits every enemy inside the strike radius like a cylindrical column from
    /// the sky and disintegrates it on sight. The local player is hit as well
    /// when Plugin.OrbPlayers is set.
    private void DamageTick(bool master)
    {
        float size = d.Size;
        float mult = Plugin.DamageMult.Value;
        var p = strike;
        var ed = EnemyDirector.instance;
        if (ed != null && ed.enemiesSpawned != null)
        {
            for (var i = 0; i < ed.enemiesSpawned.Count; i++)
            {
                var parent = ed.enemiesSpawned[i];
                if (parent == null) continue;
                var en = parent.GetComponentInChildren<Enemy>(false);
                if (en == null) continue;
                var rb = parent.GetComponentInChildren<EnemyRigidbody>(false);
                // The enemy rigidbody's position is used when one exists, otherwise the Enemy
                // transform.
                var ep = rb != null ? rb.transform.position : en.transform.position;
                var o = ep - p;
                float oy = o.y;
                o.y = 0f;
                // Cylinder test: horizontal distance at most Size, and vertical offset from -3 to
                // 40 inclusive.
                if (o.sqrMagnitude > size * size) continue;
                if (oy < -3f || oy > 40f) continue;
                // HashSet.Add is true only for the first time an ID is added, so the cosmetic
                // effect plays once per enemy on every client.
                if (burned.Add(parent.GetInstanceID())) Disintegrate(ep);
                if (!master) continue;
                var health = parent.GetComponentInChildren<EnemyHealth>(true);
                // Damage is truncated to int, e.g. EnemyDmg 25 with mult 0.5 gives 12.
                if (health != null) health.Hurt((int)(d.EnemyDmg * mult), Vector3.up);
            }
        }
        if (!Plugin.OrbPlayers.Value) return;
        // Each client checks only its own avatar, so player damage is applied by the victim's
        // client; these vertical bounds are exclusive.
        var own = SemiFunc.PlayerAvatarLocal();
        if (own == null || own.playerHealth == null) return;
        var pp = own.playerTransform != null ? own.playerTransform.position : own.transform.position;
        var d2 = pp - p;
        float dy = d2.y;
        d2.y = 0f;
        if (d2.sqrMagnitude <= size * size && dy > -3f && dy < 40f)
            own.playerHealth.Hurt((int)(d.Dmg * mult), false);
    }

    private void Disintegrate(Vector3 pos)
    {
        var up = pos + Vector3.up * 0.8f;
        // Visual and sound only; the random 0.9–1.1 argument varies between calls.
        Fx.Sound(up, Snd.Get("ol_disint"), 1f, 4f, 70f, grp, Random.Range(0.9f, 1.1f), null);
        Fx.Flash(up, new Color(1f, 0.5f, 0.25f), 9f, 12f);
        Fx.Streaks(up, new Color(1f, 0.75f, 0.35f), Neon, 90, 9f, 1.2f, -0.25f);
        Fx.Debris(up, new Color(0.08f, 0.07f, 0.07f), 60, 5f, 0.12f, 0.35f, false);
        Fx.Puffs(up, 1.6f, 8, 0.1f, 2.6f);
    }

    private void EndStrike()
    {
        // Returns to idle with charge 0, so recharging restarts from empty.
        state = 0;
        stateT = 0f;
        preview = false;
        localAim = false;
        charge = 0f;
        lcdKey = "";
        var smoke = new Color(0.03f, 0.02f, 0.02f, 0.85f);
        // The scorch disc is 1.7 times Size across and carries PyroFade with a 40 life and a 20
        // hold.
        var scorch = Fx.Disc(strike + Vector3.up * 0.04f, d.Size * 1.7f, Fx.SoftMat(false, smoke));
        var sfade = scorch.AddComponent<PyroFade>();
        sfade.col = smoke;
        sfade.life = 40f;
        sfade.hold = 20f;
        Fx.Puffs(strike + Vector3.up * 1f, d.Size * 0.5f, 12, 0.12f, 5f);
        if (beams != null)
            for (var i = 0; i < beams.Length; i++)
                if (beams[i] != null) Destroy(beams[i].gameObject);
        beams = null;
        if (beamLight != null) Destroy(beamLight.gameObject);
        if (coreDisc != null) Destroy(coreDisc);
        if (rise != null) rise.Stop();
        if (column != null) column.Stop();
        // strikeRoot is destroyed after 2.5 s so the stopped particle systems can finish; the
        // fields are nulled so the next lock builds fresh objects.
        if (strikeRoot != null) Destroy(strikeRoot, 2.5f);
        strikeRoot = null;
        rise = null;
        column = null;
        coreDisc = null;
        beamLight = null;
    }

    private int SecondsLeft()
    {
        // Mirrors the recharge rate in Update: with charge 0.25, OrbRecharge 60 and no truck,
        // ceil(0.75 * 60 / 1) = 45 seconds.
        float mult = inTruck ? Mathf.Max(1f, Plugin.OrbTruck.Value) : 1f;
        return Mathf.CeilToInt((1f - charge) * Mathf.Max(5f, Plugin.OrbRecharge.Value) / mult);
    }

    private void StatusTick(bool mine, float dt)
    {
        bool ready = state == 0 && charge >= 1f;
        // 50% duty blink, at 1.5 Hz while idle and 6 Hz during lock or fire.
        bool blink = Mathf.Repeat(Time.time * (state == 0 ? 1.5f : 6f), 1f) < 0.5f;
        if (ledG != null) ledG.color = ready ? new Color(0.2f, 1f, 0.35f) : new Color(0.02f, 0.08f, 0.03f);
        if (ledR != null) ledR.color = !ready && blink ? new Color(1f, 0.1f, 0.08f) : new Color(0.1f, 0.02f, 0.02f);
        if (lensMat != null)
            lensMat.color = state != 0 ? Neon : ready ? Cyan : new Color(0.03f, 0.2f, 0.25f);

        int secs = SecondsLeft();
        // Minutes and seconds, e.g. 75 becomes "01:15".
        string cd = (secs / 60).ToString("00") + ":" + (secs % 60).ToString("00");
        if (mine)
        {
            if (state == 2) PyroUtil.Info("ORBITAL STRIKE!", Neon);
            else if (state == 1) PyroUtil.Info("TARGET LOCKED", Neon);
            else if (ready) PyroUtil.Info("READY - [E] LOCK TARGET", Cyan);
            else PyroUtil.Info("RECHARGING " + cd, new Color(1f, 0.75f, 0.2f));
        }
        if (lcd == null || lcdMat == null) return;
        // The key holds only what the screen shows: blink phase, tenths of countdown during lock,
        // whether a preview exists when ready, and seconds plus the truck flag while charging, so
        // redraws happen about 10 times a second at most during lock.
        var key = state == 2
            ? "F" + (blink ? "1" : "0")
            : state == 1
                ? "L" + Mathf.CeilToInt((ChargeUp - stateT) * 10) + (blink ? "1" : "0")
                : ready ? "R" + (preview ? "1" : "0") : "C" + secs + (inTruck ? "T" : "");
        if (key == lcdKey) return;
        lcdKey = key;

        var cyan = new Color32(60, 235, 255, 255);
        var dim = new Color32(20, 110, 130, 255);
        var bg = new Color32(4, 26, 34, 255);
        var red = new Color32(255, 60, 50, 255);
        var redBg = new Color32(40, 4, 4, 255);
        var white = new Color32(255, 235, 225, 255);
        if (state == 2)
        {
            // While firing, background and text swap colours on each blink.
            lcd.Clear(blink ? red : redBg);
            var ink = blink ? new Color32(30, 0, 0, 255) : red;
            lcd.Mid("ORBITAL STRIKE", 10, 1, ink);
            lcd.Mid("FIRING", 52, 2, ink);
            lcd.Mid("!! DANGER !!", 126, 1, ink);
        }
        else if (state == 1)
        {
            lcd.Clear(redBg);
            if (blink) lcd.Mid("TARGET LOCKED", 8, 1, red);
            lcd.Mid(Mathf.Max(0f, ChargeUp - stateT).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), 44, 3, white);
            lcd.Rect(12, 142, 232, 16, new Color32(90, 10, 10, 255));
            // The progress bar fills 232 pixels over ChargeUp, e.g. 116 at the halfway point.
            lcd.Rect(12, 142, (int)(232 * Mathf.Clamp01(stateT / ChargeUp)), 16, red);
        }
        else if (ready)
        {
            lcd.Clear(bg);
            lcd.Mid("ORBITAL UPLINK", 6, 1, dim);
            lcd.Text("STATUS: READY", 8, 40, 1, cyan);
            lcd.Text("CHARGE: 100%", 8, 70, 1, cyan);
            lcd.Rect(8, 104, 240, 16, dim);
            lcd.Rect(10, 106, 236, 12, cyan);
            lcd.Text(preview ? "[E] LOCK TARGET" : "TARGET ZONE 15M", 8, 132, 1, preview ? white : dim);
        }
        else
        {
            lcd.Clear(bg);
            lcd.Mid(inTruck ? "FAST CHARGE" : "RECHARGING", 6, 1, dim);
            lcd.Mid(cd, 38, 2, cyan);
            lcd.Text("CHARGE: " + Mathf.FloorToInt(charge * 100f) + "%", 8, 104, 1, cyan);
            lcd.Rect(8, 138, 240, 16, dim);
            // The bar's width follows charge, from 0 to 236 pixels.
            lcd.Rect(10, 140, (int)(236 * charge), 12, cyan);
        }
        lcd.Apply();
    }

    private void OnDestroy()
    {
        // These objects are not children of the item, and the mesh, material and texture were
        // created at runtime, so each is destroyed here.
        if (ringRoot != null) Destroy(ringRoot);
        if (coneGo != null) Destroy(coneGo);
        if (strikeRoot != null) Destroy(strikeRoot);
        if (coneMesh != null) Destroy(coneMesh);
        if (coneMat != null) Destroy(coneMat);
        if (lcd != null && lcd.Tex != null) Destroy(lcd.Tex);
    }
}
