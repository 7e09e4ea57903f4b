// Stand-in for the Unity engine's object model: objects, GameObjects, components, transforms and the frame loop. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in creation order; Resources and the frame loop read it.
        internal static readonly List<Object> s_live = new List<Object>();
        internal bool m_destroyed;
        private string m_name = "";

        public Object()
        {
            s_live.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = new GameObject(source, map);
            clone.name = source.name + "(Clone)";
            // References to objects inside the copied hierarchy point at their copies.
            foreach (Object copy in map.Values)
            {
                for (Type t = copy.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.GetValue(copy) is Object target && map.TryGetValue(target, out Object mapped)) f.SetValue(copy, mapped);
                    }
                }
            }
            if (parent != null) clone.transform.SetParent(parent, instantiateInWorldSpace);
            clone.WakeUp();
            return (T)map[original];
        }

        /// <summary>
        /// The rotation argument is ignored here, while Unity applies it to the clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Instantiate(original);
            clone.transform.position = position;
            return clone;
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, while Unity's Destroy waits until the end of the
            // current frame.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--) DestroyImmediate(go.transform.GetChild(i).gameObject);
                go.transform.SetParent(null);
                foreach (Component c in go.m_components.ToArray()) c.Remove();
            }
            else if (obj is Component c)
            {
                c.Remove();
                return;
            }
            obj.m_destroyed = true;
            s_live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_keepOnLoad = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (Object o in s_live)
            {
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy)) return t;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_keepOnLoad;
        private bool m_activeSelf = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform)) AddComponent(t);
            }
        }

        internal GameObject(GameObject source, Dictionary<Object, Object> map)
        {
            name = source.name;
            m_activeSelf = source.m_activeSelf;
            map[source] = this;
            foreach (Component c in source.m_components)
            {
                map[c] = Attach(c.CloneComponent());
            }
            transform = (Transform)map[source.transform];
            foreach (Transform child in source.transform.m_children)
            {
                new GameObject(child.gameObject, map).transform.SetParent(transform, false);
            }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only Awake follows activation here, while Unity also sends OnEnable on activation and
        /// OnDisable on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value) WakeUp();
        }

        // Awake runs once, when the object is active in the hierarchy.
        internal void WakeUp()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToArray()) mb.TryAwake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.WakeUp();
        }

        private Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is MonoBehaviour mb && activeInHierarchy) mb.TryAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public Component GetComponent(string type)
        {
            return m_components.FirstOrDefault(c => c.GetType().Name == type);
        }

        public T[] GetComponents<T>()
        {
            return m_components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }

        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.Where(type.IsInstanceOfType));
            foreach (Transform child in transform.m_children) child.gameObject.Collect(type, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        internal virtual Component CloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            s_live.Add(copy);
            return copy;
        }

        internal virtual void Remove()
        {
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
            s_live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_awoken;
        internal bool m_started;

        internal override Component CloneComponent()
        {
            var copy = (MonoBehaviour)base.CloneComponent();
            copy.m_awoken = copy.m_started = false;
            return copy;
        }

        internal void TryAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            SendMessage("Awake");
        }

        internal override void Remove()
        {
            base.Remove();
            // OnDestroy is sent even to a behaviour that never woke, while Unity sends it only to
            // objects that were once active.
            SendMessage("OnDestroy");
        }

        // Calls the engine message (Awake, Start, Update, OnDestroy) that this class or a base declares.
        internal void SendMessage(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Transform : Component
    {
        internal List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        /// <summary>
        /// Position is a plain field here and is not combined with the parent's transform, unlike
        /// Unity's world position.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
        }

        public Transform root
        {
            get { return m_parent == null ? this : m_parent.root; }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        /// <summary>
        /// The worldPositionStays argument is ignored here. When it is true, Unity adjusts the
        /// local values so the world position stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        internal override Component CloneComponent()
        {
            var copy = (Transform)base.CloneComponent();
            copy.m_parent = null;
            copy.m_children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        public Rect rect
        {
            // The size comes from sizeDelta alone here, while Unity's rect also widens with the
            // anchors' span across the parent.
            get { return new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y); }
        }
    }

    public static class RectTransformUtility
    {
        // The point relative to the rectangle, from the anchored positions up its parents.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera, the scale factors and the pivots are ignored here, while Unity maps the
            // point through the camera and the rectangle's world transform.
            localPoint = screenPoint;
            for (Transform t = rect; t != null; t = t.parent)
            {
                if (t is RectTransform rt) localPoint -= rt.anchoredPosition;
            }
            return true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance needs no parameterless-constructor constraint and sends Awake to
        /// the new object, while this stub only constructs it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public static class Resources
    {
        // Every live object of T, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.s_live.OfType<T>().ToArray();
        }
    }

    public static class Time
    {
        /// <summary>
        /// The value is fixed at one sixtieth of a second here, while Unity's changes with each
        /// frame's measured time.
        /// </summary>
        public static float deltaTime = 1f / 60f;
    }

    /// <summary>
    /// The engine's player loop, run by the host: Start once, then Update, for each active
    /// MonoBehaviour; the pressed and released keys and buttons last one frame.
    /// </summary>
    public static class FrameLoop
    {
        public static void RunFrame()
        {
            MonoBehaviour[] behaviours = Object.s_live.OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToArray();
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.m_started || mb == null || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                mb.SendMessage("Start");
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb != null && mb.isActiveAndEnabled) mb.SendMessage("Update");
            }
            Input.EndFrame();
        }
    }
}
