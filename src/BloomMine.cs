/*
 * Turns a mine trigger into one of several effects. Harmony patches make locust bees that have a
 * mine event chase that event's player, and they freeze grabbable items that a mine holds
 * attached. On the server, the bloom mine plants green-tinted Spore Lizard gas at the player who
 * set it off. After a delay it spawns a Bloom enemy there and bursts it out of that player,
 * sending both steps to remote clients over one named message. The shared state is the registered
 * NetworkManager and the per-player locks, and both are reset whenever the manager changes. The
 * rest loads and plays card sounds, shuffles four cards and computes the timing of the card escape
 * sequence.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace LorsaLio {
    [HarmonyPatch]
    internal static class BeeControls {
        /// <summary>
        /// A prefix that returns false skips the original method, so bees with a mine event never
        /// run the time-of-day leave check, while other enemies and bees without an event proceed
        /// normally.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "CheckTimeOfDayToLeave"), HarmonyPrefix]
        private static bool Leave(EnemyAI __instance) => __instance is not RedLocustBees bees || BeeMine.ForBees(bees) == null;

        [HarmonyPatch(typeof(RedLocustBees), "SpawnHiveNearEnemy"), HarmonyPrefix]
        private static bool SpawnHive(RedLocustBees __instance) => BeeMine.ForBees(__instance) == null;

        /// <summary>
        /// Replaces DoAIInterval for bees with a mine event. Non-owners and swarms that are not
        /// ready do nothing at all; otherwise the bees are forced into behaviour state 2 against
        /// the event's player.
        /// </summary>
        [HarmonyPatch(typeof(RedLocustBees), nameof(RedLocustBees.DoAIInterval)), HarmonyPrefix]
        private static bool Pursue(RedLocustBees __instance) {
            BeeMine.Event activation = BeeMine.ForBees(__instance);
            if (activation == null) return true;
            if (!activation.SwarmReady || !__instance.IsOwner || activation.Player == null || activation.Player.isPlayerDead) return false;
            __instance.targetPlayer = activation.Player;
            __instance.currentBehaviourStateIndex = 2;
            __instance.daytimeEnemyLeaving = false;
            // The player's position is snapped to the nav mesh within 5 units; if no point is
            // found, the old destination stays, but the position is still synced.
            if (__instance.agent != null && __instance.agent.enabled && __instance.agent.isOnNavMesh
                    && NavMesh.SamplePosition(activation.Player.transform.position, out var target, 5f, NavMesh.AllAreas))
                __instance.agent.SetDestination(target.position);
            __instance.SyncPositionToClients();
            return false;
        }

        /// <summary>
        /// As a postfix this overrides whatever speed the original Update set: zero while stunned
        /// or before the swarm is ready, otherwise 10.3 times the event speed (Speed 1.5 gives
        /// 15.45).
        /// </summary>
        [HarmonyPatch(typeof(RedLocustBees), "Update"), HarmonyPostfix]
        private static void Slow(RedLocustBees __instance) {
            BeeMine.Event activation = BeeMine.ForBees(__instance);
            if (activation != null && __instance.agent != null)
                __instance.agent.speed = __instance.stunNormalizedTimer > 0f || !activation.SwarmReady
                    ? 0f : 10.3f * activation.Speed;
        }

        /// <summary>
        /// Both the Update and LateUpdate of an item are skipped while Attached reports it held by
        /// a mine, so its own per-frame code cannot move it.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "Update"), HarmonyPrefix]
        private static bool HiveUpdate(GrabbableObject __instance) => !BeeMine.Attached(__instance);
        [HarmonyPatch(typeof(GrabbableObject), "LateUpdate"), HarmonyPrefix]
        private static bool HiveLateUpdate(GrabbableObject __instance) => !BeeMine.Attached(__instance);
    }

    /// <summary>
    /// Recolours a gas cloud green. Particle colours are changed once in Awake, while fog albedo is
    /// rewritten every frame.
    /// </summary>
    internal sealed class BloomGasTint : MonoBehaviour {
        private static readonly Color SporeGreen = new Color(0.25f, 0.8f, 0.12f, 1f);
        private LocalVolumetricFog[] fogs;

        private void Awake() {
            fogs = GetComponentsInChildren<LocalVolumetricFog>(true);
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true)) {
                var main = particles.main;
                Color start = SporeGreen;
                // Only the hue changes; the alpha sampled halfway through the original start
                // colour is kept, so the gas stays as transparent as before.
                start.a = main.startColor.Evaluate(.5f).a;
                main.startColor = start;
                var overLifetime = particles.colorOverLifetime;
                if (overLifetime.enabled) overLifetime.color = GreenGradient(overLifetime.color);
                var bySpeed = particles.colorBySpeed;
                if (bySpeed.enabled) bySpeed.color = GreenGradient(bySpeed.color);
            }
            // Applies the fog colour at once so the first rendered frame is already green.
            LateUpdate();
        }

        /// <summary>
        /// Builds a gradient that is green at both ends. It keeps the original alpha keys when the
        /// source has a gradient, and otherwise samples the alpha at times 0 and 1 of the source.
        /// </summary>
        private static ParticleSystem.MinMaxGradient GreenGradient(ParticleSystem.MinMaxGradient original) {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(SporeGreen, 0f), new GradientColorKey(SporeGreen, 1f) },
                original.gradient?.alphaKeys
                    ?? new[] { new GradientAlphaKey(original.Evaluate(0f).a, 0f), new GradientAlphaKey(original.Evaluate(1f).a, 1f) });
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>
        /// Because albedo is written every LateUpdate, any other change to the fog colour is
        /// overwritten by the end of the frame.
        /// </summary>
        private void LateUpdate() {
            if (fogs == null) return;
            foreach (LocalVolumetricFog fog in fogs)
                if (fog != null) fog.parameters.albedo = SporeGreen;
        }
    }

    /// <summary>Server resolves the activator, plants tinted Spore Lizard gas, then transforms that activator into a Bloom.</summary>
    internal static class BloomMine {
        /// <summary>
        /// Server and clients must use the same channel name; every message on it has the fixed
        /// layout written by SendAll.
        /// </summary>
        private const string Channel = "galrorex.landmines.bloom.v1";
        /// <summary>
        /// Maps a client id to the realtime until which further bloom activations for that player
        /// are ignored.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, float> TargetLocks = new System.Collections.Generic.Dictionary<ulong, float>();
        private static NetworkManager manager;

        /// <summary>
        /// Safe to call repeatedly. It re-registers only when the singleton changes or stops
        /// listening, dropping the handler on the old manager and clearing the locks. Receive runs
        /// only after this has registered it.
        /// </summary>
        internal static void EnsureRegistered() {
            NetworkManager next = NetworkManager.Singleton;
            if (next != null && !next.IsListening) next = null;
            if (manager == next) return;
            if (manager != null && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = next;
            TargetLocks.Clear();
            if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }

        /// <summary>
        /// Matches only controlled players, so a disconnected activator yields null and cancels the
        /// later steps.
        /// </summary>
        private static PlayerControllerB Player(ulong id) {
            if (StartOfRound.Instance == null) return null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.isPlayerControlled && player.actualClientId == id) return player;
            return null;
        }

        /// <summary>
        /// Searches every loaded EnemyType for the first whose prefab carries CadaverBloomAI;
        /// returns null if none is loaded.
        /// </summary>
        private static EnemyType BloomType() {
            foreach (EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (candidate.enemyPrefab != null && candidate.enemyPrefab.GetComponent<CadaverBloomAI>() != null) return candidate;
            return null;
        }

        private static PufferAI GasSource() {
            foreach (PufferAI creature in Resources.FindObjectsOfTypeAll<PufferAI>())
                if (creature.smokePrefab != null) return creature;
            return null;
        }

        /// <summary>
        /// Server only, and once per mine. The flag is set before the checks, so a cancelled
        /// activation is not retried by the same mine.
        /// </summary>
        internal static void Activate(CustomMine mine) {
            if (!mine.IsServer || mine.BloomTriggered) return;
            mine.BloomTriggered = true;
            EnsureRegistered();
            PlayerControllerB player = MineActivator.Resolve(mine);
            if (player == null || player.isPlayerDead || BloomType() == null || GasSource() == null) {
                Plugin.Log.LogWarning("[Bloom] Cancelled: no living activator, Bloom prefab or Spore Lizard gas prefab");
                return;
            }
            float lockedUntil;
            // Returns silently while the player is locked. With a delay of 3 at time 100, the lock
            // lasts until 108, covering the transformation plus 5 seconds.
            if (TargetLocks.TryGetValue(player.actualClientId, out lockedUntil) && Time.realtimeSinceStartup < lockedUntil) return;
            float delay = Plugin.BloomDelay.Value, scale = Plugin.BloomGasScale.Value, duration = Plugin.BloomGasDuration.Value, gain = Plugin.BloomGasGain.Value;
            TargetLocks[player.actualClientId] = Time.realtimeSinceStartup + delay + 5f;
            Vector3 position = player.transform.position + Vector3.up * .5f;
            Gas(position, scale, duration, gain);
            // Kind 0 tells clients to plant the same gas; SendAll skips the local client, which is
            // why Gas was just called here directly.
            SendAll(0, 0, player.actualClientId, position, Vector3.zero, scale, duration, gain);
            ThrowRunner.Instance.StartCoroutine(Transform(player.actualClientId, delay));
            Plugin.Log.LogInfo($"[Bloom] Activated mine={mine.NetworkObjectId}, player={player.actualClientId}, delay={delay}");
        }

        /// <summary>
        /// Runs on every peer. Scale multiplies the prefab's own scale, the cloud is destroyed
        /// after duration seconds, and a gain of zero or less skips the puff sound.
        /// </summary>
        private static void Gas(Vector3 position, float scale, float duration, float gain) {
            PufferAI source = GasSource();
            if (source == null) { Plugin.Log.LogWarning("[Bloom] Gas prefab unavailable locally"); return; }
            GameObject gas = UnityEngine.Object.Instantiate(source.smokePrefab, position, Quaternion.identity);
            gas.name = "LandMineBloomGas";
            gas.transform.localScale *= scale;
            gas.AddComponent<BloomGasTint>();
            foreach (AudioSource sound in gas.GetComponentsInChildren<AudioSource>(true)) sound.spatialize = false;
            UnityEngine.Object.Destroy(gas, duration);
            if (source.puff == null || gain <= 0) return;
            // The puff plays from its own 3D source with linear rolloff between 2 and 35 units,
            // using the creature's mixer group when one exists.
            GameObject audio = new GameObject("LandMineBloomPuffAudio") { transform = { position = position } };
            AudioSource cue = audio.AddComponent<AudioSource>();
            cue.playOnAwake = false; cue.spatialize = false; cue.spatialBlend = 1f;
            cue.minDistance = 2f; cue.maxDistance = 35f; cue.rolloffMode = AudioRolloffMode.Linear;
            if (source.creatureSFX != null) cue.outputAudioMixerGroup = source.creatureSFX.outputAudioMixerGroup;
            cue.PlayOneShot(source.puff, gain);
            UnityEngine.Object.Destroy(audio, source.puff.length + .2f);
        }

        /// <summary>
        /// After the delay it checks again that this is the server, that the player is alive and
        /// that a Bloom type exists. If a CadaverGrowthAI is present, at least one of its
        /// bloomEnemies entries must be null; without a growth object that check is skipped.
        /// </summary>
        private static IEnumerator Transform(ulong playerId, float delay) {
            yield return new WaitForSecondsRealtime(delay);
            if (manager == null || !manager.IsServer || RoundManager.Instance == null) yield break;
            PlayerControllerB player = Player(playerId);
            if (player == null || player.isPlayerDead) { Plugin.Log.LogInfo("[Bloom] Transformation cancelled: activator died or disconnected"); yield break; }
            EnemyType type = BloomType();
            if (type == null) yield break;
            CadaverGrowthAI growth = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
            if (growth != null && growth.bloomEnemies != null) {
                bool free = false;
                foreach (EnemyAI slot in growth.bloomEnemies)
                    if (slot == null) { free = true; break; }
                if (!free) { Plugin.Log.LogWarning("[Bloom] Transformation cancelled: native Bloom standby slots are full"); yield break; }
            }
            Vector3 position = player.transform.position;
            Vector3 rotation = player.transform.eulerAngles;
            NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(position, rotation.y, -1, type);
            NetworkObject enemy;
            if (!reference.TryGet(out enemy)) { Plugin.Log.LogError("[Bloom] Spawn failed"); yield break; }
            // After this frame the player is looked up again. If they died or left meanwhile, the
            // new enemy is despawned rather than left standing.
            yield return null; // Allow Unity/Netcode active scene and object transforms to settle.
            player = Player(playerId);
            if (manager == null || !manager.IsServer) yield break;
            if (player == null || player.isPlayerDead) {
                if (enemy != null && enemy.IsSpawned) enemy.Despawn();
                yield break;
            }
            position = player.transform.position;
            rotation = player.transform.eulerAngles;
            // Clients receive the enemy id and run their own Burst. The server runs Burst inline
            // and waits for it before logging.
            SendAll(1, enemy.NetworkObjectId, playerId, position, rotation, 0f, 0f, 0f);
            yield return Burst(enemy.NetworkObjectId, playerId, position, rotation);
            Plugin.Log.LogInfo($"[Bloom] Transformed player={playerId}, enemy={enemy.NetworkObjectId}");
        }

        /// <summary>
        /// Polls each frame for up to 5 real seconds until both the player and the spawned object
        /// exist locally, since a client may get the message before the spawn. It bursts once, then
        /// sets the outside flag from the player's factory state; a missing or already-burst Bloom
        /// ends it without a warning.
        /// </summary>
        private static IEnumerator Burst(ulong enemyId, ulong playerId, Vector3 position, Vector3 rotation) {
            yield return null;
            float deadline = Time.realtimeSinceStartup + 5f;
            while (manager != null && Time.realtimeSinceStartup < deadline) {
                NetworkObject enemy;
                PlayerControllerB player = Player(playerId);
                if (player != null && manager.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out enemy)) {
                    CadaverBloomAI bloom = enemy.GetComponent<CadaverBloomAI>();
                    if (bloom == null || bloom.hasBurst) yield break;
                    bloom.BurstForth(player, true, position, rotation);
                    bloom.SetEnemyOutside(!player.isInsideFactory);
                    yield break;
                }
                yield return null;
            }
            Plugin.Log.LogWarning($"[Bloom] Transformation state timed out: enemy={enemyId}, player={playerId}");
        }

        /// <summary>
        /// Sends one message per remote client. The payload is a byte, two ulongs, two Vector3 and
        /// three floats, which is 53 bytes and fits the 64-byte buffer.
        /// </summary>
        private static void SendAll(byte kind, ulong enemy, ulong player, Vector3 position, Vector3 rotation,
                float scale, float duration, float gain) {
            if (manager == null || !manager.IsServer) return;
            foreach (ulong client in manager.ConnectedClientsIds) {
                if (client == manager.LocalClientId) continue;
                using (FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp)) {
                    writer.WriteValueSafe(kind); writer.WriteValueSafe(enemy); writer.WriteValueSafe(player);
                    writer.WriteValueSafe(position); writer.WriteValueSafe(rotation);
                    writer.WriteValueSafe(scale); writer.WriteValueSafe(duration); writer.WriteValueSafe(gain);
                    manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer);
                }
            }
        }

        /// <summary>
        /// Ignored on the server and from any sender but the server. Fields must be read in the
        /// exact order SendAll writes them, and kinds other than 0 and 1 are read and dropped.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader) {
            if (manager.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong enemy); reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out Vector3 position); reader.ReadValueSafe(out Vector3 rotation);
            reader.ReadValueSafe(out float scale); reader.ReadValueSafe(out float duration); reader.ReadValueSafe(out float gain);
            if (kind == 0) Gas(position, scale, duration, gain);
            if (kind == 1) ThrowRunner.Instance.StartCoroutine(Burst(enemy, player, position, rotation));
        }
    }

    /// <summary>Loads the card sound clips from the resource pack and plays them at a position.</summary>
    internal static class CardAudio {
        /// <summary>
        /// Keyed by file name without extension; a file that failed to load has no entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, AudioClip> clips = new System.Collections.Generic.Dictionary<string, AudioClip>();

        /// <summary>
        /// Loads the clips one after another as OGG files via file URIs, percent-encoding any plus
        /// sign in the path. A failure is logged and the next file is still tried.
        /// </summary>
        internal static System.Collections.IEnumerator Load() {
            string directory = Path.Combine(ResourcePack.Directory, "lethalcards", "cardsfx");
            foreach (string name in new[] { "burn", "selection", "confirm", "darkenergy", "demonlaugh", "correct", "page-flip" }) {
                string path = Path.Combine(directory, name + ".ogg");
                using (UnityEngine.Networking.UnityWebRequest request =
                       UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri.Replace("+", "%2B"), AudioType.OGGVORBIS)) {
                    yield return request.SendWebRequest();
                    if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                        clips[name] = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                    else Plugin.Log.LogError("[Cards Audio] Cannot load " + name + ": " + request.error);
                }
            }
        }

        /// <summary>
        /// Returns the fallback until the clip is loaded, so Length("burn", 1f) gives 1 before
        /// loading finishes.
        /// </summary>
        internal static float Length(string name, float fallback = 0f) {
            AudioClip clip;
            return clips.TryGetValue(name, out clip) && clip != null ? clip.length : fallback;
        }

        /// <summary>
        /// Does nothing for an unloaded clip. With local set, the clip plays fully 2D; otherwise it
        /// plays 3D with linear rolloff from 2 to 22 units.
        /// </summary>
        internal static void Play(string name, Vector3 position, bool local = false) {
            AudioClip clip;
            if (!clips.TryGetValue(name, out clip) || clip == null) return;
            GameObject audio = new GameObject("Cards.Audio." + name) { transform = { position = position } };
            AudioSource source = audio.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = 1f;
            source.spatialBlend = local ? 0f : 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 22f;
            source.Play();
            UnityEngine.Object.Destroy(audio, clip.length + 0.25f);
        }
    }

    internal static class CardDeck {
        /// <summary>
        /// Fisher–Yates shuffle of four indices, where next(n) must return a value from 0 to n−1 or
        /// it throws. For example, next(4) returning 1 swaps positions 3 and 1, giving {0,3,2,1}.
        /// </summary>
        internal static int[] Shuffle(Func<int, int> next) {
            int[] order = { 0, 1, 2, 3 };
            for (int index = order.Length - 1; index > 0; index--) {
                int other = next(index + 1);
                if (other < 0 || other > index) throw new ArgumentOutOfRangeException(nameof(next));
                int kept = order[index];
                order[index] = order[other];
                order[other] = kept;
            }
            return order;
        }
    }

    /// <summary>Timing for the card escape sequence.  The ring circuit follows the forced reveal.</summary>
    internal static class CardEscapePlan {
        /// <summary>
        /// Eight cards in the ring; Offset spaces them 45 degrees apart, so they fill a full
        /// circle.
        /// </summary>
        internal const int Count = 8;
        internal const double ForcedReveal = 1.4;

        /// <summary>
        /// These chain into each other. With recall 2 and interval 0.5, the ring starts at 3.4 and
        /// completes at 7.4; with returnLook 1, look-up starts at 8.4. With lookUp 1, approach 2
        /// and hold 0.5, activation starts at 10.9, and with an activation of 1, detonation is at
        /// 11.9.
        /// </summary>
        internal static double RingBegins(double recall) { return recall + ForcedReveal; }
        internal static double CircuitComplete(double recall, double interval) { return RingBegins(recall) + Count * interval; }
        internal static double LookUpBegins(double recall, double interval, double returnLook) {
            return CircuitComplete(recall, interval) + returnLook;
        }
        internal static double ActivationBegins(double recall, double interval, double returnLook,
                double lookUp, double approach, double hold) {
            return LookUpBegins(recall, interval, returnLook) + Math.Max(lookUp, approach) + hold;
        }
        internal static double Detonation(double recall, double interval, double returnLook, double lookUp,
                double approach, double hold, double activationDuration) {
            return ActivationBegins(recall, interval, returnLook, lookUp, approach, hold) + activationDuration;
        }
        /// <summary>
        /// The clip's playing time at this pitch, never less than 0.6, plus 0.2. A 2-second clip at
        /// pitch 0.5 gives 4.2; a 0.3-second clip at pitch 1 gives 0.8.
        /// </summary>
        internal static double ActivationSeconds(double clipLength, double pitch) {
            return Math.Max(0.6, clipLength / pitch) + 0.2;
        }

        /// <summary>
        /// Smoothstep on a value clamped to 0..1, so its slope is zero at both ends.
        /// </summary>
        internal static double Smooth(double value) {
            double t = Math.Max(0, Math.Min(1, value));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Rises from 0 to 0.35 across the ring phase, then to 1 over approach seconds once look-up
        /// begins. Ages before the ring start clamp to 0.
        /// </summary>
        internal static double GiantDescent(double age, double recall, double interval, double returnLook, double approach) {
            double ringStart = RingBegins(recall);
            double lookUpStart = LookUpBegins(recall, interval, returnLook);
            return age < lookUpStart
                ? 0.35 * Smooth((age - ringStart) / (lookUpStart - ringStart))
                : 0.35 + 0.65 * Smooth((age - lookUpStart) / approach);
        }

        /// <summary>
        /// The distance at which a sphere of this radius fills a 25-degree half-angle, plus a 25
        /// percent margin; a radius of 2 gives about 5.92.
        /// </summary>
        internal static double FitDistance(double radius) {
            return radius / Math.Sin(25 * Math.PI / 180) * 1.25;
        }

        /// <summary>
        /// The first card appears at the ring start and one more every interval, capped at Count.
        /// With recall 2 and interval 0.5, age 4 shows 1 + floor(0.6 / 0.5) = 2.
        /// </summary>
        internal static int Shown(double age, double recall, double interval) {
            return age < RingBegins(recall) ? 0 : Math.Min(Count, 1 + (int)Math.Floor((age - RingBegins(recall)) / interval));
        }

        /// <summary>
        /// Index 0 lies straight ahead and index 2 directly to the right; the angle grows by 45
        /// degrees per card.
        /// </summary>
        internal static void Offset(int index, double radius, out double right, out double forward) {
            double angle = index * Math.PI / 4;
            right = Math.Sin(angle) * radius;
            forward = Math.Cos(angle) * radius;
        }
    }
}
