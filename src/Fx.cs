/*
 * Builds procedural visual and sound effects at runtime from textures and meshes it creates
 * itself, with no asset files. Cached materials (soft dot, beam strip, ring, cloud puff, solid
 * white) and cached meshes are made lazily on first call and then shared by every effect that asks
 * for them. The particle helpers follow a fixed pattern: One or Sparks creates and stops a system,
 * optional modules are then enabled, and Go or Play starts it. Explode chooses one of several
 * recipes from a Def's effect id, scaled by size. Mega adds a staged finale scheduled through
 * PyroLater. Most spawned objects schedule their own Destroy, so callers never clean them up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive
{
    /// <summary>
    /// Stateless apart from lazily built caches, so any effect can be spawned from anywhere without
    /// setup. The first call to each material or mesh builder creates the shared asset.
    /// </summary>
    public static class Fx
    {
        /// <summary>
        /// Lazy caches filled by Mat, Puff, RingMat and Solid. They are shared by many renderers,
        /// so changing a cached material's properties changes every effect that uses it.
        /// </summary>
        static Material mat, puff, ring, solid;
        public static AudioMixerGroup Grp;
        /// <summary>
        /// Set on the first Explode so the shader diagnostic is logged only once per session.
        /// </summary>
        static bool logged;

        /// <summary>
        /// Soft round dot: alpha is (1 - distance from centre) squared. A centre pixel gets about
        /// 0.95 before squaring, and corners beyond radius 1 get 0. Every other material here
        /// borrows this material's shader, so this is effectively the base of the module.
        /// </summary>
        public static Material Mat()
        {
            if (mat != null) return mat;
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float dx = (x - 15.5f)/15.5f, dy = (y - 15.5f)/15.5f;
                float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx*dx+dy*dy));
                t.SetPixel(x, y, new Color(1, 1, 1, a*a));
            }
            t.Apply();
            Shader sh = Shader.Find("Sprites/Default");
            // If Sprites/Default is missing, UI/Default is tried instead.
            if (sh == null) sh = Shader.Find("UI/Default");
            mat = new Material(sh); mat.mainTexture = t;
            return mat;
        }

        static Shader glowSh;
        /// <summary>
        /// Takes the first additive particle shader that exists and is supported on the current
        /// GPU, in the listed order. If none qualifies it falls back to the plain sprite shader, so
        /// glowing effects still draw, only without additive blending.
        /// </summary>
        public static Shader GlowShader()
        {
            if (glowSh != null) return glowSh;
            string[] names = { "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Additive" };
            for (int i = 0; i < names.Length && glowSh == null; i++)
            { Shader s = Shader.Find(names[i]); if (s != null && s.isSupported) glowSh = s; }
            if (glowSh == null) glowSh = Mat().shader;
            Plugin.Log.LogInfo("PyroOverdrive glow shader: " + glowSh.name);
            return glowSh;
        }
        // Additive particle shaders multiply their _TintColor by the vertex colour, so the half-grey
        // convention here keeps a white vertex at the intended brightness.
        public static void Tint(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * 0.5f));
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }
        static Material beamMat;
        /// <summary>
        /// A 4x64 strip whose alpha follows a smoothstep across its height. Alpha is 0 at rows 0
        /// and 63 and about 1 at rows 31 and 32, so a stretched line shows a soft-edged core. It
        /// uses the glow shader tinted white so that line vertex colours alone set the hue.
        /// </summary>
        public static Material BeamMat()
        {
            if (beamMat != null) return beamMat;
            Texture2D t = new Texture2D(4, 64, TextureFormat.RGBA32, false);
            // Clamp stops the faded edges from wrapping into the opposite edge when sampled near
            // the border.
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                float u = 1f - Mathf.Abs(y - 31.5f)/31.5f;
                float a = u*u*(3f-2f*u);
                for (int x = 0; x < 4; x++) t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            t.Apply();
            beamMat = new Material(GlowShader());
            beamMat.mainTexture = t;
            Tint(beamMat, Color.white);
            return beamMat;
        }
        /// <summary>
        /// Returns a new material on each call, which the caller owns and can tint independently.
        /// Only the dot texture is shared.
        /// </summary>
        public static Material SoftMat(bool glowing, Color c)
        {
            Material m = new Material(glowing ? GlowShader() : Mat().shader);
            m.mainTexture = Mat().mainTexture;
            Tint(m, c);
            return m;
        }
        /// <summary>
        /// Positions are in the parent's local space, so the line moves with its parent. Callers
        /// fill in count points themselves. flat turns the ribbon to face the transform's Z axis
        /// instead of the camera.
        /// </summary>
        public static LineRenderer Line(Transform parent, Color c, float width, int count, bool loop, bool flat = false)
        {
            GameObject go = new GameObject("PyroLine");
            if (parent != null) go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = BeamMat();
            lr.positionCount = count; lr.loop = loop; lr.useWorldSpace = false;
            lr.widthMultiplier = width; lr.startColor = c; lr.endColor = c;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (flat) lr.alignment = LineAlignment.TransformZ;
            return lr;
        }
        /// <summary>
        /// Null-safe, so callers can recolour a line that may already have been destroyed.
        /// </summary>
        public static void LineCol(LineRenderer lr, Color c)
        { if (lr != null) { lr.startColor = c; lr.endColor = c; } }

        static Mesh quad;
        /// <summary>
        /// A unit quad in the XZ plane, so it lies flat on the ground. size scales X and Z only.
        /// The mesh is built once and shared by every disc; the caller supplies the material and
        /// destroys the object.
        /// </summary>
        public static GameObject Disc(Vector3 pos, float size, Material m)
        {
            if (quad == null)
            {
                quad = new Mesh();
                quad.vertices = new[]{ new Vector3(-0.5f,0,-0.5f), new Vector3(-0.5f,0,0.5f), new Vector3(0.5f,0,0.5f), new Vector3(0.5f,0,-0.5f) };
                quad.uv = new[]{ new Vector2(0,0), new Vector2(0,1), new Vector2(1,1), new Vector2(1,0) };
                quad.triangles = new[]{ 0,1,2, 0,2,3 };
                quad.RecalculateNormals(); quad.RecalculateBounds();
            }
            GameObject go = new GameObject("PyroDisc");
            go.transform.position = pos;
            go.transform.localScale = new Vector3(size, 1f, size);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }
        static readonly Dictionary<int, Mesh> spheres = new Dictionary<int, Mesh>();
        /// <summary>
        /// UV-sphere cache keyed by tiling, for example (2,1) becomes 201. A cached mesh that Unity
        /// has already destroyed compares equal to null and is rebuilt. The grid is 19 rings by 37
        /// columns, giving 703 vertices and 3888 indices. The extra column duplicates the seam so U
        /// can run from 0 to uTile without wrapping back.
        /// </summary>
        public static Mesh Sphere(int uTile, int vTile)
        {
            Mesh m;
            int key = uTile * 100 + vTile;
            if (spheres.TryGetValue(key, out m) && m != null) return m;
            const int seg = 36, rings = 18;
            Vector3[] v = new Vector3[(rings + 1) * (seg + 1)];
            Vector2[] uv = new Vector2[v.Length];
            int[] t = new int[rings * seg * 6];
            int ti = 0;
            for (int y = 0; y <= rings; y++)
                for (int x = 0; x <= seg; x++)
                {
                    float a = Mathf.PI * y / rings, b = Mathf.PI * 2f * x / seg;
                    int vi = y * (seg + 1) + x;
                    // y walks from the north pole (a=0) to the south pole (a=π), and b sweeps
                    // around the Y axis.
                    v[vi] = new Vector3(Mathf.Sin(a)*Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a)*Mathf.Sin(b));
                    uv[vi] = new Vector2((float)x / seg * uTile, (float)y / rings * vTile);
                }
            for (int y = 0; y < rings; y++)
                for (int x = 0; x < seg; x++)
                {
                    // i is the current vertex and j the one directly below it on the next ring.
                    // Each cell becomes two triangles.
                    int i = y * (seg + 1) + x, j = i + seg + 1;
                    t[ti++] = i; t[ti++] = i + 1; t[ti++] = j;
                    t[ti++] = i + 1; t[ti++] = j + 1; t[ti++] = j;
                }
            m = new Mesh();
            m.vertices = v; m.uv = uv; m.triangles = t;
            m.RecalculateNormals(); m.RecalculateBounds();
            spheres[key] = m;
            return m;
        }
        /// <summary>
        /// The parent must be non-null, since the dome is placed in its local space. A new material
        /// is returned through mat so the caller can fade or recolour this dome alone. A null
        /// texture falls back to plain white.
        /// </summary>
        public static Transform Dome(Transform parent, Texture2D tex, Color c, int uTile, int vTile, out Material mat)
        {
            GameObject go = new GameObject("PyroDome");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Sphere(uTile, vTile);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            mat = new Material(Mat().shader);
            mat.mainTexture = tex != null ? tex : Texture2D.whiteTexture;
            mat.color = c;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Non-positional one-shot sound. The object lives for the clip length divided by pitch,
        /// plus 0.3 s. For example, a 2 s clip at pitch 0.5 lasts 4.3 s. The divisor is at least
        /// 0.1, which stops a zero or negative pitch from producing an infinite or negative delay.
        /// </summary>
        public static AudioSource Sound2D(AudioClip clip, float vol, float pitch, AudioMixerGroup grp)
        {
            if (clip == null) return null;
            GameObject go = new GameObject("PyroSnd2D");
            AudioSource src = go.AddComponent<AudioSource>();
            src.outputAudioMixerGroup = grp;
            src.clip = clip; src.spatialBlend = 0f; src.volume = vol; src.pitch = pitch;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.3f);
            return src;
        }
        /// <summary>
        /// A fully 3D looping sound with linear falloff between min and max. It is never destroyed
        /// here, so it lives until the caller or the follow parent removes it.
        /// </summary>
        public static AudioSource Loop(Transform follow, AudioClip clip, float vol, float min, float max, AudioMixerGroup grp)
        {
            if (clip == null) return null;
            GameObject go = new GameObject("PyroLoop");
            go.transform.SetParent(follow, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.outputAudioMixerGroup = grp;
            src.clip = clip; src.loop = true; src.spatialBlend = 1f; src.volume = vol;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = min; src.maxDistance = max; src.dopplerLevel = 0f;
            src.Play();
            return src;
        }
        /// <summary>
        /// When follow is set the sound is parented first and then given its world position, so it
        /// starts at pos and travels with the target. Doppler is only enabled in that moving case.
        /// Lifetime uses the same clip-length and pitch rule as Sound2D.
        /// </summary>
        public static AudioSource Sound(Vector3 pos, AudioClip clip, float vol, float min, float max, AudioMixerGroup grp, float pitch = 1f, Transform follow = null)
        {
            if (clip == null) return null;
            GameObject go = new GameObject("PyroSnd");
            if (follow != null) go.transform.SetParent(follow, false);
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.outputAudioMixerGroup = grp;
            src.clip = clip; src.spatialBlend = 1f; src.volume = vol; src.pitch = pitch;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = min; src.maxDistance = max; src.dopplerLevel = follow != null ? 1f : 0f; src.spread = 25f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.3f);
            return src;
        }

        /// <summary>
        /// Creates a looping, world-space emitter that has not yet been started. Lifetimes range
        /// from 60% to 100% of life and sizes from 50% to 100% of size. With dir 0 it sprays from a
        /// tiny sphere. Positive dir rotates the default +Z cone to point up and negative dir
        /// points it down, each with a 12° spread.
        /// </summary>
        public static ParticleSystem Sparks(Transform parent, Vector3 local, float rate, float speedMin, float speedMax, float size, float life, Color a, Color b, float grav, int dir = 0)
        {
            GameObject go = new GameObject("PyroPS");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            if (dir != 0) go.transform.localRotation = Quaternion.Euler(dir > 0 ? -90f : 90f, 0f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared straight away so its settings, including
            // duration in Smoke, can be changed before it starts.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = grav;
            // World simulation leaves already emitted particles behind when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape;
            if (dir != 0) { sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 12f; sh.radius = 0.005f; }
            else { sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.01f; }
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat();
            return ps;
        }
        /// <summary>
        /// Keeps the start colour (white keys) but fades alpha in over the first 10% of life, holds
        /// it until 65%, then fades to zero.
        /// </summary>
        static void FadeOut(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[]{ new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]{ new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.65f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }
        /// <summary>
        /// A rate of 0 means only the single Emit(count) produces particles. The cap of count+10
        /// leaves room for all of them. Speeds run from 35% to 100% of speed, and colours lie
        /// between c and a half-white blend of it. The object lasts life+0.6 s, which also covers
        /// the 0.6 s light fade.
        /// </summary>
        public static void Burst(Vector3 pos, Color c, int count, float speed, float life, float size, float lightRange = 0f)
        {
            GameObject go = new GameObject("PyroBurst");
            go.transform.position = pos;
            ParticleSystem ps = Sparks(go.transform, Vector3.zero, 0f, speed * 0.35f, speed, size, life, c, Color.Lerp(c, Color.white, 0.5f), 0.35f, 0);
            var main = ps.main; main.maxParticles = count + 10;
            FadeOut(ps);
            ps.Play(); ps.Emit(count);
            if (lightRange > 0f)
            {
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point; l.color = c; l.range = lightRange; l.intensity = 8f;
                go.AddComponent<LightFade>().life = 0.6f;
            }
            UnityEngine.Object.Destroy(go, life + 0.6f);
        }
        /// <summary>
        /// Emits 16 particles a second for duration seconds. For example, 10 s gives about 160
        /// particles, under the 400 cap. The slight negative gravity makes the smoke drift upward.
        /// Particles live up to 10 s, so the object is destroyed at duration+12 to let the last
        /// ones finish. The returned object can be used to move or end the smoke early.
        /// </summary>
        public static GameObject Smoke(Vector3 pos, float duration, Color c)
        {
            GameObject go = new GameObject("PyroSmoke");
            go.transform.position = pos;
            ParticleSystem ps = Sparks(go.transform, Vector3.zero, 16f, 0.5f, 2.2f, 5.5f, 10f,
                new Color(c.r * 0.75f, c.g * 0.75f, c.b * 0.75f, 0.95f), new Color(c.r, c.g, c.b, 0.9f), -0.01f, 0);
            var main = ps.main; main.loop = false; main.duration = duration; main.maxParticles = 400;
            var sh = ps.shape; sh.radius = 0.6f;
            FadeOut(ps);
            ps.Play();
            go.AddComponent<PyroSmokeZone>().life = duration + 5f;
            UnityEngine.Object.Destroy(go, duration + 12f);
            return go;
        }

        // One self-cleaning particle system.
        public static ParticleSystem One(Vector3 pos, Material m, int count, float lifeMin, float lifeMax,
            float spMin, float spMax, float szMin, float szMax, ParticleSystem.MinMaxGradient col,
            float grav, float radius, float damp)
        {
            // Nothing plays until the caller calls Go, or Play plus Emit, so modules can be
            // adjusted in between.
            GameObject go = new GameObject("PyroFX");
            go.transform.position = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(spMin, spMax);
            main.startSize = new ParticleSystem.MinMaxCurve(szMin, szMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
            // White start colour makes the colorOverLifetime gradient set both colour and alpha on
            // its own.
            main.startColor = Color.white;
            main.gravityModifier = grav;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = count + 4;
            var em = ps.emission; em.rateOverTime = 0f;
            // The radius floor of 0.01 keeps a zero radius from collapsing the emission shape.
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = Mathf.Max(0.01f, radius);
            var col2 = ps.colorOverLifetime; col2.enabled = true; col2.color = col;
            if (damp > 0f)
            {
                var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
                // Velocity is limited to 12% of the top speed, and damp is the share of excess
                // speed removed. This makes fast bursts slow down sharply after the initial pop.
                lim.limit = spMax * 0.12f; lim.dampen = damp;
            }
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = m;
            // Destroyed one second after the longest possible particle lifetime.
            UnityEngine.Object.Destroy(go, lifeMax + 1f);
            return ps;
        }
        static void Go(ParticleSystem ps, int n) { ps.Play(); ps.Emit(n); }
        /// <summary>
        /// Pairs with the 2x2 layout of Puff's texture. A frameOverTime of 0 stops the frames from
        /// animating, so each particle keeps the random start frame it was given, which varies the
        /// cloud shape.
        /// </summary>
        static void Sheet(ParticleSystem ps)
        {
            var t = ps.textureSheetAnimation; t.enabled = true; t.numTilesX = 2; t.numTilesY = 2;
            t.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            t.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
        }
        /// <summary>
        /// The curve starts at from and ends at to. Its starting slope is three times the change,
        /// and its ending slope is flat, so growth is quick early and eases out. For example, 0.5
        /// to 1.5 starts with a slope of 3 and ends with 0.
        /// </summary>
        static void Grow(ParticleSystem ps, float from, float to)
        {
            var s = ps.sizeOverLifetime; s.enabled = true;
            s.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, from, 0f, (to - from) * 3f), new Keyframe(1f, to, 0f, 0f)));
        }

        /// <summary>
        /// Combines a short point light with a single large sprite, sized at 40–45% of range and
        /// lasting about 0.2 s, that fades from white to c. The light object is removed after 0.8
        /// s.
        /// </summary>
        public static void Flash(Vector3 pos, Color c, float range, float intensity)
        {
            GameObject go = new GameObject("PyroFlash");
            go.transform.position = pos;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity;
            go.AddComponent<LightFade>().life = 0.6f;
            UnityEngine.Object.Destroy(go, 0.8f);
            Go(One(pos, Mat(), 1, 0.16f, 0.22f, 0f, 0f, range * 0.4f, range * 0.45f, Fade(Color.white, c), 0f, 0f, 0f), 1);
        }

        /// <summary>
        /// Ring texture: alpha peaks at 0.78 of the radius and falls to zero 0.16 either side, then
        /// is squared. At r=0.86, for example, the value is 0.5 before squaring and 0.25 after.
        /// </summary>
        public static Material RingMat()
        {
            if (ring != null) return ring;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float dx = (x-31.5f)/31.5f, dy = (y-31.5f)/31.5f;
                float r = Mathf.Sqrt(dx*dx+dy*dy);
                float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.78f)/0.16f);
                t.SetPixel(x, y, new Color(1, 1, 1, a*a));
            }
            t.Apply();
            ring = new Material(Mat().shader); ring.mainTexture = t;
            return ring;
        }
        /// <summary>
        /// A single shockwave sprite, 2.6–2.8 times s, that grows from 5% to full size over about
        /// half a second while its alpha fades from 0.85 to 0.
        /// </summary>
        public static void Ring(Vector3 pos, float s)
        {
            var e = One(pos, RingMat(), 1, 0.42f, 0.5f, 0f, 0f, s*2.6f, s*2.8f,
                Gr(new[]{Color.white, new Color(1f,0.85f,0.7f)}, new[]{0f,1f}, new[]{0.85f,0f}, new[]{0f,1f}), 0f, 0f, 0f);
            Grow(e, 0.05f, 1f);
            Go(e, 1);
        }
        /// <summary>
        /// Stretch mode elongates each particle along its velocity, so faster sparks draw as longer
        /// streaks.
        /// </summary>
        public static void Streaks(Vector3 pos, Color a, Color b, int n, float speed, float life, float grav)
        {
            ParticleSystem ps = One(pos, Mat(), n, life*0.5f, life, speed*0.4f, speed, 0.1f, 0.22f, Fade(a,b), grav, 0.05f, 0f);
            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.04f; pr.lengthScale = 3f;
            Go(ps, n);
        }
        /// <summary>
        /// Value-noise lookup with smoothstep-weighted bilinear blending. x and y must stay below
        /// the grid size minus one because cell i+1 is read. In Puff, u*5 reaches at most about
        /// 4.99 on the 6-wide grid and u*12 about 11.9 on the 13-wide grid.
        /// </summary>
        static float Val(float[,] g, float x, float y)
        {
            int i=(int)x, j=(int)y; float fx=x-i, fy=y-j;
            fx = fx*fx*(3-2*fx); fy = fy*fy*(3-2*fy);
            return Mathf.Lerp(Mathf.Lerp(g[i,j],g[i+1,j],fx), Mathf.Lerp(g[i,j+1],g[i+1,j+1],fx), fy);
        }
        /// <summary>
        /// A 256x256 atlas of four 128-pixel cloud variants in a 2x2 grid, each mixing coarse and
        /// fine noise. The fixed seed makes the texture the same on every run.
        /// </summary>
        public static Material Puff()
        {
            if (puff != null) return puff;
            int S = 256; Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, true);
            System.Random r = new System.Random(7);
            for (int c = 0; c < 4; c++)
            {
                float[,] coarse = new float[6,6], fine = new float[13,13];
                for (int i=0;i<6;i++) for (int j=0;j<6;j++) coarse[i,j] = (float)r.NextDouble();
                for (int i=0;i<13;i++) for (int j=0;j<13;j++) fine[i,j] = (float)r.NextDouble();
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float u = x/128f, v = y/128f;
                        float o = Val(coarse, u*5f, v*5f)*0.65f + Val(fine, u*12f, v*12f)*0.35f;
                        float dx = u*2-1, dy = v*2-1;
                        // The round falloff is reduced where noise is low, which breaks the edge
                        // into lumps. At the centre with o=0.5, for example, the value is
                        // 2.4-0.55, which clamps to 1. At distance 0.9 the same o gives a negative
                        // value, which clamps to 0.
                        float a = Mathf.Clamp01((1f-Mathf.Sqrt(dx*dx+dy*dy))*2.4f - (1f-o)*1.1f);
                        a = a*a*(3-2*a);
                        float b = 0.5f + 0.5f*o;   // bright body, deep shadow crevices
                        // c%2 selects the column and c/2 the row, matching the tile order that
                        // Sheet samples.
                        t.SetPixel((c%2)*128+x, (c/2)*128+y, new Color(b, b, b, a));
                    }
            }
            t.Apply();
            puff = new Material(Mat().shader);
            puff.mainTexture = t;
            return puff;
        }

        /// <summary>
        /// Untextured white, so Debris particles show as hard-edged flat chips coloured only by
        /// their gradient.
        /// </summary>
        public static Material Solid()
        {
            if (solid == null) { solid = new Material(Mat().shader); solid.mainTexture = Texture2D.whiteTexture; }
            return solid;
        }
        /// <summary>
        /// ct must be at least as long as c, and at as long as a, because they are indexed in step.
        /// Unity gradients also accept a limited number of keys.
        /// </summary>
        public static ParticleSystem.MinMaxGradient Gr(Color[] c, float[] ct, float[] a, float[] at)
        {
            GradientColorKey[] ck = new GradientColorKey[c.Length];
            GradientAlphaKey[] ak = new GradientAlphaKey[a.Length];
            for (int i = 0; i < c.Length; i++) ck[i] = new GradientColorKey(c[i], ct[i]);
            for (int i = 0; i < a.Length; i++) ak[i] = new GradientAlphaKey(a[i], at[i]);
            Gradient g = new Gradient(); g.SetKeys(ck, ak);
            return new ParticleSystem.MinMaxGradient(g);
        }
        /// <summary>
        /// Colour moves from a to b by 70% of life. Alpha stays full until 60% of life, then drops
        /// to zero at the end.
        /// </summary>
        static ParticleSystem.MinMaxGradient Fade(Color a, Color b)
        { return Gr(new[]{a,b}, new[]{0f,0.7f}, new[]{1f,1f,0f}, new[]{0f,0.6f,1f}); }

        public static void Fire(Vector3 pos, float s, Color tint)
        {
            // Particle count grows with size but is clamped. s=5 gives 32, and s=10 would give 52,
            // which is capped to 48.
            int n = Mathf.Clamp(12 + (int)(s * 4), 12, 48);
            // The colour runs from white-hot through yellow and a tinted orange to ember red and
            // finally grey smoke. Alpha stays solid until 55% of life, then thins to zero.
            var grad = Gr(new[]{
                new Color(1f,1f,0.8f), new Color(1f,0.82f,0.2f),
                Color.Lerp(new Color(1f,0.42f,0.04f), tint, 0.35f),
                new Color(0.55f,0.12f,0.03f), new Color(0.1f,0.09f,0.08f) },
                new[]{0f,0.12f,0.32f,0.58f,0.85f}, new[]{1f,1f,0.75f,0f}, new[]{0f,0.55f,0.82f,1f});
            ParticleSystem ps = One(pos, Puff(), n, 0.7f, 1.3f + s*0.05f, s*0.8f, s*3f, s*0.5f, s*1f, grad, -0.06f, s*0.15f, 0.12f);
            Sheet(ps); Grow(ps, 0.5f, 1.5f);
            Go(ps, n);
        }
        public static void Puffs(Vector3 pos, float s, int n, float dark, float life)
        {
            // dark sets the grey level, with blue slightly raised. The colour brightens by a
            // factor of 1.4 over life, and alpha peaks at 0.7 early then fades.
            Color c = new Color(dark, dark, dark * 1.05f);
            var g = Gr(new[]{ c, c*1.4f }, new[]{0f,1f}, new[]{0f,0.7f,0.45f,0f}, new[]{0f,0.15f,0.6f,1f});
            ParticleSystem ps = One(pos, Puff(), n, life*0.6f, life, s*0.3f, s*1.3f, s*0.4f, s*0.9f, g, -0.03f, s*0.15f, 0.15f);
            Sheet(ps); Grow(ps, 0.6f, 1.9f);
            Go(ps, n);
        }
        public static void Debris(Vector3 pos, Color c, int n, float speed, float size, float grav, bool collide = false)
        {
            ParticleSystem ps = One(pos, Solid(), n, 1.2f, 2.4f, speed*0.3f, speed, size*0.4f, size,
                Fade(c, c * 0.8f), grav, 0.1f, 0f);
            // Chips spin at a random rate between -9 and 9 radians per second.
            var rl = ps.rotationOverLifetime; rl.enabled = true; rl.z = new ParticleSystem.MinMaxCurve(-9f, 9f);
            if (collide)
            {
                // With collide set, chips bounce off world colliders and lose 15% of their
                // lifetime on each hit.
                var coll = ps.collision; coll.enabled = true; coll.type = ParticleSystemCollisionType.World;
                coll.mode = ParticleSystemCollisionMode.Collision3D; coll.bounce = 0.3f; coll.dampen = 0.4f;
                coll.lifetimeLoss = 0.15f; coll.quality = ParticleSystemCollisionQuality.Medium;
            }
            Go(ps, n);
        }

        /// <summary>
        /// shape 0 is a full sphere. shape 1 is a thin ring (radiusThickness 0) whose tilt comes
        /// from the position: X tilt is 50–110° and Y spin 0–360°, so pos.x=1 gives an X tilt of
        /// 87°. shape 2 is an upward 38° cone. Ring and cone shapes use 95% of speed as the minimum
        /// instead of 80%, which keeps their shell tighter.
        /// </summary>
        public static void Stars(Vector3 pos, Color a, Color b, int n, float speed, float life, float size, float grav, float trail, int shape = 0)
        {
            var g = Gr(new[]{ Color.white, a, b }, new[]{0f,0.12f,0.75f}, new[]{1f,1f,0f}, new[]{0f,0.7f,1f});
            ParticleSystem ps = One(pos, Mat(), n, life*0.75f, life, speed*(shape==0?0.8f:0.95f), speed, size*0.7f, size, g, grav, 0.05f, 0.03f);
            var sh = ps.shape;
            if (shape == 1) { sh.shapeType = ParticleSystemShapeType.Circle; sh.radiusThickness = 0f; ps.transform.rotation = Quaternion.Euler(50f + Mathf.Repeat(pos.x*37f,60f), Mathf.Repeat(pos.z*91f,360f), 0f); }
            if (shape == 2) { sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 38f; sh.radius = 0.05f; ps.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); }
            if (trail > 0f)
            {
                // Trails take the particle colour and taper from full width to zero along their
                // length. They disappear together with their particle.
                var tr = ps.trails; tr.enabled = true;
                tr.lifetime = new ParticleSystem.MinMaxCurve(trail);
                tr.inheritParticleColor = true; tr.dieWithParticles = true;
                tr.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
                ps.GetComponent<ParticleSystemRenderer>().trailMaterial = Mat();
            }
            Go(ps, n);
        }

        // One-offs
        public static void Unpack(Vector3 pos, Color c)
        {
            // Two chip sprays, one in a fixed brown that bounces off the world and one in c,
            // followed by a small puff of light smoke.
            Debris(pos, new Color(0.69f,0.52f,0.33f), 18, 4f, 0.12f, 1.2f, true);
            Debris(pos, c, 16, 3f, 0.1f, 0.5f, false);
            Puffs(pos, 0.5f, 4, 0.7f, 1.2f);
        }

        /// <summary>
        /// Unless the VanillaFx setting is on, this switches off every particle renderer on the
        /// given explosion, including inactive children, so the original effect still runs but
        /// draws nothing. Null is passed straight through.
        /// </summary>
        public static ParticlePrefabExplosion Hide(ParticlePrefabExplosion e)
        {
            if (e == null || Plugin.VanillaFx.Value) return e;
            foreach (ParticleSystemRenderer r in e.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
            return e;
        }

        public static void Explode(Vector3 pos, Def d, float k, int stage = 0, Color? over = null)
        {
            // Effect scale is clamped to between 1 and 45. For example, Size 4 with k=1 gives s=4,
            // a flash range of 18 and a star size of 0.4.
            float s = Mathf.Min(45f, Mathf.Max(1f, d.Size * k));
            // Stage 1 always uses the candle recipe (id 6), whatever FxS is set to.
            int id = stage == 1 ? 6 : d.FxS;
            int vid = d.Idx % 7;   // per-instance palette variation
            // over replaces only the primary colour. The secondary colour always comes from the
            // Def.
            Color c = over ?? d.Col, c2 = d.Col2;
            if (!logged) { logged = true; Plugin.Log.LogInfo("PyroOverdrive FX shader: " + Mat().shader.name + ", supported: " + Mat().shader.isSupported); }
            PyroShake.Kick(pos, d.Size * k);
            // The candle recipe flashes white at intensity 22. Id 1 flashes orange, and every
            // other recipe uses c lightened 40% toward white, at intensity 14.
            Flash(pos, id == 6 ? Color.white : id == 1 ? new Color(1f,0.7f,0.35f) : Color.Lerp(c, Color.white, 0.4f),
                6f + s*3f, id == 6 ? 22f : 14f);
            Ring(pos, Mathf.Max(2f, s));
            float sz = 0.3f + s*0.025f;
            switch (id)
            {
                case 0:   // burn
                    Fire(pos, s*0.45f, c2);
                    Streaks(pos, new Color(1f,0.95f,0.7f), c2, 40 + (int)(s*10f) + vid*3, 9f + s*3f, 0.5f + s*0.04f, 1f);
                    Debris(pos, c, 24 + (int)(s*6f), 4f + s, 0.14f, 0.6f, false);
                    // (int)s is multiplied by 2 after the cast, so s=4.7 gives 6+8=14 puffs.
                    Puffs(pos, s*0.6f, 6 + (int)s*2, 0.6f, 2f);
                    break;
                case 1:   // scatter
                    Puffs(pos, s*0.8f, 10 + (int)(s*2f), 0.08f, 3f + s*0.15f);
                    Fire(pos, s*0.85f, c2);
                    Streaks(pos, new Color(1f,0.8f,0.35f), new Color(1f,0.3f,0.05f), 40 + (int)(s*8f) + vid*4, 8f + s*2.5f, 0.9f + s*0.05f, 1.2f);
                    Debris(pos, new Color(0.1f,0.09f,0.08f), 16 + (int)(s*4f), 5f + s*1.5f, 0.16f + s*0.012f, 1.3f, true);
                    break;
                case 2:   // flare
                    Stars(pos, c, c2, 90 + (int)(s*14f) + vid*6, 5f + s*1.2f, 2.2f + s*0.06f, sz, 0.35f, 0.3f, 0);
                    Puffs(pos, s*0.35f, 4, 0.5f, 1.5f);
                    break;
                case 3:   // cherry
                    Stars(pos, c, c2, 80 + vid*5, 4.5f + s*1.1f, 3.4f, sz*0.85f, 1f, 0.7f, 0);
                    Streaks(pos, c, c2, 50, 5f + s, 1.6f, 0.9f);
                    break;
                case 4:   // fountain
                    Stars(pos, c, c2, 60 + vid*5, 5f + s*1.2f, 1.6f, sz*0.85f, 0.35f, 0.2f, 0);
                    // Crackle radius grows with scale. The object's lifetime is not set here.
                    new GameObject("PyroCrackle") { transform = { position = pos } }.AddComponent<PyroCrackle>().r = 1.5f + s*0.6f;
                    break;
                case 5:   // snake
                    Stars(pos, c, c2, 70 + vid*4, 6f + s*1.3f, 2.2f, sz, 0.25f, 0.35f, 1);
                    Stars(pos, Color.white, c, 30, 3f + s*0.5f, 1.2f, sz*0.7f, 0.25f, 0f, 0);
                    break;
                case 6:   // candle
                    Streaks(pos, Color.white, new Color(0.85f,0.9f,1f), 90 + (int)(s*14f) + vid*5, 13f + s*3.5f, 0.7f + s*0.05f, 0.6f);
                    Stars(pos, Color.white, new Color(0.8f,0.85f,1f), 40 + (int)(s*4f), 5f + s*1f, 1f, sz*0.7f, 0.4f, 0f, 0);
                    Puffs(pos, s*0.6f, 6 + (int)s, 0.8f, 2.4f);
                    break;
                case 8:   // brocade tree
                    Stars(pos, c, c2, 16 + vid, 6f + s*1.1f, 2.8f, sz*1.4f, 0.9f, 0.8f, 2);
                    Stars(pos, c2, c, 50 + (int)(s*6f), 4f + s, 1.5f, sz*0.7f, 0.35f, 0f, 0);
                    Puffs(pos, s*0.45f, 5, 0.35f, 2f);
                    break;
                // Ids not listed here, including 7, fall through to this recipe.
                default:  // chrysanthemum / pistil
                    Stars(pos, c, c, 100 + (int)(s*12f), 6f + s*1.4f, 2.4f + s*0.05f, sz, 0.35f, 0.3f, 0);
                    Stars(pos, c2, Color.white, 60 + (int)(s*8f), 3.5f + s*0.8f, 1.8f, sz*0.8f, 0.35f, 0.2f, 0);
                    Puffs(pos, s*0.45f, 6, 0.3f, 2.2f);
                    break;
            }
            // The finale runs only for near-full-strength shells (k ≥ 0.8) with Xfx set, and is
            // skipped for cluster, battery and candle kinds.
            if (d.Xfx > 0 && k >= 0.8f && d.Kind != Kind.Cluster && d.Kind != Kind.Battery && d.Kind != Kind.Candle)
                Mega(pos, d, s, c, c2);
        }

        public static void Mega(Vector3 pos, Def d, float s, Color c, Color c2)
        {
            float sz = 0.35f + s * 0.025f;
            // The ground wave sits 0.12 above the ground point found by PyroUtil.Ground, which
            // keeps it just clear of the surface.
            PyroWave.Spawn(PyroUtil.Ground(pos) + Vector3.up * 0.12f, 0.5f, s * 1.1f, 0.8f, Color.Lerp(c, Color.white, 0.4f), 0.7f);
            Ring(pos, s * 1.4f);
            Stars(pos, c, c2, 110 + (int)(s*5f), 8f + s*1.3f, 2.4f, sz, 0.3f, 0.45f, 1);   // broken spherical frill
            // The follow-up bursts sit up to 4 units above the blast. At s=20, for example, s*0.25
            // is 5, which is capped to 4.
            Vector3 up = pos + Vector3.up * Mathf.Min(4f, s*0.25f);
            // The lambdas capture the local up, s, c, c2 and sz values, so the delayed bursts
            // match this explosion even if other calls run in between.
            PyroLater.Run(0.3f, () =>
            {
                Flash(up, Color.Lerp(c2, Color.white, 0.5f), 8f + s*2f, 18f);
                Stars(up, c2, Color.white, 90 + (int)(s*4f), 5f + s*0.9f, 1.8f, sz*0.8f, 0.35f, 0.25f, 0);
                new GameObject("PyroCrackle") { transform = { position = up } }.AddComponent<PyroCrackle>().r = 1.5f + s*0.5f;
                PyroShake.Kick(up, s*0.5f);
            });
            PyroLater.Run(0.75f, () =>
            {
                // Bright, decelerating late shell.
                Stars(up, new Color(1f,0.82f,0.4f), c, 70, 3f + s*0.5f, 3.2f, sz*0.75f, 1f, 0.75f, 0);
                // Four smoke layers are stacked upward and get smaller. At s=20 they sit at
                // heights 0.6, 3.0, 5.4 and 7.8 with sizes 11, 9.4, 7.8 and 6.2.
                for (int i = 0; i < 4; i++) Puffs(pos + Vector3.up * (0.6f + i*s*0.12f), s*(0.55f - i*0.08f), 5, 0.12f, 4.5f);
            });
        }
    }
}
