/*
 * Runs a networked mine effect: a client asks the host about an armed mine, the host checks the
 * request and picks the ship doorway as destination, and then every client adds the same timed
 * sequence component to that player. The host can also spawn a scrap reward with a configured
 * value. All traffic uses one named message channel with a leading type byte: 0 starts a sequence
 * on clients, 1 is a client's request to the host, and 2 carries a reward's scrap value. Load must
 * finish first, because Activate cancels unless all four clips are present. While the sequence
 * component is on a player, that player's mouse look is blocked.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using LorsaLio.Behaviours;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using System.Linq;

namespace LorsaLio
{
    internal static class Tp2Mine
    {
        /// <summary>
        /// Name of the named-message channel; host and clients must register the same string for
        /// messages to reach Receive.
        /// </summary>
        private const string Channel = "galrorex.landmines.tp2.v1";
        /// <summary>
        /// The NetworkManager that Receive is currently registered on, or null when none is
        /// listening; EnsureRegistered keeps it in step with NetworkManager.Singleton.
        /// </summary>
        private static NetworkManager manager;
        /// <summary>
        /// Three frame textures filled by Load in order; an entry stays null if loading stopped
        /// before it.
        /// </summary>
        internal static Texture2D[] Frames;
        /// <summary>
        /// Keyed by file base name; Activate refuses to start unless exactly four clips are
        /// present, and Sound looks clips up by these keys.
        /// </summary>
        internal static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Gain-scaled copies built by Sound, keyed as name:gain, so each clip and gain pair is
        /// scaled at most once while GetData succeeds.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> amplifiedClips = new Dictionary<string, AudioClip>();

        // Host and clients use the same synchronized clock.
        internal static double Now => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.realtimeSinceStartup;

        /// <summary>
        /// Returns the player-controlled script whose actualClientId matches, skipping unused
        /// slots; null before StartOfRound exists or when no controlled player has that id.
        /// </summary>
        internal static PlayerControllerB Player(ulong id)
        {
            if (StartOfRound.Instance == null) return null;
            foreach (PlayerControllerB c in StartOfRound.Instance.allPlayerScripts)
                if (c != null && c.isPlayerControlled && c.actualClientId == id) return c;
            return null;
        }

        /// <summary>
        /// Coroutine that loads three PNG frames and four OGG clips from the Tp2 folder of the
        /// resource pack. On the first missing or unreadable file it logs and stops, leaving later
        /// frames null and later clips unloaded, which makes Activate cancel.
        /// </summary>
        internal static IEnumerator Load()
        {
            string dir = System.IO.Path.Combine(ResourcePack.Directory, "Tp2");
            Frames = new Texture2D[3];
            for (int i = 0; i < 3; i++)
            {
                // Frames are numbered from 1, so index i maps to file number i+1.
                string path = System.IO.Path.Combine(dir, $"fram{i + 1}.png");
                if (!File.Exists(path)) { Plugin.Log.LogError($"[RescueLandMine] Missing frame: {path}"); yield break; }
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image, and
                // its true argument marks it non-readable so the CPU copy is released after
                // upload.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(File.ReadAllBytes(path), true)) { Plugin.Log.LogError("[RescueLandMine] Invalid frame"); yield break; }
                // Yields after each texture so the three decodes are spread over separate frames.
                Frames[i] = tex; yield return null;
            }

            foreach (string name in new[] { "flashsound", "ryouikitenkai", "bell", "melody" })
            {
                string path = System.IO.Path.Combine(dir, name + ".ogg");
                if (!File.Exists(path)) { Plugin.Log.LogError($"[RescueLandMine] Missing audio: {path}"); yield break; }
                using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                // The clip is fetched through UnityWebRequest with a file URI built from the
                // absolute path and decoded as Ogg Vorbis; the coroutine waits here until it
                // completes.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { Plugin.Log.LogError($"[RescueLandMine] Audio error: {request.error}"); yield break; }
                Clips[name] = DownloadHandlerAudioClip.GetContent(request);
            }
            Plugin.Log.LogInfo("[RescueLandMine] Loaded three frames and four OGG clips. Voice gain=" + Plugin.Tp2VoiceGain.Value);
        }

        /// <summary>
        /// Moves the Receive handler to the current NetworkManager. A manager that is not listening
        /// counts as none, so the old registration is removed after leaving a session; when nothing
        /// changed it returns at once, so calling it before every send is cheap.
        /// </summary>
        internal static void EnsureRegistered()
        {
            NetworkManager active = NetworkManager.Singleton;
            if (active != null && !active.IsListening) active = null;
            if (manager == active) return;
            // Unregisters from the previous manager before switching, so no handler is left on a
            // stale manager.
            if (manager != null && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = active;
            if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }

        /// <summary>
        /// Does nothing unless the child Landmine's private mineActivated field, read by
        /// reflection, is true. On the host it activates directly with the host as target; on a
        /// client it sends a type 1 request with the mine's network id, which the host validates
        /// again in Receive.
        /// </summary>
        internal static void RequestStep(CustomMine mine)
        {
            Landmine landmine = mine.GetComponentInChildren<Landmine>();
            if (landmine == null || !(bool)AccessTools.Field(typeof(Landmine), "mineActivated").GetValue(landmine)) return;
            EnsureRegistered();
            if (manager == null) return;
            if (manager.IsServer) { mine.TpTarget = manager.LocalClientId; Activate(mine); return; }
            using FastBufferWriter w = new FastBufferWriter(9, Allocator.Temp);
            // Nine bytes: one type byte plus the eight-byte NetworkObjectId.
            byte type = 1; ulong id = mine.NetworkObjectId;
            w.WriteValueSafe(type); w.WriteValueSafe(id);
            manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Host-only start. The target is the player holding the mine if any, else TpTarget set by
        /// the caller. It cancels when that player is missing or dead, already has a sequence, the
        /// clips are incomplete or no doorway floor is found; otherwise it computes shared timing,
        /// starts locally, sends the same parameters to every other client and cleans up the mine.
        /// </summary>
        internal static void Activate(CustomMine mine)
        {
            // Tp2Triggered turns repeated requests for the same mine into no-ops once a sequence
            // has started.
            if (!mine.IsServer || mine.Tp2Triggered) return;
            EnsureRegistered();
            PlayerControllerB held = mine.playerHeldBy;
            PlayerControllerB player = Player(held != null ? held.actualClientId : mine.TpTarget);
            if (player == null || player.isPlayerDead || player.GetComponent<Tp2Sequence>() != null || Clips.Count != 4)
            { Plugin.Log.LogWarning("[RescueLandMine] Cancelled: missing activator/assets or sequence already active"); return; }
            if (!DoorDestination(out Vector3 destination))
            { Plugin.Log.LogError("[RescueLandMine] Ship doorway destination unavailable"); return; }
            // Set only after every check passed, so a cancelled attempt can be retried.
            mine.Tp2Triggered = true;
            Vector3 origin = player.transform.position, soundOrigin = mine.transform.position;
            // The lower ceiling of the two ends wins: headroom 3 at the origin and 1.1 at the
            // doorway gives 1.1.
            float height = Mathf.Min(Headroom(origin), Headroom(destination));
            float voiceAt = Plugin.Tp2VoiceAt.Value, frameTime = Plugin.Tp2FrameTime.Value;
            // Arrival is never earlier than three frames after the voice starts: voiceAt 2 and
            // frameTime 0.5 give 3.5, so a TeleportAt of 3 becomes 3.5 while 5 stays 5.
            float arrival = Mathf.Max(Plugin.Tp2TeleportAt.Value, voiceAt + frameTime * 3f), descent = Plugin.Tp2Descent.Value;
            // Start time comes from the synchronized clock so clients can align their timing with
            // the host.
            double start = Now;
            // The host runs the sequence itself here, which is why its own id is skipped in the
            // loop below.
            Start(mine.NetworkObjectId, player.actualClientId, origin, soundOrigin, destination, start, height, voiceAt, frameTime, arrival, descent);
            foreach (ulong client in manager.ConnectedClientsIds)
            {
                if (client == manager.LocalClientId) continue;
                using FastBufferWriter w = new FastBufferWriter(96, Allocator.Temp);
                // Layout read back in the same order by Receive: type 0, mine id, player id, three
                // Vector3 positions, a double start time, then five floats; 81 bytes, within the
                // 96 reserved.
                byte type = 0; ulong id = mine.NetworkObjectId;
                w.WriteValueSafe(type); w.WriteValueSafe(id); w.WriteValueSafe(player.actualClientId);
                w.WriteValueSafe(origin); w.WriteValueSafe(soundOrigin); w.WriteValueSafe(destination);
                w.WriteValueSafe(start); w.WriteValueSafe(height); w.WriteValueSafe(voiceAt); w.WriteValueSafe(frameTime); w.WriteValueSafe(arrival); w.WriteValueSafe(descent);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, w, NetworkDelivery.ReliableSequenced);
            }
            mine.Cleanup();
            Plugin.Log.LogInfo($"[RescueLandMine] Started player={player.actualClientId}, height={height:F2}, voice={voiceAt}, TP={arrival}, descent={descent}, destination={destination}");
        }

        /// <summary>
        /// Returns the configured height, reduced when a ceiling is closer. A sphere of radius 0.2
        /// is cast upward from 1.65 above the feet over the height plus 0.1; on a hit the result is
        /// the hit distance minus 0.1, floored at 0, so height 3 with a hit at 1.2 gives 1.1.
        /// </summary>
        private static float Headroom(Vector3 feet)
        {
            float value = Plugin.Tp2Height.Value;
            if (Physics.SphereCast(feet + Vector3.up * 1.65f, 0.2f, Vector3.up, out RaycastHit hit, value + 0.1f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                value = Mathf.Max(0f, hit.distance - 0.1f);
            return value;
        }

        // The ship doorway is the destination.
        internal static bool DoorDestination(out Vector3 destination)
        {
            // Zero is only a placeholder; callers must check the return value.
            destination = Vector3.zero;
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.shipBounds == null || start.outsideShipSpawnPosition == null) return false;
            // Nearest point of the ship bounds to the outside spawn point, used as the doorway.
            Vector3 door = start.shipBounds.ClosestPoint(start.outsideShipSpawnPosition.position);
            // Direction from the doorway toward the bounds centre with y cleared, so the step
            // inward stays level.
            Vector3 inward = start.shipBounds.bounds.center - door; inward.y = 0f;
            door += inward.normalized * 1.5f;
            // Looks for floor by casting down from 2 above for 6 units; no hit means no
            // destination.
            if (!Physics.Raycast(door + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, start.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
            // Lifted 0.08 so the player is placed just above the floor surface.
            destination = hit.point + Vector3.up * 0.08f;
            return true;
        }

        /// <summary>
        /// Runs on host and clients: hides the mine and adds the sequence component. It is skipped
        /// when the player is unknown here or already has a sequence, so a repeated start cannot
        /// stack a second one.
        /// </summary>
        private static void Start(ulong mineId, ulong playerId, Vector3 origin, Vector3 soundOrigin, Vector3 destination, double start, float height, float voiceAt, float frameTime, float arrival, float descent)
        {
            PlayerControllerB player = Player(playerId);
            if (player == null || player.GetComponent<Tp2Sequence>() != null) return;
            Hide(mineId);
            player.gameObject.AddComponent<Tp2Sequence>().Initialize(player, origin, soundOrigin, destination, start, height, voiceAt, frameTime, arrival, descent);
        }

        /// <summary>
        /// Makes the mine invisible and inert on this machine without despawning it: marks it
        /// triggered, removes it from the holder's hand, blocks grabbing by players and enemies,
        /// and turns off rendering and collision on all children, inactive ones included.
        /// </summary>
        private static void Hide(ulong id)
        {
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj)) return;
            CustomMine mine = obj.GetComponent<CustomMine>(); if (mine == null) return;
            mine.Tp2Triggered = true; mine.DestroyObjectInHand(mine.playerHeldBy); mine.grabbable = mine.grabbableToEnemies = false;
            foreach (Renderer r in mine.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
            foreach (Collider c in mine.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }

        /// <summary>
        /// Every message starts with the type byte and object id. The host handles only type 1;
        /// clients handle only messages from the host, type 0 to start a sequence and type 2 to set
        /// a reward value; other types are ignored.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte type); reader.ReadValueSafe(out ulong id);
            if (manager.IsServer)
            {
                if (type != 1) return;
                if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj)) return;
                PlayerControllerB requester = Player(sender);
                if (requester == null || requester.isPlayerDead) return;
                CustomMine mine = obj.GetComponent<CustomMine>();
                Landmine landmine = obj.GetComponentInChildren<Landmine>();
                // The host re-checks the request itself: variant 9 mine, on the ground and not
                // held, no request pending, requester within 3 units and mine armed; any failure
                // drops it silently.
                if (mine == null || landmine == null || mine.Variant != 9 || mine.isHeld || !mine.hasHitGround || mine.RequestPending
                    || Vector3.Distance(requester.transform.position, mine.transform.position) > 3f
                    || !(bool)AccessTools.Field(typeof(Landmine), "mineActivated").GetValue(landmine)) return;
                // The requester becomes the target, so Activate acts on the client that asked.
                mine.TpTarget = sender; Activate(mine); return;
            }
            // Clients ignore messages from anyone but the host.
            if (sender != NetworkManager.ServerClientId) return;
            if (type == 0)
            {
                reader.ReadValueSafe(out ulong player); reader.ReadValueSafe(out Vector3 origin); reader.ReadValueSafe(out Vector3 soundOrigin); reader.ReadValueSafe(out Vector3 destination);
                reader.ReadValueSafe(out double start); reader.ReadValueSafe(out float height); reader.ReadValueSafe(out float voiceAt); reader.ReadValueSafe(out float frameTime); reader.ReadValueSafe(out float arrival); reader.ReadValueSafe(out float descent);
                Start(id, player, origin, soundOrigin, destination, start, height, voiceAt, frameTime, arrival, descent);
                return;
            }
            if (type == 2)
            {
                reader.ReadValueSafe(out int value);
                // Run as a coroutine because the reward object may not be spawned on this client
                // yet when its value arrives.
                ThrowRunner.Instance.StartCoroutine(RewardValue(id, value));
            }
        }

        // Spawns a random scrap item with a configured value and sends that value to the clients.
        internal static IEnumerator Reward(Vector3 position)
        {
            // Only the host spawns rewards, and only when the reward option is on.
            if (manager == null || !manager.IsServer || !Plugin.Tp2Reward.Value) yield break;
            List<Item> choices = new List<Item>();
            foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
            {
                // Candidates are scrap items whose prefab can be network spawned and grabbed and
                // carries no CustomMine.
                if (item != null && item.isScrap && item.spawnPrefab != null && item.spawnPrefab.GetComponent<NetworkObject>() != null && item.spawnPrefab.GetComponent<GrabbableObject>() != null && item.spawnPrefab.GetComponent<CustomMine>() == null) choices.Add(item);
            }
            if (choices.Count == 0) { Plugin.Log.LogWarning("[RescueLandMine] No reward scrap prefab"); yield break; }
            // The int overload excludes the upper bound, so any index from 0 to Count-1 can be
            // chosen.
            Item selected = choices[UnityEngine.Random.Range(0, choices.Count)];
            GameObject clone = UnityEngine.Object.Instantiate(selected.spawnPrefab, position + Vector3.up * 0.2f, Quaternion.Euler(selected.restingRotation), RoundManager.Instance.spawnedScrapContainer);
            NetworkObject network = clone.GetComponent<NetworkObject>();
            network.Spawn(false);
            // Waits one frame after Spawn before setting the value.
            yield return null;
            // max is raised to min when configured lower, so min 50 and max 30 always gives 50.
            int min = Plugin.Tp2ValueMin.Value, max = Mathf.Max(min, Plugin.Tp2ValueMax.Value);
            // The exclusive upper bound is why max + 1 is passed: min 20 and max 80 yields 20 to
            // 80 inclusive.
            int value = UnityEngine.Random.Range(min, max + 1);
            clone.GetComponent<GrabbableObject>().SetScrapValue(value);
            clone.GetComponent<GrabbableObject>().FallToGround();
            // Only the host's total is raised here; each client adds the value in RewardValue.
            RoundManager.Instance.totalScrapValueInLevel += value;
            foreach (ulong client in manager.ConnectedClientsIds)
            {
                if (client == manager.LocalClientId) continue;
                using FastBufferWriter w = new FastBufferWriter(13, Allocator.Temp);
                // Thirteen bytes: type byte, eight-byte id, four-byte value.
                byte type = 2; ulong id = network.NetworkObjectId;
                w.WriteValueSafe(type); w.WriteValueSafe(id); w.WriteValueSafe(value);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, w, NetworkDelivery.ReliableSequenced);
            }
            Plugin.Log.LogInfo($"[RescueLandMine] Reward={selected.itemName}, value={value}, network={network.NetworkObjectId}");
        }
        /// <summary>
        /// Client side of the reward: polls once per frame for up to 5 real seconds until the
        /// object with this id is spawned here, then sets its value and adds it to this client's
        /// level total. If it never appears in time, or the manager is cleared, nothing is applied.
        /// </summary>
        private static IEnumerator RewardValue(ulong id, int value)
        {
            float deadline = Time.realtimeSinceStartup + 5f;
            while (manager != null && Time.realtimeSinceStartup < deadline)
            {
                if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj))
                {
                    GrabbableObject scrap = obj.GetComponent<GrabbableObject>();
                    if (scrap != null) { scrap.SetScrapValue(value); RoundManager.Instance.totalScrapValueInLevel += value; }
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Plays a loaded clip from a temporary object, optionally parented to follow while keeping
        /// its world position. Nothing plays for non-positive gain, an unknown name or an offset at
        /// or past the end. local makes it 2D without a mixer group; otherwise it is 3D with linear
        /// falloff from 2 to 35 units and takes the mine prefab's mixer group when one exists.
        /// </summary>
        internal static void Sound(string name, Vector3 position, Transform follow, float gain, float offset = 0, bool local = false)
        {
            if (gain <= 0f || !Clips.TryGetValue(name, out AudioClip clip) || offset >= clip.length) return;
            GameObject obj = new GameObject("Tp2Audio-" + name); obj.transform.position = position;
            if (follow != null) obj.transform.SetParent(follow, true);
            AudioSource player = obj.AddComponent<AudioSource>();
            player.spatialize = false; player.playOnAwake = false; player.dopplerLevel = 0;
            player.spatialBlend = local ? 0f : 1f; player.minDistance = 2f; player.maxDistance = 35f; player.rolloffMode = AudioRolloffMode.Linear;
            AudioSource template = Plugin.customMinePrefab.GetComponentInChildren<AudioSource>(true);
            if (!local && template != null) player.outputAudioMixerGroup = template.outputAudioMixerGroup;

            // Gains above 1 use a cached copy of the clip with scaled samples.
            if (gain > 1f)
            {
                // Invariant culture keeps the key's decimal format the same on every locale.
                string key = name + ":" + gain.ToString(CultureInfo.InvariantCulture);
                if (!amplifiedClips.TryGetValue(key, out AudioClip boosted))
                {
                    float[] samples = new float[clip.samples * clip.channels];
                    // If sample data cannot be read, a warning is logged, nothing is cached and
                    // the original clip plays, so the next call tries again.
                    if (clip.GetData(samples, 0))
                    {
                        // With gain 2.5 every sample is multiplied by 2.5, while the source volume
                        // below is capped at 1.
                        for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
                        boosted = AudioClip.Create("Tp2-" + key, clip.samples, clip.channels, clip.frequency, false);
                        boosted.SetData(samples, 0);
                        amplifiedClips[key] = boosted;
                    }
                    else Plugin.Log.LogWarning("[RescueLandMine] Cannot amplify clip " + name);
                }
                if (boosted != null) clip = boosted;
            }
            // Volume carries gains up to 1 and the scaled samples carry the rest; playback begins
            // at offset.
            player.clip = clip; player.volume = Mathf.Min(1f, gain); player.time = Mathf.Max(0f, offset); player.Play();
            // Removed 0.2 seconds after the remaining audio would end: a 4 second clip from offset
            // 1 is destroyed after 3.2 seconds.
            UnityEngine.Object.Destroy(obj, clip.length - offset + 0.2f);
        }
    }

    /// <summary>
    /// Harmony prefix on PlayerLookInput; returning false skips the game's method, so a player with
    /// a sequence component cannot turn the camera.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    internal static class Tp2Controls
    {
        /// <summary>
        /// Returns true, letting the original look handling run, only when this player has no
        /// sequence component.
        /// </summary>
        [HarmonyPrefix]
        private static bool Look(PlayerControllerB __instance) => __instance.GetComponent<Tp2Sequence>() == null;
    }
}
