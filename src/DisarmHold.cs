/*
 * Adds behaviour around custom mines: a timed hold before the local player can grab a mine,
 * server-side effects when an enemy sets a mine off, a path builder for moving mines, and a
 * variant that summons the sand worm. DisarmHold keeps static state between frames: Update drives
 * a HUD fill each frame and invokes the game's grab once the fill reports done, and Cleanup clears
 * a hold that Update did not refresh this frame. EnemyMineEffects applies an enemy teleport on the
 * server, sends it to each client over a named message, and turns a per-second damage rate into
 * whole hits. LeviathanMine runs a coroutine that spawns and drives a worm, marked so a Harmony
 * prefix skips its regular AI interval.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace LorsaLio
{
    /// <summary>
    /// Turns grabbing a mine into a timed hold for the local player. AllowGrab refuses the grab
    /// while the hold is unfinished, and Update invokes BeginGrabObject once the fill completes.
    /// </summary>
    internal static class DisarmHold
    {
        /// <summary>
        /// Reflection handles to private PlayerControllerB members, looked up once when the class
        /// is first used.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Mask = AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");
        private static readonly System.Reflection.MethodInfo Grab = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
        private static readonly System.Reflection.MethodInfo StopHold = AccessTools.Method(typeof(PlayerControllerB), "StopHoldInteractionOnTrigger");
        private static readonly System.Reflection.FieldInfo Throwing = AccessTools.Field(typeof(PlayerControllerB), "throwingObject");
        private static readonly System.Reflection.FieldInfo Dropping = AccessTools.Field(typeof(PlayerControllerB), "waitingToDropItem");
        /// <summary>
        /// Mine the current hold fill belongs to; null when no hold is running.
        /// </summary>
        private static CustomMine target;
        /// <summary>
        /// active is true once a hold started and the HUD fill is in use; completing is true only
        /// while the real grab call runs, so AllowGrab lets that call through.
        /// </summary>
        private static bool active, completing;
        /// <summary>
        /// Frame in which Update last ran for the local player; Cleanup compares it with the
        /// current frame.
        /// </summary>
        private static int lastUpdateFrame;

        /// <summary>
        /// True only for the owned controller that is also the game's local player. Every other
        /// controller bypasses the hold.
        /// </summary>
        private static bool Local(PlayerControllerB player) =>
            player != null && player.IsOwner && GameNetworkManager.Instance != null &&
            GameNetworkManager.Instance.localPlayerController == player;

        /// <summary>
        /// Raycasts from the camera along its forward axis, up to grabDistance, against
        /// interactableObjectsMask. A hit on layer 8, or a collider not tagged PhysicsProp, gives
        /// null. A linecast on layer 30 to a point 0.16 units above the object, along the player's
        /// up axis, also gives null if blocked. The result is the hit's CustomMine component, which
        /// is null for other props.
        /// </summary>
        internal static CustomMine AimedMine(PlayerControllerB player)
        {
            if (player.gameplayCamera == null)
                return null;

            Transform camera = player.gameplayCamera.transform;
            if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit,
                player.grabDistance, (int)Mask.GetValue(player)))
                return null;
            if (hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp"))
                return null;
            if (Physics.Linecast(camera.position, hit.collider.transform.position + player.transform.up * 0.16f,
                1 << 30, QueryTriggerInteraction.Ignore))
                return null;
            return hit.collider.GetComponent<CustomMine>();
        }

        /// <summary>
        /// Returns false only for the local player aiming at a mine whose variant is not 7 while
        /// DisarmSeconds is positive and no completion is running. The `is var` pattern always
        /// matches; it only names the aimed mine.
        /// </summary>
        internal static bool AllowGrab(PlayerControllerB player) =>
            completing || !Local(player) || Plugin.DisarmSeconds.Value <= 0f ||
            ((AimedMine(player) is var mine) && (mine == null || mine.Variant == 7));

        /// <summary>
        /// Invokes the grab with completing forced on, then restores the earlier value in finally.
        /// A nested call or an exception cannot leave the flag stuck on or clear an outer
        /// completion.
        /// </summary>
        internal static void ResumeGrab(PlayerControllerB player)
        {
            bool previous = completing;
            completing = true;
            try
            {
                Grab.Invoke(player, null);
            }
            finally
            {
                completing = previous;
            }
        }

        /// <summary>
        /// Zeroes the HUD fill only if this class started a hold, so a fill from another
        /// interaction is left alone when no mine hold was running.
        /// </summary>
        private static void Reset()
        {
            if (active && HUDManager.Instance != null)
            {
                HUDManager.Instance.holdFillAmount = 0f;
                HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
            }
            target = null;
            active = false;
        }

        /// <summary>
        /// Resets a hold when Update did not run this frame, for example once it stops being called
        /// for the local player. Without this, the fill and target would stay set.
        /// </summary>
        internal static void Cleanup()
        {
            if (active && lastUpdateFrame != Time.frameCount)
                Reset();
        }

        /// <summary>
        /// Returns true while this class is running a hold on a mine this frame, and false when it
        /// resets or ignores the player.
        /// </summary>
        internal static bool Update(PlayerControllerB player)
        {
            if (!Local(player))
                return false;
            lastUpdateFrame = Time.frameCount;
            // A DisarmSeconds value of zero or less turns the feature off: the mine stays null,
            // and the method falls through to Reset.
            CustomMine mine = Plugin.DisarmSeconds.Value <= 0f ? null : AimedMine(player);
            bool free = false;
            // The mine must be grabbable, not held, not waiting on a request and not exploding.
            // The player must be alive, in control, outside every menu, chat, animation, ladder,
            // throw and drop, not holding a two-handed item, sunk no deeper than 0.73, and must
            // have at least one empty slot. A null ItemSlots compares as not true, so it blocks
            // the hold.
            if (mine != null && mine.Variant != 7 && mine.grabbable && !mine.isHeld &&
                !mine.RequestPending && !mine.IsExploding && !player.isPlayerDead &&
                player.isPlayerControlled && !player.disableInteract && !player.isTypingChat &&
                !player.inTerminalMenu && !player.inSpecialMenu && !player.inSpecialInteractAnimation &&
                !player.activatingItem && !player.IsInspectingItem && !player.isClimbingLadder &&
                !(bool)Throwing.GetValue(player) && !(bool)Dropping.GetValue(player) &&
                (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen) &&
                !player.isGrabbingObjectAnimation && !player.twoHanded && player.sinkingValue <= 0.73f &&
                player.ItemSlots?.Any(item => item == null) == true)
                free = true;

            // The Interact action is looked up by name each frame. If the action is missing, it
            // counts as not pressed.
            bool pressed = InputSystem.actions.FindAction("Interact", false)?.IsPressed() == true;
            if (!free || !pressed || HUDManager.Instance == null)
            {
                Reset();
                return false;
            }

            // Looking at a different mine restarts the hold. The old fill is cleared and the
            // game's own hold interaction is stopped before the new target is taken. Moving from
            // mine A to mine B while holding starts B from zero.
            if (target != mine)
            {
                Reset();
                StopHold.Invoke(player, null);
                target = mine;
                active = true;
            }

            // The flag is set every frame the hold runs. The grab happens only when
            // HoldInteractionFill returns true for the configured seconds. The finally block
            // clears completing and resets the fill even if the invoked grab throws.
            player.isHoldingInteract = true;
            if (HUDManager.Instance.HoldInteractionFill(Plugin.DisarmSeconds.Value, 1f))
            {
                completing = true;
                try
                {
                    Grab.Invoke(player, null);
                }
                finally
                {
                    completing = false;
                    Reset();
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Handles mines that an enemy sets off, and damage over time to enemies. The server sends
    /// teleports to clients on a named message channel.
    /// </summary>
    internal static class EnemyMineEffects
    {
        /// <summary>
        /// Every peer must register under this exact name for Receive to get the server's messages.
        /// </summary>
        private const string Channel = "galrorex.landmines.enemy-effects.v1";
        /// <summary>
        /// NetworkManager whose named handler is currently registered; null when none is listening.
        /// </summary>
        private static NetworkManager manager;
        /// <summary>
        /// Fractional damage left over per enemy network id, carried from one Radiate call to the
        /// next.
        /// </summary>
        private static readonly Dictionary<ulong, float> debt = new();

        /// <summary>
        /// Maps a spawned network object id to its EnemyAI. Returns null if networking is absent,
        /// the id is not spawned, the object has no EnemyAI, or the enemy is dead.
        /// </summary>
        internal static EnemyAI Find(ulong id)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.SpawnManager == null ||
                !network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject))
                return null;
            EnemyAI enemy = networkObject.GetComponent<EnemyAI>();
            return enemy != null && enemy.isEnemyDead ? null : enemy;
        }

        /// <summary>
        /// Keeps the handler registration in step with the live NetworkManager. A manager that is
        /// not listening counts as none. On any change, the old handler is unregistered, leftover
        /// damage is cleared, and the handler is registered on the new manager. Activate and
        /// Radiate both call this first.
        /// </summary>
        internal static void Tick()
        {
            NetworkManager next = NetworkManager.Singleton;
            if (next != null && !next.IsListening)
                next = null;
            if (manager == next)
                return;
            if (manager != null && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = next;
            debt.Clear();
            if (manager != null)
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }

        /// <summary>
        /// Runs on the server, and only once per mine, because UntargetedExplosion is set at the
        /// end. Only variants 5, 6 and 9 triggered by a living enemy get special handling; anything
        /// else explodes normally. Variant 6 goes to AnvilMine. Variant 9 always lands outside at
        /// the door destination. Variant 5 rolls inside or outside.
        /// </summary>
        internal static void Activate(CustomMine mine)
        {
            if (!mine.IsServer || mine.UntargetedExplosion)
                return;
            EnemyAI enemy = Find(mine.EnemyActivator);
            if (enemy == null || mine.Variant is not (5 or 6 or 9))
            {
                WorldMineExplosion.Activate(mine);
                return;
            }
            if (mine.Variant == 6)
            {
                AnvilMine.ActivateEnemy(mine, enemy);
                return;
            }

            Tick();
            Vector3 target;
            bool outside;
            if (mine.Variant == 9)
            {
                outside = true;
                if (!Tp2Mine.DoorDestination(out target))
                {
                    WorldMineExplosion.Activate(mine);
                    return;
                }
            }
            else
            {
                bool inside = ThrowNetwork.Roll(Plugin.TpInsideChance.Value);
                // The assignment inside the second call flips the side before retrying, so
                // `outside` matches the destination actually found. A roll for inside with no
                // inside destination retries outside and sets outside to true.
                if (!TpMine.Destination(inside, out target) && !TpMine.Destination(inside = !inside, out target))
                {
                    WorldMineExplosion.Activate(mine);
                    return;
                }
                outside = !inside;
            }

            // The landing point is snapped to the enemy's NavMesh areas within 4 units. An enemy
            // with no agent, or with no nearby mesh, gets an ordinary explosion instead.
            if (enemy.agent == null || !NavMesh.SamplePosition(target, out NavMeshHit best, 4f, enemy.agent.areaMask))
            {
                Plugin.Log.LogWarning("[EnemyMine] No navigable teleport landing; using ordinary explosion.");
                WorldMineExplosion.Activate(mine);
                return;
            }
            target = best.position;
            // The server applies the teleport itself before messaging the other clients. Fields
            // are written as id, target, outside, origin, the same order Receive reads them. That
            // is 33 bytes, within the 64-byte buffer, and each writer is disposed by using.
            ApplyTeleport(enemy.NetworkObjectId, target, outside, mine.transform.position);
            foreach (ulong client in manager.ConnectedClientsIds)
            {
                if (client == manager.LocalClientId)
                    continue;
                using FastBufferWriter writer = new(64, Unity.Collections.Allocator.Temp);
                ulong id = enemy.NetworkObjectId;
                writer.WriteValueSafe(in id);
                writer.WriteValueSafe(in target);
                writer.WriteValueSafe(in outside);
                Vector3 origin = mine.transform.position;
                writer.WriteValueSafe(in origin);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer);
            }
            // The mine is hidden and cleaned up instead of exploding. The flag also blocks a
            // second Activate on it.
            mine.UntargetedExplosion = true;
            mine.BeginAbduction();
            foreach (Renderer rendered in mine.GetComponentsInChildren<Renderer>(true))
                rendered.forceRenderingOff = true;
            mine.Cleanup();
            Plugin.Log.LogInfo($"[EnemyMine] Teleport variant={mine.Variant}, enemy={enemy.NetworkObjectId}, destination={target}, outside={outside}.");
        }

        /// <summary>
        /// Runs on the server and on each client. It warps the agent when one is enabled, falls
        /// back to setting the transform if the warp fails, and clears any old path. serverPosition
        /// and destination are also set to the landing point. The flash and scorch appear at the
        /// mine's position, not at the landing.
        /// </summary>
        private static void ApplyTeleport(ulong id, Vector3 destination, bool outside, Vector3 origin)
        {
            EnemyAI enemy = Find(id);
            if (enemy == null)
                return;
            enemy.SetEnemyOutside(outside);
            if (enemy.agent != null && enemy.agent.enabled)
            {
                if (!enemy.agent.Warp(destination))
                    enemy.transform.position = destination;
                if (enemy.agent.isOnNavMesh)
                    enemy.agent.ResetPath();
            }
            else
            {
                enemy.transform.position = destination;
            }
            enemy.serverPosition = destination;
            enemy.destination = destination;
            ChompCall.Flash(origin);
            TpScorch.Place(origin);
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Only clients accept the message, and only from the server id. Values are read in the
            // order Activate wrote them.
            if (manager == null || manager.IsServer || sender != NetworkManager.ServerClientId)
                return;
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out Vector3 destination);
            reader.ReadValueSafe(out bool outside);
            reader.ReadValueSafe(out Vector3 origin);
            ApplyTeleport(id, destination, outside, origin);
        }

        /// <summary>
        /// rate gives damage per second for each enemy; server only. Enemies that cannot die are
        /// skipped. Whole points are dealt and the fraction is carried over. At 30 per second and a
        /// 0.05-second frame, about 1.5 accrues: 1 hit and 0.5 carried, then about 2 next frame. A
        /// rate of zero or less drops the enemy's entry.
        /// </summary>
        internal static void Radiate(System.Func<EnemyAI, float> rate)
        {
            Tick();
            if (manager == null || !manager.IsServer || RoundManager.Instance == null)
                return;
            HashSet<ulong> live = new();
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || !enemy.IsSpawned || enemy.isEnemyDead ||
                    enemy.enemyType == null || !enemy.enemyType.canDie)
                    continue;
                ulong id = enemy.NetworkObjectId;
                float damage = rate(enemy);
                if (damage <= 0f)
                {
                    debt.Remove(id);
                    continue;
                }
                live.Add(id);
                debt.TryGetValue(id, out float pending);
                pending += damage * Time.deltaTime;
                int force = Mathf.FloorToInt(pending);
                debt[id] = pending - force;
                if (force > 0)
                    Damage(enemy, force);
            }
            // Entries for enemies not seen this pass are removed afterwards. They are collected
            // first because a dictionary cannot change while its keys are enumerated.
            List<ulong> stale = new();
            foreach (ulong id in debt.Keys)
                if (!live.Contains(id))
                    stale.Add(id);
            foreach (ulong id in stale)
                debt.Remove(id);
        }

        /// <summary>
        /// Skips dead enemies, enemies that cannot die, and enemies without an agent. Any positive
        /// request deals at least 1, with no player as the source.
        /// </summary>
        internal static void Damage(EnemyAI enemy, int force)
        {
            if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null ||
                !enemy.enemyType.canDie || enemy.agent == null)
                return;
            enemy.HitEnemyOnLocalClient(Mathf.Max(1, force), Vector3.zero, null, false, -1);
        }
    }

    /// <summary>
    /// Builds waypoints a mine can travel from one point to another without passing through solid
    /// geometry.
    /// </summary>
    internal static class FollowPath
    {
        /// <summary>
        /// A collider counts as a wall only if it is solid, not part of the mine, and not under a
        /// door lock, the ship door, a player, a grabbable item, an enemy or a scan node.
        /// </summary>
        internal static bool Wall(Collider collider, CustomMine mine) =>
            collider != null && !collider.isTrigger && !collider.transform.IsChildOf(mine.transform) &&
            collider.GetComponentInParent<DoorLock>() == null &&
            collider.GetComponentInParent<HangarShipDoor>() == null &&
            collider.GetComponentInParent<PlayerControllerB>() == null &&
            collider.GetComponentInParent<GrabbableObject>() == null &&
            collider.GetComponentInParent<EnemyAI>() == null &&
            collider.GetComponentInParent<ScanNodeProperties>() == null;

        /// <summary>
        /// Checks a 0.18-radius sphere at the end point, then sweeps the same sphere along the
        /// segment; layer 2 and triggers are ignored in both. Segments shorter than about 0.003
        /// units skip the sweep.
        /// </summary>
        internal static bool Clear(Vector3 from, Vector3 to, CustomMine mine)
        {
            Vector3 delta = to - from;
            foreach (Collider collider in Physics.OverlapSphere(to, 0.18f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                if (Wall(collider, mine))
                    return false;

            if (delta.sqrMagnitude < 0.00001f)
                return true;
            foreach (RaycastHit hit in Physics.SphereCastAll(from, 0.18f, delta.normalized,
                delta.magnitude, ~(1 << 2), QueryTriggerInteraction.Ignore))
                if (Wall(hit.collider, mine))
                    return false;
            return true;
        }

        /// <summary>
        /// Tries three routes in order: a direct clear segment, then a complete NavMesh path with
        /// corners raised by 0.9 and the exact end appended, then a grid search. The result is an
        /// empty list if all three fail, so callers must handle that.
        /// </summary>
        internal static List<Vector3> Build(Vector3 from, Vector3 to, CustomMine mine)
        {
            if (Clear(from, to, mine))
                return new List<Vector3> { to };

            NavMeshPath path = new();
            if (NavMesh.SamplePosition(from, out NavMeshHit start, 3f, NavMesh.AllAreas) &&
                NavMesh.SamplePosition(to, out NavMeshHit end, 3f, NavMesh.AllAreas) &&
                NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path) &&
                path.status == NavMeshPathStatus.PathComplete)
            {
                List<Vector3> navigated = new();
                foreach (Vector3 corner in path.corners)
                    navigated.Add(corner + Vector3.up * 0.9f);
                navigated.Add(to);
                return navigated;
            }

            // The grid search runs on a flat plane at the start height, with 0.75-unit cells,
            // within 20 cells (15 units) each way, and expands at most 512 cells.
            const float grid = 0.75f;
            const int radius = 20;
            Vector3 origin = from;
            Vector3 goal = new(to.x, from.y, to.z);
            List<Vector2Int> open = new() { Vector2Int.zero };
            Dictionary<Vector2Int, float> cost = new() { [Vector2Int.zero] = 0f };
            Dictionary<Vector2Int, Vector2Int> parent = new();
            HashSet<Vector2Int> done = new();

            for (int inspected = 0; open.Count > 0 && inspected < 512; inspected++)
            {
                // A linear scan picks the open cell with the lowest cost so far plus straight
                // distance to the goal, with the goal flattened to the start height.
                int bestIndex = 0;
                float bestScore = float.MaxValue;
                for (int i = 0; i < open.Count; i++)
                {
                    Vector3 candidate = origin + new Vector3(open[i].x * grid, 0f, open[i].y * grid);
                    float score = cost[open[i]] + Vector3.Distance(candidate, goal);
                    if (score < bestScore)
                    {
                        bestIndex = i;
                        bestScore = score;
                    }
                }

                Vector2Int current = open[bestIndex];
                open.RemoveAt(bestIndex);
                // A cell that was already expanded is dropped without expanding it again.
                if (!done.Add(current))
                    continue;

                Vector3 point = origin + new Vector3(current.x * grid, 0f, current.y * grid);
                // The search finishes at a cell within one cell width of the goal that has a clear
                // segment to the real end point, including its height. Parents are walked back to
                // the start cell, which is left out. For cells (0,0), (1,0), (2,1), the result is
                // the points of (1,0) and (2,1), then the end.
                if (Vector3.Distance(point, goal) < grid && Clear(point, to, mine))
                {
                    List<Vector3> found = new() { to };
                    while (current != Vector2Int.zero)
                    {
                        found.Add(origin + new Vector3(current.x * grid, 0f, current.y * grid));
                        current = parent[current];
                    }
                    found.Reverse();
                    return found;
                }

                // All eight neighbours are tried, diagonals included. A diagonal step costs about
                // 0.75 × 1.414 ≈ 1.06.
                for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                {
                    if (x == 0 && y == 0)
                        continue;
                    Vector2Int next = current + new Vector2Int(x, y);
                    if (Mathf.Abs(next.x) > radius || Mathf.Abs(next.y) > radius || done.Contains(next))
                        continue;
                    Vector3 nextPoint = origin + new Vector3(next.x * grid, 0f, next.y * grid);
                    // The step from the current cell must itself be clear, so the path never cuts
                    // through a wall between two free cells.
                    if (!Clear(point, nextPoint, mine))
                        continue;
                    float nextCost = cost[current] + Vector3.Distance(point, nextPoint);
                    if (cost.TryGetValue(next, out float known) && nextCost >= known)
                        continue;
                    cost[next] = nextCost;
                    parent[next] = current;
                    if (!open.Contains(next))
                        open.Add(next);
                }
            }
            // Reached when the open list empties or 512 cells have been expanded without meeting
            // the goal.
            return new List<Vector3>();
        }
    }

    /// <summary>
    /// Mine variant that summons the game's sand worm at the triggering spot in place of an
    /// explosion.
    /// </summary>
    internal static class LeviathanMine
    {
        internal const int Variant = 12;

        internal static void Activate(CustomMine mine)
        {
            // Server only, and at most once per mine, because the flag is set before anything
            // else.
            if (!mine.IsServer || mine.LeviathanTriggered)
                return;
            mine.LeviathanTriggered = true;
            PlayerControllerB owner = MineActivator.Resolve(mine);
            EnemyAI enemy = EnemyMineEffects.Find(mine.EnemyActivator);
            // The location and the inside or outside state come from the activating player, else
            // the triggering enemy, else the mine itself.
            bool inside = owner != null ? owner.isInsideFactory : enemy != null ? !enemy.isOutside : mine.isInFactory;
            Vector3 reference = owner != null ? owner.transform.position :
                enemy != null ? enemy.transform.position : mine.transform.position;
            // Falls back to an ordinary explosion indoors when LeviathanIndoors is off, or when
            // the spot lies inside the ship bounds.
            if ((inside && !Plugin.LeviathanIndoors.Value) ||
                (StartOfRound.Instance.shipBounds != null && StartOfRound.Instance.shipBounds.bounds.Contains(reference)))
            {
                WorldMineExplosion.Activate(mine);
                return;
            }

            EnemyType type = null;
            // Takes the first loaded EnemyType asset whose prefab carries SandWormAI.
            foreach (EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (candidate.enemyPrefab != null && candidate.enemyPrefab.GetComponent<SandWormAI>() != null)
                {
                    type = candidate;
                    break;
                }
            // The spawn point must be on a NavMesh within 2 units of the reference point.
            if (type == null || !NavMesh.SamplePosition(reference, out NavMeshHit ground, 2f, NavMesh.AllAreas))
            {
                Plugin.Log.LogWarning("[Leviathan] Missing worm prefab or valid NavMesh; ordinary explosion.");
                WorldMineExplosion.Activate(mine);
                return;
            }

            // The id and position are captured before Cleanup, so the coroutine's fallback
            // explosion still has them afterwards.
            ulong mineId = mine.NetworkObjectId;
            Vector3 origin = mine.transform.position;
            mine.BeginAbduction();
            foreach (Renderer rendered in mine.GetComponentsInChildren<Renderer>(true))
                rendered.forceRenderingOff = true;
            mine.Cleanup();
            ThrowRunner.Instance.StartCoroutine(Attack(type, ground.position, origin, mineId, inside));
        }

        /// <summary>
        /// True while this peer is a listening server and a round is underway outside the ship
        /// phase. The coroutine checks it again after every wait.
        /// </summary>
        private static bool Running() =>
            NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer &&
            NetworkManager.Singleton.IsListening && RoundManager.Instance != null &&
            StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;

        /// <summary>
        /// Waits the configured delay, spawns the worm, moves it to the spot and starts its
        /// emergence. Indoors this means setting the end of its flight path, disabling its agent
        /// and calling the RPC with a random angle; outdoors it calls StartEmergeAnimation. Any
        /// failure leads to the fallback explosion. The outer finally removes the worm however the
        /// coroutine ends.
        /// </summary>
        private static IEnumerator Attack(EnemyType type, Vector3 position, Vector3 origin, ulong mineId, bool inside)
        {
            yield return new WaitForSeconds(Plugin.LeviathanDelay.Value);
            if (!Running())
                yield break;

            NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(position, 0f, -1, type);
            if (!reference.TryGet(out NetworkObject networkObject) || networkObject == null)
            {
                Fallback(mineId, origin);
                yield break;
            }
            SandWormAI worm = networkObject.GetComponent<SandWormAI>();
            if (worm == null)
            {
                networkObject.Despawn();
                Fallback(mineId, origin);
                yield break;
            }

            try
            {
                // The marker makes the Harmony prefix skip DoAIInterval for this worm.
                worm.gameObject.AddComponent<LeviathanMineMarker>();
                yield return null;
                if (!Running() || worm == null)
                {
                    Remove(worm);
                    yield break;
                }

                worm.SetEnemyOutside(!inside);
                if (worm.agent != null && worm.agent.enabled && worm.agent.isOnNavMesh)
                    worm.agent.Warp(position);
                worm.transform.position = worm.serverPosition = position;
                worm.SyncPositionToClients();
                yield return new WaitForSeconds(0.15f);
                if (!Running() || worm == null)
                {
                    Remove(worm);
                    yield break;
                }

                bool started = false;
                try
                {
                    if (inside)
                    {
                        EndPosition.SetValue(worm, position);
                        if (worm.agent != null)
                            worm.agent.enabled = false;
                        worm.inSpecialAnimation = true;
                        EmergeRpc.Invoke(worm, new object[] { Random.Range(0, 360) });
                    }
                    else
                    {
                        Emerge.Invoke(worm, null);
                    }
                    started = true;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("[Leviathan] Cannot start native emergence: " + ex);
                }
                // Emergence counts as started only if the call did not throw and the worm then
                // reports it is emerging or has emerged. Otherwise the worm is removed and the
                // mine explodes normally.
                if (!(started && ((bool)Emerging.GetValue(worm) || (bool)Emerged.GetValue(worm))))
                {
                    Plugin.Log.LogInfo("[Leviathan] Native terrain/path checks rejected emergence; ordinary explosion.");
                    Remove(worm);
                    Fallback(mineId, origin);
                    yield break;
                }

                Plugin.Log.LogInfo($"[Leviathan] Native attack started at {position}, worm={worm.NetworkObjectId}, inside={inside}.");
                // realtimeSinceStartup is not affected by time scale. The loop ends at the
                // lifetime limit or as soon as the worm is neither emerging nor emerged.
                float until = Time.realtimeSinceStartup + Plugin.LeviathanLifetime.Value;
                while (Running() && worm != null && worm.IsSpawned && Time.realtimeSinceStartup < until)
                {
                    if (!(bool)Emerging.GetValue(worm) && !(bool)Emerged.GetValue(worm))
                        break;
                    yield return null;
                }
            }
            finally
            {
                Remove(worm);
            }
        }

        /// <summary>
        /// Server only. The worm is taken off the round's enemy list before it is despawned. A
        /// repeat call from the finally block skips the despawn once the worm is no longer spawned.
        /// </summary>
        private static void Remove(SandWormAI worm)
        {
            if (worm == null || !worm.IsServer)
                return;
            if (RoundManager.Instance != null)
                RoundManager.Instance.SpawnedEnemies.Remove(worm);
            if (worm.IsSpawned)
                worm.NetworkObject.Despawn();
        }

        /// <summary>
        /// Does nothing once the round is over. Otherwise it tells clients about the explosion and
        /// plays it locally with no player attached.
        /// </summary>
        private static void Fallback(ulong id, Vector3 position)
        {
            if (!Running())
                return;
            ThrowNetwork.BroadcastWorldExplosion(id, position);
            WorldMineExplosion.Play(null, position);
        }

        /// <summary>
        /// Reflection handles to private SandWormAI members, used by Attack to start and watch the
        /// emergence.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Emerge = AccessTools.Method(typeof(SandWormAI), "StartEmergeAnimation");
        private static readonly System.Reflection.MethodInfo EmergeRpc = AccessTools.Method(typeof(SandWormAI), "EmergeServerRpc");
        private static readonly System.Reflection.FieldInfo EndPosition = AccessTools.Field(typeof(SandWormAI), "endOfFlightPathPosition");
        private static readonly System.Reflection.FieldInfo Emerging = AccessTools.Field(typeof(SandWormAI), "inEmergingState");
        private static readonly System.Reflection.FieldInfo Emerged = AccessTools.Field(typeof(SandWormAI), "emerged");
    }

    /// <summary>
    /// Carries no data; only its presence on a worm matters.
    /// </summary>
    internal sealed class LeviathanMineMarker : MonoBehaviour
    {
    }

    /// <summary>
    /// Returning false skips the original DoAIInterval for worms carrying the marker, so only the
    /// coroutine drives them. Unmarked worms run as usual.
    /// </summary>
    [HarmonyPatch(typeof(SandWormAI), "DoAIInterval")]
    internal static class LeviathanMineControls
    {
        [HarmonyPrefix]
        private static bool Prefix(SandWormAI __instance) =>
            __instance.GetComponent<LeviathanMineMarker>() == null;
    }
}
