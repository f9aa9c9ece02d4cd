/*
 * Provides solo-host sandbox tools. There is a single dummy target built from a baked copy of the
 * local player's suit, which can sway side to side. It can launch a mine toward the player from
 * the dummy or from a point ahead. It can also cycle a forced parry mode and report identity
 * status. Each action requires Solo: a listening server with exactly one connected client, outside
 * ship phase. TestingDummy clears itself on any frame where Solo is false, so the sandbox tears
 * down when the session stops qualifying.
 */
using Unity.Netcode;
using UnityEngine;

namespace LorsaLio;

/// <summary>
/// Server-authored sandbox state.
/// </summary>
public static class TestingTargetApi
{
    /// <summary>
    /// Dummy ids count down from ulong.MaxValue - 1, keeping ulong.MaxValue as the no-target value
    /// returned by TargetId and used by IncomingMine.
    /// </summary>
    private static ulong nextId = ulong.MaxValue - 1;
    internal static TestingDummy Active;
    private static float nextShot;

    /// <summary>
    /// Uses Unity's object truth test, so a destroyed dummy reads as absent.
    /// </summary>
    internal static ulong TargetId => Active ? Active.Id : ulong.MaxValue;
    internal static bool Solo => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening &&
        NetworkManager.Singleton.IsServer && NetworkManager.Singleton.ConnectedClientsIds.Count == 1 &&
        StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
    /// <summary>
    /// Matches any collider in the active dummy's hierarchy.
    /// </summary>
    internal static bool IsTarget(Collider collider) => Solo && Active != null && collider != null &&
        collider.GetComponentInParent<TestingDummy>() == Active;
    internal static bool Point(out Vector3 point)
    {
        // The aim point is 1.5 m above the dummy's origin, or zero when there is no target.
        point = Solo && Active != null ? Active.transform.position + Vector3.up * 1.5f : Vector3.zero;
        return Solo && Active != null;
    }

    public static string IdentityStatus()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        return "Steam: " + (GameNetworkManager.Instance != null && !GameNetworkManager.Instance.disableSteam ? "enabled" : "disabled") +
            "\nDetected ID: " + (player != null ? player.playerSteamId.ToString() : "not available") +
            "\nBriviniaCheats: " + (BriviniaCheats.Allowed(player) ? "AUTHORIZED" : "NOT AUTHORIZED");
    }

    public static string CycleParry()
    {
        if (!Solo) return "Forced parry is solo testing only.";
        // Wraps through 0 to 3. For example, from 3, it returns to 0, "Automatic timing".
        ParrySystem.TestMode = (ParrySystem.TestMode + 1) % 4;
        string[] names = ["Automatic timing", "Normal (forced)", "Shield (forced)", "Win (forced)"];
        return "Parry: " + names[ParrySystem.TestMode];
    }

    public static string IncomingMine()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (!Solo || !BriviniaCheats.Allowed(player)) return "Solo authorized Steam host required.";
        // The 2-second cooldown runs on unscaled time. It is set before the path check, so a
        // blocked attempt also starts the wait.
        if (Time.unscaledTime < nextShot) return "Wait before sending another mine.";
        nextShot = Time.unscaledTime + 2f;

        // The source is 8 m ahead of a point 0.25 m below the camera. A dummy farther than 4 m
        // replaces it, and its id becomes the return target.
        var eye = player.gameplayCamera.transform.position - Vector3.up * 0.25f;
        var incomingPoint = eye + player.gameplayCamera.transform.forward * 8f;
        var target = ulong.MaxValue;
        if (Point(out var incomingTarget) && Vector3.Distance(incomingTarget, eye) > 4f)
        {
            incomingPoint = incomingTarget;
            target = TargetId;
        }
        // The Linecast detects any blockage. The Raycast then finds the first hit, so the path
        // still counts as clear when that hit is the dummy itself.
        if (Physics.Linecast(eye, incomingPoint,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) &&
            Physics.Raycast(eye, (incomingPoint - eye).normalized, out var obstruction,
                Vector3.Distance(incomingPoint, eye),
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) &&
            !IsTarget(obstruction.collider))
            return "Clear the path between you and the source.";

        var incoming = Object.Instantiate(Plugin.customMinePrefab, incomingPoint, Quaternion.identity);
        incoming.GetComponent<Unity.Netcode.NetworkObject>().Spawn(false);
        var mine = incoming.GetComponent<Behaviours.CustomMine>();
        var direction = (eye - incomingPoint).normalized;
        // The launch origin is moved 0.65 m toward the player, off the spawn point.
        incomingPoint += direction * 0.65f;
        ThrowRunner.Instance.StartCoroutine(LaunchIncoming(mine, incomingPoint, direction, player.actualClientId, target));
        return "Incoming mine. Hold Mouse4; F10 changes forced result.";
    }

    /// <summary>
    /// Waits one frame after spawning, then rechecks solo mode and authorization. If either fails,
    /// the mine is cleaned up instead of launched.
    /// </summary>
    private static System.Collections.IEnumerator LaunchIncoming(Behaviours.CustomMine mine, Vector3 origin, Vector3 direction,
        ulong player, ulong returnTo)
    {
        yield return null;
        if (mine == null) yield break;
        if (!Solo || !BriviniaCheats.Allowed(Tp2Mine.Player(player)))
        {
            mine.Cleanup();
            yield break;
        }
        mine.SetTestingVariant(1);
        mine.Launch(origin, direction, ulong.MaxValue);
        mine.Incoming(player, returnTo);
    }

    public static void Clear()
    {
        // Deactivates first because Destroy is deferred to the end of the frame. This makes the
        // dummy stop colliding immediately.
        if (Active) { Active.gameObject.SetActive(false); Object.Destroy(Active.gameObject); }
        Active = null;
    }

    /// <summary>
    /// Replaces any existing dummy. The root capsule is 1.8 m tall, with its base at the root's
    /// origin.
    /// </summary>
    public static bool Create(Vector3 point, Quaternion rotation)
    {
        if (!Solo) return false;
        Clear();
        var root = new GameObject("BriviniaTest.Dummy");
        root.transform.SetPositionAndRotation(point, rotation);
        Active = root.AddComponent<TestingDummy>();
        Active.Id = nextId--;
        Active.Home = point;
        Active.Facing = rotation;
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        capsule.center = Vector3.up * 0.9f;

        var model = GameNetworkManager.Instance?.localPlayerController?.thisPlayerModel;
        if (model != null && model.sharedMesh != null)
        {
            var mesh = new Mesh { name = "BriviniaTest.BakedSuit" };
            model.BakeMesh(mesh);
            Active.Mesh = mesh;
            // Combines the skinned model's transform with the player root's inverse, so baked
            // vertices land in the player's local space.
            var transform = GameNetworkManager.Instance.localPlayerController.transform.worldToLocalMatrix *
                model.transform.localToWorldMatrix;
            var vertices = mesh.vertices;
            for (var i = 0; i < vertices.Length; i++) vertices[i] = transform.MultiplyPoint3x4(vertices[i]);
            mesh.vertices = vertices;
            mesh.RecalculateBounds();
            var bounds = mesh.bounds;
            // Scales the height to 1.8 m and moves the feet center to the origin. For example,
            // bounds 2.0 m tall give a scale of 0.9.
            var scale = 1.8f / Mathf.Max(0.01f, bounds.size.y);
            var pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            for (var i = 0; i < vertices.Length; i++) vertices[i] = (vertices[i] - pivot) * scale;
            mesh.vertices = vertices;
            var normals = mesh.normals;
            // Normals use the inverse transpose. Tangents keep their w sign while their direction
            // is transformed.
            var normalTransform = transform.inverse.transpose;
            for (var i = 0; i < normals.Length; i++) normals[i] = normalTransform.MultiplyVector(normals[i]).normalized;
            mesh.normals = normals;
            var tangents = mesh.tangents;
            for (var i = 0; i < tangents.Length; i++)
            {
                var direction = transform.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
                tangents[i] = new Vector4(direction.x, direction.y, direction.z, tangents[i].w);
            }
            mesh.tangents = tangents;
            mesh.RecalculateBounds();
            var visual = new GameObject("Suit");
            visual.transform.SetParent(root.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = model.sharedMaterials;
        }
        else
        {
            var visual = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.up * 0.9f;
            visual.transform.localScale = new Vector3(0.7f, 0.9f, 0.7f);
            // The primitive's own collider is removed, so only the root capsule is hit.
            Object.Destroy(visual.GetComponent<Collider>());
        }
        return true;
    }

    public static bool ToggleMotion()
    {
        if (!Solo || Active == null) return false;
        Active.Moving = !Active.Moving;
        // Resets the phase so the sine starts at 0, at Home.
        Active.MotionStart = Time.time;
        return Active.Moving;
    }
}

internal sealed class TestingDummy : MonoBehaviour
{
    internal ulong Id;
    internal Mesh Mesh;
    internal Vector3 Home;
    internal Quaternion Facing;
    internal bool Moving;
    internal float MotionStart;

    private void Update()
    {
        if (!TestingTargetApi.Solo) { TestingTargetApi.Clear(); return; }
        if (!Moving) return;
        // The goal swings along the dummy's right axis by up to 3 m, with a period of about 2π /
        // 0.8 ≈ 7.85 seconds.
        var goal = Home + Facing * Vector3.right * (Mathf.Sin((Time.time - MotionStart) * 0.8f) * 3f);
        var delta = goal - transform.position;
        // A frame whose path is blocked is skipped, so the dummy stays put.
        if (delta.sqrMagnitude > 0.0001f && Physics.CapsuleCast(
            transform.position + Vector3.up * 0.4f, transform.position + Vector3.up * 1.4f, 0.32f,
            delta.normalized, delta.magnitude,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
        // Snaps onto ground found within 1.5 m below a point 0.5 m above the goal, if the slope is
        // at most 45 degrees. Otherwise it does not move.
        if (Physics.Raycast(goal + Vector3.up * 0.5f, Vector3.down, out var hit, 1.5f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) &&
            Vector3.Angle(hit.normal, Vector3.up) <= 45f) transform.position = hit.point;
    }

    private void OnDestroy()
    {
        // The baked mesh belongs to this dummy and is freed with it.
        if (Mesh) Destroy(Mesh);
    }
}
