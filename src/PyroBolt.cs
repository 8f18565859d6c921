/*
 * Spawns a short-lived bolt between two points: a tinted outer line, a thin white inner line and a
 * point light at the midpoint, all under one root object. Update narrows both lines to zero over
 * 0.22 seconds, then destroys the root, and the light goes with it.
 */
using UnityEngine;

namespace PyroOverdrive
{
    public class PyroBolt : MonoBehaviour
    {
        private LineRenderer outer, inner;
        private float t;

        public static void Spawn(Vector3 from, Vector3 to, Color c)
        {
            GameObject root = new GameObject("PyroBolt");
            PyroBolt pb = root.AddComponent<PyroBolt>();
            pb.outer = Fx.Line(root.transform, new Color(c.r, c.g, c.b, 0.7f), 0.35f, 2, false, false);
            pb.inner = Fx.Line(root.transform, Color.white, 0.09f, 2, false, false);
            pb.outer.SetPosition(0, from);
            pb.outer.SetPosition(1, to);
            pb.inner.SetPosition(0, from);
            pb.inner.SetPosition(1, to);
            GameObject lg = new GameObject("PyroBoltLight");
            lg.transform.SetParent(root.transform, false);
            lg.transform.position = Vector3.Lerp(from, to, 0.5f);
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 8f;
            l.intensity = 6f;
        }

        void Update()
        {
            t += Time.deltaTime;
            // k falls linearly from 1 to 0 over 0.22 s. For example, at t = 0.11 k is 0.5, so the
            // outer width is 0.175.
            float k = Mathf.Clamp01(1f - t / 0.22f);
            outer.widthMultiplier = 0.35f * k;
            inner.widthMultiplier = 0.09f * k;
            if (t >= 0.22f) Destroy(gameObject);
        }
    }
}
