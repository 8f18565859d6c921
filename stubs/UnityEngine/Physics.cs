// Stand-in for Unity's physics (UnityEngine): colliders, rigidbodies and the scene queries
// (raycasts and sphere overlaps) over the active colliders. Each fixed step a body that is not
// kinematic and not jointed moves by its velocity (with gravity when it uses it) and stops,
// touching, at the first collider in its way, sending OnCollisionEnter once when that contact
// begins. The sweep takes each shape by its world bounds. No bounce, friction or spin.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Moves free rigidbodies and answers raycasts and sphere overlaps over the colliders;
    /// FrameLoop.Step runs the move between FixedUpdate and Update. Queries test only boxes and
    /// spheres, and the motion sweep uses world bounds for every shape, unlike Unity's exact
    /// shapes.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class PhysicMaterial : Object { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A trigger is only kept out of the sweep and out of queries that do not ask to Collide;
        /// no OnTriggerEnter or OnTriggerExit is ever sent, unlike Unity.
        /// </summary>
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // The collider's shape as a box in local space; spheres override the tests below.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                var b = LocalBox; var m = transform.localToWorldMatrix;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            var inv = transform.worldToLocalMatrix;
            // A ray that starts inside the shape does not hit it, as in Unity.
            if (!Slab(LocalBox, inv.MultiplyPoint3x4(o), inv.MultiplyVector(d), out float t0, out int axis, out float sign) || t0 < 0f || t0 > max) return false;
            var row = new Vector3(inv[axis, 0], inv[axis, 1], inv[axis, 2]);
            hit.distance = t0; hit.point = o + d * t0; hit.normal = (row * sign).normalized; hit.collider = this;
            return true;
        }

        // The slab test of a ray from o along d against box b: the distance t0 at which it enters
        // (below zero when o is inside), and the axis and side (-1 low, 1 high) it enters by.
        internal static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t0, out int axis, out float sign)
        {
            t0 = float.MinValue; axis = -1; sign = 0f;
            float t1 = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float a = (b.min[i] - o[i]) / d[i], c = (b.max[i] - o[i]) / d[i];
                float s = -1f;
                if (a > c) { float x = a; a = c; c = x; s = 1f; }
                if (a > t0) { t0 = a; axis = i; sign = s; }
                if (c < t1) t1 = c;
                if (t0 > t1) return false;
            }
            return axis >= 0;
        }

        internal virtual bool Touches(Vector3 c, float r)
        {
            var b = LocalBox; var lc = transform.worldToLocalMatrix.MultiplyPoint3x4(c);
            var q = Vector3.Min(Vector3.Max(lc, b.min), b.max);
            return (transform.localToWorldMatrix.MultiplyPoint3x4(q) - c).sqrMagnitude <= r * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        /// <summary>
        /// Tested as the mesh's bounding box whether or not it is convex, whereas Unity tests the
        /// mesh itself.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 c = WorldCenter, m = o - c; float r = WorldRadius;
            float b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r;
            if (k <= 0f) return false;
            float disc = b * b - k;
            if (b > 0f || disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t > max) return false;
            hit.distance = t; hit.point = o + d * t; hit.normal = (hit.point - c).normalized; hit.collider = this;
            return true;
        }

        internal override bool Touches(Vector3 p, float r) => (p - WorldCenter).sqrMagnitude <= (r + WorldRadius) * (r + WorldRadius);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        /// <summary>
        /// Drag, angularDrag and angularVelocity are kept but never applied by the step, whereas
        /// Unity slows and spins the body by them.
        /// </summary>
        public float mass = 1f, drag, angularDrag = 0.05f;
        public Vector3 centerOfMass;
        public bool useGravity = true, isKinematic;
        internal Collider touching;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void MoveRotation(Quaternion q) => rotation = q;
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => velocity += Change(f, mode);
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) => angularVelocity += Change(t, mode);
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            float m = Math.Max(1e-4f, mass);
            switch (mode)
            {
                case ForceMode.VelocityChange: return f;
                case ForceMode.Impulse: return f / m;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                default: return f * Time.fixedDeltaTime / m;
            }
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
    }
    /// <summary>
    /// A body with a FixedJoint is skipped by the step, so it does not follow connectedBody,
    /// whereas Unity holds it to that body.
    /// </summary>
    public class FixedJoint : Joint { }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public Rigidbody rigidbody;
        public ContactPoint[] contacts = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        const float Skin = 0.01f;

        internal static void Step(float dt)
        {
            var solids = new List<(Collider col, Rigidbody body)>();
            foreach (var c in Live(-1, QueryTriggerInteraction.Ignore)) solids.Add((c, c.attachedRigidbody));
            foreach (var g in FrameLoop.Objects())
            {
                var rb = g.GetComponent<Rigidbody>();
                if (rb == null || !g.activeInHierarchy || rb.isKinematic || g.GetComponent<FixedJoint>() != null) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                Vector3 move = rb.velocity * dt;
                float len = move.magnitude;
                if (len < 1e-6f) continue;
                Vector3 d = move / len;
                var hitSolid = default((Collider col, Rigidbody body)); float best = len; Vector3 n = Vector3.zero;
                var own = solids.FindAll(s => s.body == rb).ConvertAll(s => s.col.bounds);
                if (own.Count > 0)
                {
                    Vector3 lo = own[0].min, hi = own[0].max;
                    foreach (var b in own) { lo = Vector3.Min(lo, b.min); hi = Vector3.Max(hi, b.max); }
                    var box = new Bounds((lo + hi) * 0.5f, hi - lo);
                    foreach (var s in solids)
                    {
                        if (s.body == rb) continue;
                        var other = s.col.bounds;
                        if (Sweep(new Bounds(other.center, other.size + box.size), box.center, d, best, out float t, out Vector3 tn))
                        { best = t; hitSolid = s; n = tn; }
                    }
                }
                rb.position += d * best;
                if (hitSolid.col == null) { rb.touching = null; continue; }
                var hit = new Collision
                {
                    relativeVelocity = rb.velocity - (hitSolid.body != null ? hitSolid.body.velocity : Vector3.zero),
                    rigidbody = hitSolid.body,
                    contacts = new[] { new ContactPoint { point = Vector3.Min(Vector3.Max(rb.position, hitSolid.col.bounds.min), hitSolid.col.bounds.max), normal = n } },
                };
                rb.velocity = Vector3.zero;
                if (rb.touching == hitSolid.col) continue;
                rb.touching = hitSolid.col;
                // Only the moving body's object hears of the contact, and no OnCollisionStay or
                // OnCollisionExit follows, whereas Unity tells both objects and sends those as
                // well.
                foreach (var b in g.GetComponents<MonoBehaviour>()) FrameLoop.Send(b, "OnCollisionEnter", hit);
            }
        }

        // A point moving from o along d against a box: the distance at which it enters (a start
        // up to Skin inside a face counts as touching it) and the face's normal.
        static bool Sweep(Bounds b, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            if (!Collider.Slab(b, o, d, out float t0, out int axis, out float sign) || t0 < -Skin || t0 > max) return false;
            t = Math.Max(0f, t0);
            n[axis] = sign;
            return true;
        }

        /// <summary>
        /// UseGlobal is treated here like Ignore, whereas Unity follows Physics.queriesHitTriggers,
        /// which is on by default, so its default queries do hit triggers.
        /// </summary>
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            foreach (var g in FrameLoop.Objects())
            {
                if (!g.activeInHierarchy || (mask & (1 << g.layer)) == 0) continue;
                foreach (var c in g.GetComponents<Collider>())
                    if (c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide)) yield return c;
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 dir, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var res = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return res.ToArray();
            foreach (var c in Live(mask, q)) if (c.Ray(o, d, max, out var h)) res.Add(h);
            return res.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 o, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(o, dir, max, mask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool Raycast(Vector3 o, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default(RaycastHit);
            bool found = false;
            foreach (var h in RaycastAll(o, dir, max, mask, q))
                if (!found || h.distance < hit.distance) { hit = h; found = true; }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var res = new List<Collider>();
            foreach (var c in Live(mask, q)) if (c.Touches(p, r)) res.Add(c);
            return res.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(p, r, mask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
    }
}
