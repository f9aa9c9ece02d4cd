// Stand-in for the Unity engine (UnityEngine core): coroutines, yield instructions and Invoke, driven by Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame, m_waitFixedStep;
        internal float m_waitUntil;
        internal bool m_waitInEndPhase;
        internal bool m_done;
        Coroutine() { }
        internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName)
        {
            m_owner = owner;
            m_root = root;
            m_methodName = methodName;
            m_stack.Push(root);
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    // An IEnumerator that keeps the coroutine waiting while keepWaiting is true.
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_waitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                // Time.realtimeSinceStartup advances only by Engine.FrameTime on each Engine.Step
                // in this stub, not by wall-clock time as in Unity, so this wait is counted in
                // simulated frames.
                if (m_waitUntil < 0f) m_waitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_waitUntil;
                if (!wait) m_waitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_waitUntil = -1f; }
    }

    // Base of asynchronous operations (e.g. web requests): a coroutine that yields one waits while !isDone.
    public partial class AsyncOperation : YieldInstruction
    {
        internal bool m_isDone;
        public virtual bool isDone => m_isDone;
    }

    internal static class Scheduler
    {
        static readonly List<Coroutine> s_running = new List<Coroutine>();
        sealed class Pending { public MonoBehaviour Owner; public string Method; public float At; public float Rate; public int Frame; }
        static readonly List<Pending> s_invokes = new List<Pending>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner || !owner.gameObject.activeInHierarchy || owner.gameObject.IsAsset)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner?.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine, methodName);
            s_running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine c in s_running.Where(c => ReferenceEquals(c.m_owner, owner) && match(c)).ToList()) Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.m_done = true;
            c.m_stack.Clear();
            s_running.Remove(c);
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        static void Advance(Coroutine c)
        {
            while (!c.m_done)
            {
                IEnumerator top = c.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.m_done) return;
                if (!moved)
                {
                    c.m_stack.Pop();
                    if (c.m_stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is Coroutine))
                {
                    c.m_stack.Push(nested);
                    continue;
                }
                c.m_wait = y;
                c.m_waitFrame = Time.frameCount;
                c.m_waitFixedStep = Engine.s_fixedSteps;
                c.m_waitInEndPhase = Engine.s_phase == Engine.Phase.EndOfFrame;
                if (y is WaitForSeconds w) c.m_waitUntil = Time.time + w.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine c, Engine.Phase phase)
        {
            switch (c.m_wait)
            {
                case WaitForEndOfFrame _:
                    return phase == Engine.Phase.EndOfFrame && (Time.frameCount > c.m_waitFrame || !c.m_waitInEndPhase);
                case WaitForFixedUpdate _:
                    return phase == Engine.Phase.Fixed && Engine.s_fixedSteps > c.m_waitFixedStep;
            }
            if (phase != Engine.Phase.Coroutines || Time.frameCount <= c.m_waitFrame) return false;
            switch (c.m_wait)
            {
                case WaitForSeconds _: return Time.time >= c.m_waitUntil - 1e-5f;
                case Coroutine other: return other.m_done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void Resume(Engine.Phase phase)
        {
            foreach (Coroutine c in s_running.ToList())
            {
                if (c.m_done) continue;
                if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                if (Ready(c, phase)) Advance(c);
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            s_invokes.Add(new Pending { Owner = owner, Method = method, At = Time.time + time, Rate = rate, Frame = Time.frameCount });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_invokes.RemoveAll(p => ReferenceEquals(p.Owner, owner) && (method == null || p.Method == method));

        internal static void RunInvokes()
        {
            foreach (Pending p in s_invokes.ToList())
            {
                if (!s_invokes.Contains(p)) continue;
                if (!p.Owner) { s_invokes.Remove(p); continue; }
                if (Time.frameCount <= p.Frame || Time.time < p.At - 1e-5f || !p.Owner.gameObject.activeInHierarchy) continue;
                if (p.Rate > 0f) { p.At += p.Rate; p.Frame = Time.frameCount; }
                else s_invokes.Remove(p);
                MethodInfo m = Lifecycle.FindMethod(p.Owner.GetType(), p.Method, 0);
                if (m == null) Debug.LogError($"Trying to Invoke method: {p.Owner.GetType().Name}.{p.Method} couldn't be called.");
                else Lifecycle.Invoke(m, p.Owner, null);
            }
        }
    }
}
