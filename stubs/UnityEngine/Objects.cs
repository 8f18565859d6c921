// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Transform,
// MonoBehaviour and Time, plus FrameLoop, the frame loop that a host steps to advance time.
// Nothing here is Unity's code; it keeps objects, hierarchy and messages the way the plug-in
// expects them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps Unity's object model in plain C#. Every GameObject registers with FrameLoop when it is
    /// built, and FrameLoop.Step stands in for the engine's player loop, sending messages that it
    /// finds by reflection to MonoBehaviours. Unlike Unity, this file sends only Awake, Start,
    /// FixedUpdate, Update, LateUpdate and OnDestroy, never OnEnable or OnDisable. There are no
    /// scenes, so objects live until they are destroyed or until FrameLoop.Reset.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        [NonSerialized] readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// A clone keeps the original's name exactly, whereas Unity appends (Clone) to the name of
        /// the new object.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var c = (T)Clone(original);
            Transform t = c is GameObject g ? g.transform : c is Component k ? k.transform : null;
            if (t != null) { t.position = pos; t.rotation = rot; }
            return c;
        }

        internal virtual Object CloneSelf() { var c = (Object)Activator.CreateInstance(GetType()); FrameLoop.CopyFields(this, c, new Dictionary<Object, Object>()); c.name = name; return c; }

        static Object Clone(Object original)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return FrameLoop.CloneTree(g);
            if (original is Component k)
            {
                var map = new Dictionary<Object, Object>();
                FrameLoop.CloneTree(k.gameObject, map);
                return map[k];
            }
            return original.CloneSelf();
        }

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (!Dead(o)) FrameLoop.Schedule(o, t); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) FrameLoop.Kill(o); }
        /// <summary>
        /// Does nothing here, since this stub has no scene loads; in Unity it keeps the root object
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var res = new List<T>();
            foreach (var go in FrameLoop.Objects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T gt) res.Add(gt);
                foreach (var c in go.comps) if (c is T ct && !c.destroyed) res.Add(ct);
            }
            return res.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake or OnEnable here, whereas Unity sends both when it
        /// creates a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal bool active = true;
        /// <summary>
        /// Any string is accepted as a tag and any int as a layer, whereas Unity rejects undefined
        /// tags and layers outside 0 to 31.
        /// </summary>
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            comps.Add(transform);
            FrameLoop.Register(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (active == v) return;
            active = v;
            if (activeInHierarchy) FrameLoop.AwakeTree(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent attributes are not read, and a second Transform can be added here,
        /// whereas Unity refuses one; only ParticleSystem gets a companion, its renderer, as in
        /// Unity.
        /// </summary>
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            c.Attach(this);
            comps.Add(c);
            if (t == typeof(ParticleSystem) && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (activeInHierarchy) FrameLoop.AwakeOne(c);
            return c;
        }
        public T GetComponent<T>() where T : class { foreach (var c in comps) if (c is T x && !c.destroyed) return x; return null; }
        public T[] GetComponents<T>() where T : class { var l = new List<T>(); foreach (var c in comps) if (c is T x && !c.destroyed) l.Add(x); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var l = new List<T>();
            Collect(this, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> l) where T : class
        {
            if (!inactive && !g.activeInHierarchy) return;
            foreach (var c in g.comps) if (c is T x && !c.destroyed) l.Add(x);
            foreach (var ch in g.transform.children.ToArray()) Collect(ch.gameObject, inactive, l);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var x = t.gameObject.GetComponent<T>();
                if (x != null) return x;
            }
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject go;
        internal void Attach(GameObject g) { go = g; }
        public GameObject gameObject => go;
        public Transform transform => go != null ? go.transform : null;
        public override string name { get => go != null ? go.name : ""; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so turning it off only stops the frame messages, with no callbacks
        /// as in Unity.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        [NonSerialized] internal Transform par;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => par; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (par != null) par.children.Remove(this);
            par = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) FrameLoop.AwakeTree(gameObject);
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;

        public Matrix4x4 localToWorldMatrix => par == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : par.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => par == null ? localPosition : par.TransformPoint(localPosition);
            set => localPosition = par == null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par == null ? localRotation : par.rotation * localRotation;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 lossyScale => par == null ? localScale : Vector3.Scale(par.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.par) if (t == p) return true; return false; }
        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            var q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }

    /// <summary>
    /// The host's side of the engine: keeps every live GameObject, sends Awake, Start, Update,
    /// FixedUpdate, LateUpdate and OnDestroy, and carries out Destroy at the end of a frame or
    /// after its delay. Not part of Unity; the example and the tests call it.
    /// </summary>
    public static class FrameLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject g) => objects.Add(g);
        public static IEnumerable<GameObject> Objects() { foreach (var g in objects.ToArray()) if (!g.destroyed) yield return g; }

        /// <summary>Advances the game by one frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            // FixedUpdate and the physics step run exactly once per frame with fixedDeltaTime set
            // to this frame's dt, whereas Unity keeps its own fixed step and may run zero or
            // several fixed steps in one frame.
            Time.deltaTime = dt; Time.fixedDeltaTime = dt;
            Time.time += dt; Time.frameCount++;
            var live = Behaviours();
            foreach (var b in live) if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (Runs(b) && b.started) Send(b, "FixedUpdate");
            Physics.Step(dt);
            foreach (var b in live) if (Runs(b) && b.started) Send(b, "Update");
            foreach (var b in live) if (Runs(b) && b.started) Send(b, "LateUpdate");
            foreach (var d in doomed.ToArray()) if (d.at <= Time.time) { doomed.Remove(d); if (!d.obj.destroyed) Kill(d.obj); }
            objects.RemoveAll(g => g.destroyed);
        }

        /// <summary>Steps frames of dt seconds until the given time has passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        /// <summary>Destroys every object and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.transform.parent == null) Kill(g);
            objects.Clear(); doomed.Clear();
            Time.time = 0f; Time.frameCount = 0; Time.deltaTime = 0f;
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.isActiveAndEnabled;
        static List<MonoBehaviour> Behaviours()
        {
            var l = new List<MonoBehaviour>();
            foreach (var g in objects.ToArray()) if (!g.destroyed) foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour m) l.Add(m);
            return l;
        }

        internal static MethodInfo Find(Type t, string name, object arg = null)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            var args = arg == null ? Type.EmptyTypes : new[] { arg.GetType() };
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            methods[(t, name)] = m;
            return m;
        }

        /// <summary>
        /// The method must take exactly the argument's type, or no parameter when arg is null, so a
        /// parameterless OnCollisionEnter is never found. An IEnumerator Start is called but its
        /// result is dropped. Unity accepts the first and runs the second as a coroutine.
        /// </summary>
        internal static void Send(MonoBehaviour b, string msg, object arg = null)
        {
            var m = Find(b.GetType(), msg, arg);
            if (m == null) return;
            try { m.Invoke(b, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void AwakeOne(Component c)
        {
            if (c is MonoBehaviour m && !m.awoken && !m.destroyed) { m.awoken = true; Send(m, "Awake"); }
        }
        internal static void AwakeTree(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.comps.ToArray()) AwakeOne(c);
            foreach (var ch in g.transform.children.ToArray()) AwakeTree(ch.gameObject);
        }

        internal static void Schedule(Object o, float t) => doomed.Add((o, Time.time + t));

        internal static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.children.ToArray()) Kill(ch.gameObject);
                foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour m && m.awoken && !m.destroyed) Send(m, "OnDestroy");
                foreach (var c in g.comps) c.destroyed = true;
                g.destroyed = true;
                if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
            }
            else if (o is Transform t) Kill(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour m && m.awoken) Send(m, "OnDestroy");
                c.destroyed = true;
                c.gameObject.comps.Remove(c);
            }
            else o.destroyed = true;
        }

        // Instantiate: a new tree with the same names, transforms and components; fields that
        // point into the copied tree are pointed at the copies, as Unity does.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map = null)
        {
            map = map ?? new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = Copy(src, null, map, pairs);
            foreach (var (a, b) in pairs) CopyFields(a, b, map);
            AwakeTree(root);
            return root;
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            g.active = src.activeSelf;
            map[src] = g; map[src.transform] = g.transform;
            var t = g.transform;
            if (parent != null) { t.par = parent; parent.children.Add(t); }
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var k = (Component)Activator.CreateInstance(c.GetType());
                k.Attach(g);
                g.comps.Add(k);
                map[c] = k;
                pairs.Add((c, k));
            }
            foreach (var ch in src.transform.children) Copy(ch.gameObject, t, map, pairs);
            return g;
        }

        internal static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            var stubs = typeof(Object).Assembly;
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    bool own = t.Assembly == stubs;
                    // Public fields of any type are copied, and nested objects other than arrays
                    // and generic lists stay shared with the original, whereas Unity copies only
                    // serializable fields and duplicates serializable nested classes by value.
                    if (!own && ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.IsInitOnly)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i);
                return c;
            }
            if (v is System.Collections.IList l && v.GetType().IsGenericType)
            {
                var c = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) c.Add(Remap(x, map));
                return c;
            }
            return v;
        }

    }

    public struct LayerMask
    {
        // The layer table of the game stand-in: Unity's built-in layers, then the game's own.
        static readonly string[] names = {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "StaticGrabObject", "Enemy", "Triggers", "", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Layer names come from the fixed table above, not from the project's settings as in
        /// Unity.
        /// </summary>
        public static int NameToLayer(string n) => n == "" ? -1 : Array.IndexOf(names, n);
        public static int GetMask(params string[] ns)
        {
            int m = 0;
            foreach (var n in ns) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
