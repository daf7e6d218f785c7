// Stand-in for Unity's UnityEngine API: plain compile-time substitutes with simple behavior.
using System;
using System.Collections.Generic;
using System.Reflection;
namespace UnityEngine
{
    public class SerializeField : Attribute { }
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }
    public class Object
    {
        string ownName = "";
        // A component shares its game object's name, as in Unity.
        public string name { get => this is Component c && c.go != null ? c.go.name : ownName; set { if (this is Component c && c.go != null) c.go.name = value; else ownName = value; } }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = a is null || a.destroyed, bn = b is null || b.destroyed; if (an || bn) return an && bn; return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : false;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => base.GetHashCode();
        /// <summary>
        /// Gives the bare name, while Unity's ToString adds the type in brackets after it.
        /// </summary>
        public override string ToString() => name;
        // Like Unity, runs OnDisable on enabled behaviours of active objects, then OnDestroy on awoken
        // ones, once; an object's children go with it. Its components are marked last, so handlers still find them.
        public static void Destroy(Object o)
        {
            // Destruction takes effect at once here, so later code in the same frame already finds
            // the object false and GetComponent skips it; Unity waits until after the current
            // update loop.
            if (!o) return;
            var g = o as GameObject;
            var cs = g != null ? g.GetComponentsInChildren<Component>(true) : o is Component k ? new[] { k } : new Component[0];
            o.destroyed = true;
            bool Live(Component c) => (object)c == o || !c.destroyed;
            foreach (var c in cs) if (c is MonoBehaviour b && b.isActiveAndEnabled && Live(b)) GameObject.Call(b, "OnDisable");
            foreach (var c in cs) if (c is MonoBehaviour b && b.awoken && Live(b)) GameObject.Call(b, "OnDestroy");
            foreach (var c in cs) { c.destroyed = true; if (g != null) c.go.destroyed = true; }
        }
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity waits the given number of
        /// seconds first.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DestroyImmediate(Object o, bool allow) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }
        // Like Unity, a copy is parented first and then its behaviours wake.
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null) return null;
            var map = new Dictionary<Object, Object>();
            var c = (T)original.CloneInto(map);
            foreach (var n in map.Values) if (n is Component k) Remap(k, map);
            var g = (c as GameObject) ?? (c as Component)?.gameObject;
            if (parent != null) g.transform.SetParent(parent, false);
            if (g != null && g.activeInHierarchy) GameObject.Wake(g);
            return c;
        }
        /// <summary>
        /// worldStays is ignored and the copy always keeps its local position under the parent;
        /// Unity keeps the world position when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object => Instantiate(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // The copy's behaviours wake before it is moved, so Awake and OnEnable still see the
            // original's position and rotation; Unity places the copy before Awake runs.
            var c = Instantiate(original, parent);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return c;
        }
        public static Object Instantiate(Object original) => Instantiate<Object>(original);
        internal virtual Object CloneInto(Dictionary<Object, Object> map) { var c = (Object)MemberwiseClone(); map[this] = c; return c; }
        // Fields that are plain data (not Unity objects) are copied deeply, as Unity serializes
        // them; references into the copied hierarchy point at the copies. A script's field that
        // Unity does not serialize (private without SerializeField, or NonSerialized) starts
        // fresh, as the script's constructor sets it.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            object fresh = null;
            // A class-typed field is copied member by member even when its type lacks
            // [Serializable], and a public readonly field is copied too; Unity serializes neither,
            // so its copy keeps what the constructor sets.
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t.Namespace != "UnityEngine" && (f.IsNotSerialized || !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null))
                        f.SetValue(c, f.GetValue(fresh ??= Activator.CreateInstance(c.GetType())));
                    else f.SetValue(c, Copy(f.GetValue(c), map, seen));
        }
        static object Copy(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v == null || v is string || v is Delegate || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Type) return v;
            if (seen.TryGetValue(v, out var done)) return done;
            if (v is Array a) { var b = (Array)a.Clone(); seen[v] = b; for (var i = 0; i < b.Length; i++) b.SetValue(Copy(a.GetValue(i), map, seen), i); return b; }
            if (v is System.Collections.IList l && v.GetType().IsGenericType)
            {
                var m = (System.Collections.IList)Activator.CreateInstance(v.GetType()); seen[v] = m;
                foreach (var e in l) m.Add(Copy(e, map, seen));
                return m;
            }
            // A Dictionary, HashSet or other System type, like a delegate above, is returned as is
            // and shared by original and copy; Unity serializes none of these, so its copy holds
            // what the constructor sets.
            if (v.GetType().Namespace?.StartsWith("System") == true) return v;
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            seen[v] = copy;
            for (var t = v.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Copy(f.GetValue(v), map, seen));
            return copy;
        }
        /// <summary>
        /// Always finds nothing, unlike Unity, which searches the loaded objects.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => null;
        public static T[] FindObjectsOfType<T>() where T : Object => new T[0];
    }
    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        bool active = true;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (v == active) return;
            bool was = activeInHierarchy; active = v;
            if (!was && activeInHierarchy) Wake(this);
            else if (was && !activeInHierarchy) foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) if (b.enabled) Call(b, "OnDisable");
        }
        // Runs Awake once and OnEnable on the behaviours of an object that becomes active.
        internal static void Wake(GameObject g)
        {
            foreach (var b in g.GetComponentsInChildren<MonoBehaviour>()) Start(b);
        }
        /// <summary>
        /// Awake and OnEnable are sent here, but this stub sends no Start message, which Unity
        /// sends before a behaviour's first frame.
        /// </summary>
        static void Start(MonoBehaviour b)
        {
            if (!b.gameObject.activeInHierarchy || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabled && !b.destroyed) Call(b, "OnEnable");
        }
        internal static void Call(MonoBehaviour b, string method)
        {
            for (var t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { try { m.Invoke(b, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); } return; }
            }
        }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, while Unity throws when a tag is set that the project does not
        /// define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => default;
        public Component AddComponent(Type t) { var c = (Component)Activator.CreateInstance(t); c.go = this; c.name = name; components.Add(c); c.OnAdded(); if (c is MonoBehaviour b) Start(b); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) { foreach (var c in components) if (!c.destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in components) if (!c.destroyed && c is T x) l.Add(x); return l.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) { var a = GetComponentsInChildren<T>(inactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive) { var l = new List<T>(); Collect(this, inactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> result) => result.AddRange(GetComponentsInChildren<T>(false));
        public void GetComponentsInChildren<T>(bool inactive, List<T> result) => result.AddRange(GetComponentsInChildren<T>(inactive));
        static void Collect<T>(GameObject g, bool inactive, List<T> l) { if (!inactive && !g.activeSelf) return; foreach (var c in g.components) if (!c.destroyed && c is T x) l.Add(x); foreach (var ch in g.transform.children) if (ch) Collect(ch.gameObject, inactive, l); }
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T GetComponentInParent<T>(bool inactive) => GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() { var l = new List<T>(); for (var t = transform; t != null; t = t.parent) l.AddRange(t.gameObject.GetComponents<T>()); return l.ToArray(); }
        public T[] GetComponentsInParent<T>(bool inactive) => GetComponentsInParent<T>();
        public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(type.ToString()); g.AddComponent<MeshFilter>().sharedMesh = new Mesh(); g.AddComponent<MeshRenderer>(); if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>(); else if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>(); else if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<MeshCollider>(); return g; }
        /// <summary>
        /// Always gives null, unlike Unity, which returns an active object with that name.
        /// </summary>
        public static GameObject Find(string name) => null;
        /// <summary>
        /// Does nothing; Unity calls the named method on every script of the object.
        /// </summary>
        public void SendMessage(string m) { }
        public bool CompareTag(string t) => tag == t;
        internal override Object CloneInto(Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name; Unity adds a "(Clone)" suffix to it.
            var g = new GameObject(name); g.components.Clear(); g.layer = layer; g.tag = tag; g.active = active; map[this] = g;
            foreach (var c in components) { if (c.destroyed) continue; var n = (Component)c.CloneShallow(); n.go = g; g.components.Add(n); map[c] = n; if (n is MonoBehaviour b) b.awoken = false; }
            foreach (var c in g.components.ToArray()) c.OnAdded();
            var nt = g.transform; nt.children = new List<Transform>(); nt.parentT = null;
            foreach (var ch in transform.children) { if (!ch) continue; var cg = (GameObject)ch.gameObject.CloneInto(map); cg.transform.SetParent(nt, false); }
            return g;
        }
    }
    public struct Scene { public string name => ""; public bool IsValid() => true; public bool isLoaded => true; }
    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        internal Object CloneShallow() => (Object)MemberwiseClone();
        internal override Object CloneInto(Dictionary<Object, Object> map) { go.CloneInto(map); return map[this]; }
        internal virtual void OnAdded() { }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool i) => go.GetComponentInChildren<T>(i);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool i) => go.GetComponentsInChildren<T>(i);
        public void GetComponentsInChildren<T>(List<T> r) => go.GetComponentsInChildren(r);
        public void GetComponentsInChildren<T>(bool i, List<T> r) => go.GetComponentsInChildren(i, r);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool i) => go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool i) => go.GetComponentsInParent<T>();
        public bool CompareTag(string t) => go.CompareTag(t);
    }
    /// <summary>
    /// Setting enabled only stores the flag, while Unity also sends OnEnable or OnDisable to the
    /// script of an active object.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; public bool isActiveAndEnabled => enabled && go != null && go.activeInHierarchy; }
    public class Coroutine { }
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { public WaitForSeconds(float s) { } }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        /// <summary>
        /// The enumerator is never run, not even up to its first yield as Unity does at once, and
        /// Invoke and InvokeRepeating below never call their method.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator e) => new Coroutine();
        public void StopCoroutine(Coroutine c) { }
        public void StopAllCoroutines() { }
        public void Invoke(string m, float t) { }
        public void InvokeRepeating(string m, float t, float r) { }
        public void CancelInvoke() { }
        public void CancelInvoke(string m) { }
        public bool IsInvoking(string m) => false;
    }
    public class Transform : Component, System.Collections.IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position { get => parentT == null ? localPosition : parentT.TransformPoint(localPosition); set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentT == null ? localRotation : parentT.rotation * localRotation; set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right => rotation * Vector3.right;
        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldStays) { var wp = position; var wr = rotation; parentT?.children.Remove(this); parentT = p; p?.children.Add(this); if (worldStays) { position = wp; rotation = wr; } }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetAsFirstSibling() { }
        public void SetAsLastSibling() { }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public Transform Find(string n) { int i = n.IndexOf('/'); if (i >= 0) return Find(n.Substring(0, i))?.Find(n.Substring(i + 1)); foreach (var c in children) if (c && (c.name == n || c.gameObject.name == n)) return c; return null; }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position); return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 d) => rotation * Vector3.Scale(lossyScale, d);
        public Vector3 InverseTransformVector(Vector3 d) { var s = lossyScale; var v = Quaternion.Inverse(rotation) * d; return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z); }
        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(Vector3 e) => localRotation = localRotation * Quaternion.Euler(e);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 p) => rotation = Quaternion.LookRotation(p - position);
        public void LookAt(Transform t) => LookAt(t.position);
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public System.Collections.IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine(m);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
    }
    public static class Time
    {
        /// <summary>
        /// Time stands still unless a host sets it, and realtimeSinceStartup repeats it; in Unity
        /// these advance by themselves and time cannot be set.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; set; }
        public static double timeAsDouble => time;
    }
    public static class Application
    {
        public static event Action quitting;
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static string version => "0";
        public static string dataPath => "";
        public static string persistentDataPath => "";
        internal static void Quit() => quitting?.Invoke();
    }
    public static class Random
    {
        /// <summary>
        /// Seeded with a fixed value, so every run draws the same numbers; Unity seeds its
        /// generator differently at each start.
        /// </summary>
        static System.Random r = new System.Random(1);
        public static float value => (float)r.NextDouble();
        public static float Range(float a, float b) => a + (b - a) * value;
        public static int Range(int a, int b) => b <= a ? a : r.Next(a, b);
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1); return v; } }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1); return v; } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static void InitState(int s) => r = new System.Random(s);
    }
    public static class Resources
    {
        /// <summary>
        /// Loading always yields null or nothing, unlike Unity, which loads assets from Resources
        /// folders.
        /// </summary>
        public static T Load<T>(string p) where T : Object => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new T[0];
        public static Object[] FindObjectsOfTypeAll(Type t) => new Object[0];
    }
}
