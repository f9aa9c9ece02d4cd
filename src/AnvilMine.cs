/*
 * Drops a cash register on a marked player or enemy after a random delay, with the server driving
 * the effect and mirroring it to clients over one named message. The three Activate entry points
 * start Strike, which tracks the target's position, shows the falling visual locally, broadcasts
 * it, then kills or damages on impact, plays a sound and can spawn a real cash register as loot
 * with a random value. Receive replays each message kind on non-server clients. The manager field,
 * kept current by EnsureRegistered, gates every send and coroutine loop.
 */
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using System;
using System.Collections;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace LorsaLio
{
    internal static class AnvilMine
    {
        private const string Channel = "galrorex.landmines.anvil.v1";
        private static NetworkManager manager;
        private static AudioClip clip;

        /// <summary>
        /// Matches by prefab name containing CashRegister or by exact item name, ignoring case;
        /// returns null if the round or item list is missing, which blocks player and card
        /// activation.
        /// </summary>
        private static Item CashRegisterItem()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null) return null;
            foreach (Item item in round.allItemsList.itemsList)
                if (item != null && item.spawnPrefab != null && (item.spawnPrefab.name.IndexOf("CashRegister", StringComparison.OrdinalIgnoreCase) >= 0
                    || item.itemName.Equals("Cash register", StringComparison.OrdinalIgnoreCase))) return item;
            return null;
        }

        /// <summary>
        /// Only controlled players match, so a freed slot yields null and callers keep the last
        /// known position.
        /// </summary>
        private static PlayerControllerB Player(ulong id)
        {
            if (StartOfRound.Instance == null) return null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.actualClientId == id && player.isPlayerControlled) return player;
            return null;
        }

        /// <summary>
        /// Re-registers only when the active manager changes. A manager that is not listening
        /// counts as none, and the old handler is removed before the new one is added, so repeated
        /// calls add no duplicate handlers.
        /// </summary>
        internal static void EnsureRegistered()
        {
            NetworkManager active = NetworkManager.Singleton;
            if (active != null && !active.IsListening) active = null;
            if (manager == active) return;
            if (manager != null && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = active;
            if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }

        /// <summary>
        /// On a missing file or failed request, clip stays null and PlaySound then does nothing.
        /// </summary>
        internal static IEnumerator LoadAudio()
        {
            string path = Path.Combine(ResourcePack.Directory, "AnvilSoundEffect.ogg");
            if (!File.Exists(path)) { Plugin.Log.LogError("[Anvil] Missing AnvilSoundEffect.ogg"); yield break; }
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { Plugin.Log.LogError("[Anvil] Audio error: " + request.error); yield break; }
                clip = DownloadHandlerAudioClip.GetContent(request);
            }
        }

        internal static void Activate(CustomMine mine)
        {
            // AnvilTriggered makes each mine fire once; it is set before the target checks, so a
            // failed lookup still uses up the mine.
            if (!mine.IsServer || mine.AnvilTriggered) return;
            mine.AnvilTriggered = true;
            EnsureRegistered();
            PlayerControllerB target = MineActivator.Resolve(mine);
            if (target == null || CashRegisterItem() == null) { Plugin.Log.LogError("[Anvil] Missing target or CashRegisterItem"); return; }
            // Max keeps the range valid when the configured maximum is below the minimum: min 3
            // and max 1 give a fixed 3-second delay.
            float delay = Random.Range(Plugin.AnvilDelayMin.Value, Mathf.Max(Plugin.AnvilDelayMin.Value, Plugin.AnvilDelayMax.Value));
            Plugin.Log.LogInfo($"[Anvil] Marked player={target.actualClientId}, delay={delay:F2}s");
            ThrowRunner.Instance.StartCoroutine(Strike(target.actualClientId, target.transform.position, delay));
        }

        internal static void ActivateEnemy(CustomMine mine, EnemyAI enemy)
        {
            if (!mine.IsServer || mine.AnvilTriggered || enemy == null) return;
            mine.AnvilTriggered = true;
            EnsureRegistered();
            float delay = Random.Range(Plugin.AnvilDelayMin.Value, Mathf.Max(Plugin.AnvilDelayMin.Value, Plugin.AnvilDelayMax.Value));
            ThrowRunner.Instance.StartCoroutine(Strike(enemy.NetworkObjectId, enemy.transform.position, delay, true));
            Plugin.Log.LogInfo($"[Anvil] Enemy marked id={enemy.NetworkObjectId}, delay={delay:F2}s.");
        }

        internal static void ActivateCard(PlayerControllerB target)
        {
            // Card activation needs no mine, skips dead targets and uses a fixed 0.5-second delay.
            EnsureRegistered(); if (manager == null || !manager.IsServer || target == null || target.isPlayerDead) return;
            if (CashRegisterItem() == null) { Plugin.Log.LogError("[Cards] Cash register unavailable for Anvil punishment."); return; }
            ThrowRunner.Instance.StartCoroutine(Strike(target.actualClientId, target.transform.position, 0.5f));
        }

        private static Vector3 EnemyPosition(ulong id, Vector3 fallback)
        {
            EnemyAI enemy = EnemyMineEffects.Find(id);
            return enemy != null ? enemy.transform.position : fallback;
        }

        /// <summary>
        /// id is a client id for players and a NetworkObjectId for enemies. last is refreshed every
        /// frame, so the anvil lands where the target is, or where it was last seen. The coroutine
        /// stops silently if this machine stops being server.
        /// </summary>
        private static IEnumerator Strike(ulong id, Vector3 last, float delay, bool enemyTarget = false)
        {
            float deadline = Time.realtimeSinceStartup + delay;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (manager == null || !manager.IsServer) yield break;
                if (enemyTarget) last = EnemyPosition(id, last);
                else { PlayerControllerB player = Player(id); if (player != null) last = player.transform.position; }
                yield return null;
            }
            float height = Plugin.AnvilHeight.Value, fall = Plugin.AnvilFallTime.Value;
            // The server draws its own visual because SendAll skips the local client.
            Visual(id, last, height, fall, enemyTarget);
            SendAll(enemyTarget ? (byte)3 : (byte)0, id, last, height, fall, 0);
            float impact = Time.realtimeSinceStartup + fall;
            while (Time.realtimeSinceStartup < impact)
            {
                if (manager == null || !manager.IsServer) yield break;
                if (enemyTarget) last = EnemyPosition(id, last);
                else { PlayerControllerB player = Player(id); if (player != null) last = player.transform.position; }
                yield return null;
            }
            // Enemy damage equals the enemy's current HP, with a minimum of 1.
            if (enemyTarget) { EnemyAI enemy = EnemyMineEffects.Find(id); if (enemy != null) EnemyMineEffects.Damage(enemy, Mathf.Max(1, enemy.enemyHP)); }
            else Kill(id);
            PlaySound(last);
            SendAll(enemyTarget ? (byte)4 : (byte)1, id, last, 0, 0, 0);
            if (Plugin.AnvilLeaveLoot.Value)
            {
                Item item = CashRegisterItem();
                GameObject obj = UnityEngine.Object.Instantiate(item.spawnPrefab, last + Vector3.up * 0.2f, Quaternion.Euler(item.restingRotation), RoundManager.Instance.spawnedScrapContainer);
                GrabbableObject scrap = obj.GetComponent<GrabbableObject>(); NetworkObject network = obj.GetComponent<NetworkObject>();
                // 1 is added because integer Random.Range excludes its maximum; min 50 and max 100
                // give 50 to 100.
                int value = Random.Range(Plugin.AnvilValueMin.Value, Mathf.Max(Plugin.AnvilValueMin.Value, Plugin.AnvilValueMax.Value) + 1);
                // One frame passes after Spawn before the value is set locally; clients apply the
                // same value through message kind 2.
                network.Spawn(false); yield return null; scrap.SetScrapValue(value); scrap.FallToGround(); RoundManager.Instance.totalScrapValueInLevel += value;
                SendAll(2, network.NetworkObjectId, last, 0, 0, value);
                Plugin.Log.LogInfo($"[Anvil] Impact player={id}, loot={network.NetworkObjectId}, value={value}");
            }
        }

        private static void Kill(ulong id)
        {
            PlayerControllerB player = Player(id);
            if (player != null && player.IsOwner && !player.isPlayerDead) player.KillPlayer(Vector3.down * 5f, true, CauseOfDeath.Crushing);
        }

        private static void Visual(ulong id, Vector3 fallback, float height, float duration, bool enemyTarget = false)
        {
            ThrowRunner.Instance.StartCoroutine(Fall(id, fallback, height, duration, enemyTarget));
        }

        /// <summary>
        /// Builds a render-only copy of the register prefab with no network object. Each frame it
        /// sits above the player's camera, or one unit above the enemy or fallback position, at
        /// height·(1 − p²): at p = 0.5 it hangs at 75% of height. The finally block destroys the
        /// copy even if the coroutine is stopped.
        /// </summary>
        private static IEnumerator Fall(ulong id, Vector3 fallback, float height, float duration, bool enemyTarget = false)
        {
            Item item = CashRegisterItem(); if (item == null) yield break;
            GameObject root = new GameObject("AnvilFallingRegister"); root.transform.rotation = Quaternion.Euler(item.restingRotation);
            root.transform.localScale = item.spawnPrefab.transform.localScale;
            MimicMine.CopyRenderer(item.spawnPrefab.transform, root);
            MimicMine.CopyVisualChildren(item.spawnPrefab.transform, root.transform);
            float start = Time.realtimeSinceStartup;
            try
            {
                while (Time.realtimeSinceStartup - start < duration)
                {
                    PlayerControllerB player = enemyTarget ? null : Player(id);
                    Vector3 target = player != null && !player.isPlayerDead ? player.gameplayCamera.transform.position : fallback + Vector3.up;
                    if (enemyTarget) target = EnemyPosition(id, fallback) + Vector3.up;
                    float p = Mathf.Clamp01((Time.realtimeSinceStartup - start) / duration);
                    root.transform.position = target + Vector3.up * (height * (1f - p * p));
                    yield return null;
                }
            }
            finally { if (root != null) UnityEngine.Object.Destroy(root); }
        }

        private static void PlaySound(Vector3 position)
        {
            if (clip == null) return;
            GameObject obj = new GameObject("AnvilImpactAudio"); obj.transform.position = position;
            // Linear 3D rolloff from 2 to 40 units, routed to the mixer group of the mine prefab's
            // audio source when one exists; the object is removed 0.2 s after the clip ends.
            AudioSource source = obj.AddComponent<AudioSource>(); source.spatialBlend = 1f; source.spatialize = false; source.playOnAwake = false; source.minDistance = 2f; source.maxDistance = 40f; source.rolloffMode = AudioRolloffMode.Linear;
            AudioSource reference = Plugin.customMinePrefab.GetComponentInChildren<AudioSource>(true); if (reference != null) source.outputAudioMixerGroup = reference.outputAudioMixerGroup;
            source.PlayOneShot(clip, Plugin.AnvilGain.Value); UnityEngine.Object.Destroy(obj, clip.length + 0.2f);
        }

        /// <summary>
        /// Polls for up to 5 seconds until the loot appears in this client's spawned objects, then
        /// sets its value and adds it to the level total once.
        /// </summary>
        private static IEnumerator LootValue(ulong id, int value)
        {
            float deadline = Time.realtimeSinceStartup + 5f;
            while (manager != null && Time.realtimeSinceStartup < deadline)
            {
                NetworkObject spawned; if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out spawned))
                {
                    GrabbableObject item = spawned.GetComponent<GrabbableObject>(); if (item != null) { item.SetScrapValue(value); RoundManager.Instance.totalScrapValueInLevel += value; }
                    yield break;
                }
                yield return null;
            }
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Only messages from the server are handled, and the server ignores them because it
            // has already applied each effect. Fields are read in the same order SendAll writes
            // them.
            if (sender != NetworkManager.ServerClientId || manager.IsServer) return;
            reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out Vector3 position); reader.ReadValueSafe(out float height); reader.ReadValueSafe(out float fall); reader.ReadValueSafe(out int value);
            if (kind == 0) Visual(id, position, height, fall);
            if (kind == 3) Visual(id, position, height, fall, true);
            if (kind == 4) PlaySound(position);
            if (kind == 1) { Kill(id); PlaySound(position); }
            if (kind == 2) ThrowRunner.Instance.StartCoroutine(LootValue(id, value));
        }

        /// <summary>
        /// Sends to every connected client except the local one, reliable and sequenced, so a fall
        /// visual is never processed after its impact. The 64-byte buffer covers the 33-byte
        /// payload (1 + 8 + 12 + 4 + 4 + 4).
        /// </summary>
        private static void SendAll(byte kind, ulong id, Vector3 position, float height, float duration, int value)
        {
            if (manager == null || !manager.IsServer) return;
            foreach (ulong client in manager.ConnectedClientsIds)
            {
                if (client == manager.LocalClientId) continue;
                using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
                {
                    writer.WriteValueSafe(kind); writer.WriteValueSafe(id); writer.WriteValueSafe(position); writer.WriteValueSafe(height); writer.WriteValueSafe(duration); writer.WriteValueSafe(value);
                    manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }
    }
}
