// Stand-in for the Unity engine's object model (UnityEngine), which no registry serves: objects
// that compare equal to null once destroyed, game objects with components and a hierarchy,
// Instantiate copying a whole hierarchy, Awake when a component becomes active in the hierarchy,
// and Engine.Frame, the host's call that runs one frame of Update. No scenes, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_objectName = "";
        internal bool m_dead;

        public virtual string name { get { return m_objectName; } set { m_objectName = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_dead, bNull = b is null || b.m_dead;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && m_dead; }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original) where T : Object { return Copy(original, null, null, Quaternion.identity); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Copy(original, parent, null, Quaternion.identity); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Copy(original, null, position, rotation); }

        static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
        {
            if (!(original is GameObject source))
            {
                // Instantiating a component here clones only that object member by member, whereas
                // Unity clones the component's whole GameObject and returns the matching component
                // of the copy.
                var clone = (T)original.MemberwiseClone();
                clone.name += "(Clone)";
                return clone;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = source.CopyTree(map);
            foreach (KeyValuePair<object, object> pair in map)
                foreach (FieldInfo f in pair.Value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object value = f.GetValue(pair.Key);
                    object mine;
                    f.SetValue(pair.Value, value != null && map.TryGetValue(value, out mine) ? mine : value);
                }
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is GameObject g) ((GameObject)pair.Value).m_active = g.m_active;
            copy.name = source.name + "(Clone)";
            if (position.HasValue) { copy.transform.localPosition = position.Value; copy.transform.localRotation = rotation; }
            if (parent != null) copy.transform.SetParent(parent, false);
            else copy.Wake();
            return (T)(Object)copy;
        }

        // Unity waits for the end of the frame; the stand-in destroys at once.
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is Component c) c.m_gameObject.m_components.Remove(c);
            if (obj is GameObject go) { go.Kill(); go.transform.SetParent(null, false); }
            obj.m_dead = true;
        }

        // The stand-in has no scenes to unload, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            s_all.Add(this);
            Attach(new Transform());
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { m_active = value; Wake(); }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !m_active) return;
            foreach (Component c in m_components) if (c is T t) list.Add(t);
            foreach (Transform child in transform) child.gameObject.Collect(list, includeInactive);
        }

        void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour && !c.m_awake && !c.m_dead) { c.m_awake = true; Engine.Call(c, "Awake"); }
            foreach (Transform child in transform) child.gameObject.Wake();
        }

        internal GameObject CopyTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { m_active = false };
            map[this] = copy;
            foreach (Component c in m_components)
            {
                Component mine = c is Transform ? copy.transform : (Component)Activator.CreateInstance(c.GetType());
                if (!(c is Transform)) copy.Attach(mine);
                map[c] = mine;
            }
            foreach (Transform child in transform) child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void Kill()
        {
            s_all.Remove(this);
            foreach (Component c in m_components) c.m_dead = true;
            foreach (Transform child in transform) child.gameObject.Kill();
            m_dead = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        Transform m_parent;
        readonly List<Transform> m_children = new List<Transform>();

        public Transform parent => m_parent;
        // Live, as in Unity: a child removed while enumerating shifts the next one into its index.
        public IEnumerator GetEnumerator() { for (int i = 0; i < m_children.Count; i++) yield return m_children[i]; }

        public Matrix4x4 localToWorldMatrix => (m_parent != null ? m_parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
            * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one)
            * (m_parent != null ? m_parent.worldToLocalMatrix : Matrix4x4.identity);

        public Vector3 position
        {
            get { return localToWorldMatrix.GetColumn(3); }
            set { localPosition = m_parent != null ? m_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * localRotation : localRotation; }
            set { localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }

        // With worldPositionStays the world position and rotation are kept; the scale stays local.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
            gameObject.Wake();
        }

        public void LookAt(Vector3 worldPosition) { rotation = Quaternion.LookRotation(worldPosition - position); }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect",
            "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid" };

        public static int NameToLayer(string layerName) { return Array.IndexOf(s_names, layerName); }
    }

    // The host's side of the engine loop.
    public static class Engine
    {
        static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        // One frame of the given length: Update on every enabled, awake MonoBehaviour active in the hierarchy.
        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds;
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (!go.m_dead && go.activeInHierarchy)
                    foreach (Component c in go.m_components.ToArray())
                        if (c is MonoBehaviour b && b.enabled && b.m_awake && !b.m_dead) Call(c, "Update");
        }

        // Calls a message method (Awake, Update), private or not, as Unity does; an exception is logged, not thrown.
        internal static void Call(Component c, string message)
        {
            string key = c.GetType().FullName + "." + message;
            MethodInfo m;
            if (!s_methods.TryGetValue(key, out m))
            {
                for (Type t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine(e.InnerException); }
        }
    }
}
