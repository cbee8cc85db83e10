// Stand-in for the Unity engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Resources. Destroyed objects compare == null; Destroy is deferred to the end of
// the frame (EngineLoop); AddComponent runs Awake; Unity messages are called by name through reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        /// <summary>Every live object, in creation order (for the Find functions and EngineLoop.Reset).</summary>
        internal static readonly List<Object> s_All = new List<Object>();
        internal static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static int s_NextId;

        private int m_InstanceID;
        internal bool m_Destroyed;
        internal string m_Name = "";

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            m_InstanceID = ++s_NextId;
            m_Destroyed = false;
            s_All.Add(this);
        }

        /// <summary>A component's name is its GameObject's name, as in Unity.</summary>
        public string name
        {
            get { var c = this as Component; return (object)c != null && (object)c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name; }
            set { var c = this as Component; if ((object)c != null && (object)c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }

        internal static bool IsAlive(Object o) { return (object)o != null && !o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            if ((object)x == null) return !IsAlive(y);
            if ((object)y == null) return !IsAlive(x);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !IsAlive(this); }

        public override int GetHashCode() { return m_InstanceID; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Deferred: the object is destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsAlive(obj)) s_DestroyQueue.Add(obj);
        }

        internal static readonly HashSet<GameObject> s_Persistent = new HashSet<GameObject>();

        /// <summary>The object survives EngineLoop.Reset, as Unity keeps it across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if ((object)go != null) s_Persistent.Add(go);
        }

        internal static bool IsPersistent(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if ((object)go == null) return false;
            var t = go.transform;
            while ((object)t.parent != null) t = t.parent;
            return s_Persistent.Contains(t.gameObject);
        }

        internal static void ProcessDestroys()
        {
            while (s_DestroyQueue.Count > 0)
            {
                var batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            s_All.Remove(this);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return (GameObject)Cloner.Clone(original, null, true, position, rotation);
        }

        /// <summary>Scene objects of type T; inactive ones only with FindObjectsInactive.Include. Like assets,
        /// objects under a GameObject with HideFlags.DontSave (e.g. a prefab root) are left out.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, so results always come in creation order. Unity, given
            // FindObjectsSortMode.InstanceID, sorts them by instance ID.
            return Find<T>(findObjectsInactive == FindObjectsInactive.Include, false);
        }

        internal static T[] Find<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var list = new List<T>();
            foreach (var o in s_All.ToArray())
            {
                if (!(o is T t) || o.m_Destroyed) continue;
                var go = o as GameObject ?? (o as Component)?.m_GameObject;
                if (!includeInactive && (object)go != null && !go.activeInHierarchy) continue;
                if (!includeAssets && (object)go != null && go.IsDontSave()) continue;
                list.Add(t);
            }
            return list.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of type T, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Find<T>(true, true);
        }
    }

    public class ScriptableObject : Object
    {
    }

    /// <summary>Components named here are added first by AddComponent, as in Unity.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_Active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        /// <summary>typeof(RectTransform) among the components makes the transform a RectTransform.</summary>
        public GameObject(string name, params Type[] components)
        {
            m_Name = name;
            m_Transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }

        /// <summary>
        /// Any int is kept here. Unity accepts only layers 0 to 31 and logs an error for any other
        /// value.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf { get { return m_Active; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_Active) return false;
                return true;
            }
        }

        internal bool IsDontSave()
        {
            for (var t = m_Transform; (object)t != null; t = t.m_Parent)
                if ((t.m_GameObject.hideFlags & HideFlags.DontSave) != 0) return true;
            return false;
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        /// <summary>Awake/OnEnable or OnDisable on the behaviours whose activeInHierarchy just changed.</summary>
        internal void Propagate(bool nowActive)
        {
            foreach (var c in m_Components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if ((object)mb == null || mb.m_Destroyed) continue;
                if (nowActive) mb.Wake();
                else if (mb.m_Awoken && mb.enabled) mb.Call("OnDisable");
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_Active) child.m_GameObject.Propagate(nowActive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The primitive's mesh here holds no vertices or triangles, only the primitive type's
            // name.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Every type but Sphere gets a BoxCollider here. Unity gives Capsule and Cylinder a
            // CapsuleCollider, and Plane and Quad a MeshCollider.
            go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(BoxCollider));
            return go;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (!(m_Transform is RectTransform)) Transform.MakeRect(this);
                return m_Transform;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_Transform;
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            var mb = c as MonoBehaviour;
            if ((object)mb != null)
            {
                MonoBehaviour.s_Behaviours.Add(mb);
                if (activeInHierarchy) mb.Wake();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        /// <summary>By type name (simple or full), as the game's code looks up a component it does not reference.</summary>
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components)
                if (c is T t && !c.m_Destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>This object and its descendants, depth first; inactive ones only with includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.m_Transform.m_Children)
                if (includeInactive || child.m_GameObject.m_Active) Collect(child.m_GameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive GameObjects in the chain are searched too. Unity's parameterless
            // GetComponentInParent skips components on inactive GameObjects.
            for (var t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>Destroys the children, then the components (OnDisable/OnDestroy), then the object.</summary>
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            bool active = activeInHierarchy;
            for (int i = m_Components.Count - 1; i >= 1; i--) m_Components[i].DestroyComponent(active);
            m_Transform.Attach(null);
            m_Transform.DestroyBase();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject?.m_Transform; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }

        internal void DestroyBase() { base.DestroyNow(); }

        /// <summary>A Transform goes only with its GameObject.</summary>
        internal override void DestroyNow()
        {
            // A Transform is left alive without a word here. Unity also refuses to destroy it, but
            // it logs an error pointing to the GameObject.
            if (m_Destroyed || this is Transform) return;
            DestroyComponent(m_GameObject.activeInHierarchy);
        }

        internal virtual void DestroyComponent(bool active)
        {
            if (m_Destroyed) return;
            var mb = this as MonoBehaviour;
            if ((object)mb != null && mb.m_Awoken)
            {
                if (active && mb.enabled) mb.Call("OnDisable");
                mb.Call("OnDestroy");
            }
            if ((object)mb != null) MonoBehaviour.s_Behaviours.Remove(mb);
            m_GameObject.m_Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                var mb = this as MonoBehaviour;
                if ((object)mb != null && mb.m_Awoken && !m_Destroyed && m_GameObject.activeInHierarchy)
                    mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Every live behaviour, in the order added (the frame loop's order).</summary>
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_Awoken;
        internal bool m_Started;

        /// <summary>Awake once, when the object is first active; then OnEnable when enabled.</summary>
        internal void Wake()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Call("Awake");
                if (m_Destroyed) return;
            }
            if (enabled) Call("OnEnable");
        }

        /// <summary>Calls the parameterless message method of that name, private or public, the most derived one.</summary>
        internal void Call(string message)
        {
            var type = GetType();
            MethodInfo m;
            if (!s_Messages.TryGetValue((type, message), out m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown by a message and goes on.
                Console.Error.WriteLine(e.InnerException);
            }
        }

        internal bool Runs { get { return !m_Destroyed && m_Awoken && enabled && m_GameObject.activeInHierarchy; } }
    }
}
