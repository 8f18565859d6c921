/*
 * Provides small scene helpers for an item mod: a CPU-drawn LCD texture, a mesh fade-out, a
 * delayed callback and an expanding ground ring. PyroLcd keeps a pixel buffer that its drawing
 * calls write into, and only Apply copies that buffer to the texture. A single bitmap font atlas
 * is shared by every PyroLcd. PyroFade, PyroLater and PyroWave are components that drive
 * themselves from Update and destroy their own GameObject when their time runs out.
 */
using System;
using UnityEngine;

namespace PyroOverdrive
{
    // small software-rendered LCD texture with a bitmap font
    public class PyroLcd
    {
        /// <summary>
        /// Shared font atlas pixels, loaded by the first constructor call. After that call it is
        /// never null, and an empty array means no usable font.
        /// </summary>
        private static Color32[] font;
        private static int fw, fh;
        /// <summary>
        /// Size of one glyph cell in the atlas. The atlas holds 16 columns by 4 rows of cells, one
        /// per character code from 32 upward.
        /// </summary>
        public const int CW = 16, CH = 28;
        public readonly int W, H;
        public readonly Texture2D Tex;
        /// <summary>
        /// Row-major buffer stored bottom row first, matching Texture2D order, so every writer
        /// flips y to make y = 0 the top of the screen.
        /// </summary>
        private readonly Color32[] buf;
        /// <summary>
        /// Colour of the last Clear. Anti-aliased glyph edges blend toward this colour, not toward
        /// whatever pixel they overwrite.
        /// </summary>
        private Color32 bg;

        public PyroLcd(int w = 256, int h = 172)
        {
            W = w; H = h;
            buf = new Color32[W * H];
            Tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            Tex.wrapMode = TextureWrapMode.Clamp;
            Tex.filterMode = FilterMode.Bilinear;
            // Only the first instance loads the font. Setting font to an empty array before
            // reading means a missing or too-small image is not retried and leaves text drawing
            // disabled.
            if (font != null) return;
            font = new Color32[0];
            byte[] raw = Plugin.Bytes("lcdfont.png");
            if (raw == null) return;
            Texture2D g = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The atlas must be at least 256 x 112 pixels, 16 x 4 cells. A smaller image is
            // discarded.
            if (g.LoadImage(raw) && g.width >= 16 * CW && g.height >= 4 * CH)
            { font = g.GetPixels32(); fw = g.width; fh = g.height; }
            UnityEngine.Object.Destroy(g);
        }

        public void Clear(Color32 c)
        {
            bg = c;
            for (int i = 0; i < buf.Length; i++) buf[i] = c;
        }

        public void Rect(int x, int y, int w, int h, Color32 c)
        {
            // Clips to the screen: the end is capped at W/H and the start at 0, so a partly
            // off-screen rectangle still draws its visible part.
            int x2 = Mathf.Min(W, x + w);
            int y2 = Mathf.Min(H, y + h);
            for (int r = Mathf.Max(0, y); r < y2; r++)
            {
                int by = (H - 1 - r) * W;
                for (int k = Mathf.Max(0, x); k < x2; k++) buf[by + k] = c;
            }
        }

        public void Text(string s, int x, int y, int scale, Color32 c)
        {
            if (font.Length == 0 || s == null) return;
            for (int i = 0; i < s.Length; i++)
            {
                // The character code is made relative to space and uppercased, so lowercase
                // letters use the capital glyphs. For example 'a' becomes 'A', giving 65 - 32 =
                // 33, which is cell column 33 % 16 = 1 (fx = 16) and row 33 / 16 = 2 (fy = 56).
                int code = char.ToUpperInvariant(s[i]) - 32;
                // Code 0 (space) and codes past 63 draw nothing, but they still advance the pen
                // because position comes from i.
                if (code <= 0 || code >= 64) continue;
                int fx = (code % 16) * CW;
                int fy = (code / 16) * CH;
                for (int r = 0; r < CH; r++)
                {
                    // Atlas rows are counted from the top of the image, so the source row is
                    // flipped against the bottom-up pixel array.
                    int row = (fh - 1 - (fy + r)) * fw;
                    for (int k = 0; k < CW; k++)
                    {
                        byte a = font[row + fx + k].a;
                        // Alpha below 40 is treated as empty, above 200 as solid, and values in
                        // between are blended. Each font pixel becomes a scale x scale block.
                        if (a < 40) continue;
                        Rect(x + (i * CW + k) * scale, y + r * scale, scale, scale,
                            a > 200 ? c : Color32.Lerp(bg, c, a / 255f));
                    }
                }
            }
        }

        public void Mid(string s, int y, int scale, Color32 c)
        {
            // Centres horizontally using the full cell width of every character. For example 4
            // characters at scale 2 span 128 px, so x = (256 - 128) / 2 = 64.
            Text(s, (W - s.Length * CW * scale) / 2, y, scale, c);
        }

        // half-size glyphs: every other source pixel, max-of-2x2 keeps
        // thin strokes alive
        public void Small(string s, int x, int y, Color32 c)
        {
            if (font.Length == 0 || s == null) return;
            // Output cells are 8 x 14 pixels. Each output pixel takes the strongest alpha of a 2 x
            // 2 source block, so thin one-pixel strokes are not lost when halving.
            int CS = CW / 2, RS = CH / 2;
            for (int i = 0; i < s.Length; i++)
            {
                int code = char.ToUpperInvariant(s[i]) - 32;
                if (code <= 0 || code >= 64) continue;
                int fx = (code % 16) * CW;
                int fy = (code / 16) * CH;
                for (int r = 0; r < RS; r++)
                {
                    for (int k = 0; k < CS; k++)
                    {
                        int p = (fh - 1 - (fy + r * 2)) * fw + fx + k * 2;
                        // p2 is the atlas pixel one row below p in the image, because atlas rows
                        // are stored bottom-up.
                        int p2 = p - fw;
                        int best = Mathf.Max(Mathf.Max(font[p].a, font[p + 1].a),
                            Mathf.Max(font[p2].a, font[p2 + 1].a));
                        // The cut-off of 70 and the solid threshold of 190 differ from Text's 40
                        // and 200.
                        if (best < 70) continue;
                        Dot(x + i * CS + k, y + r, best > 190 ? c : Color32.Lerp(bg, c, best / 255f));
                    }
                }
            }
        }

        public void Dot(int x, int y, Color32 c)
        {
            // Silently ignores points outside the buffer. Line and Ring rely on this for clipping.
            if (x >= 0 && y >= 0 && x < W && y < H) buf[(H - 1 - y) * W + x] = c;
        }

        // 1 px segment (Bresenham)
        public void Line(int x0, int y0, int x1, int y1, Color32 c)
        {
            int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, er = dx + dy;
            // Error-term Bresenham that steps in x, y or both each iteration. The walk is capped
            // at 4000 dots, so longer segments stop before their end.
            for (int g = 0; g < 4000; g++)
            {
                Dot(x0, y0, c);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * er;
                if (e2 >= dy) { er += dy; x0 += sx; }
                if (e2 <= dx) { er += dx; y0 += sy; }
            }
        }

        public void Ring(int cx, int cy, int r, Color32 c)
        {
            // Uses at least 16 chords, or 2 per pixel of radius. For r = 20 that gives 40 chords
            // of about 3 px each. The last one returns to angle 2π, which closes the ring at (cx +
            // r, cy).
            int n = Mathf.Max(16, r * 2);
            int px = cx + r, py = cy;
            for (int i = 1; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                int nx = cx + Mathf.RoundToInt(Mathf.Cos(a) * r);
                int ny = cy + Mathf.RoundToInt(Mathf.Sin(a) * r);
                Line(px, py, nx, ny, c); px = nx; py = ny;
            }
        }

        public void Frame(int x, int y, int w, int h, Color32 c)
        {
            Rect(x, y, w, 1, c);
            Rect(x, y + h - 1, w, 1, c);
            Rect(x, y, 1, h, c);
            // The four edges lie inside the w x h box, so the right and bottom edges are at x + w
            // - 1 and y + h - 1.
            Rect(x + w - 1, y, 1, h, c);
        }

        public void Apply()
        {
            // Must be called after drawing for the texture to show anything. Mipmaps are not
            // regenerated, which matches the texture having none.
            Tex.SetPixels32(buf);
            Tex.Apply(false);
        }
    }

    // fades a mesh's colour out after a hold, then destroys itself
    public class PyroFade : MonoBehaviour
    {
        public Color col = Color.black;
        public float life = 20f;
        public float hold;
        private float t;
        private Material m;

        private void Start()
        {
            MeshRenderer r = GetComponent<MeshRenderer>();
            if (r != null) m = r.material;
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (m != null)
            {
                Color c = col;
                // Alpha stays full until hold, then falls linearly to 0 at life. For example, with
                // hold 10 and life 20, t = 15 gives 1 - 5/10 = 0.5. The Max keeps the divisor
                // positive when hold equals life.
                c.a *= Mathf.Clamp01(1f - (t - hold) / Mathf.Max(0.01f, life - hold));
                Fx.Tint(m, c);
            }
            if (t >= life)
            {
                // r.material gives this object its own material instance, so it is destroyed here
                // along with the object.
                if (m != null) Destroy(m);
                Destroy(gameObject);
            }
        }
    }

    // run a closure after a delay
    public class PyroLater : MonoBehaviour
    {
        private Action action;
        private float t;

        public static void Run(float delay, Action action)
        {
            GameObject g = new GameObject("PyroLater");
            PyroLater l = g.AddComponent<PyroLater>();
            // A delay of zero or less runs the action on the first Update.
            l.action = action; l.t = delay;
        }

        private void Update()
        {
            t -= Time.deltaTime;
            if (t > 0f) return;
            Action go = action;
            // The action is cleared and destruction queued before invoking. This way the action
            // runs only once even if Update is reached again, and an exception inside it cannot
            // make it repeat.
            action = null;
            Destroy(gameObject);
            if (go != null) go();
        }
    }

    // expanding glowing ring on the ground
    public class PyroWave : MonoBehaviour
    {
        private float r0, r1, life, t, width;
        private Color col;
        private LineRenderer lr;

        public static void Spawn(Vector3 pos, float r0, float r1, float life, Color c, float width)
        {
            GameObject g = new GameObject("PyroWave");
            g.transform.position = pos;
            // The 48 circle points lie in the local XY plane. This rotation lays that plane flat
            // on the ground, and the scale then sets the radius in world units.
            g.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); // flat, normal +Y
            PyroWave w = g.AddComponent<PyroWave>();
            w.r0 = r0; w.r1 = r1; w.life = life; w.col = c; w.width = width;
            w.lr = Fx.Line(g.transform, c, width, 48, true, true);
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI * 2f / 48f;
                w.lr.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
            }
            w.lr.transform.localScale = new Vector3(r0, r0, 1f);
        }

        private void Update()
        {
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / life);
            // Ease-out growth: the radius moves fast at first and slows near r1. At u = 0.5 it is
            // 1 - 0.25 = 0.75 of the way from r0 to r1.
            float s = Mathf.Lerp(r0, r1, 1f - (1f - u) * (1f - u));
            lr.transform.localScale = new Vector3(s, s, 1f);
            // The line width grows to twice its starting value while alpha fades linearly to zero
            // over life.
            lr.widthMultiplier = width * (1f + u);
            Fx.LineCol(lr, new Color(col.r, col.g, col.b, col.a * (1f - u)));
            if (t >= life) Destroy(gameObject);
        }
    }
}
