// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): meshes, textures,
// materials, shaders, renderers, lights and cameras as plain data holders. Nothing is drawn;
// Graphics.DrawMesh keeps its last mesh and matrix.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LightType { Spot, Directional, Point, Area }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored here, while Unity creates the texture in
        /// that format and with or without mipmaps.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) { Resize(w, h); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); var a = new Color32[16]; for (int i = 0; i < 16; i++) a[i] = new Color32(255, 255, 255, 255); white.SetPixels32(a); }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] c) { if (c.Length != pixels.Length) throw new ArgumentException("Array size must match the texture"); Array.Copy(c, pixels, c.Length); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Empty here; in Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    /// <summary>Image decoding is not part of the stand-in: nothing is decoded.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => false;
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit) => new Sprite { name = t.name };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Fixed to true here, while Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        // Every shader name resolves, as all of them ship with the game.
        public static Shader Find(string n) => string.IsNullOrEmpty(n) ? null : new Shader { name = n };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader s) { shader = s; name = s != null ? s.name : ""; }
        public Material(Material m) { shader = m.shader; name = m.name; renderQueue = m.renderQueue; foreach (var kv in m.props) props[kv.Key] = kv.Value; }
        public bool HasProperty(string n) =>
            props.ContainsKey(n) || n == "_MainTex" || n == "_Color" || (n == "_TintColor" && shader != null && shader.name.Contains("Additive"));
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetInt(string n, int i) => props[n] = i;
    }

    public class MaterialPropertyBlock { }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public Bounds bounds;
        public bool isReadable = true;
        int[] indices = new int[0];
        public MeshTopology topology { get; private set; }
        /// <summary>
        /// Fixed to one here, and every submesh argument is ignored; Unity meshes can hold several
        /// submeshes.
        /// </summary>
        public int subMeshCount => 1;
        public int[] triangles { get => indices; set { indices = value; topology = MeshTopology.Triangles; } }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetIndices(int[] idx, MeshTopology top, int submesh) { indices = idx; topology = top; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            if (topology == MeshTopology.Triangles)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = vertices[indices[i]], b = vertices[indices[i + 1]], c = vertices[indices[i + 2]];
                    // Clockwise winding faces the viewer in Unity's left-handed space.
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[indices[i]] += f; n[indices[i + 1]] += f; n[indices[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material material
        {
            get { if (sharedMaterial != null && !ownCopy) { sharedMaterial = new Material(sharedMaterial); ownCopy = true; } return sharedMaterial; }
            set { sharedMaterial = value; ownCopy = true; }
        }
        [NonSerialized] bool ownCopy;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public void BakeMesh(Mesh m, bool useScale)
        {
            if (sharedMesh == null) return;
            // The pose is the shared mesh; useScale bakes the renderer's scale into the vertices.
            Vector3 s = useScale ? transform.lossyScale : Vector3.one;
            m.vertices = Array.ConvertAll(sharedMesh.vertices, v => Vector3.Scale(v, s));
            m.triangles = (int[])sharedMesh.triangles.Clone();
            m.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool loop, useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) { if (i < 0 || i >= points.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds"); points[i] = p; }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
    }

    public class Camera : Behaviour
    {
        public static Camera main { get { foreach (var c in FindObjectsOfType<Camera>()) if (c.CompareTag("MainCamera")) return c; return null; } }
    }

    public static class Graphics
    {
        /// <summary>Nothing is drawn; the last call's mesh and matrix are kept.</summary>
        public static Mesh LastMesh;
        public static Matrix4x4 LastMatrix;
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submesh,
            MaterialPropertyBlock props, bool castShadows, bool receiveShadows) { LastMesh = mesh; LastMatrix = matrix; }
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }
}
