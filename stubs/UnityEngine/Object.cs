// Stand-in for Unity's UnityEngine.Object, GameObject, Component and Transform: the scene graph, components,
// Instantiate/Destroy and the placeholder rules of ../shared/DESIGN.md (the engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    public class Object
    {
        internal bool destroyed;
        static int nextId;
        readonly int instanceId = ++nextId;
        string objName;

        public virtual string name { get => objName ?? ""; set => objName = value; }
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0) EngineLoop.DestroyLater(obj, t);
            else EngineLoop.QueueDestroy(obj);
        }
        /// <summary>
        /// A GameObject below the root is handled by marking its whole root as persistent; Unity
        /// instead warns that DontDestroyOnLoad works only on root objects and leaves the object
        /// alone.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, null, null);

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays = false)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // An Object that is neither a GameObject nor a Component is copied field by field,
                // shallowly and including fields that are not serialized, where Unity copies only
                // serialized data.
                var copy = (Object)original.MemberwiseClone();
                copy.destroyed = false;
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root;
            using (EngineLoop.Building())
            {
                root = SceneCloner.CloneTree(srcGo, map);
                root.name = srcGo.name + "(Clone)";
                SceneCloner.CopyFields(map);
            }
            if (parent != null) root.transform.SetParent(parent, worldPositionStays, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            EngineLoop.Release(root);
            return original is GameObject ? root : map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type t) => FindObjectsOfType(t).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t, bool includeInactive = false)
        {
            var list = new List<Object>();
            foreach (var go in EngineLoop.AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (t.IsInstanceOfType(go)) list.Add(go);
                foreach (var c in go.components) if (t.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool isAsset;
        internal bool placeholder;
        internal bool persistent;
        internal bool fromFile;
        internal bool referenced; // a scene or prefab file points a field at it: an object the game's code compares with
        internal bool released;
        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;
        public SceneManagement.Scene scene => transform.root.gameObject.persistent ? new SceneManagement.Scene { name = "DontDestroyOnLoad" } : SceneManagement.SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every GameObject is given a RectTransform, even outside any UI, where Unity gives a
            // plain Transform unless the object is a UI element.
            transform = new RectTransform();
            transform.Attach(this);
            this.components.Add(transform);
            EngineLoop.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && !isAsset && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            var before = EngineLoop.ActiveStates(this);
            activeSelfFlag = value;
            EngineLoop.ApplyActivation(this, before);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform) || t == typeof(RectTransform)) return transform;
            var c = (Component)Activator.CreateInstance(t, true);
            c.Attach(this);
            components.Add(c);
            EngineLoop.AddBehaviour(c);
            if (released) EngineLoop.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (var c in components) if (t.IsInstanceOfType(c) && !c.destroyed) return c;
            Type grow = StandIn.GrowType(t);
            return grow != null && !destroyed ? AddComponent(grow) : null;
        }
        public Component GetComponent(string typeName) => components.FirstOrDefault(c => c.GetType().Name == typeName);
        public bool TryGetComponent<T>(out T component)
        {
            component = (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
            return component != null;
        }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> result) { result.Clear(); result.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            if (found.Length > 0) return found[0];
            return StandIn.GrowType(typeof(T)) != null && (includeInactive || activeInHierarchy) ? GetComponent<T>() : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.Where(c => c is T && !c.destroyed).Cast<T>());
                foreach (var ch in g.transform.children) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // Parents are searched whether or not they are active, while Unity's
            // GetComponentInParent without includeInactive skips components on inactive
            // GameObjects.
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components) if (c is T r && !c.destroyed) return r;
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            // As in GetComponentInParent, inactive ancestors are included here, unlike Unity's
            // default.
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int cut = path.IndexOf('/');
                string rootName = cut < 0 ? path : path.Substring(0, cut);
                foreach (var r in EngineLoop.Roots())
                {
                    if (r.name != rootName || !r.activeInHierarchy) continue;
                    var t = cut < 0 ? r.transform : r.transform.FindExisting(path.Substring(cut + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var g in EngineLoop.AllObjects()) if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        public void SendMessage(string method, object value = null) => Messages.Send(this, method, value, false);
        /// <summary>
        /// The options argument is ignored, so a message with RequireReceiver and no receiver
        /// passes silently, where Unity logs an error.
        /// </summary>
        public void SendMessage(string method, SendMessageOptions options) => Messages.Send(this, method, null, false);
        public void BroadcastMessage(string method, object value = null) => Messages.Send(this, method, value, true);
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        GameObject go;
        internal void Attach(GameObject g) { go = g; }
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
        public void SendMessage(string method, object value = null) => go.SendMessage(method, value);
        public void BroadcastMessage(string method, object value = null) => go.BroadcastMessage(method, value);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) => SetParent(p, worldPositionStays, true);
        internal void SetParent(Transform p, bool worldPositionStays, bool lifecycle)
        {
            if (p == parentT) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var before = lifecycle ? EngineLoop.ActiveStates(gameObject) : null;
            if (parentT != null) parentT.children.Remove(this); else EngineLoop.Unroot(gameObject);
            parentT = p;
            if (p != null) { p.children.Add(this); if (p.gameObject.isAsset) gameObject.isAsset = true; }
            else EngineLoop.Root(gameObject);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (lifecycle) EngineLoop.ApplyActivation(gameObject, before);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : EngineLoop.RootIndex(gameObject);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>Finds a child by name or path. On a placeholder a missing child is made as an empty placeholder.</summary>
        public Transform Find(string path)
        {
            var t = FindExisting(path);
            // Only on a placeholder are the missing path parts made as new empty children; on any
            // other object, as in Unity, a missing child gives null.
            if (t != null || !gameObject.placeholder) return t;
            t = this;
            foreach (var part in path.Split('/'))
            {
                var next = t.children.FirstOrDefault(c => c.name == part);
                if (next == null)
                {
                    var g = new GameObject(part) { placeholder = true };
                    g.transform.SetParent(t, false);
                    if (t.gameObject.released) EngineLoop.Release(g);
                    next = g.transform;
                }
                t = next;
            }
            return t;
        }
        internal Transform FindExisting(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part == "") continue;
                if (part == "..") { t = t.parentT; if (t == null) return null; continue; }
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position); Vector3 s = lossyScale;
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Translate(Vector3 d, Space space = Space.Self) => position += space == Space.Self ? rotation * d : d;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 euler, Space space = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRot = localRot * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRot = localRot * Quaternion.AngleAxis(angle, axis);
        /// <summary>
        /// Only the direction to the target is matched, and the roll comes from FromToRotation,
        /// where Unity's LookAt also keeps the transform's up vector toward world up.
        /// </summary>
        public void LookAt(Vector3 target) => rotation = Quaternion.FromToRotation(Vector3.forward, target - position);
        public void LookAt(Transform target) => LookAt(target.position);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        /// <summary>
        /// The rect is built from sizeDelta and pivot alone, so stretched anchors (anchorMin
        /// differing from anchorMax) do not widen it as they do in Unity.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    /// <summary>Which missing components the stand-in grows on GetComponent: stand-in types, never the game's own.</summary>
    static class StandIn
    {
        static readonly Assembly stubs = typeof(StandIn).Assembly;
        static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>();
        public static void Default(Type abstractType, Type concreteType) => concrete[abstractType] = concreteType;
        public static Type GrowType(Type t)
        {
            if (t.Assembly != stubs || !typeof(Component).IsAssignableFrom(t) || t == typeof(Transform) || t == typeof(RectTransform)) return null;
            if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)) return null;
            if (t.IsAbstract || t.IsInterface) { StandInDefaults.Init(); return concrete.TryGetValue(t, out var c) ? c : null; }
            return t.IsGenericTypeDefinition ? null : t;
        }
    }

    static class StandInDefaults
    {
        static bool done;
        public static void Init()
        {
            if (done) return;
            done = true;
            StandIn.Default(typeof(Collider), typeof(BoxCollider));
            StandIn.Default(typeof(Renderer), typeof(SpriteRenderer));
            StandIn.Default(typeof(TMPro.TMP_Text), typeof(TMPro.TextMeshPro));
            StandIn.Default(typeof(UI.Graphic), typeof(UI.Image));
        }
    }

    /// <summary>Copies a hierarchy for Instantiate: components and their serialized fields, references inside the copy pointed at the copy.</summary>
    static class SceneCloner
    {
        static readonly Assembly stubs = typeof(SceneCloner).Assembly;

        public static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer, placeholder = src.placeholder, fromFile = src.fromFile, referenced = src.referenced };
            go.activeSelfFlag = src.activeSelfFlag;
            map[src] = go;
            map[src.transform] = go.transform;
            var st = (RectTransform)src.transform; var dt = (RectTransform)go.transform;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            dt.sizeDelta = st.sizeDelta; dt.pivot = st.pivot; dt.anchorMin = st.anchorMin; dt.anchorMax = st.anchorMax;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(go);
                if (c is Behaviour b) ((Behaviour)n).enabled = b.enabled; // a disabled component stays disabled in the copy
                go.components.Add(n);
                EngineLoop.AddBehaviour(n);
                map[c] = n;
            }
            foreach (var ch in src.transform.children)
            {
                var cc = CloneTree(ch.gameObject, map);
                cc.transform.SetParent(go.transform, false, false);
            }
            return go;
        }

        public static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var kv in map.ToList())
            {
                if (!(kv.Key is Component src) || src is Transform) continue;
                var dst = kv.Value;
                foreach (var f in Fields(src.GetType()))
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, 0));
            }
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>The fields a copy carries: Unity's serialized fields for game classes, all fields for stand-ins.</summary>
        public static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var r)) return r;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || f.IsInitOnly || f.IsStatic || t == typeof(MonoBehaviour)) continue;
                    if (t.Assembly == stubs || IsSerialized(f)) list.Add(f);
                }
            return fieldCache[type] = list.ToArray();
        }

        public static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttributes(true).All(a => a.GetType().Name != "SerializeField" && a.GetType().Name != "SerializeFieldAttribute" && a.GetType().Name != "SerializeReference")) return false;
            return SerializableType(f.FieldType);
        }

        public static bool SerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableElement(t.GetGenericArguments()[0]);
            return SerializableElement(t);
        }
        static bool SerializableElement(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            if (t.Assembly == stubs && t.IsValueType) return true;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType && t.Namespace?.StartsWith("System") != true;
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                // A UnityEvent field comes out as a new, empty event of the same type, so
                // persistent listeners are not carried into the copy as Unity would carry them.
                case Events.UnityEventBase _: return Activator.CreateInstance(v.GetType());
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(CloneValue(e, map, depth + 1));
                    return nl;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.IsValueType || depth > 8 || !t.IsSerializable || t.Namespace?.StartsWith("System") == true) return v;
            var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, CloneValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
    }
}
