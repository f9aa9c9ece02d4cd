// Stand-in for the Unity engine (UnityEngine physics module): Physics queries answered from the scene's colliders, and trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        const float Infinity = float.PositiveInfinity;

        public static bool queriesHitTriggers { get; set; } = true;

        // ---- candidates ----
        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q) =>
            c.IsLive && (layerMask & (1 << c.gameObject.layer)) != 0 &&
            (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        static IEnumerable<(Collider c, Shape s)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (Passes(c, layerMask, q) && c.TryGetShape(out Shape s)) yield return (c, s);
        }

        // Non-trigger colliders a CharacterController meets (not its own).
        internal static Collider[] Solids(CharacterController self) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.IsLive && !c.isTrigger && !c.transform.IsChildOf(self.transform)).ToArray();

        // ---- sweeps ----
        static List<RaycastHit> Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q, bool nearestOnly)
        {
            var hits = new List<RaycastHit>();
            D3 dir = ((D3)direction).Normalized;
            if (dir.Length < 0.5 || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            Shape.SweptBox(a, b, radius, dir, maxDistance, out D3 lo, out D3 hi);
            foreach (var (c, s) in Candidates(layerMask, q))
            {
                if (!s.AabbMeets(lo, hi)) continue;
                // A sweep that starts touching a collider does not report it.
                if (s.Cast(a, b, radius, dir, maxDistance, out double t, out D3 p, out D3 n) != 1) continue;
                var hit = new RaycastHit(c, p.V, n.V, (float)t);
                if (!nearestOnly) hits.Add(hit);
                else if (hits.Count == 0) hits.Add(hit);
                else if (hit.distance < hits[0].distance) hits[0] = hit;
            }
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // ---- Raycast ----
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, true), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- SphereCast / CapsuleCast ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).Count > 0;

        // ---- overlaps ----
        static List<Collider> Overlap(Shape probe, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).Where(e => e.s.Overlaps(probe)).Select(e => e.c).ToList();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        // ---- triggers ----
        // An unordered pair of colliders, by reference.
        readonly struct Pair : IEquatable<Pair>
        {
            public readonly Collider A, B;
            public Pair(Collider a, Collider b) { A = a; B = b; }
            public bool Equals(Pair o) =>
                ReferenceEquals(A, o.A) && ReferenceEquals(B, o.B) || ReferenceEquals(A, o.B) && ReferenceEquals(B, o.A);
            public override bool Equals(object o) => o is Pair p && Equals(p);
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(A) ^ RuntimeHelpers.GetHashCode(B);
        }

        static HashSet<Pair> s_touching = new HashSet<Pair>();

        static bool Detects(Collider c) => c.attachedRigidbody is Rigidbody rb ? rb.detectCollisions : !(c is CharacterController cc) || cc.detectCollisions;

        // Stand-in only: the trigger pass the frame loop runs after each fixed step. Sends OnTriggerEnter,
        // OnTriggerStay and OnTriggerExit to the scripts of both colliders (and of their Rigidbody's object)
        // for every pair where at least one collider is a trigger. A pair that ends because a collider was
        // disabled, deactivated or destroyed ends without OnTriggerExit, as in the engine.
        public static void StepTriggers()
        {
            var live = new List<(Collider c, Shape s, D3 min, D3 max, Rigidbody rb)>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.IsLive && Detects(c) && c.TryGetShape(out Shape s))
                {
                    s.Aabb(out D3 min, out D3 max);
                    live.Add((c, s, min, max, c.attachedRigidbody));
                }
            var now = new HashSet<Pair>();
            // Layers play no part in which pairs are tested, whereas Unity skips pairs whose
            // layers are set not to collide.
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    var a = live[i]; var b = live[j];
                    // Unity sends trigger messages only when one collider of the pair has a
                    // Rigidbody or is a CharacterController; here any pair with a trigger counts,
                    // two static colliders included.
                    if (!a.c.isTrigger && !b.c.isTrigger) continue;
                    if (ReferenceEquals(a.c.gameObject, b.c.gameObject) || a.rb != null && ReferenceEquals(a.rb, b.rb)) continue;
                    if (a.max.x < b.min.x || b.max.x < a.min.x || a.max.y < b.min.y || b.max.y < a.min.y ||
                        a.max.z < b.min.z || b.max.z < a.min.z) continue;
                    if (!a.s.Overlaps(b.s)) continue;
                    now.Add(new Pair(a.c, b.c));
                }
            HashSet<Pair> before = s_touching;
            s_touching = now;
            foreach (Pair p in before)
                if (!now.Contains(p) && p.A.IsLive && p.B.IsLive) Message(p, "OnTriggerExit");
            foreach (Pair p in now)
                Message(p, before.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
        }

        static void Message(Pair p, string message)
        {
            Send(p.A, message, p.B);
            Send(p.B, message, p.A);
        }

        // Trigger messages reach every script of the object, disabled ones too, as in the engine.
        static void Send(Collider self, string message, Collider other)
        {
            if (self == null || other == null) return;
            GameObject go = self.gameObject;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                if (mb != null) Lifecycle.Send(mb, message, other, false);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.gameObject, go))
                foreach (MonoBehaviour mb in rb.gameObject.GetComponents<MonoBehaviour>())
                    if (mb != null) Lifecycle.Send(mb, message, other, false);
        }
    }
}
