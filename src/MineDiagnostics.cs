/*
 * Logs the local player's death-related state and the conditions around nearby explosions; on
 * clients each log line is also forwarded to the host. Tick must be called repeatedly. It keeps
 * the handler on the current listening manager, and every 3 real seconds it builds a state string
 * and reports it only when it has changed. Explosion wraps Landmine.SpawnExplosion and reports the
 * state before and after when the local player is close enough to be involved.
 */
using System.Reflection;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LorsaLio;

internal static class MineDiagnostics
{
    private const string Channel = "galrorex.landmines.diagnostics.v1";
    /// <summary>
    /// Non-public game method reached by reflection; its result is cast to bool in State.
    /// </summary>
    private static readonly MethodInfo AllowDeath =
        AccessTools.Method(typeof(PlayerControllerB), "AllowPlayerDeath");

    private static NetworkManager manager;
    private static float nextCheck;
    private static string lastState;

    internal static void Tick()
    {
        NetworkManager current = NetworkManager.Singleton;
        if (current != null && !current.IsListening) current = null;
        // A manager change also resets the throttle and the last state, so the next tick reports
        // at once.
        if (manager != current)
        {
            if (manager != null && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = current;
            nextCheck = 0f;
            lastState = null;
            if (manager != null)
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }
        if (manager == null || Time.realtimeSinceStartup < nextCheck) return;
        nextCheck = Time.realtimeSinceStartup + 3f;
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        // Only the locally owned player is reported, and only while controlled or dead.
        if (player == null || !player.IsOwner || (!player.isPlayerControlled && !player.isPlayerDead) ||
            StartOfRound.Instance == null) return;
        string state = State(player);
        if (state != lastState) { lastState = state; Report("State " + state); }
    }

    private static string ColliderState(Collider collider) =>
        collider == null
            ? "missing"
            : $"enabled:{collider.enabled},active:{collider.gameObject.activeInHierarchy},layer:{collider.gameObject.layer},tag:{collider.tag}";

    private static string State(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        bool allowed = (bool)AllowDeath.Invoke(player, null);
        return $"version=0.1.4, player={player.playerUsername}, id={player.actualClientId}, " +
            $"owner={player.IsOwner}, hp={player.health}, dead={player.isPlayerDead}, " +
            $"controlled={player.isPlayerControlled}, deathAllowed={allowed}, " +
            $"allowLocalDeath={round.allowLocalPlayerDeath}, doorsEnabled={round.shipDoorsEnabled}, " +
            $"controller=({ColliderState(player.thisController)}), body=({ColliderState(player.playerCollider)}), " +
            $"abduction={player.GetComponent<AbductionRide>() != null}, tp2={player.GetComponent<Tp2Sequence>() != null}";
    }

    internal static void Explosion(Vector3 position, bool effect, float killRange, float damageRange,
        int damage, float force, GameObject prefab, bool throughCar, bool quiet = false)
    {
        // quiet skips all reporting.
        if (quiet)
        {
            Landmine.SpawnExplosion(position, effect, killRange, damageRange, damage, force, prefab, throughCar);
            return;
        }
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        // Adds a margin of 3 to the radius; a radius of 5 includes a player up to 8 units away.
        bool involved = local != null && Vector3.Distance(local.transform.position, position) <= damageRange + 3f;
        if (involved)
        {
            bool nativeCandidate = false;
            // Records whether this sphere query, with these masks, finds the local player's own
            // collider.
            foreach (Collider c in Physics.OverlapSphere(position, damageRange, 2621448, QueryTriggerInteraction.Collide))
                if (c.gameObject.layer == 3 && c.GetComponent<PlayerControllerB>() == local)
                {
                    nativeCandidate = true;
                    break;
                }
            // Traces from the blast to 0.3 above the player's position; a hit reports the
            // obstructing collider's name.
            bool blocked = Physics.Linecast(position, local.transform.position + Vector3.up * 0.3f,
                out RaycastHit hit, 1073742080, QueryTriggerInteraction.Ignore);
            Report($"Explosion before distance={Vector3.Distance(local.transform.position, position):F2}, " +
                $"lethal={killRange:F2}, radius={damageRange:F2}, nativePlayerColliderFound={nativeCandidate}, " +
                $"blocked={blocked}, obstruction={(blocked ? hit.collider.name : "none")}; " + State(local));
        }
        Landmine.SpawnExplosion(position, effect, killRange, damageRange, damage, force, prefab, throughCar);
        if (involved) Report("Explosion after " + State(local));
    }

    private static void Report(string message)
    {
        Plugin.Log.LogInfo("[MineDiagnostics] " + message);
        // Only clients forward; the host just logs.
        if (manager == null || manager.IsServer) return;
        using FastBufferWriter writer = new FastBufferWriter(4096, Allocator.Temp);
        // Written with the same string flag that Receive reads with.
        writer.WriteValueSafe(message, false);
        manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        // Only the host accepts forwarded reports.
        if (manager == null || !manager.IsServer) return;
        reader.ReadValueSafe(out string message, false);
        Plugin.Log.LogInfo($"[MineDiagnostics] Client={sender}: {message}");
    }
}
