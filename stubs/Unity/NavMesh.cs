// Stand-in for the Unity engine (UnityEngine.AI module): NavMesh on top of the scene's floor colliders, straight-line paths, NavMeshAgent.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public partial class NavMeshPath
    {
        Vector3[] m_corners = new Vector3[0];
        public Vector3[] corners { get => (Vector3[])m_corners.Clone(); internal set => m_corners = value; }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { m_corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    // The walkable surface is the top (by bounds) of every enabled, non-trigger collider of the scene
    // that moves on its own neither by a Rigidbody, nor as a CharacterController's or NavMeshAgent's
    // object (players, enemies): the static floors.
    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        // How far from a surface a point may be and still count as on the NavMesh.
        internal const float OnMeshTolerance = 1f;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (areaMask == 0) return false;
            float best = float.PositiveInfinity;
            Vector3 found = default;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.IsLive || c.isTrigger || c.attachedRigidbody != null || c.GetComponentInParent<CharacterController>() != null
                    || c.GetComponentInParent<NavMeshAgent>() != null) continue;
                Bounds b = c.bounds;
                Vector3 min = b.min, max = b.max;
                Vector3 p = new Vector3(Math.Clamp(sourcePosition.x, min.x, max.x), max.y, Math.Clamp(sourcePosition.z, min.z, max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d < best) { best = d; found = p; }
            }
            if (!(best <= maxDistance)) return false;
            hit = new NavMeshHit { position = found, normal = Vector3.up, distance = best, mask = 1, hit = true };
            return true;
        }

        // The path is the straight line between the two ends, each put on the NavMesh; a target off the
        // NavMesh gives a partial path to the nearest point of it.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out NavMeshHit from, OnMeshTolerance, areaMask)) return false;
            if (SamplePosition(targetPosition, out NavMeshHit to, OnMeshTolerance, areaMask))
                path.status = NavMeshPathStatus.PathComplete;
            else if (SamplePosition(targetPosition, out to, float.PositiveInfinity, areaMask))
                path.status = NavMeshPathStatus.PathPartial;
            else return false;
            path.corners = new[] { from.position, to.position };
            return true;
        }
    }

    // Walks straight towards its destination at speed each frame.
    public partial class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }

        public bool isOnNavMesh =>
            isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, NavMesh.OnMeshTolerance, areaMask);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, float.PositiveInfinity, areaMask)) return false;
            destination = hit.position;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, NavMesh.OnMeshTolerance, areaMask)) return false;
            transform.position = hit.position;
            ResetPath();
            return true;
        }

        private void Update()
        {
            if (!hasPath || isStopped || !updatePosition) { velocity = Vector3.zero; return; }
            Vector3 to = destination - transform.position;
            float dist = to.magnitude, step = speed * Time.deltaTime;
            if (dist <= Math.Max(stoppingDistance, 0.001f) || step <= 0f) { velocity = Vector3.zero; return; }
            Vector3 move = to * Math.Min(1f, step / dist);
            transform.position += move;
            velocity = Time.deltaTime > 0f ? move / Time.deltaTime : Vector3.zero;
            if (updateRotation && (move.x != 0f || move.z != 0f))
                transform.rotation = Quaternion.LookRotation(new Vector3(move.x, 0f, move.z));
        }
    }
}
