/*
 * Runs a server-authoritative abduction over one named message channel carrying four commands.
 * Command 1 is a client's step request to the server, 0 starts a ride, 2 finishes it and 3 cancels
 * it, and those last three go from the server to clients. On the server, Activate validates the
 * activator, picks a distant landing from AI nodes through physics checks, builds a navmesh route,
 * applies the ride locally and sends the same parameters to every other client. Complete re-checks
 * the landing and broadcasts the final point. A Harmony transpiler swaps the single
 * CharacterController.Move call in PlayerControllerB.Update so movement is suppressed while a ride
 * or card escape is active.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using LorsaLio.Behaviours;

namespace LorsaLio;

internal static class AbductionMine {
    /// <summary>
    /// Receive rejects a step request unless the mine's Variant equals this value.
    /// </summary>
    internal const int Variant = 10;
    private const string Channel = "galrorex.landmines.abduction.v1";
    /// <summary>
    /// The NetworkManager that currently holds the handler. It is null while no manager is
    /// listening, and EnsureRegistered keeps it in step with the singleton.
    /// </summary>
    private static NetworkManager manager;
    /// <summary>
    /// Reflected private mineActivated flag of Landmine. Requests are ignored while it is false.
    /// </summary>
    private static readonly FieldInfo Armed = AccessTools.Field(typeof(Landmine), "mineActivated");

    /// <summary>
    /// Idempotent: nothing happens while the listening singleton is unchanged. On a change, the
    /// handler is first removed from the old manager and then added to the new one, so no stale
    /// registration remains.
    /// </summary>
    internal static void EnsureRegistered() {
        NetworkManager current = NetworkManager.Singleton;
        if (current != null && !current.IsListening) {
            current = null;
        }
        if (manager == current) {
            return;
        }
        if (manager != null && manager.CustomMessagingManager != null) {
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
        }
        manager = current;
        if (manager != null) {
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }
    }

    /// <summary>
    /// A host activates directly with itself as target. A client instead sends command 1 plus the
    /// mine id to the server, where Receive repeats the checks.
    /// </summary>
    internal static void RequestStep(CustomMine mine) {
        Landmine explosive = mine.GetComponentInChildren<Landmine>();
        if (explosive == null || !(bool)Armed.GetValue(explosive)) {
            return;
        }
        EnsureRegistered();
        if (manager == null) {
            return;
        }
        if (manager.IsServer) {
            mine.TpTarget = manager.LocalClientId;
            Activate(mine);
            return;
        }
        // Exactly 9 bytes: one command byte and an 8-byte network id.
        using var writer = new FastBufferWriter(sizeof(byte) + sizeof(ulong), Allocator.Temp);
        byte command = 1;
        writer.WriteValueSafe(command);
        ulong networkId = mine.NetworkObjectId;
        writer.WriteValueSafe(networkId);
        manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
    }

    /// <summary>
    /// Server only. AbductionTriggered makes a second call for the same mine return at once. The
    /// activator is the holder if the mine is held, otherwise TpTarget.
    /// </summary>
    internal static void Activate(CustomMine mine) {
        if (!mine.IsServer || mine.AbductionTriggered) {
            return;
        }
        EnsureRegistered();
        ulong activator = mine.playerHeldBy != null ? mine.playerHeldBy.actualClientId : mine.TpTarget;
        PlayerControllerB player = Tp2Mine.Player(activator);
        // A dead or busy activator (ladder, enemy animation, special interaction, or an existing
        // ride or Tp2Sequence) cancels the mine on all clients instead of starting.
        if (player == null || player.isPlayerDead || player.GetComponent<AbductionRide>() != null ||
            player.GetComponent<Tp2Sequence>() != null || player.inAnimationWithEnemy != null ||
            player.isClimbingLadder || player.inSpecialInteractAnimation) {
            Cancel(mine);
            Plugin.Log.LogWarning("[Abduction] No available activator; mine remains in place");
            return;
        }

        Vector3 origin;
        // origin is a validated landing at the player's own feet. Complete falls back to it when
        // no spot near the destination passes the checks.
        if (!Landing(player.transform.position, out origin) || !Destination(player, out Vector3 destination)) {
            Cancel(mine);
            Plugin.Log.LogWarning("[Abduction] No distant solid landing found; mine remains in place");
            return;
        }
        Vector3[] route = Route(player.transform.position, destination);

        float height = Plugin.AbductionHeight.Value;
        float speed = Plugin.AbductionSpeed.Value;
        float rise = Plugin.AbductionRise.Value;
        float lowering = Plugin.AbductionDescent.Value;
        // One start time is computed here and sent to each client, so every copy of the ride
        // follows the same schedule.
        double start = Tp2Mine.Now + 0.15;
        bool inside = player.isInsideFactory;
        // Set before applying and broadcasting, so a call re-entering Activate stops at the guard
        // above.
        mine.AbductionTriggered = true;

        ApplyStart(mine.NetworkObjectId, player.actualClientId, origin, route, start,
            height, speed, rise, lowering, inside);
        // The host already applied the ride through ApplyStart, so the loop skips the local id.
        foreach (ulong clientId in manager.ConnectedClientsIds) {
            if (clientId == manager.LocalClientId) {
                continue;
            }
            // The fixed fields take 58 bytes (1+8+8+12+8+16+1+4), plus 12 per route point. The
            // write order must match the command 0 reads in Receive.
            using var writer = new FastBufferWriter(256 + route.Length * 12, Allocator.Temp);
            byte command = 0;
            writer.WriteValueSafe(command);
            ulong mineId = mine.NetworkObjectId;
            writer.WriteValueSafe(mineId);
            ulong id = player.actualClientId;
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(origin);
            writer.WriteValueSafe(start);
            writer.WriteValueSafe(height);
            writer.WriteValueSafe(speed);
            writer.WriteValueSafe(rise);
            writer.WriteValueSafe(lowering);
            writer.WriteValueSafe(inside);
            int count = route.Length;
            writer.WriteValueSafe(count);
            foreach (Vector3 point in route) {
                writer.WriteValueSafe(point);
            }
            manager.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer);
        }
        Plugin.Log.LogInfo($"[Abduction] Start player={player.actualClientId}, " +
                          $"distance={Vector3.Distance(route[0], destination):F1}m, corners={route.Length}, inside={inside}, destination={destination}");
    }

    /// <summary>
    /// Makes up to 160 tries near random AI nodes, using indoor or outdoor tags to match the
    /// player's location. Each try is jittered within 4 m and snapped to the navmesh within 2 m,
    /// and the farthest valid landing in the min–max range outside the ship is kept. The 0.5 m
    /// slack on the navmesh point skips costly Landing calls early. For example, with the best so
    /// far at 35 m, a point at 34.8 m passes the pre-check but a landing at 34.9 m is still
    /// rejected.
    /// </summary>
    private static bool Destination(PlayerControllerB player, out Vector3 result) {
        result = Vector3.zero;
        GameObject[] nodes = GameObject.FindGameObjectsWithTag(player.isInsideFactory ? "AINode" : "OutsideAINode");
        float minDistance = Plugin.AbductionMinDistance.Value;
        // Raising max to min stops a min above max from leaving an empty range.
        float maxDistance = Mathf.Max(minDistance, Plugin.AbductionMaxDistance.Value);
        float bestDistance = -1f;
        for (int attempt = 0; attempt < 160 && nodes.Length > 0; attempt++) {
            Vector2 offset = Random.insideUnitCircle * 4f;
            if (!NavMesh.SamplePosition(nodes[Random.Range(0, nodes.Length)].transform.position +
                new Vector3(offset.x, 0f, offset.y), out NavMeshHit nav, 2f, NavMesh.AllAreas)) {
                continue;
            }
            float routeDistance = Vector3.Distance(player.transform.position, nav.position);
            if (routeDistance < minDistance - 0.5f || routeDistance > maxDistance + 0.5f ||
                routeDistance < bestDistance - 0.5f) {
                continue;
            }
            Vector3 landing;
            if (!Landing(nav.position, out landing)) {
                continue;
            }
            float goalDistance = Vector3.Distance(player.transform.position, landing);
            if (goalDistance < minDistance || goalDistance > maxDistance || goalDistance <= bestDistance) {
                continue;
            }
            if (StartOfRound.Instance.shipBounds != null &&
                StartOfRound.Instance.shipBounds.bounds.Contains(landing)) {
                continue;
            }
            result = landing;
            bestDistance = goalDistance;
        }
        // bestDistance starts at -1 and only accepted candidates, each at least minDistance away,
        // raise it. Returning true therefore means a result was chosen, and with no nodes the loop
        // never runs.
        return bestDistance >= minDistance;
    }

    /// <summary>
    /// Casts 3 m down from 0.6 m above the point and requires a slope of at most 40° on
    /// SolidGround. It lifts the feet 0.08 m and needs a clear capsule from 0.4 to 1.5 m. Four
    /// probes 0.25 m to each side must find solid ground within 0.2 m of the centre height. feet is
    /// zero whenever the method returns false.
    /// </summary>
    internal static bool Landing(Vector3 near, out Vector3 feet) {
        feet = Vector3.zero;
        if (StartOfRound.Instance == null) {
            return false;
        }
        const float eyeRadius = 0.32f;
        int routeMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 start = near + Vector3.up * 0.6f;
        if (!Physics.Raycast(start, Vector3.down, out RaycastHit hit, 3f, routeMask, QueryTriggerInteraction.Ignore) ||
            Vector3.Angle(hit.normal, Vector3.up) > 40f ||
            !SolidGround(hit.collider)) {
            return false;
        }
        feet = hit.point + Vector3.up * 0.08f;
        if (Physics.CheckCapsule(feet + Vector3.up * 0.4f, feet + Vector3.up * 1.5f,
            eyeRadius, routeMask, QueryTriggerInteraction.Ignore)) {
            return false;
        }
        Vector3[] side = { Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        foreach (Vector3 normal in side) {
            if (!Physics.Raycast(feet + normal * 0.25f + Vector3.up * 0.4f, Vector3.down, out RaycastHit sideHit,
                0.8f, routeMask, QueryTriggerInteraction.Ignore) || !SolidGround(sideHit.collider) ||
                Mathf.Abs(sideHit.point.y - hit.point.y) > 0.2f) {
                return false;
            }
        }

        // Uses every layer and includes triggers, which the earlier queries ignore, so kill and
        // quicksand volumes set as triggers still reject the spot.
        foreach (Collider collider in Physics.OverlapCapsule(feet + Vector3.up * 0.15f,
            feet + Vector3.up * 1.6f, 0.45f, ~0, QueryTriggerInteraction.Collide)) {
            if (collider.GetComponentInParent<KillLocalPlayer>() != null ||
                collider.GetComponentInParent<QuicksandTrigger>() != null) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rejects triggers, colliders on rigidbodies, and anything belonging to a player, enemy, item,
    /// kill volume, quicksand or door lock.
    /// </summary>
    private static bool SolidGround(Collider c) =>
        c != null &&
        !c.isTrigger &&
        c.attachedRigidbody == null &&
        c.GetComponentInParent<PlayerControllerB>() == null &&
        c.GetComponentInParent<EnemyAI>() == null &&
        c.GetComponentInParent<GrabbableObject>() == null &&
        c.GetComponentInParent<KillLocalPlayer>() == null &&
        c.GetComponentInParent<QuicksandTrigger>() == null &&
        c.GetComponentInParent<DoorLock>() == null;

    /// <summary>
    /// The result always starts at origin and ends at destination, so it holds at least two points.
    /// Navmesh corners go in between only for a complete path with under 60 corners and a length
    /// within max(80, 2.5 × straight distance). A 40 m straight gap allows 100 m, and a 20 m gap
    /// allows 80 m. At most 61 points result, within Receive's limit of 64.
    /// </summary>
    private static Vector3[] Route(Vector3 origin, Vector3 destination) {
        List<Vector3> points = new List<Vector3> { origin };
        NavMeshPath path = new NavMeshPath();
        if (NavMesh.SamplePosition(origin, out NavMeshHit from, 3f, NavMesh.AllAreas) &&
            NavMesh.SamplePosition(destination, out NavMeshHit goal, 2f, NavMesh.AllAreas) &&
            NavMesh.CalculatePath(from.position, goal.position, NavMesh.AllAreas, path) &&
            path.status == NavMeshPathStatus.PathComplete && path.corners.Length < 60) {
            float length = 0f;
            Vector3 previous = origin;
            foreach (Vector3 corner in path.corners) {
                length += Vector3.Distance(previous, corner);
                previous = corner;
            }
            if (length <= Mathf.Max(80f, Vector3.Distance(origin, destination) * 2.5f)) {
                foreach (Vector3 corner in path.corners) {
                    // Drops corners within 0.5 m of the last kept point and raises the rest 0.08
                    // m.
                    if (Vector3.Distance(points[points.Count - 1], corner) > 0.5f) {
                        points.Add(corner + Vector3.up * 0.08f);
                    }
                }
            }
        }
        points.Add(destination);
        return points.ToArray();
    }

    /// <summary>
    /// Does nothing if the player is missing or already riding. The mine may be null when it is not
    /// spawned locally, and the ride still keeps mineId for matching finish messages.
    /// </summary>
    private static void ApplyStart(ulong mineId, ulong playerId, Vector3 recovery, Vector3[] points,
        double start, float height, float speed, float rise, float down, bool inside) {
        PlayerControllerB player = Tp2Mine.Player(playerId);
        if (player == null || player.GetComponent<AbductionRide>() != null) {
            return;
        }
        CustomMine mine = null;
        if (manager.SpawnManager.SpawnedObjects.TryGetValue(mineId, out NetworkObject networkObject)) {
            mine = networkObject.GetComponent<CustomMine>();
        }
        player.gameObject.AddComponent<AbductionRide>().Initialize(mine, mineId, player, recovery, points,
            start, height, speed, rise, down, inside);
    }

    /// <summary>
    /// The server branch accepts only command 1. It requires a spawned, armed mine of this variant
    /// that is on the ground, not held and without a pending request, with the sender within 3 m.
    /// Clients accept commands only from the server.
    /// </summary>
    private static void Receive(ulong sender, FastBufferReader reader) {
        reader.ReadValueSafe(out byte command);
        reader.ReadValueSafe(out ulong mineId);
        if (manager.IsServer) {
            if (command != 1 || !manager.SpawnManager.SpawnedObjects.TryGetValue(mineId, out NetworkObject networkObject)) {
                return;
            }
            PlayerControllerB player = Tp2Mine.Player(sender);
            if (player == null || player.isPlayerDead) {
                return;
            }
            var mine = networkObject.GetComponent<CustomMine>();
            Landmine explosive = networkObject.GetComponentInChildren<Landmine>();
            if (mine == null || explosive == null || mine.Variant != Variant || mine.isHeld ||
                !mine.hasHitGround || mine.RequestPending ||
                Vector3.Distance(player.transform.position, mine.transform.position) > 3f ||
                !(bool)Armed.GetValue(explosive)) {
                return;
            }
            mine.TpTarget = sender;
            Activate(mine);
            return;
        }
        if (sender != NetworkManager.ServerClientId) {
            return;
        }
        if (command == 3) {
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(mineId, out NetworkObject cancelled) &&
                cancelled.GetComponent<CustomMine>() is CustomMine c) {
                c.CancelAbductionAttempt();
            }
            return;
        }
        // Read only after the cancel branch, because command 3 carries just the mine id.
        reader.ReadValueSafe(out ulong playerId);

        if (command == 0) {
            reader.ReadValueSafe(out Vector3 recovery);
            reader.ReadValueSafe(out double start);
            reader.ReadValueSafe(out float height);
            reader.ReadValueSafe(out float speed);
            reader.ReadValueSafe(out float rise);
            reader.ReadValueSafe(out float down);
            reader.ReadValueSafe(out bool inside);
            reader.ReadValueSafe(out int count);
            // Counts outside 2–64 are refused before the array is allocated.
            if (count < 2 || count > 64) {
                return;
            }
            Vector3[] points = new Vector3[count];
            for (int i = 0; i < count; i++) {
                reader.ReadValueSafe(out points[i]);
            }
            ApplyStart(mineId, playerId, recovery, points, start, height, speed, rise, down, inside);
            return;
        }

        if (command == 2) {
            reader.ReadValueSafe(out Vector3 finish);
            PlayerControllerB player = Tp2Mine.Player(playerId);
            AbductionRide ride = player != null ? player.GetComponent<AbductionRide>() : null;
            // Finishes only if the player's current ride belongs to this mine, so a finish for
            // another mine's ride is ignored.
            if (ride != null && ride.MineId == mineId) {
                ride.Finish(finish);
            }
        }
    }

    /// <summary>
    /// Cancels locally first, then sends command 3 (9 bytes) to each other client. With no manager,
    /// only the local cancel happens.
    /// </summary>
    private static void Cancel(CustomMine mine) {
        mine.CancelAbductionAttempt();
        if (manager == null) {
            return;
        }
        foreach (ulong clientId in manager.ConnectedClientsIds) {
            if (clientId == manager.LocalClientId) {
                continue;
            }
            using var writer = new FastBufferWriter(sizeof(byte) + sizeof(ulong), Allocator.Temp);
            byte command = 3;
            writer.WriteValueSafe(command);
            ulong mineId = mine.NetworkObjectId;
            writer.WriteValueSafe(mineId);
            manager.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer);
        }
    }

    /// <summary>
    /// Re-checks the destination when the ride ends. If it fails, it tries up to 24 random points
    /// within 3 m, then the validated recovery point, and finally the raw recovery position. Every
    /// other client receives command 2 with the chosen point (29 bytes) before the local ride
    /// finishes.
    /// </summary>
    internal static void Complete(AbductionRide ride, Vector3 destination, Vector3 recovery) {
        if (!Landing(destination, out Vector3 safe)) {
            bool found = false;
            for (int attempt = 0; attempt < 24 && !found; attempt++) {
                Vector2 offset = Random.insideUnitCircle * 3f;
                found = Landing(destination + new Vector3(offset.x, 0f, offset.y), out safe);
            }
            if (!found && !Landing(recovery, out safe)) {
                safe = recovery;
            }
            Plugin.Log.LogWarning("[Abduction] Landing changed; using alternate solid point " + safe);
        }

        foreach (ulong clientId in manager.ConnectedClientsIds) {
            if (clientId == manager.LocalClientId) {
                continue;
            }
            using var writer = new FastBufferWriter(
                sizeof(byte) + sizeof(ulong) + sizeof(ulong) + sizeof(float) * 3,
                Allocator.Temp);
            byte command = 2;
            writer.WriteValueSafe(command);
            ulong mineId = ride.MineId;
            writer.WriteValueSafe(mineId);
            ulong playerId = ride.PlayerId;
            writer.WriteValueSafe(playerId);
            writer.WriteValueSafe(safe);
            manager.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer);
        }
        ride.Finish(safe);
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class AbductionMovement {
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Movement(IEnumerable<CodeInstruction> instructions) {
        MethodInfo move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move), new[] { typeof(Vector3) });
        int count = 0;
        foreach (CodeInstruction instruction in instructions) {
            if (instruction.Calls(move)) {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(AbductionMovement), nameof(Move));
                count++;
            }
            yield return instruction;
        }
        if (count != 1) {
            throw new System.InvalidOperationException("Abduction expected one CharacterController.Move call; found " + count);
        }
    }

    /// <summary>
    /// Returns no collision flags without moving while an AbductionRide or CardEscapeSequence on
    /// the controller is active. &amp;&amp; binds tighter than ||, so each component is checked
    /// together with its own Active flag.
    /// </summary>
    private static CollisionFlags Move(CharacterController controller, Vector3 delta) {
        var ride = controller.GetComponent<AbductionRide>();
        var escape = controller.GetComponent<CardEscapeSequence>();
        if (ride != null && ride.Active || escape != null && escape.Active) {
            return 0;
        }
        return controller.Move(delta);
    }
}
