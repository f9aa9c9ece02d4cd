// Stand-in for the Unity engine (UnityEngine core): Object identity, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class Object
    {
        static int s_nextId = 1;
        // Every live object, in creation order.
        internal static readonly List<Object> s_live = new List<Object>();

        int m_id;
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;
        internal bool m_destroying;
        string m_name = "";

        public Object() { Register(); }

        internal void Register()
        {
            m_id = s_nextId++;
            s_live.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// IDs here count up from 1 in creation order, whereas Unity gives objects created at
        /// runtime negative IDs, so neither the sign nor the ordering carries over.
        /// </summary>
        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }
        public override int GetHashCode() => m_id;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, Time.time + Mathf.Max(0f, t));
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else target.m_dontDestroyOnLoad = true;
        }

        // ---- finding ----
        internal static bool IsInScene(Object o)
        {
            if (IsNull(o)) return false;
            if (o is GameObject g) return !g.IsAsset && g.activeInHierarchy;
            if (o is Component c) return !c.gameObject.IsAsset && c.gameObject.activeInHierarchy;
            return true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        /// <summary>
        /// Returns the earliest-created match because s_live keeps creation order. Unity makes no
        /// promise about which matching object is returned.
        /// </summary>
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            s_live.Where(o => type.IsInstanceOfType(o) && !IsNull(o) && (includeInactive ? !IsAssetObject(o) : IsInScene(o))).ToArray();

        internal static bool IsAssetObject(Object o) =>
            o is GameObject g ? g.IsAsset : o is Component c && c.gameObject.IsAsset;

        internal static T[] AllOfType<T>(Type type) => s_live.Where(o => type.IsInstanceOfType(o) && !IsNull(o)).Cast<T>().ToArray();

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, null, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloner.Clone(original, parent, position, rotation);
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        // A prefab asset (e.g. loaded from an AssetBundle): in no scene, gets no messages.
        internal bool m_isAsset;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.Attach(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Stand-in only: a GameObject that stands for a prefab asset (not in the scene; Instantiate gives a live copy).
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go.m_isAsset = true;
            return go;
        }

        internal bool IsAsset
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.parent)
                    if (t.gameObject.m_isAsset) return true;
                return false;
            }
        }

        public Transform transform => m_transform;
        internal void ReplaceTransform(Transform t) => m_transform = t;

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Lifecycle.Refresh(this);
        }

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag not
        /// defined in the Tag Manager is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        /// <summary>
        /// Any int is stored in this stub, unlike Unity, which accepts only layers 0 to 31 and logs
        /// an error otherwise.
        /// </summary>
        public int layer { get; set; }


        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                    return Transform.Upgrade(this);
                return m_transform;
            }
            var c = Lifecycle.Create(componentType);
            c.Attach(this);
            Lifecycle.Refresh(this, c);
            return c;
        }

        internal IEnumerable<Component> AllComponents()
        {
            yield return m_transform;
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed) yield return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => AllComponents().FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => AllComponents().OfType<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            for (int i = 0; i < m_transform.childCount; i++)
                foreach (GameObject g in m_transform.GetChild(i).gameObject.SelfAndDescendants(includeInactive))
                    yield return g;
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.AllComponents()).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.AllComponents()).OfType<T>().ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive) =>
            SelfAndAncestors(includeInactive).SelectMany(g => g.AllComponents()).FirstOrDefault(type.IsInstanceOfType);

        // ---- static finding ----
        static IEnumerable<GameObject> SceneObjects() => s_live.OfType<GameObject>().Where(g => !g.m_destroyed && !g.IsAsset && g.activeInHierarchy);
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split('/');
                foreach (GameObject root in SceneObjects().Where(g => g.transform.parent == null && g.name == parts[0]))
                {
                    Transform t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return SceneObjects().FirstOrDefault(g => g.name == name);
        }
        public static GameObject[] FindGameObjectsWithTag(string tag) => SceneObjects().Where(g => g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Renderer and collider types belong to other stand-in files; found by name so this file stands alone.
            AddByName(go, "UnityEngine.MeshFilter");
            AddByName(go, "UnityEngine.MeshRenderer");
            string collider = type switch
            {
                PrimitiveType.Sphere => "UnityEngine.SphereCollider",
                PrimitiveType.Capsule or PrimitiveType.Cylinder => "UnityEngine.CapsuleCollider",
                PrimitiveType.Cube => "UnityEngine.BoxCollider",
                _ => "UnityEngine.MeshCollider",
            };
            AddByName(go, collider);
            return go;
        }
        static void AddByName(GameObject go, string typeName)
        {
            Type t = typeof(GameObject).Assembly.GetType(typeName);
            // If the named type is not in the assembly, the component is silently left off,
            // whereas Unity's primitives always carry a MeshFilter, a MeshRenderer and a collider.
            if (t != null && typeof(Component).IsAssignableFrom(t)) go.AddComponent(t);
        }

        internal override void DestroyNow() => Lifecycle.DestroyGameObject(this);
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        internal virtual void Attach(GameObject go)
        {
            m_gameObject = go;
            if (!(this is Transform)) go.m_components.Add(this);
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow() => Lifecycle.DestroyComponent(this);
    }

    public partial class Behaviour : Component
    {
        bool m_enabled = true;
        // Lifecycle state (stand-in bookkeeping).
        internal bool m_enabledCalled, m_started;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null) Lifecycle.Refresh(m_gameObject, this);
            }
        }
        internal void SetEnabledSilently(bool value) => m_enabled = value;
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_gameObject.IsAsset;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Scheduler.Start(this, routine, null);
        public void StopAllCoroutines() => Scheduler.Stop(this, c => true);

        public void Invoke(string methodName, float time) => Scheduler.AddInvoke(this, methodName, time, -1f);
        public void CancelInvoke() => Scheduler.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Scheduler.CancelInvoke(this, methodName);
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }
}
