// Stand-in for the Unity engine (UnityEngine core): the frame loop (Engine.Step), script messages, Time, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: the single entry that advances the engine's clock by frames.
    public static partial class Engine
    {
        public const float FrameTime = 1f / 60f;

        internal enum Phase { Idle, Start, Fixed, Update, Coroutines, LateUpdate, EndOfFrame, Destroy }
        internal static Phase s_phase = Phase.Idle;
        internal static int s_fixedSteps;
        static double s_fixedClock;
        static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();
        static MethodInfo s_stepTriggers;
        static bool s_stepTriggersLooked;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        static void Frame()
        {
            // Each frame advances the clock by exactly FrameTime (1/60 s), while Unity measures
            // the real time between frames.
            Time.Advance(FrameTime);

            s_phase = Phase.Start;
            foreach (Behaviour b in Behaviours())
            {
                if (b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                object result = Lifecycle.Call(b, "Start");
                if (result is IEnumerator routine && b is MonoBehaviour mb && mb.isActiveAndEnabled)
                    mb.StartCoroutine(routine);
            }

            s_phase = Phase.Fixed;
            // There is no cap on fixed steps per frame here, unlike Unity's Time.maximumDeltaTime.
            // With the defaults of 0.02 s steps and 1/60 s frames, a frame runs zero or one step:
            // frame 1 at 0.0167 s runs none, and frame 2 at 0.0333 s runs the step due at 0.02 s.
            while (s_fixedClock + Time.fixedDeltaTime <= Time.s_time + 1e-6)
            {
                s_fixedClock += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                Broadcast("FixedUpdate");
                StepTriggers();
                s_fixedSteps++;
                Scheduler.Resume(Phase.Fixed);
                Time.s_inFixed = false;
            }

            s_phase = Phase.Update;
            Broadcast("Update");
            s_phase = Phase.Coroutines;
            Scheduler.RunInvokes();
            Scheduler.Resume(Phase.Coroutines);
            s_phase = Phase.LateUpdate;
            Broadcast("LateUpdate");
            s_phase = Phase.EndOfFrame;
            Scheduler.Resume(Phase.EndOfFrame);

            s_phase = Phase.Destroy;
            // Queued destroys are carried out here, after WaitForEndOfFrame coroutines have
            // resumed, while Unity destroys objects before rendering, so before those coroutines
            // run.
            for (int guard = 0; guard < 16; guard++)
            {
                var due = s_destroyQueue.Where(e => e.at <= Time.time + 1e-6f).ToList();
                if (due.Count == 0) break;
                foreach (var e in due) s_destroyQueue.Remove(e);
                foreach (var e in due) if (e.obj) e.obj.DestroyNow();
            }
            s_phase = Phase.Idle;
        }

        static void StepTriggers()
        {
            // Physics owns the trigger pass; found by name so the core stands alone.
            if (!s_stepTriggersLooked)
            {
                s_stepTriggersLooked = true;
                s_stepTriggers = typeof(Engine).Assembly.GetType("UnityEngine.Physics")
                    ?.GetMethod("StepTriggers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            }
            if (s_stepTriggers == null) return;
            try { s_stepTriggers.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Live scene behaviours in execution order ([DefaultExecutionOrder], then creation).
        internal static List<Behaviour> Behaviours() =>
            Object.s_live.OfType<Behaviour>().Where(b => !b.m_destroyed)
                .OrderBy(b => Lifecycle.ExecutionOrder(b.GetType())).ThenBy(b => b.GetInstanceID()).ToList();

        static void Broadcast(string message)
        {
            foreach (Behaviour b in Behaviours())
                if (b.m_started && b.isActiveAndEnabled && Lifecycle.FindMethod(b.GetType(), message, 0) != null)
                    Lifecycle.Call(b, message);
        }

        internal static void QueueDestroy(Object obj, float at)
        {
            if (!s_destroyQueue.Any(e => ReferenceEquals(e.obj, obj) && e.at <= at)) s_destroyQueue.Add((obj, at));
        }

        // Stand-in only: like loading a new empty scene. Every scene GameObject is destroyed (OnDisable, OnDestroy),
        // except those marked DontDestroyOnLoad unless includeDontDestroyOnLoad; prefab assets and other assets stay.
        // The clock keeps running.
        public static void Reset() => Reset(false);
        public static void Reset(bool includeDontDestroyOnLoad)
        {
            foreach (GameObject go in Object.s_live.OfType<GameObject>().ToList())
            {
                if (go.m_destroyed || go.transform.parent != null || go.IsAsset) continue;
                if (go.m_dontDestroyOnLoad && !includeDontDestroyOnLoad) continue;
                go.DestroyNow();
            }
            s_destroyQueue.RemoveAll(e => !e.obj);
        }
    }

    public static partial class Time
    {
        internal static double s_time, s_unscaledTime, s_realtime;
        internal static bool s_inFixed;
        static float s_deltaTime, s_unscaledDeltaTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            s_unscaledDeltaTime = dt;
            // deltaTime is not scaled by any time scale here, unlike Unity's Time.timeScale, and
            // realtimeSinceStartup advances by the same simulated step rather than by wall-clock
            // time.
            s_deltaTime = dt;
            s_time += s_deltaTime;
            s_unscaledTime += dt;
            s_realtime += dt;
        }

        public static float time => (float)s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static double realtimeSinceStartupAsDouble => s_realtime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
    }

    public static partial class Debug
    {
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);

        static void Write(string level, object message)
        {
            // The loader forwards Unity's log to its own, as the "Unity Log" source.
            Console.WriteLine($"[Unity {level}] {message}");
            BepInEx.Logging.LogHistory.Add($"[{level}:Unity Log] {message}");
        }
    }

    // Messages found by reflection on public/private instance methods, inherited ones too (cached per type).
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            var key = (type, name, argc);
            if (s_methods.TryGetValue(key, out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.IsGenericMethodDefinition);
            s_methods[key] = m;
            return m;
        }

        internal static int ExecutionOrder(Type type)
        {
            if (!s_order.TryGetValue(type, out int order))
                s_order[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        internal static object Call(Object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            return m == null ? null : Invoke(m, target, null);
        }

        // Calls `name` with the argument if the method takes one, or without. True if a receiver was found.
        internal static bool Send(Object target, string name, object arg, bool allowNoArg)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 1);
            if (m != null && (arg == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)))
            {
                Invoke(m, target, new[] { arg });
                return true;
            }
            if (!allowNoArg && arg != null) return false;
            m = FindMethod(target.GetType(), name, 0);
            if (m == null) return false;
            Invoke(m, target, null);
            return true;
        }

        internal static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static Component Create(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException($"AddComponent: {type} is not a concrete Component type");
            return (Component)Activator.CreateInstance(type, true);
        }

        // Brings the messages of a GameObject's subtree (or of one component) in line with its active/enabled state:
        // Awake once when first active, OnEnable/OnDisable on changes; coroutines stop when the object goes inactive.
        internal static void Refresh(GameObject root, Component only = null)
        {
            foreach (GameObject go in only != null ? new[] { root } : root.SelfAndDescendants(true).ToArray())
            {
                if (go.m_destroyed) continue;
                foreach (Component c in only != null ? new[] { only } : go.AllComponents().ToArray())
                {
                    if (c.m_destroyed || !ReferenceEquals(c.gameObject, go)) continue;
                    bool live = go.activeInHierarchy && !go.IsAsset;
                    if (live && !c.m_awoken)
                    {
                        c.m_awoken = true;
                        Call(c, "Awake");
                        if (c.m_destroyed) continue;
                        live = go.activeInHierarchy && !go.IsAsset;
                    }
                    if (c is Behaviour b)
                    {
                        bool want = live && b.enabled;
                        if (want != b.m_enabledCalled)
                        {
                            b.m_enabledCalled = want;
                            Call(b, want ? "OnEnable" : "OnDisable");
                        }
                    }
                    if (!live && c is MonoBehaviour mb) Scheduler.Stop(mb, _ => true);
                }
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed || go.m_destroying) return;
            List<GameObject> all = go.SelfAndDescendants(true).ToList();
            foreach (GameObject g in all) g.m_destroying = true;
            List<Component> comps = all.SelectMany(g => g.AllComponents()).ToList();
            foreach (Component c in comps)
                if (c is Behaviour b && b.m_enabledCalled) { b.m_enabledCalled = false; Call(b, "OnDisable"); }
            foreach (Component c in comps)
            {
                if (c is MonoBehaviour mb) { Scheduler.Stop(mb, _ => true); Scheduler.CancelInvoke(mb, null); }
                if (c.m_awoken) Call(c, "OnDestroy");
            }
            go.transform.m_parent?.m_children.Remove(go.transform);
            go.transform.m_parent = null;
            foreach (Component c in comps) { c.m_destroyed = true; Object.s_live.Remove(c); }
            foreach (GameObject g in all) { g.m_destroyed = true; Object.s_live.Remove(g); }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_destroyed || c.m_destroying) return;
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead.");
                return;
            }
            c.m_destroying = true;
            if (c is Behaviour b && b.m_enabledCalled) { b.m_enabledCalled = false; Call(b, "OnDisable"); }
            if (c is MonoBehaviour mb) { Scheduler.Stop(mb, _ => true); Scheduler.CancelInvoke(mb, null); }
            if (c.m_awoken) Call(c, "OnDestroy");
            c.gameObject?.m_components.Remove(c);
            c.m_destroyed = true;
            Object.s_live.Remove(c);
        }
    }
}
