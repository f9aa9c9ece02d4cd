/*
 * Tracks which players are using the ship terminal. On the server, once per configured interval
 * after the ship lands, it may pick one of those players at random chance. It then spawns a mine
 * and sends the capture to every client over one named message channel. Clients report their own
 * terminal use to the server on that channel as message type 1, and the server broadcasts captures
 * as type 0. Each peer starts the ride through a coroutine that waits until the player and the
 * spawned mine can be resolved locally. Burst separately plays a four-step explosion chain.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LorsaLio;

internal static class TerminalFirework
{
    private const string Channel = "galrorex.landmines.terminalfirework.v3";
    /// <summary>
    /// Maps each client id to the Tp2Mine.Now time of its latest in-use report. Entries older than
    /// 4 seconds are ignored when picking a target.
    /// </summary>
    private static readonly Dictionary<ulong, double> Users = [];
    /// <summary>
    /// The NetworkManager that the message handler is registered on, or null while no session is
    /// listening.
    /// </summary>
    private static NetworkManager manager;
    private static double nextCheck;
    private static bool reportedUsing;
    private static double nextReport;

    /// <summary>
    /// Must be called repeatedly. A change of session resets all state, and the capture roll runs
    /// only on the server.
    /// </summary>
    internal static void Tick()
    {
        var current = NetworkManager.Singleton;
        // A manager that is not listening counts as no session, so the handler is unregistered and
        // the state reset as if the session had ended.
        if (current != null && !current.IsListening) current = null;
        if (manager != current)
        {
            // Unregisters from the previous manager before switching, so the handler does not stay
            // attached to a stale session.
            if (manager != null && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = current;
            // The first capture check waits one full interval after a session begins.
            nextCheck = Tp2Mine.Now + Plugin.TerminalCheckInterval.Value;
            Users.Clear();
            reportedUsing = false;
            nextReport = 0;
            if (manager != null)
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }
        if (manager == null) return;

        // Every peer, the host included, reports its own terminal use before the server-only logic
        // below.
        ReportLocalUser();
        if (!manager.IsServer) return;
        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || !round.shipHasLanded || !Plugin.TerminalFireworkEnabled.Value)
        {
            // While the ship is not landed or the feature is off, the next check keeps being
            // pushed forward. The first roll after landing therefore comes one full interval
            // later.
            nextCheck = Tp2Mine.Now + Plugin.TerminalCheckInterval.Value;
            return;
        }
        if (Tp2Mine.Now < nextCheck) return;

        nextCheck = Tp2Mine.Now + Plugin.TerminalCheckInterval.Value;
        PlayerControllerB target = null;
        // Takes the first player in list order whose report is under 4 seconds old, so at most one
        // user is considered per check.
        foreach (var player in round.allPlayerScripts)
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && Users.TryGetValue(player.actualClientId, out var updated) && Tp2Mine.Now - updated < 4.0) { target = player; break; }
        // Skips a player who is already riding, in a Tp2Sequence, held by an enemy or on a ladder.
        if (target == null || target.isPlayerDead || target.GetComponent<AbductionRide>() != null ||
            target.GetComponent<Tp2Sequence>() != null || target.inAnimationWithEnemy != null || target.isClimbingLadder)
            return;
        // TerminalChance is a percentage. With a value of 25, only rolls of Random.value * 100
        // below 25 pass, about one check in four.
        if (Random.value * 100f >= Plugin.TerminalChance.Value) return;
        if (round.outsideDoorPosition == null || round.middleOfShipNode == null || Plugin.customMinePrefab == null) return;

        Vector3 door = round.outsideDoorPosition.position;
        Vector3 outward = door - round.middleOfShipNode.position;
        outward.y = 0;
        // The outward direction is horizontal, from the ship's middle to the door. If the door
        // sits almost directly above that node, there is no direction and the capture is
        // abandoned.
        if (outward.sqrMagnitude < 0.01f) return;
        // For example, with the door at (10,0,0), the middle at (0,0,0), TerminalDistance 20 and
        // TerminalHeight 50, sky is (30,0,0) and the final point is (30,50,0).
        Vector3 sky = door + outward.normalized * Plugin.TerminalDistance.Value;
        Vector3[] points = [
            target.transform.position,
            door,
            sky,
            sky + Vector3.up * Plugin.TerminalHeight.Value
        ];

        var spawned = Object.Instantiate(Plugin.customMinePrefab, target.transform.position, Quaternion.identity);
        var network = spawned.GetComponent<NetworkObject>();
        network.Spawn(false);
        var mine = spawned.GetComponent<CustomMine>();
        mine.ApplyVariant(1);
        mine.AbductionTriggered = true;
        // The start is an absolute Tp2Mine.Now time half a second ahead, sent unchanged to every
        // client.
        var start = Tp2Mine.Now + 0.5;
        var speed = Plugin.TerminalSpeed.Value;
        var leaveBody = !Plugin.TerminalRemoveBody.Value;
        // The server applies the ride locally, then broadcasts the same arguments.
        Apply(network.NetworkObjectId, target.actualClientId, points, start, speed, leaveBody);
        // The layout is a type byte of 0, the mine id, the player id, start, speed, leaveBody,
        // then four points. Receive reads them in the same order. That is 1+8+8+8+4+1+48 = 78
        // bytes, within 256.
        using (var writer = new FastBufferWriter(256, Allocator.Temp))
        {
            byte type = 0;
            writer.WriteValueSafe(in type);
            var mineId = network.NetworkObjectId;
            writer.WriteValueSafe(in mineId);
            writer.WriteValueSafe(in target.actualClientId);
            writer.WriteValueSafe(in start);
            writer.WriteValueSafe(in speed);
            writer.WriteValueSafe(in leaveBody);
            foreach (var point in points) writer.WriteValueSafe(point);
            // The local client is skipped because Apply already ran for it above.
            foreach (var client in manager.ConnectedClientsIds)
                if (client != manager.LocalClientId)
                    manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer);
        }
        // Drops the target's entry, so it cannot be picked again until a fresh in-use report
        // arrives.
        Users.Remove(target.actualClientId);
        Plugin.Log.LogInfo($"[TerminalFirework] Capture player={target.actualClientId}, name={target.playerUsername}, chance={Plugin.TerminalChance.Value}%, sky={points[3]}");
    }

    /// <summary>
    /// Reports on every change. While in use, it also repeats once per second so the server's
    /// 4-second freshness window stays satisfied. A host writes its own entry directly, while a
    /// client sends a 2-byte type-1 message to the server.
    /// </summary>
    private static void ReportLocalUser()
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        var inUse = local != null && local.IsOwner && local.isPlayerControlled && !local.isPlayerDead && local.inTerminalMenu;
        // For example, if the player is still in use and Now is before nextReport, nothing is
        // sent. One second after the last report, it is resent.
        if (inUse == reportedUsing && (!inUse || Tp2Mine.Now < nextReport)) return;
        reportedUsing = inUse;
        nextReport = Tp2Mine.Now + 1.0;
        if (manager.IsServer) SetUser(manager.LocalClientId, inUse);
        else using (var writer = new FastBufferWriter(2, Allocator.Temp)) { byte type = 1; writer.WriteValueSafe(in type); writer.WriteValueSafe(in inUse); manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer); }
    }

    /// <summary>
    /// A player who cannot be found, is dead or is not controlled is always removed, whatever inUse
    /// says. The log line is written only when membership actually flips.
    /// </summary>
    private static void SetUser(ulong client, bool inUse)
    {
        var player = Tp2Mine.Player(client);
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            Users.Remove(client);
            return;
        }
        var was = Users.ContainsKey(client);
        if (inUse) Users[client] = Tp2Mine.Now;
        else Users.Remove(client);
        if (was != inUse) Plugin.Log.LogInfo($"[TerminalFirework] Terminal user={player.playerUsername}, client={client}, inUse={inUse}");
    }

    /// <summary>
    /// The server accepts only type 1 and applies it to the sender's own id. Clients accept only
    /// type 0, and only when it comes from the server.
    /// </summary>
    private static void Receive(ulong sender, FastBufferReader reader)
    {
        if (manager == null) return;
        reader.ReadValueSafe(out byte type);
        if (manager.IsServer)
        {
            if (type == 1)
            {
                reader.ReadValueSafe(out bool value);
                SetUser(sender, value);
            }
            return;
        }
        if (sender != NetworkManager.ServerClientId || type != 0) return;
        reader.ReadValueSafe(out ulong id);
        reader.ReadValueSafe(out ulong player);
        reader.ReadValueSafe(out double start);
        reader.ReadValueSafe(out float speed);
        reader.ReadValueSafe(out bool leaveBody);
        var points = new Vector3[4];
        // Reads exactly four points, matching the four-element array written in Tick.
        for (var i = 0; i < 4; i++) reader.ReadValueSafe(out points[i]);
        Apply(id, player, points, start, speed, leaveBody);
    }

    private static void Apply(ulong mine, ulong player, Vector3[] points, double start, float speed, bool leaveBody)
    {
        ThrowRunner.Instance.StartCoroutine(StartRide(mine, player, points, start, speed, leaveBody));
    }

    /// <summary>
    /// Polls once per frame for up to 5 seconds, or until the session ends. It waits until the
    /// player resolves and the mine id appears in SpawnedObjects on this peer.
    /// </summary>
    private static IEnumerator StartRide(ulong id, ulong playerId, Vector3[] points, double start, float speed, bool leaveBody)
    {
        var deadline = Tp2Mine.Now + 5.0;
        NetworkObject obj = null;
        PlayerControllerB player = null;
        while (manager != null && Tp2Mine.Now < deadline)
        {
            player = Tp2Mine.Player(playerId);
            if (player != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out obj)) break;
            yield return null;
        }
        // If the target died or is already riding by the time both resolve, the ride is dropped
        // with a warning.
        if (player == null || obj == null || player.isPlayerDead || player.GetComponent<AbductionRide>() != null)
        {
            Plugin.Log.LogWarning($"[TerminalFirework] Ride unavailable player={playerId}, mine={id}");
            yield break;
        }
        // Only the owning peer closes its terminal, then waits one frame before attaching the
        // ride.
        if (player.IsOwner && player.inTerminalMenu)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null) terminal.QuitTerminal(true);
            yield return null;
        }

        var mine = obj.GetComponent<CustomMine>();
        var ride = player.gameObject.AddComponent<AbductionRide>();
        ride.Firework = true;
        ride.FireworkLeaveBody = leaveBody;
        ride.Initialize(mine, id, player, points[0], points, start, 0.8f, speed, 0.8f, 0.2f, false);
    }

    /// <summary>
    /// Builds a root object that destroys itself after 11 seconds. It carries a 3D audio source
    /// using the vanilla mine's detonate clip and mixer group. Under it go four inactive copies of
    /// the explosion prefab, taken from StartOfRound or else from the mine's particle object. Chain
    /// reveals the copies in sequence.
    /// </summary>
    internal static void Burst(Vector3 position, CustomMine mine)
    {
        var vanilla = mine != null ? mine.GetComponentInChildren<Landmine>(true) : null;
        var root = new GameObject("Galrorex.TerminalExplosionChain");
        root.transform.position = position;
        Object.Destroy(root, 11f);
        var sound = vanilla != null ? vanilla.mineDetonate : null;
        AudioSource audio = null;
        if (sound != null)
        {
            audio = root.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 10f;
            audio.maxDistance = 180f;
            if (vanilla.mineAudio != null) audio.outputAudioMixerGroup = vanilla.mineAudio.outputAudioMixerGroup;
        }
        var prefab = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
        if (prefab == null && vanilla != null && vanilla.explosionParticle != null) prefab = vanilla.explosionParticle.gameObject;
        var visuals = new GameObject[4];
        if (prefab != null)
            for (var i = 0; i < visuals.Length; i++)
            {
                var visual = Object.Instantiate(prefab, position, Quaternion.identity, root.transform);
                // Audio inside each copy is silenced, so each step's sound comes only from the
                // root source.
                foreach (var source in visual.GetComponentsInChildren<AudioSource>(true))
                {
                    source.Stop();
                    source.playOnAwake = false;
                    source.enabled = false;
                }
                foreach (var particles in visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Particles are cleared and held until Chain plays them. Hierarchy scaling
                    // lets the localScale multiplier below also enlarge the particles.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = particles.main;
                    main.playOnAwake = false;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    var renderer = particles.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = true;
                }
                // For example, with a TerminalFxScale of 1.5, each copy is scaled to 6 times its
                // size.
                visual.transform.localScale *= 4f * Plugin.TerminalFxScale.Value;
                visual.SetActive(false);
                visuals[i] = visual;
            }
        else Plugin.Log.LogWarning("[TerminalFirework] Vanilla explosion visual unavailable");
        // Without a prefab, every visual is null, and Chain still plays the sound at each step.
        ThrowRunner.Instance.StartCoroutine(Chain(root, visuals, audio, sound));
    }

    private static IEnumerator Chain(GameObject root, GameObject[] visuals, AudioSource audio, AudioClip clip)
    {
        // The step times are real seconds after the start, so the timing ignores Time.timeScale.
        float[] offsets = [0f, 0.18f, 0.49f, 0.93f];
        var began = Time.realtimeSinceStartup;
        var session = NetworkManager.Singleton;
        for (var i = 0; i < offsets.Length; i++)
        {
            while (Time.realtimeSinceStartup - began < offsets[i]) yield return null;
            // If the root is gone or the session changed or stopped, any remaining root is
            // destroyed and the chain ends.
            if (root == null || session == null || !session.IsListening || NetworkManager.Singleton != session)
            {
                if (root != null) Object.Destroy(root);
                yield break;
            }
            if (visuals[i] != null)
            {
                visuals[i].SetActive(true);
                foreach (var particles in visuals[i].GetComponentsInChildren<ParticleSystem>(true)) particles.Play(false);
            }
            if (audio != null && clip != null) audio.PlayOneShot(clip);
        }
    }
}
