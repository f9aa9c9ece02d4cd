/*
 * Spawns a PumaAI enemy on the server at a navmesh point ahead of a destination, then makes it
 * face a given player on every peer for a set time. TryPosition searches for the spawn point, and
 * Spawn waits briefly, spawns through RoundManager, sends the new object id, player id,
 * destination and facing duration to each other client, and runs Apply on the server itself.
 * Receive runs Apply on clients. Apply polls until the object exists locally, then adds
 * PumaInitialFacing on every peer and, on the server only, PumaTargetLifetime and
 * PumaGroundFallback depending on config. ParryRules maps a held duration to a window check and a
 * numbered mode, and is used by nothing else shown here.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using LorsaLio.Behaviours;

namespace LorsaLio
{
    internal static class OutdoorPuma
    {
        private const string Channel = "galrorex.landmines.tp-puma.v1";
        private static NetworkManager manager;

        /// <summary>
        /// A manager that exists but is not listening counts as none, so the handler is removed
        /// when networking stops and added again for a new listening manager.
        /// </summary>
        internal static void EnsureRegistered()
        {
            var current = NetworkManager.Singleton;
            if (current != null && !current.IsListening)
            {
                current = null;
            }
            if (manager == current)
            {
                return;
            }
            if (manager != null && manager.CustomMessagingManager != null)
            {
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            }
            manager = current;
            if (manager != null)
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            }
        }

        /// <summary>
        /// Scans all loaded EnemyType objects on each call and returns the first whose prefab
        /// carries PumaAI, or null if none is loaded.
        /// </summary>
        private static EnemyType Type()
        {
            foreach (EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (candidate.enemyPrefab != null && candidate.enemyPrefab.GetComponent<PumaAI>() != null)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on actualClientId among controlled players only, so a disconnected or
        /// uncontrolled slot yields null.
        /// </summary>
        internal static PlayerControllerB Player(ulong id)
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.isPlayerControlled && player.actualClientId == id)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries 3 rings at distance D, D+1 and D+2 metres (D from TpPumaDistance), each at yaws 0,
        /// 15, -15, 30 and -30 degrees from forward, and returns the first candidate that passes
        /// every check, so straight ahead at the nearest ring wins. For example, with D = 6 the
        /// seventh candidate is 7 m out at 15 degrees. Returns false with position zero when no
        /// candidate passes.
        /// </summary>
        internal static bool TryPosition(Vector3 destination, Vector3 forward, out Vector3 position)
        {
            position = Vector3.zero;
            EnemyType type = Type();
            if (type == null || StartOfRound.Instance == null)
            {
                return false;
            }
            // Flattening keeps the search horizontal; a forward that is vertical or zero falls
            // back to world forward so Normalize has a direction.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            var agent = type.enemyPrefab.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // The agent size is kept at least 0.5 m radius and 1.5 m height, with 0.7 and 2.0 used
            // when the prefab has no agent.
            float radius = agent != null ? Mathf.Max(0.5f, agent.radius) : 0.70f;
            float height = agent != null ? Mathf.Max(1.5f, agent.height) : 2.0f;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            float[] yaws = { 0f, 15f, -15f, 30f, -30f };
            for (int ring = 0; ring < 3; ring++)
            {
                foreach (float yaw in yaws)
                {
                    Vector3 sampleTarget = destination + Quaternion.Euler(0f, yaw, 0f) * forward * (Plugin.TpPumaDistance.Value + ring);
                    if (!UnityEngine.AI.NavMesh.SamplePosition(sampleTarget, out UnityEngine.AI.NavMeshHit sample, 1.0f, UnityEngine.AI.NavMesh.AllAreas))
                    {
                        continue;
                    }
                    Vector3 toTarget = sample.position - destination;
                    toTarget.y = 0f;
                    // Rejects points closer than 2.5 m horizontally, more than about 41 degrees
                    // off forward (dot below 0.75), or more than 1.5 m above or below the
                    // destination.
                    if (toTarget.magnitude < 2.5f || Vector3.Dot(forward, toTarget.normalized) < 0.75f || Mathf.Abs(sample.position.y - destination.y) > 1.5f)
                    {
                        continue;
                    }
                    // The capsule starts just above the ground and its top is never below its
                    // bottom; with radius 0.5 and height 2 it spans 0.6 m to 1.5 m above the
                    // sample.
                    if (Physics.CheckCapsule(sample.position + Vector3.up * (radius + 0.1f), sample.position + Vector3.up * Mathf.Max(radius + 0.1f, height - radius), radius, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Requires a clear line at 1.5 m height between destination and spawn point.
                    if (Physics.Linecast(destination + Vector3.up * 1.5f, sample.position + Vector3.up * 1.5f, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    var path = new UnityEngine.AI.NavMeshPath();
                    // Only a complete navmesh path counts, so the enemy can actually walk to the
                    // destination.
                    if (UnityEngine.AI.NavMesh.CalculatePath(destination, sample.position, UnityEngine.AI.NavMesh.AllAreas, path) && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
                    {
                        position = sample.position;
                        return true;
                    }
                }
            }
            return false;
        }

        internal static IEnumerator Spawn(ulong playerId, Vector3 destination, Vector3 position)
        {
            // After the short delay every precondition is checked again, since the player may have
            // died or the session ended meanwhile.
            yield return new WaitForSeconds(0.25f);
            EnsureRegistered();
            var player = Player(playerId);
            EnemyType type = Type();
            if (manager == null || !manager.IsServer || player == null || player.isPlayerDead || type == null || RoundManager.Instance == null)
            {
                yield break;
            }
            Vector3 toDestination = destination - position;
            toDestination.y = 0f;
            // The enemy spawns already turned toward the destination.
            float initialYaw = Quaternion.LookRotation(toDestination).eulerAngles.y;
            NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(position, initialYaw, -1, type);
            if (!reference.TryGet(out NetworkObject networkObject))
            {
                Plugin.Log.LogError("[TpPuma] Spawn failed");
                yield break;
            }
            float duration = Plugin.TpPumaFacing.Value;
            // The host is skipped because it applies the setup directly below.
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId != manager.LocalClientId)
                {
                    // The payload is exactly 32 bytes: two ulongs (16), a Vector3 (12) and a float
                    // (4).
                    using var writer = new FastBufferWriter(32, Allocator.Temp);
                    ulong id = networkObject.NetworkObjectId;
                    writer.WriteValueSafe(in id);
                    writer.WriteValueSafe(in playerId);
                    writer.WriteValueSafe(in destination);
                    writer.WriteValueSafe(in duration);
                    manager.CustomMessagingManager.SendNamedMessage(Channel, clientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            // Nesting the coroutine means the success log is written only after Apply has finished
            // on the server.
            yield return Apply(networkObject.NetworkObjectId, playerId, destination, duration);
            Plugin.Log.LogInfo($"[TpPuma] Spawned enemy={networkObject.NetworkObjectId}, player={playerId}, position={position}, facing={duration}s");
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Only non-server peers accept this, and only from the server.
            if (manager.IsServer || sender != NetworkManager.ServerClientId)
            {
                return;
            }
            // The read order must match the write order in Spawn.
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out Vector3 destination);
            reader.ReadValueSafe(out float duration);
            ThrowRunner.Instance.StartCoroutine(Apply(id, player, destination, duration));
        }

        private static IEnumerator Apply(ulong id, ulong player, Vector3 destination, float facing)
        {
            // Waits one frame, then polls every frame for up to 5 seconds of real time, because
            // the spawned object may reach this peer after the message.
            yield return null;
            float deadline = Time.realtimeSinceStartup + 5f;
            while (manager != null && Time.realtimeSinceStartup < deadline)
            {
                if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject))
                {
                    var puma = networkObject.GetComponent<PumaAI>();
                    if (puma != null)
                    {
                        // Runs on every peer so each side marks the enemy as outside and holds the
                        // same target.
                        puma.SetEnemyOutside(true);
                        puma.targetPlayer = Player(player);
                        networkObject.gameObject.AddComponent<PumaInitialFacing>().Initialize(puma, player, destination, facing);
                        // Despawn and the ground fallback are driven from the server only.
                        if (puma.IsServer && Plugin.TpPumaDespawn.Value)
                        {
                            networkObject.gameObject.AddComponent<PumaTargetLifetime>().Initialize(puma, player);
                        }
                        // The ground fallback is added only when PumaAI.AllTreeNodes is null or
                        // empty.
                        if (puma.IsServer && Plugin.TpPumaGroundAttack.Value && (PumaAI.AllTreeNodes == null || PumaAI.AllTreeNodes.Count == 0))
                        {
                            networkObject.gameObject.AddComponent<PumaGroundFallback>().Initialize(puma, facing);
                        }
                    }
                    // Stops once the object is found, even if it carries no PumaAI.
                    yield break;
                }
                yield return null;
            }
            // Reached when the deadline passes or the manager is cleared first.
            Plugin.Log.LogWarning($"[TpPuma] Client orientation timed out for enemy={id}");
        }
    }

    /// <summary>
    /// Once the original player is dead or no longer a controlled player, schedules a despawn after
    /// TpPumaDespawnDelay seconds; pending latches, so a later return of that player does not
    /// cancel it.
    /// </summary>
    internal sealed class PumaTargetLifetime : MonoBehaviour
    {
        private PumaAI puma;
        private ulong originalPlayerId;
        private bool pending;
        private float deadline;

        internal void Initialize(PumaAI enemy, ulong player)
        {
            puma = enemy;
            originalPlayerId = player;
        }

        private void Update()
        {
            // After Despawn, IsSpawned turns false, so this returns early and Despawn is not
            // called twice.
            if (puma == null || !puma.IsServer || !puma.IsSpawned)
            {
                return;
            }
            if (!pending)
            {
                var player = OutdoorPuma.Player(originalPlayerId);
                if (player != null && !player.isPlayerDead)
                {
                    return;
                }
                pending = true;
                deadline = Time.realtimeSinceStartup + Plugin.TpPumaDespawnDelay.Value;
                Plugin.Log.LogInfo($"[TpPuma] Despawn scheduled: enemy={puma.NetworkObjectId}, originalPlayer={originalPlayerId}, delay={Plugin.TpPumaDespawnDelay.Value}s");
            }
            if (Time.realtimeSinceStartup < deadline)
            {
                return;
            }
            Plugin.Log.LogInfo($"[TpPuma] Despawning enemy={puma.NetworkObjectId}: original player died or disconnected");
            puma.NetworkObject.Despawn();
        }
    }

    /// <summary>
    /// After the facing time, checks every 3 seconds on the owner whether to send the enemy at its
    /// target on foot by setting a path and switching to behaviour state 2.
    /// </summary>
    internal sealed class PumaGroundFallback : MonoBehaviour
    {
        private PumaAI puma;
        private float nextCheck;

        internal void Initialize(PumaAI enemy, float facing)
        {
            puma = enemy;
            nextCheck = Time.realtimeSinceStartup + facing;
            Plugin.Log.LogInfo($"[TpPuma] No compatible trees: ground attack fallback enabled for enemy={puma.NetworkObjectId}");
        }

        private void Update()
        {
            if (puma == null || puma.isEnemyDead)
            {
                // Removes itself once the enemy is gone or dead.
                Destroy(this);
                return;
            }
            if (!puma.IsOwner || Time.realtimeSinceStartup < nextCheck)
            {
                return;
            }
            nextCheck = Time.realtimeSinceStartup + 3f;
            // Acts only from behaviour state 0, outside special animations and with a working
            // agent on the navmesh.
            if (puma.currentBehaviourStateIndex != 0 || puma.inSpecialAnimation || puma.agent == null || !puma.agent.enabled || !puma.agent.isOnNavMesh)
            {
                return;
            }
            var player = puma.targetPlayer;
            if (player == null || !puma.PlayerIsTargetable(player, false, false, true))
            {
                return;
            }
            // Skips a target in the ship room behind closed hangar doors unless the enemy is
            // inside the ship too.
            if (player.isInHangarShipRoom && StartOfRound.Instance.hangarDoorsClosed && !puma.isInsidePlayerShip)
            {
                return;
            }
            if (Vector3.Distance(player.transform.position, puma.transform.position) > 30f)
            {
                return;
            }
            if (!puma.SetDestinationToPosition(player.transform.position, true))
            {
                return;
            }
            puma.SwitchToBehaviourState(2);
            Plugin.Log.LogInfo($"[TpPuma] Native ground attack started: enemy={puma.NetworkObjectId}, player={player.actualClientId}");
        }
    }

    /// <summary>
    /// Holds the enemy's rotation toward a player until the deadline, running in LateUpdate so it
    /// overrides rotation set earlier in the frame, then restores the agent's own rotation handling
    /// when destroyed.
    /// </summary>
    internal sealed class PumaInitialFacing : MonoBehaviour
    {
        private PumaAI puma;
        private ulong playerId;
        private Vector3 fallback;
        private float deadline;
        private bool originalUpdateRotation;

        internal void Initialize(PumaAI enemy, ulong player, Vector3 destination, float duration)
        {
            puma = enemy;
            playerId = player;
            fallback = destination;
            deadline = Time.realtimeSinceStartup + duration;
            if (puma.agent != null)
            {
                originalUpdateRotation = puma.agent.updateRotation;
                // Turning off agent rotation keeps the navmesh agent from rotating the body back
                // while this component is active.
                puma.agent.updateRotation = false;
            }
            Face();
        }

        private void LateUpdate()
        {
            if (puma == null || puma.isEnemyDead || Time.realtimeSinceStartup >= deadline)
            {
                Destroy(this);
                return;
            }
            Face();
        }

        private void Face()
        {
            var player = OutdoorPuma.Player(playerId);
            // Falls back to the destination when the player is missing or dead.
            Vector3 target = player != null && !player.isPlayerDead ? player.transform.position : fallback;
            Vector3 direction = target - transform.position;
            direction.y = 0f;
            // Skips rotating when the target is almost straight above or below, where the flat
            // direction is near zero.
            if (direction.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(direction);
            }
            if (puma.IsServer)
            {
                // On the server the facing is also copied into serverRotation.
                puma.serverRotation = transform.eulerAngles;
            }
            if (puma.lookRigTarget != null)
            {
                puma.lookRigTarget.position = target + Vector3.up * 1.5f;
            }
        }

        /// <summary>
        /// Restores the agent's updateRotation value saved in Initialize.
        /// </summary>
        private void OnDestroy()
        {
            if (puma != null && puma.agent != null)
            {
                puma.agent.updateRotation = originalUpdateRotation;
            }
        }
    }

    internal static class ParryRules
    {
        internal static bool PublicWindow(double heldSeconds)
        {
            // True only from 0 to 0.02 seconds inclusive; negative durations are false.
            return heldSeconds >= 0d && heldSeconds <= 0.02d;
        }

        /// <summary>
        /// A forced value of 1 to 3 wins; otherwise up to 0.2 s gives 3, up to 2 s gives 1, and
        /// longer gives 2. For example, 0.5 s gives 1 and 3 s gives 2, while forced 0 or 4 is
        /// ignored.
        /// </summary>
        internal static int Mode(double heldSeconds, int forced)
        {
            if (forced >= 1 && forced <= 3)
            {
                return forced;
            }
            return heldSeconds <= 0.2d ? 3 : heldSeconds <= 2d ? 1 : 2;
        }
    }
}
