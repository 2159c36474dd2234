// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour: live object registry, real hierarchy and lifecycle run by Driver
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Object, GameObject and component classes. Every Object gets an increasing
    /// id and a weak registry entry, each GameObject keeps its components with the Transform always
    /// first, and destruction, activation changes and MonoBehaviour callbacks are handed to Driver.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static readonly object gate = new object();
        static int nextId;
        static readonly List<WeakReference<Object>> registry = new List<WeakReference<Object>>();
        static int pruneAt = 1024;
        int id;
        string objName = "";
        internal bool destroyed, destroyQueued;
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            lock (gate)
            {
                id = ++nextId;
                registry.Add(new WeakReference<Object>(this));
                if (registry.Count > pruneAt) { registry.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed); pruneAt = Math.Max(1024, registry.Count * 2); }
            }
        }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public override int GetHashCode() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn && (ReferenceEquals(a, null) || ReferenceEquals(b, null) || ReferenceEquals(a, b));
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static List<Object> AllLive()
        {
            var r = new List<Object>();
            lock (gate) foreach (var w in registry) if (w.TryGetTarget(out var o) && !o.destroyed) r.Add(o);
            return r;
        }
        internal static void ClearRegistry() { lock (gate) registry.Clear(); }
        internal static readonly HashSet<GameObject> kept = new HashSet<GameObject>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj) || obj.destroyQueued) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            obj.destroyQueued = t <= 0;
            Driver.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so any live object is destroyed.
        /// Unity refuses to destroy assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// A child object, or a component on one, makes its root survive here. Unity warns and
        /// applies this only to root GameObjects and components on them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) kept.Add(go.transform.root.gameObject);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var r = Clone(original, null); var go = r as GameObject ?? (r as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation); return (T)r;
        }
        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) return g.CloneTree(parent, new Dictionary<Object, Object>());
            if (original is Component comp)
            {
                var map = new Dictionary<Object, Object>();
                comp.gameObject.CloneTree(parent, map);
                return map[comp];
            }
            var copy = (Object)original.MemberwiseClone();
            lock (gate) { copy.id = ++nextId; copy.destroyQueued = false; registry.Add(new WeakReference<Object>(copy)); }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type t) => FindObjectOfType(t, false);
        public static Object FindObjectOfType(Type t, bool includeInactive) => Find(t, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find(typeof(T), false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => Find(t, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Sort(Find(typeof(T), inactive == FindObjectsInactive.Include), sort).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type t, FindObjectsSortMode sort) => FindObjectsByType(t, FindObjectsInactive.Exclude, sort);
        public static Object[] FindObjectsByType(Type t, FindObjectsInactive inactive, FindObjectsSortMode sort) => Sort(Find(t, inactive == FindObjectsInactive.Include), sort).ToArray();
        static IEnumerable<Object> Sort(IEnumerable<Object> l, FindObjectsSortMode s) => s == FindObjectsSortMode.InstanceID ? l.OrderBy(o => o.GetInstanceID()) : l;
        internal static IEnumerable<Object> Find(Type t, bool includeInactive)
        {
            if (t == typeof(GameObject)) return GameObject.all.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).Cast<Object>().ToList();
            if (typeof(Component).IsAssignableFrom(t) || t.IsInterface)
                return GameObject.all.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy))
                    .SelectMany(g => g.comps).Where(c => !c.destroyed && t.IsInstanceOfType(c)).Cast<Object>().ToList();
            return AllLive().Where(t.IsInstanceOfType).ToList();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        bool activeSelfField = true;
        string tagField = "Untagged";
        int layerField;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            var tr = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            tr.gameObject = this; comps.Add(tr);
            foreach (var c in components) if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }

        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any int is stored here. Unity logs an error for layers outside 0 to 31.
        /// </summary>
        public int layer { get => layerField; set => layerField = value; }
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag never complains. Unity throws when an
        /// undefined tag is set.
        /// </summary>
        public string tag { get => tagField; set => tagField = value; }
        public bool CompareTag(string t) => tagField == t;
        public Scene scene => kept.Contains(transform.root.gameObject) ? new Scene(-1, "DontDestroyOnLoad", -1) : SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            bool before = activeInHierarchy;
            activeSelfField = value;
            Driver.ActiveChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform) || t == typeof(Transform))
            {
                if (t == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            var c = (Component)Activator.CreateInstance(t);
            c.gameObject = this; comps.Add(c);
            c.StandInAwake();
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }
        void ReplaceTransform(Transform nt)
        {
            var old = transform;
            nt.gameObject = this;
            nt.CopyFrom(old);
            comps[0] = nt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) { foreach (var c in comps) if (!c.destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in comps) if (!c.destroyed && HasTypeName(c.GetType(), type)) return c; return null; }
        static bool HasTypeName(Type t, string n) { for (; t != null; t = t.BaseType) if (t.Name == n || t.FullName == n) return true; return false; }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type t) => comps.Where(c => !c.destroyed && t.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type t) => GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => InChildren(t, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type t) => InChildren(t, false).ToArray();
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => InChildren(t, includeInactive).ToArray();
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type t) => GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive)
        {
            for (var tr = transform; tr != null; tr = tr.parent)
                if (includeInactive || tr.gameObject.activeInHierarchy) { var c = tr.gameObject.GetComponent(t); if (c != null) return c; }
            return null;
        }
        IEnumerable<Component> InChildren(Type t, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in comps) if (!c.destroyed && t.IsInstanceOfType(c)) yield return c;
            foreach (var ch in transform.children.ToArray())
                foreach (var c in ch.gameObject.InChildren(t, includeInactive)) yield return c;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.Trim('/').Split(new[] { '/' }, 2);
                foreach (var g in all) if (!g.destroyed && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0])
                    { var t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform; if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return all.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            // The mesh gets only the eight corners of a box of the primitive's size and no
            // triangles. Unity's primitives carry full geometry.
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var mesh = new Mesh { name = type.ToString(), vertices = corners };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var go = Build(map);
            go.name = name + "(Clone)";
            foreach (var kv in map.ToList()) if (kv.Key is Component c && !(c is Transform))
            {
                var n = (Component)kv.Value;
                // Every instance field declared below MonoBehaviour is copied, whether private or
                // public and whether serializable or not. Unity's Instantiate copies only
                // serialized fields.
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    if (t != typeof(MonoBehaviour)) foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                        f.SetValue(n, v);
                    }
                n.StandInAwake();
            }
            foreach (var kv in map) if (kv.Key is GameObject s && kv.Value is GameObject d && d != go) d.activeSelfField = s.activeSelfField;
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive(activeSelfField);
            return go;
        }
        GameObject Build(Dictionary<Object, Object> map)
        {
            var go = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.activeSelfField = false;
            go.tagField = tagField; go.layerField = layerField; go.hideFlags = hideFlags;
            map[this] = go; map[transform] = go.transform;
            go.transform.CopyLocal(transform);
            foreach (var c in comps.Skip(1)) if (!c.destroyed)
            {
                var n = (Component)Activator.CreateInstance(c.GetType());
                map[c] = n; n.gameObject = go; go.comps.Add(n);
            }
            foreach (var ch in transform.children.ToList()) ch.gameObject.Build(map).transform.SetParent(go.transform, false);
            return go;
        }

        internal override void DestroyNow() => Driver.DestroyGameObject(this);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type t) => gameObject.GetComponents(t);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => gameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => gameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t) => gameObject.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => gameObject.GetComponentInParent(t);

        protected internal virtual void StandInFrame() { }
        protected internal virtual void StandInFixed() { }
        protected internal virtual void StandInAwake() { }

        internal override void DestroyNow() => Driver.DestroyComponent(this);
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (value == enabledField) return;
                enabledField = value;
                if (this is MonoBehaviour mb && !destroyed && gameObject.activeInHierarchy) { if (value) mb.Activate(); else mb.Deactivate(); }
            }
        }
        public bool isActiveAndEnabled => enabledField && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<Driver.Invoker> invokes = new List<Driver.Invoker>();

        internal void Activate()
        {
            if (!awoken) { awoken = true; Driver.Call(this, "Awake"); if (destroyed || !gameObject.activeInHierarchy) return; }
            if (enabled && !enabledCalled) { enabledCalled = true; Driver.Call(this, "OnEnable"); }
        }
        internal void Deactivate()
        {
            if (enabledCalled) { enabledCalled = false; Driver.Call(this, "OnDisable"); }
        }

        /// <summary>
        /// No check is made that the object is active. Unity refuses to start a coroutine on an
        /// inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in coroutines.Where(c => c.Routine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }

        public void Invoke(string methodName, float time) => invokes.Add(new Driver.Invoker { method = methodName, at = Time.time + time, repeat = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add(new Driver.Invoker { method = methodName, at = Time.time + time, repeat = repeatRate });
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => invokes.Any(i => i.method == methodName);
        public bool IsInvoking() => invokes.Count > 0;

    }
}
