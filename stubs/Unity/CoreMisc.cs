// Stand-in for the Unity engine (UnityEngine core): Resources, scenes, attributes and the Animator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        // Live objects of the type, inactive ones and assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>(typeof(T));
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllOfType<Object>(type);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
        public float speed { get; set; } = 1f;
        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => m_bools[name] = value;
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name => "SampleScene";
        public bool IsValid() => true;
        public bool isLoaded => true;
        public int buildIndex => 0;
        public GameObject[] GetRootGameObjects() =>
            Object.s_live.OfType<GameObject>().Where(g => !g.m_destroyed && !g.IsAsset && g.transform.parent == null).ToArray();
    }

    public static partial class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public partial class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveListener(UnityAction call) => m_listeners.Remove(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (UnityAction a in m_listeners.ToArray()) a(); }
    }

    [Serializable]
    public partial class UnityEvent<T0>
    {
        [NonSerialized] readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_listeners.Remove(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in m_listeners.ToArray()) a(arg0); }
    }
}
