// Stand-in for the Unity engine's object model (no engine on this machine): objects, game objects,
// components, transforms, copying, the object registry and the frame loop, doing what TelneRex and
// the stand-in game read from them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks a private field that copies of a component keep, as the engine's serializer does.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value ?? ""; }

        public int GetInstanceID() { return m_id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return o != null; }

        public static GameObject Instantiate(GameObject original)
        {
            return Instantiate(original, null, false);
        }

        /// <summary>
        /// Copies the hierarchy under parent. With worldPositionStays false the copy keeps the
        /// original's local pose under its new parent; with true it keeps the original's world pose.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false)
        {
            GameObject copy = Copier.Copy(original);
            if (parent != null)
            {
                if (worldPositionStays)
                {
                    copy.transform.SetParent(parent, false);
                    copy.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
                }
                else copy.transform.SetParent(parent, false);
            }
            else if (worldPositionStays)
                copy.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            GameObject.WakeTree(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copier.Copy(original);
            copy.transform.SetPositionAndRotation(position, rotation);
            GameObject.WakeTree(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Instantiate(go);
            if (original is Component c)
            {
                int index = c.gameObject.m_components.IndexOf(c);
                return (T)(Object)Instantiate(c.gameObject).m_components[index];
            }
            Object clone = (Object)original.MemberwiseClone();
            clone.m_name = original.m_name + "(Clone)";
            return (T)clone;
        }

        /// <summary>Both destroy at once here: there is no end of frame to wait for.</summary>
        public static void Destroy(Object o)
        {
            DestroyImmediate(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            // Destroying a Transform here tears down its whole game object; Unity refuses to
            // destroy a Transform component, logs an error and tells the caller to destroy the
            // game object instead.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform t) t.gameObject.DestroyTree();
            else if (o is Component c)
            {
                c.RunDestroy();
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        /// <summary>There is one scene here and it is never unloaded, so every object already lasts.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
        }

        /// <summary>Components (or game objects) on objects that are active in the scene.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.m_components)
                    if (c is T t) found.Add(t);
            }
            if (mode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>Every live component or game object of the type, inactive ones and prefab masters included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only game objects in the registry and their components are searched, so this stub
            // never returns assets such as materials or ScriptableObjects, which Unity's
            // FindObjectsOfTypeAll also returns.
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go is T self) found.Add(self);
                foreach (Component c in go.m_components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly Transform m_transform;
        private bool m_activeSelf = true;

        public int layer;
        /// <summary>
        /// Any string can be assigned and compared here; Unity throws when a tag is set that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";
        public bool isStatic;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Only Awake is sent to components that become active here; Unity also sends OnEnable
            // on activation and OnDisable on deactivation, and this stub sends neither.
            WakeTree(this);
        }

        internal void SetActiveSilently(bool value) { m_activeSelf = value; }

        public bool CompareTag(string t) { return tag == t; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // Only Awake runs here; Unity also sends OnEnable at once and Start before the
            // behaviour's first Update, and this stub never sends either message.
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>Depth first from this object; objects inactive in the hierarchy only with includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
                if (c is T t) found.Add(t);
            foreach (Transform child in go.m_transform.m_children)
                Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>This object first, then its parents; objects inactive in the hierarchy only with includeInactive.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>Runs Awake on every component not yet woken, in objects now active in the hierarchy.</summary>
        internal static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToArray()) c.Wake();
            foreach (Transform child in go.m_transform.m_children.ToArray()) WakeTree(child.gameObject);
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray()) c.RunDestroy();
            m_destroyed = true;
            if (m_transform.parent != null) m_transform.parent.m_children.Remove(m_transform);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        // A behaviour's switch, kept here so it is engine state and not a field of the behaviour.
        internal bool m_enabled = true;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.m_transform; } }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }

        internal override string GetName() { return m_gameObject != null ? m_gameObject.name : ""; }
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; }

        public bool CompareTag(string t) { return m_gameObject.CompareTag(t); }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentInParent<T>(includeInactive); }

        internal void Wake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            Messages.Send(this, "Awake");
        }

        internal void RunDestroy()
        {
            if (m_destroyed) return;
            if (m_awoken) Messages.Send(this, "OnDestroy");
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>The engine's messages (Awake, Update, OnDestroy): found by name, public or not, and called by reflection.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, message);
            MethodInfo m;
            if (s_cache.TryGetValue(key, out m)) return m;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_cache[key] = m;
            return m;
        }

        /// <summary>An exception in a message is printed and does not stop the caller, as in the engine.</summary>
        internal static void Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException + " (in " + c.GetType().Name + "." + message + " on " + c.name + ")");
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root { get { return m_parent == null ? this : m_parent.root; } }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == m_parent) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(pos, rot);
                Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            GameObject.WakeTree(gameObject);
        }

        private static float Div(float a, float b) { return b == 0f ? a : a / b; }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        /// <summary>Scale along the object's own axes, ignoring the skew that rotated parents could add.</summary>
        public Vector3 lossyScale
        {
            get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { m_localRotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }

        public void LookAt(Vector3 target) { LookAt(target, Vector3.up); }

        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            Vector3 dir = target - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }

        /// <summary>A direct child by name, or a path of names joined by '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in at.m_children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
    }

    /// <summary>
    /// The engine's copy of a hierarchy: game objects, transforms and components are copied, and a
    /// field that points into the original hierarchy points at the copy. The engine's own components
    /// keep all their state; others keep public and [SerializeField] fields, the rest start fresh.
    /// </summary>
    internal static class Copier
    {
        internal static GameObject Copy(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = CopyTree(original, null, map, pairs);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, map);
            return copy;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject dst = new GameObject(src.name);
            // Inactive until the whole copy is made, so no Awake runs on a half-copied object.
            dst.SetActiveSilently(false);
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.isStatic = src.isStatic;
            map[src] = dst;
            map[src.transform] = dst.transform;
            if (parent != null)
            {
                dst.transform.m_parent = parent;
                parent.m_children.Add(dst.transform);
            }
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = dst;
                n.m_enabled = c.m_enabled;
                dst.m_components.Add(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (Transform child in src.transform.m_children)
                CopyTree(child.gameObject, dst.transform, map, pairs);
            dst.SetActiveSilently(src.activeSelf);
            return dst;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    // A public field marked [NonSerialized] is still copied by this test, while
                    // Unity leaves it at its fresh value; a public field of a type Unity cannot
                    // serialize, such as a Dictionary, is also copied here by reference, while
                    // Unity's copy does not carry it over.
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object uo)
            {
                Object mapped;
                return map.TryGetValue(uo, out mapped) ? mapped : uo;
            }
            if (value is Array a)
            {
                Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Remap(a.GetValue(i), map), i);
                return n;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList n = (IList)Activator.CreateInstance(value.GetType());
                foreach (object o in list) n.Add(Remap(o, map));
                return n;
            }
            // Anything else, including an instance of a [Serializable] class, is shared with the
            // original by reference; Unity's copy gives the clone its own copy of such
            // serializable class fields.
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }

    public static class Time
    {
        /// <summary>
        /// The stopwatch starts when the Time class is initialized, so realtimeSinceStartup counts
        /// from then and not from program start as in Unity.
        /// </summary>
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        /// <summary>
        /// These are plain writable fields advanced only by EngineLoop.Step; in Unity they are
        /// read-only properties that the engine updates every frame.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float time;
        public static int frameCount;
        public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }
    }

    /// <summary>The engine's frame: Update on every awake, enabled behaviour of an active object.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Only Update is sent each step; the engine's frame also runs Start, FixedUpdate and
        /// LateUpdate, and this stub never calls any of them.
        /// </summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (c is Behaviour b && b.enabled && b.m_awoken && !b.m_destroyed) Messages.Send(b, "Update");
            }
        }
    }
}
