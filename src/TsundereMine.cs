/*
 * Gates the local player's pickup of a mine behind a server decision, and sometimes makes the mine
 * hop away instead. AllowGrab blocks the grab and sends a request to the server: a direct call on
 * the host, a type-0 named message otherwise. Attempt checks reach and line of sight, may start a
 * hop for everyone with a type-2 broadcast, and answers with a type-1 allow or deny. An allowed
 * answer sets approved, and a later Tick re-issues the grab with resuming set so that AllowGrab
 * lets it through. Tick must run every frame: it re-registers the handler when the NetworkManager
 * changes, animates hops and clears all state outside a round.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using CustomMine = LorsaLio.Behaviours.CustomMine;

namespace LorsaLio;

internal static class TsundereMine
{
    /// <summary>
    /// One named-message channel carries all three message types, which the first byte tells apart.
    /// </summary>
    private const string Channel = "galrorex.landmines.pickup-reaction.v1";
    /// <summary>
    /// Server-side set of client ids that Toggle flips; a cursed sender is never allowed to grab
    /// and skips the random roll.
    /// </summary>
    private static readonly HashSet<ulong> cursed = [];
    private static readonly Dictionary<ulong, Hop> hops = [];
    /// <summary>
    /// Server time before which a mine may not hop again, keyed by network object id.
    /// </summary>
    private static readonly Dictionary<ulong, double> cooldown = [];
    /// <summary>
    /// Scratch list reused each Tick, because hops cannot be modified inside its own foreach.
    /// </summary>
    private static readonly List<ulong> remove = [];
    private static readonly AudioClip[] clips = new AudioClip[3];
    private static NetworkManager manager;
    /// <summary>
    /// pending means a request awaits its answer, and approved means it was allowed and the grab
    /// should resume in a later frame.
    /// </summary>
    private static bool resuming, pending, approved;
    private static ulong pendingId;
    /// <summary>
    /// Incremented per request so that Answer ignores replies to older requests.
    /// </summary>
    private static uint token;
    private static float sentAt;
    private static int approvedFrame;
    private sealed class Hop
    {
        internal Vector3 From, To;
        internal double Start;
        internal bool Started;
        internal CustomMine Mine;
        internal Quaternion Rotation;
    }
    /// <summary>
    /// Server time is used when connected, so the start time the server broadcasts means the same
    /// moment on every client.
    /// </summary>
    private static double Now =>
        manager ? manager.ServerTime.Time : Time.realtimeSinceStartup;

    internal static IEnumerator Load()
    {
        for (int i = 0; i < 3; ++i)
        {
            // Expects three clips named hmph1..hmph3 in the pack's responses folder; a failed load
            // leaves its slot null and Begin then plays no sound. The plus sign is escaped so that
            // it stays a literal plus in the request URL.
            string path = Path.Combine(
                ResourcePack.Directory,
                "responses",
                "hmph" + (i + 1) + ".ogg"
            );
            using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                new Uri(path).AbsoluteUri.Replace("+", "%2B"),
                AudioType.OGGVORBIS
            );
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                clips[i] = DownloadHandlerAudioClip.GetContent(request);
            }
            else
            {
                Plugin.Log.LogError(
                    "[Audio] Cannot load supplied pickup response: " + request.error
                );
            }
        }
    }

    /// <summary>
    /// Returns true when the player was just added and false when they were removed, because Add
    /// fails only for an existing entry.
    /// </summary>
    internal static bool Toggle(ulong player) => cursed.Add(player) ? true : cursed.Remove(player) && false;

    /// <summary>
    /// Returns null when there is no manager, when the id is not spawned locally or when the object
    /// has no CustomMine.
    /// </summary>
    private static CustomMine Find(ulong id)
    {
        return manager && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned)
            ? spawned.GetComponent<CustomMine>()
            : null;
    }

    internal static void Tick()
    {
        NetworkManager active = NetworkManager.Singleton;
        // A manager that has stopped listening counts as absent, so a shutdown gets the same
        // cleanup as a switch.
        if (active && !active.IsListening)
        {
            active = null;
        }

        // On any change, the handler moves to the new manager and Clear ends every hop from the
        // old session.
        if (manager != active)
        {
            if (manager && manager.CustomMessagingManager != null)
            {
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            }

            Clear();
            manager = active;
            if (manager)
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            }
        }

        if (!manager)
        {
            return;
        }
        if (!StartOfRound.Instance || StartOfRound.Instance.inShipPhase)
        {
            Clear();
            return;
        }
        // A request unanswered for over 2 unscaled seconds is dropped so that the player can try
        // again.
        if (pending && Time.unscaledTime - sentAt > 2f)
        {
            pending = false;
        }
        // Only acts in a frame after Answer ran; aim and player state are checked again because
        // they may have changed meanwhile.
        if (approved && Time.frameCount > approvedFrame)
        {
            approved = false;
            var player = GameNetworkManager.Instance?.localPlayerController;
            var target = player ? DisarmHold.AimedMine(player) : null;
            if (
                player
                && !player.isPlayerDead
                && !player.disableInteract
                && !player.inTerminalMenu
                && !player.inSpecialMenu
                && !player.inSpecialInteractAnimation
                && target
                && target.NetworkObjectId == pendingId
                && !target.RequestPending
            )
            {
                // resuming makes AllowGrab return true for this grab, and the finally block resets
                // it even if ResumeGrab throws.
                resuming = true;
                try
                {
                    DisarmHold.ResumeGrab(player);
                }
                finally
                {
                    resuming = false;
                }
            }
        }

        remove.Clear();
        foreach (var pair in hops)
        {
            var hop = pair.Value;
            if (!hop.Mine)
            {
                hop.Mine = Find(pair.Key);
            }

            // The broadcast can arrive before the mine spawns locally, so the hop waits and is
            // dropped once Now passes its start by 1 s.
            if (!hop.Mine)
            {
                if (Now > hop.Start + 1.0)
                    remove.Add(pair.Key);
                continue;
            }
            if (!hop.Started)
            {
                hop.Started = true;
                hop.Rotation = hop.Mine.transform.rotation;
                hop.Mine.BeginEvasion();
            }
            // If the mine is grabbed or explodes mid-hop, evasion ends at its current position.
            if (hop.Mine.isHeld || hop.Mine.IsExploding)
            {
                hop.Mine.EndEvasion(hop.Mine.transform.position);
                remove.Add(pair.Key);
                continue;
            }

            // Progress runs over 0.26 s and is clamped, so the mine rests at From during the 0.05
            // s lead-in. At 0.13 s delta is 0.5, giving the halfway point, the full 0.3 rise and a
            // 15 degree tilt.
            float delta = Mathf.Clamp01((float)((Now - hop.Start) / 0.26));
            hop.Mine.EvasionPosition = Vector3.Lerp(hop.From, hop.To, Mathf.SmoothStep(0f, 1f, delta))
                + Vector3.up * Mathf.Sin(delta * Mathf.PI) * 0.3f;
            hop.Mine.EvasionRotation = Quaternion.AngleAxis(
                Mathf.Sin(delta * Mathf.PI) * 15f,
                Vector3.forward
            ) * hop.Rotation;
            if (delta >= 1f)
            {
                hop.Mine.EndEvasion(hop.To);
                remove.Add(pair.Key);
            }
        }

        foreach (ulong id in remove)
            hops.Remove(id);
    }

    /// <summary>
    /// Ends every hop at the mine's current position and resets all state; token keeps counting.
    /// </summary>
    private static void Clear()
    {
        foreach (var hop in hops.Values)
        {
            if (hop.Mine)
            {
                hop.Mine.EndEvasion(hop.Mine.transform.position);
            }
        }

        hops.Clear();
        cursed.Clear();
        cooldown.Clear();
        pending = approved = false;
    }

    /// <summary>
    /// Returns true to let the grab proceed. Grabs by non-local players, resumed grabs and grabs
    /// with no aimed mine or manager pass. Any other grab is blocked, and a request is sent unless
    /// one is already in flight.
    /// </summary>
    internal static bool AllowGrab(PlayerControllerB player)
    {
        if (
            resuming
            || !player
            || !player.IsOwner
            || GameNetworkManager.Instance?.localPlayerController != player
        )
        {
            return true;
        }
        CustomMine target = DisarmHold.AimedMine(player);
        if (!target || !manager)
        {
            return true;
        }
        if (target.RequestPending || target.isHeld || target.IsExploding || pending || approved)
            return false;
        pending = true;
        pendingId = target.NetworkObjectId;
        sentAt = Time.unscaledTime;
        ++token;
        // The host calls Attempt directly, and Attempt answers it locally through Answer.
        if (manager.IsServer)
        {
            Attempt(player.actualClientId, pendingId, token);
        }
        else
        {
            using FastBufferWriter writer = new(13, Allocator.Temp);
            byte type = 0;
            writer.WriteValueSafe(ref type);
            writer.WriteValueSafe(ref pendingId);
            writer.WriteValueSafe(ref token);
            manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
        }
        return false;
    }

    /// <summary>
    /// Server-side check of one request that sends an answer to the sender.
    /// </summary>
    private static void Attempt(ulong sender, ulong id, uint request)
    {
        var player = Tp2Mine.Player(sender);
        var mine = Find(id);
        bool reachable =
            player
            && player.isPlayerControlled
            && !player.isPlayerDead
            && !player.disableInteract
            && !player.inTerminalMenu
            && !player.inSpecialInteractAnimation
            && mine
            && mine.grabbable
            && !mine.isHeld
            && !mine.RequestPending
            && !mine.IsExploding
            && Vector3.Distance(player.gameplayCamera.transform.position, mine.transform.position)
                <= player.grabDistance + 1f;
        if (reachable)
        {
            var eye = player.gameplayCamera.transform.position;
            var col = mine.GetComponent<Collider>();
            // Aims at the collider's closest point, or 0.16 above the pivot without a collider,
            // and stops 0.02 short of it. Hits on the mine's own children or on the requester do
            // not count; any other hit blocks.
            var aim = (col ? col.ClosestPoint(eye) : mine.transform.position + Vector3.up * 0.16f) - eye;
            foreach (var wall in Physics.RaycastAll(
                eye,
                aim.normalized,
                Mathf.Max(0f, aim.magnitude - 0.02f),
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore
            ))
            {
                if (!wall.collider.transform.IsChildOf(mine.transform)
                    && wall.collider.GetComponentInParent<PlayerControllerB>() != player)
                {
                    reachable = false;
                    break;
                }
            }
        }

        bool currentlyCursed = cursed.Contains(sender);
        bool allow = reachable && !currentlyCursed;
        // The hop needs reach, an expired cooldown, and either a curse or a successful roll;
        // Destination runs last because of short-circuiting.
        if (
            reachable
            && (!cooldown.TryGetValue(id, out var quiet) || Now >= quiet)
            && (currentlyCursed || ThrowNetwork.Roll(Plugin.PickupEvasionChance.Value))
            && Destination(mine, player, out var target)
        )
        {
            allow = false;
            cooldown[id] = Now + 1.0;
            // A negative value means no voice was chosen yet, so each mine keeps the clip picked
            // on its first hop.
            if (mine.PickupVoice < 0)
                mine.PickupVoice = UnityEngine.Random.Range(0, clips.Length);
            int selected = mine.PickupVoice;
            var from = mine.transform.position;
            // Starting 0.05 s ahead lets clients receive the broadcast before the hop moves.
            double delayed = Now + 0.05;
            // Receive ignores type 2 on the server, so this call is the server's only Begin.
            Begin(id, from, target, delayed, selected);
            using FastBufferWriter broadcast = new(1 + 8 + 12 + 12 + 8 + 1, Allocator.Temp);
            byte type = 2;
            broadcast.WriteValueSafe(ref type);
            broadcast.WriteValueSafe(ref id);
            broadcast.WriteValueSafe(ref from);
            broadcast.WriteValueSafe(ref target);
            broadcast.WriteValueSafe(ref delayed);
            broadcast.WriteByte((byte)selected);
            manager.CustomMessagingManager.SendNamedMessageToAll(Channel, broadcast);
        }
        // 14-byte answer: type 1, the id, the token and the allow flag.
        if (sender == manager.LocalClientId)
            Answer(id, request, allow);
        else
        {
            using FastBufferWriter answer = new(1 + 8 + 4 + 1, Allocator.Temp);
            byte type = 1;
            answer.WriteValueSafe(ref type);
            answer.WriteValueSafe(ref id);
            answer.WriteValueSafe(ref request);
            answer.WriteValueSafe(ref allow);
            manager.CustomMessagingManager.SendNamedMessage(Channel, sender, answer);
        }
    }

    /// <summary>
    /// Tries five directions away from the player: 0, ±30 and ±60 degrees. Each probe starts one
    /// unit out and 0.6 up and casts down 1.5. Grabbables, players and enemies are skipped. The
    /// first other surface is rejected if sloped over 40 degrees, more than 0.5 above or below the
    /// mine, or blocked by a 0.16 sphere cast. On failure it returns false with goal at the mine.
    /// </summary>
    private static bool Destination(CustomMine mine, PlayerControllerB player, out Vector3 goal)
    {
        goal = mine.transform.position;
        var away = goal - player.transform.position;
        away.y = 0f;
        // With the player almost on top of the mine, the hop goes backward from the player's
        // facing.
        if (away.sqrMagnitude < 0.01f)
            away = -player.transform.forward;
        int world = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        foreach (float spread in new[] { 0f, 30f, -30f, 60f, -60f })
        {
            var ray = mine.transform.position + Quaternion.Euler(0f, spread, 0f) * away.normalized
                + Vector3.up * 0.6f;
            var hits = Physics.RaycastAll(ray, Vector3.down, 1.5f, world, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var collider = hit.collider;
                if (collider.GetComponentInParent<GrabbableObject>()
                    || collider.GetComponentInParent<PlayerControllerB>()
                    || collider.GetComponentInParent<EnemyAI>())
                {
                    continue;
                }
                if (Vector3.Angle(hit.normal, Vector3.up) > 40f)
                {
                    break;
                }
                var candidate = hit.point + Vector3.up * 0.06f;
                var step = candidate - mine.transform.position;
                if (
                    Mathf.Abs(step.y) > 0.5f
                    || Physics.SphereCast(
                        mine.transform.position + Vector3.up * 0.2f,
                        0.16f,
                        step.normalized,
                        out var blocked,
                        step.magnitude,
                        world,
                        QueryTriggerInteraction.Ignore
                    )
                        && !blocked.collider.transform.IsChildOf(mine.transform)
                )
                {
                    break;
                }
                goal = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A second Begin for a mine whose hop is still running does nothing; callers keep clip within
    /// the clip array's bounds.
    /// </summary>
    private static void Begin(ulong id, Vector3 from, Vector3 to, double start, int clip)
    {
        if (hops.ContainsKey(id))
            return;
        Hop hop = new()
        {
            From = from,
            To = to,
            Start = start,
            Mine = Find(id)
        };
        hops[id] = hop;
        if (hop.Mine)
        {
            hop.Started = true;
            hop.Rotation = hop.Mine.transform.rotation;
            hop.Mine.BeginEvasion();
        }

        AudioClip audio = clips[clip];
        if (!audio)
            return;
        // One-shot 3D source at the start point, fading linearly out to 18 m and destroyed 0.2 s
        // after the clip ends.
        GameObject source = new("Mine.PickupResponse");
        source.transform.position = from;
        AudioSource voice = source.AddComponent<AudioSource>();
        voice.spatialBlend = 1f;
        voice.minDistance = 1f;
        voice.maxDistance = 18f;
        voice.rolloffMode = AudioRolloffMode.Linear;
        voice.dopplerLevel = 0f;
        voice.clip = audio;
        voice.Play();
        UnityEngine.Object.Destroy(source, audio.length + 0.2f);
    }

    /// <summary>
    /// Only the current request is handled, matched by id and token. A denial or a changed aim just
    /// clears pending and leaves the grab blocked.
    /// </summary>
    private static void Answer(ulong id, uint request, bool allow)
    {
        if (!pending || pendingId != id || token != request)
            return;
        pending = false;
        var player = GameNetworkManager.Instance?.localPlayerController;
        var target = player ? DisarmHold.AimedMine(player) : null;
        if (
            !allow
            || !player
            || player.isPlayerDead
            || player.inTerminalMenu
            || player.inSpecialMenu
            || player.inSpecialInteractAnimation
            || !target
            || target.NetworkObjectId != id
            || target.RequestPending
        )
        {
            return;
        }
        approved = true;
        approvedFrame = Time.frameCount;
    }

    /// <summary>
    /// Every message starts with a type byte and a mine id. The server accepts only type 0. Clients
    /// accept only messages from the server: type 1 with 5 more bytes and type 2 with 33. Messages
    /// too short for their type are dropped.
    /// </summary>
    private static void Receive(ulong sender, FastBufferReader reader)
    {
        if (!reader.TryBeginRead(sizeof(byte) + sizeof(ulong)))
            return;
        reader.ReadValueSafe(out byte type);
        reader.ReadValueSafe(out ulong id);
        if (manager.IsServer)
        {
            if (type == 0 && reader.TryBeginRead(4))
            {
                reader.ReadValueSafe(out uint request);
                Attempt(sender, id, request);
            }
            return;
        }
        if (sender != NetworkManager.ServerClientId)
            return;
        if (type == 1 && reader.TryBeginRead(5))
        {
            reader.ReadValueSafe(out uint request);
            reader.ReadValueSafe(out bool allow);
            Answer(id, request, allow);
        }
        else if (type == 2 && reader.TryBeginRead(12 + 12 + 8 + 1))
        {
            reader.ReadValueSafe(out Vector3 from);
            reader.ReadValueSafe(out Vector3 to);
            reader.ReadValueSafe(out double start);
            reader.ReadValueSafe(out byte clip);
            if (clip < clips.Length)
                Begin(id, from, to, start, clip);
        }
    }
}
