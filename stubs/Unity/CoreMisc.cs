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
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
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
        /// <summary>
        /// Always gives SampleScene in this stub, unlike Unity, which gives the name of the scene
        /// the struct refers to.
        /// </summary>
        public string name => "SampleScene";
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
