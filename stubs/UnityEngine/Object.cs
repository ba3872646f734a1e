// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): Unity's null rules for destroyed objects, Instantiate with
// references re-pointed into the copy, activation, and messages found by name. Objects live
// until destroyed. No engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_all = new List<Object>();
        private int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public Object() => s_all.Add(this);

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        /// <summary>
        /// This gives only the name; Unity's ToString adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => m_id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static IEnumerable<T> Alive<T>() where T : Object
        {
            s_all.RemoveAll(o => o.m_destroyed);
            foreach (var o in s_all.ToArray())
                if (o is T t && !o.m_destroyed) yield return t;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Copy(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Copy(original, parent, worldPositionStays, null, null);

        private static Object Copy(Object original, Transform parent, bool stays, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go) return Hierarchy.Copy(go, parent, stays, position, rotation, out _);
            if (original is Component c)
            {
                Hierarchy.Copy(c.gameObject, parent, stays, position, rotation, out var map);
                return map[c];
            }
            // Objects that are neither game objects nor components get a shallow MemberwiseClone
            // here, so arrays and lists in them stay shared with the original; Unity copies their
            // serialized data.
            var clone = (Object)original.MemberwiseClone();
            clone.m_id = ++s_nextId;
            clone.name = original.name + "(Clone)";
            s_all.Add(clone);
            return clone;
        }

        /// <summary>
        /// This destroys at once; Unity's Destroy waits until the end of the frame, so code that
        /// checks the object right after the call sees it gone sooner here.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform), false);
        }

        public Transform transform => (Transform)m_components[0];
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value != m_activeSelf) Hierarchy.ChangeActivation(this, () => m_activeSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponentInternal(type, true);

        internal Component AddComponentInternal(Type type, bool wake)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (wake && activeInHierarchy && c is MonoBehaviour mb) mb.Wake();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Shutdown();
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb) mb.Shutdown();
            foreach (var c in m_components) c.m_destroyed = true;
            transform.SetParent(null, true);
            m_destroyed = true;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(m_components.OfType<T>());
        }

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// This walks up through inactive parents too; Unity's GetComponentInParent without
        /// includeInactive skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        /// <summary>Calls the named method on every behaviour of this object, as Unity does.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            if (!activeInHierarchy) return;
            foreach (var mb in m_components.OfType<MonoBehaviour>().ToArray())
                mb.Call(methodName, value);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (value == m_enabled) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && mb.m_awoken && gameObject.activeInHierarchy)
                    mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>Messages (Awake, OnEnable, Start, FixedUpdate, Update, OnDisable, OnDestroy and
    /// sent ones) are private methods found by name, as in Unity.</summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        internal bool m_awoken;
        internal bool m_started;

        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            s_live.Add(this);
            Call("Awake");
            if (enabled && !m_destroyed) Call("OnEnable");
        }

        internal void Shutdown()
        {
            if (!m_awoken || m_destroyed) return;
            if (enabled && gameObject.activeInHierarchy) Call("OnDisable");
            Call("OnDestroy");
            s_live.Remove(this);
        }

        internal void Call(string method, object arg = null)
        {
            var m = Find(GetType(), method, 1) ?? Find(GetType(), method, 0);
            if (m == null) return;
            try { m.Invoke(this, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Frames.Report(e.InnerException); }
        }

        private static MethodInfo Find(Type type, string name, int args)
        {
            if (s_methods.TryGetValue((type, name, args), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args);
                if (found != null) break;
            }
            return s_methods[(type, name, args)] = found;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The object is built with Activator only, so no Awake or OnEnable is sent, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    /// <summary>Activation changes and copies of whole hierarchies.</summary>
    internal static class Hierarchy
    {
        private static IEnumerable<GameObject> Tree(GameObject root) =>
            new[] { root }.Concat(root.transform.m_children.SelectMany(c => Tree(c.gameObject)));

        public static void ChangeActivation(GameObject root, Action change)
        {
            var before = Tree(root).ToDictionary(g => g, g => g.activeInHierarchy);
            change();
            foreach (var go in Tree(root).ToArray())
            {
                bool now = go.activeInHierarchy;
                if (!before.TryGetValue(go, out bool was) || was == now) continue;
                foreach (var mb in go.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (now && !mb.m_awoken) mb.Wake();
                    else if (mb.enabled && mb.m_awoken) mb.Call(now ? "OnEnable" : "OnDisable");
                }
            }
        }

        public static GameObject Copy(GameObject original, Transform parent, bool stays, Vector3? position, Quaternion? rotation,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var root = CopyObject(original, null, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            root.name = original.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, stays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            root.SetActive(original.activeSelf);
            return root;
        }

        private static GameObject CopyObject(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            // Built inactive, so nothing wakes before every reference points into the copy.
            if (parent == null) copy.SetActive(false);
            else { copy.SetActive(original.activeSelf); copy.transform.SetParent(parent, false); }
            map[original] = copy;
            var from = original.transform;
            var to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[from] = to;
            foreach (var c in original.m_components.Skip(1))
                map[c] = copy.AddComponentInternal(c.GetType(), false);
            foreach (Transform child in from) CopyObject(child.gameObject, to, map);
            return copy;
        }

        private static readonly object Skip = new object();

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, private ones included; Unity's Instantiate
            // copies only serialized fields (public ones and those marked SerializeField) and
            // leaves the rest at their initial values.
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = CopyValue(f.GetValue(from), f.FieldType, map);
                    if (value != Skip) f.SetValue(to, value);
                }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        // What Unity serializes: primitives, strings, enums, structs, objects, arrays and lists of
        // those, and the game's [Serializable] classes. The rest keeps what the constructor made.
        private static object CopyValue(object value, Type type, Dictionary<Object, Object> map)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return value;
            if (typeof(Object).IsAssignableFrom(type))
                return value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value;
            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            bool own = type.Namespace == null || !type.Namespace.StartsWith("System");
            if (!type.IsArray && !list && !type.IsValueType && !(own && type.IsSerializable)) return Skip;
            // A null array, list or serializable class stays null in the copy; Unity's serializer
            // gives such a field an empty or new instance instead.
            if (value == null) return null;
            if (type.IsArray)
            {
                var from = (Array)value;
                var to = Array.CreateInstance(type.GetElementType(), from.Length);
                for (int i = 0; i < from.Length; i++) to.SetValue(CopyValue(from.GetValue(i), type.GetElementType(), map), i);
                return to;
            }
            if (list)
            {
                var to = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) to.Add(CopyValue(item, type.GetGenericArguments()[0], map));
                return to;
            }
            var copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.FieldType.IsPrimitive && type.IsValueType) continue;
                var v = CopyValue(f.GetValue(value), f.FieldType, map);
                if (v != Skip) f.SetValue(copy, v);
            }
            return copy;
        }
    }
}
