/*
 * Plays a timed x-ray scan around a point. Begin creates it; Build gathers renderers from spawned
 * enemies, one anchor and frame per enemy, a flat ground grid mesh and two ring lines. Update
 * grows the Wave radius, fades everything over the final 0.6 s, lights grid vertices the wave has
 * passed and reapplies post-processing overrides. LateUpdate redraws the collected meshes with an
 * overlay material and places camera-facing rectangles around enemies the wave has reached. At
 * life + 0.6 the object destroys itself, and OnDestroy frees the meshes and materials it made.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
namespace PyroOverdrive
{
    public class PyroXray : MonoBehaviour
    {
        /// <summary>
        /// Shader lookup runs once per process; these statics cache its result.
        /// </summary>
        private static Shader thruSh;
        private static bool thruOk;
        private static bool thruTried;
        /// <summary>
        /// 33 lines per axis, each split into 32 segments of 2.5 m, span the grid's 80 m width from
        /// -40 to +40.
        /// </summary>
        private const int GN = 33;
        private const int GS = 32;
        private const float Cell = 2.5f;
        /// <summary>
        /// Current scan radius in metres, rewritten every Update.
        /// </summary>
        public float Wave;
        private float life;
        private float maxR;
        private float t;
        private Vector3 center;
        private Material silMat;
        private Material gridMat;
        private Material lineMat;
        private Mesh grid;
        private Vector3[] gv;
        private Color[] gc;
        private LineRenderer[] waves;
        private readonly List<Renderer> rends = new List<Renderer>();
        private readonly List<MeshFilter> filters = new List<MeshFilter>();
        private readonly List<Mesh> baked = new List<Mesh>();
        private readonly List<Transform> anchors = new List<Transform>();
        private readonly List<LineRenderer> frames = new List<LineRenderer>();
        /// <summary>
        /// Each call returns a new Material that the caller must destroy.
        /// </summary>
        public static Material Through(Color c)
        {
            if (!thruTried)
            {
                thruTried = true;
                thruSh = Shader.Find("Hidden/Internal-Colored");
                thruOk = thruSh != null && thruSh.isSupported;
                Plugin.Log.LogInfo("PyroOverdrive x-ray shader: " + (thruOk ? thruSh.name : "fallback " + Fx.GlowShader().name));
            }
            Material m;
            if (thruOk)
            {
                m = new Material(thruSh);
                // Additive blending with no culling, no depth write, ZTest Always (8) and the
                // overlay queue, so the result draws over scene geometry.
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                m.SetInt("_ZWrite", 0);
                m.SetInt("_ZTest", 8);
                m.renderQueue = 4000;
            }
            else
            {
                m = new Material(Fx.GlowShader());
                m.mainTexture = Texture2D.whiteTexture;
            }
            Fx.Tint(m, c);
            return m;
        }
        public static PyroXray Begin(Vector3 center, float life, float maxR)
        {
            GameObject go = new GameObject("PyroXray");
            go.transform.position = center;
            PyroXray x = go.AddComponent<PyroXray>();
            x.center = center;
            x.life = life;
            x.maxR = maxR;
            // Build errors are logged and swallowed, so the returned object may be partly built.
            // Update and LateUpdate null-check what they use.
            try { x.Build(); } catch (Exception e) { Plugin.Log.LogError("PyroXray: " + e); }
            return x;
        }
        private void Build()
        {
            silMat = Through(new Color(1f, 0.12f, 0.06f, 0.5f));
            gridMat = Through(Color.white);
            lineMat = Through(Color.white);
            EnemyDirector d = EnemyDirector.instance;
            if (d != null && d.enemiesSpawned != null)
                for (int i = 0; i < d.enemiesSpawned.Count && rends.Count < 500; i++)
                {
                    EnemyParent e = d.enemiesSpawned[i];
                    Transform anchor = PyroUtil.Anchor(e);
                    if (anchor == null) continue;
                    anchors.Add(anchor);
                    LineRenderer fr = Fx.Line(transform, new Color(1f, 0.1f, 0.05f), 0.05f, 4, true);
                    fr.sharedMaterial = lineMat;
                    fr.useWorldSpace = true;
                    fr.enabled = false;
                    frames.Add(fr);
                    Renderer[] all = e.GetComponentsInChildren<Renderer>(false);
                    for (int j = 0; j < all.Length && rends.Count < 500; j++)
                    {
                        Renderer r = all[j];
                        if (r == null || !r.enabled) continue;
                        SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                        if (sk != null)
                        {
                            // Skinned meshes need a readable mesh because LateUpdate bakes them
                            // each frame. rends, filters and baked are parallel lists, and each
                            // entry uses either a filter or a baked mesh.
                            if (sk.sharedMesh == null || !sk.sharedMesh.isReadable) continue;
                            rends.Add(r); filters.Add(null); baked.Add(new Mesh());
                        }
                        else if (r is MeshRenderer)
                        {
                            MeshFilter mf = r.GetComponent<MeshFilter>();
                            if (mf == null || mf.sharedMesh == null) continue;
                            rends.Add(r); filters.Add(mf); baked.Add(null);
                        }
                    }
                }
            // 66 lines × 32 segments = 2112 segments, or 4224 vertices. Each segment has its own
            // vertex pair and index.
            int lines = GN * 2;
            int n = lines * GS;
            gv = new Vector3[n * 2];
            // Colours start with zero alpha, so the grid is invisible until the first Update.
            gc = new Color[n * 2];
            int[] idx = new int[n * 2];
            float half = 40f;
            int vi = 0;
            for (int i = 0; i < lines; i++)
            {
                bool vert = i < GN;
                // The first GN lines run along x at fixed z; the rest run along z at fixed x. i =
                // 0 sits at z = -40, and i = GN at x = -40.
                float fixedc = -half + (vert ? i : i - GN) * Cell;
                for (int j = 0; j < GS; j++)
                {
                    float a = -half + j * Cell;
                    float b = a + Cell;
                    // Vertices are local to the grid object, which is centred on the ground under
                    // center. That is why Update measures radius from the local origin.
                    gv[vi] = vert ? new Vector3(a, 0f, fixedc) : new Vector3(fixedc, 0f, a);
                    gv[vi + 1] = vert ? new Vector3(b, 0f, fixedc) : new Vector3(fixedc, 0f, b);
                    idx[vi] = vi; idx[vi + 1] = vi + 1;
                    vi += 2;
                }
            }
            grid = new Mesh();
            // Marked dynamic because vertex colours are rewritten every frame.
            grid.MarkDynamic();
            grid.vertices = gv;
            grid.colors = gc;
            grid.SetIndices(idx, MeshTopology.Lines, 0);
            grid.RecalculateBounds();
            GameObject gg = new GameObject("PyroXrayGrid");
            gg.transform.SetParent(transform, false);
            gg.transform.position = PyroUtil.Ground(center) + Vector3.up * 0.05f;
            gg.AddComponent<MeshFilter>().sharedMesh = grid;
            MeshRenderer mr = gg.AddComponent<MeshRenderer>();
            mr.sharedMaterial = gridMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            waves = new LineRenderer[2];
            for (int k = 0; k < 2; k++)
            {
                GameObject w = new GameObject("PyroXrayWave");
                w.transform.SetParent(transform, false);
                w.transform.position = gg.transform.position;
                // Rotated so the unit circle, defined in local XY, lies in the horizontal plane.
                // Update scales it to the radius.
                w.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
                waves[k] = Fx.Line(w.transform, new Color(0.3f, 1f, 0.6f, 0.9f), k == 0 ? 0.5f : 0.2f, 96, true, true);
                waves[k].sharedMaterial = lineMat;
                for (int s = 0; s < 96; s++)
                {
                    float ang = s * Mathf.PI * 2f / 96f;
                    waves[k].SetPosition(s, new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f));
                }
            }
        }
        private void Update()
        {
            t += Time.deltaTime;
            // Fade stays 1 until t reaches life, then falls to 0 over 0.6 s. With life 3 and t
            // 3.3, fade is 0.5.
            float fade = Mathf.Clamp01((life + 0.6f - t) / 0.6f);
            // Reaches maxR at 87% of life. With life 4 and maxR 30, t = 1.74 gives 15 m.
            Wave = Mathf.Min(1f, t / (life * 0.87f)) * maxR;
            if (waves != null)
                for (int k = 0; k < waves.Length; k++)
                {
                    // The second ring trails at 90%; the 0.1 floor avoids a zero scale.
                    float rs = Mathf.Max(0.1f, Wave * (k == 0 ? 1f : 0.9f));
                    waves[k].transform.localScale = new Vector3(rs, rs, 1f);
                    Fx.LineCol(waves[k], new Color(0.3f, 1f, 0.6f, 0.9f * fade));
                }
            if (grid != null)
            {
                for (int k = 0; k < gv.Length; k++)
                {
                    float rd = Mathf.Sqrt(gv[k].x * gv[k].x + gv[k].z * gv[k].z);
                    float behind = Wave - rd;
                    // Vertices ahead of the front are transparent. At the front alpha is 0.96,
                    // falling linearly to 0.16 at 7 m behind; 3.5 m behind gives 0.56.
                    float a = behind < 0f ? 0f : (0.16f + 0.8f * Mathf.Clamp01(1f - behind / 7f));
                    gc[k] = new Color(0.25f, 1f, 0.55f, a * fade);
                }
                grid.colors = gc;
            }
            if (silMat != null)
                Fx.Tint(silMat, new Color(1f, 0.12f, 0.06f, (0.35f + 0.3f * Mathf.Abs(Mathf.Sin(Time.time * 7f))) * fade));
            // Overrides are re-issued every frame while the scan lasts; any exception is ignored.
            if (Plugin.AocView.Value && t < life)
            {
                try
                {
                    PostProcessing pp = PostProcessing.Instance;
                    if (pp != null)
                    {
                        pp.SaturationOverride(-55f, 8f, 4f, 0.12f, gameObject, 600);
                        pp.ContrastOverride(28f, 8f, 4f, 0.12f, gameObject, 600);
                        pp.VignetteOverride(new Color(0.04f, 0.8f, 0.4f), 0.5f, 0.75f, 8f, 4f, 0.12f, gameObject, 600);
                        pp.GrainIntensityOverride(0.8f, 8f, 4f, 0.12f, gameObject);
                    }
                }
                catch (Exception) { }
            }
            // Destroyed once the 0.6 s fade-out has finished.
            if (t >= life + 0.6f) Destroy(gameObject);
        }
        private void LateUpdate()
        {
            if (silMat == null) return;
            for (int i = 0; i < rends.Count; i++)
            {
                Renderer r = rends[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                MeshFilter mf = filters[i];
                Mesh m;
                if (mf != null) m = mf.sharedMesh;
                else
                {
                    m = baked[i];
                    // Graphics.DrawMesh lasts one frame, so every mesh is resubmitted here.
                    // Skinned meshes are re-baked to the current pose, and a failed bake skips
                    // that renderer.
                    try { ((SkinnedMeshRenderer)r).BakeMesh(m, false); } catch (Exception) { continue; }
                }
                if (m == null) continue;
                Matrix4x4 mtx = r.transform.localToWorldMatrix;
                for (int s = 0; s < m.subMeshCount; s++)
                    Graphics.DrawMesh(m, mtx, silMat, 0, null, s, null, false, false);
            }
            Camera cam = SemiFunc.MainCamera();
            if (cam == null) return;
            Vector3 camR = cam.transform.right;
            Vector3 camU = cam.transform.up;
            for (int i = 0; i < anchors.Count; i++)
            {
                Transform an = anchors[i];
                LineRenderer fr = frames[i];
                // A frame appears once the wave comes within 1 m of its anchor, and all frames
                // disappear halfway through the fade.
                bool vis = an != null && an.gameObject.activeInHierarchy && Vector3.Distance(an.position, center) <= Wave + 1f && t < life + 0.3f;
                if (fr.enabled != vis) fr.enabled = vis;
                if (!vis) continue;
                // A 1.8 × 2.4 m rectangle centred 0.6 m above the anchor, built from camera axes
                // so it faces the viewer.
                Vector3 m = an.position + Vector3.up * 0.6f;
                const float hw = 0.9f;
                const float hh = 1.2f;
                float dist = Vector3.Distance(cam.transform.position, m);
                // Width grows 0.006 per metre of distance, clamped: at 20 m it is 0.12, past 50 m
                // it stays 0.3, under 5 m it is 0.03.
                fr.widthMultiplier = Mathf.Clamp(dist * 0.006f, 0.03f, 0.3f);
                fr.SetPosition(0, m - camR * hw - camU * hh);
                fr.SetPosition(1, m + camR * hw - camU * hh);
                fr.SetPosition(2, m + camR * hw + camU * hh);
                fr.SetPosition(3, m - camR * hw + camU * hh);
            }
        }
        private void OnDestroy()
        {
            // Meshes and materials are not freed with the GameObject, so each one created here is
            // destroyed explicitly.
            for (int i = 0; i < baked.Count; i++) if (baked[i] != null) Destroy(baked[i]);
            if (grid != null) Destroy(grid);
            if (silMat != null) Destroy(silMat);
            if (gridMat != null) Destroy(gridMat);
            if (lineMat != null) Destroy(lineMat);
        }
    }
}
