// Stand-in for the Unity engine (UnityEngine physics module): colliders, Rigidbody, CharacterController and hit data.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, CollidedSides = 1, Above = 2, CollidedAbove = 2, Below = 4, CollidedBelow = 4 }

    public partial struct RaycastHit
    {
        Collider m_Collider;
        public RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; this.point = point; this.normal = normal; this.distance = distance;
        }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The collider's solid in world space; false when it has none (e.g. a MeshCollider without a mesh).
        internal virtual bool TryGetShape(out Shape shape) { shape = default; return false; }

        // Enabled, on an active scene object.
        internal bool IsLive => this != null && enabled && gameObject != null && gameObject.activeInHierarchy && !gameObject.IsAsset;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>
        /// Here a collider that is disabled or sits on an inactive object still gives its shape's
        /// bounds, whereas Unity gives an empty box for one.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (!TryGetShape(out Shape s)) return new Bounds(transform.position, Vector3.zero);
                s.Aabb(out D3 min, out D3 max);
                return new Bounds(((min + max) * 0.5).V, (max - min).V);
            }
        }

        public Vector3 ClosestPoint(Vector3 position) =>
            TryGetShape(out Shape s) ? s.Closest(position).V : position;

        // A ray against this collider alone (triggers included); a ray starting inside reports nothing.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!TryGetShape(out Shape s)) return false;
            D3 o = ray.origin, dir = ((D3)ray.direction).Normalized;
            if (dir.Length < 0.5 || s.Cast(o, o, 0, dir, maxDistance, out double t, out D3 p, out D3 n) != 1) return false;
            hitInfo = new RaycastHit(this, p.V, n.V, (float)t);
            return true;
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        // A capsule shape around local centre along a world axis (0 x, 1 y, 2 z of the transform).
        internal Shape CapsuleShape(Vector3 center, float radius, float height, int direction, bool worldUp)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float along = direction == 0 ? Math.Abs(s.x) : direction == 2 ? Math.Abs(s.z) : Math.Abs(s.y);
            float across = direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            Vector3 local = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            D3 axis = worldUp ? (D3)Vector3.up : ((D3)(t.rotation * local)).Normalized;
            double r = radius * across;
            double half = Math.Max(height * along * 0.5, r) - r;
            D3 c = t.TransformPoint(center);
            return Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(out Shape shape)
        {
            shape = BoxShape(this, center, size);
            return true;
        }

        internal static Shape BoxShape(Component c, Vector3 center, Vector3 size)
        {
            Transform t = c.transform;
            Vector3 s = t.lossyScale;
            Quaternion q = t.rotation;
            return Shape.Box(t.TransformPoint(center), q * Vector3.right, q * Vector3.up, q * Vector3.forward,
                new D3(Math.Abs(size.x * s.x) * 0.5, Math.Abs(size.y * s.y) * 0.5, Math.Abs(size.z * s.z) * 0.5));
        }
    }

    // A primitive sphere's collider: radius 0.5 about the object's origin, scaled by its largest axis.
    public partial class SphereCollider : Collider
    {
        internal override bool TryGetShape(out Shape shape)
        {
            Vector3 s = transform.lossyScale;
            D3 c = transform.position;
            shape = Shape.Capsule(c, c, 0.5f * MaxAbs(MaxAbs(s.x, s.y), s.z));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(out Shape shape)
        {
            shape = CapsuleShape(center, radius, height, direction, false);
            return true;
        }
    }

    // Plain state: no dynamics are simulated.
    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    // An upright capsule moved by Move, which stops at and slides along non-trigger colliders.
    public partial class CharacterController : Collider
    {
        const float Skin = 0.001f;
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override bool TryGetShape(out Shape shape)
        {
            shape = CapsuleShape(center, radius, height, 1, true);
            return true;
        }

        /// <summary>
        /// Unity's controller also climbs steps up to a step offset, refuses slopes beyond a slope
        /// limit and sends OnControllerColliderHit to scripts for each contact; this one does none
        /// of these.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive)
            {
                Debug.LogWarning("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            TryGetShape(out Shape self);
            // Layers play no part in what the controller meets, whereas Unity skips colliders on
            // layers that are set not to collide with the controller's layer.
            Collider[] others = Physics.Solids(this);
            CollisionFlags flags = CollisionFlags.None;
            D3 start = transform.position, moved = default, remaining = motion;
            for (int pass = 0; pass < 4; pass++)
            {
                double len = remaining.Length;
                if (len < 1e-7) break;
                D3 dir = remaining / len;
                double best = len;
                D3 bestNormal = default;
                bool hit = false;
                Shape.SweptBox(self.A + moved, self.B + moved, self.R, dir, len + Skin, out D3 lo, out D3 hi);
                foreach (Collider other in others)
                {
                    if (!other.TryGetShape(out Shape s) || !s.AabbMeets(lo, hi)) continue;
                    int r = s.Cast(self.A + moved, self.B + moved, self.R, dir, len + Skin, out double t, out _, out D3 n);
                    if (r == 0 || r == -1 && D3.Dot(n, dir) > -1e-4) continue;
                    if (r == -1) t = 0;
                    if (!hit || t - Skin < best) { best = Math.Max(0, t - Skin); bestNormal = n; hit = true; }
                }
                moved = moved + dir * best;
                if (!hit) break;
                flags |= bestNormal.y > 0.5 ? CollisionFlags.Below : bestNormal.y < -0.5 ? CollisionFlags.Above : CollisionFlags.Sides;
                remaining = dir * (len - best);
                double into = D3.Dot(remaining, bestNormal);
                if (into < 0) remaining = remaining - bestNormal * into;
            }
            transform.position = (start + moved).V;
            float dt = Time.deltaTime;
            velocity = dt > 0 ? moved.V / dt : Vector3.zero;
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }
}
