/*
 * Runs the comet ambush for one mine variant across host and clients. On the host, Begin either
 * starts an Event, hides the mine into the running event, or queues one follow-up for the end of
 * the cooldown. StartEvent sends the seed, impact, launch and start time to every client, and a
 * client that joins later asks for them with a resync message. Tick runs on every peer and
 * rebuilds the comet position, sounds and sky tint from those values on the shared server clock;
 * on the host it also fires the queued event and the delayed kill list. All state is static and is
 * wiped whenever the active NetworkManager changes.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LorsaLio
{
    /// <summary>
    /// Variant 14, the comet ambush. The host decides whether an event starts, joins the running one
    /// or waits for the cooldown, and who dies; every peer draws the comet, runs the sound session and
    /// tints the sky from the same seed, impact point and sequence start.
    /// </summary>
    internal static class AmbushMine
    {
        /// <summary>
        /// Kinds: 0 event start (host to clients), 1 resync request (a joining client to the host),
        /// 2 kill list (host to clients), 3 hide a mine that joined or queued (host to clients).
        /// </summary>
        private const string Channel = "galrorex.landmines.ambush.v1";
        /// <summary>
        /// Every message starts with one of these bytes. Receive on the host acts only on SyncKind,
        /// and clients act on the other three.
        /// </summary>
        private const byte StartKind = 0, SyncKind = 1, KillKind = 2, HideKind = 3;
        /// <summary>
        /// Seconds an event stays on screen after impact: explosion, impact sound and tint fade.
        /// </summary>
        private const double Tail = 8d;
        /// <summary>
        /// Target colour of the ambient-light tint; Show blends from the saved ambient colour
        /// toward it by the tint amount.
        /// </summary>
        private static readonly Color Crimson = new Color(0.6f, 0.04f, 0.08f);

        /// <summary>
        /// One comet event. Its first seven fields travel in the start message and rebuild the same
        /// comet on every peer; the rest are local objects and one-shot flags.
        /// </summary>
        private sealed class Event
        {
            /// <summary>
            /// Network id of the starting mine, or ulong.MaxValue when the event came from the
            /// queue and has no mine of its own.
            /// </summary>
            internal ulong Mine;
            internal int Seed;
            internal Vector3 Impact, Launch;
            /// <summary>
            /// Start is the shared server time at which the sequence begins, AmbushWarning seconds
            /// after the host started the event. Created is the local time at which the event was
            /// added here, and it drives the tint fade-in.
            /// </summary>
            internal double Start, Created;
            internal float Diameter, ExplosionScale;
            internal AmbushTrajectory Path;
            internal AmbushTrajectory.Point LaunchOffset;
            internal GameObject Root, Comet;
            internal AmbushSoundSession Sound;
            /// <summary>
            /// Each flag makes its step run only once: the impact sound and the explosion.
            /// </summary>
            internal bool ImpactCalled, Exploded;
            /// <summary>
            /// If AmbushTiming.Impact were 12 and Start were 100, ImpactTime would be 112 and End,
            /// with the 8 s tail, would be 120.
            /// </summary>
            internal double ImpactTime => Start + AmbushTiming.Impact;
            internal double End => ImpactTime + Tail;
        }

        /// <summary>
        /// The manager whose message handler is registered. It is null while no usable session
        /// exists, and Tick then returns before drawing anything.
        /// </summary>
        private static NetworkManager manager;
        /// <summary>
        /// The single event shown on this peer; Add replaces it through Finish.
        /// </summary>
        private static Event current;
        // Host only: end of the cooldown after the last impact, the single queued event and the
        // kills waiting for DeathDelaySeconds.
        private static double cooldownEnd = double.MinValue;
        /// <summary>
        /// Only one event can be queued. Later mines that arrive during the cooldown merge into it,
        /// and the first queued launch point is kept.
        /// </summary>
        private static bool queued;
        private static Vector3 queuedLaunch;
        /// <summary>
        /// Pending kills as pairs of the server time they are due and the client ids to kill; each
        /// impact adds one entry.
        /// </summary>
        private static readonly List<(double At, ulong[] Players)> kills = new();
        /// <summary>
        /// Whether the ambient light currently holds a tint. savedAmbient holds the colour to put
        /// back and is captured only when tinting starts.
        /// </summary>
        private static bool tinted;
        private static Color savedAmbient;

        /// <summary>
        /// The shared server clock, so every peer evaluates the same event time; it is only valid
        /// while manager is not null.
        /// </summary>
        private static double Now => manager.ServerTime.Time;

        /// <summary>
        /// Called every frame on every peer. Ensure first brings the state in line with the
        /// session; then the host fires the queued event and any due kills, and every peer redraws
        /// the current event.
        /// </summary>
        internal static void Tick()
        {
            Ensure();
            if (manager == null) return;
            if (manager.IsServer)
            {
                // The queued event starts as soon as the cooldown ends, with no starting mine, and
                // StartEvent then sets a new cooldown.
                if (queued && Now >= cooldownEnd)
                {
                    queued = false;
                    StartEvent(ulong.MaxValue, queuedLaunch);
                }
                // Walks backward so RemoveAt does not shift entries still to be visited. The kill
                // list is sent to clients and also applied here, because each peer can only kill
                // its own player.
                for (int i = kills.Count - 1; i >= 0; i--)
                {
                    if (Now < kills[i].At) continue;
                    ulong[] players = kills[i].Players;
                    kills.RemoveAt(i);
                    SendAll(KillKind, ulong.MaxValue, players);
                    Kill(players);
                }
            }
            if (current != null) Show(current);
        }

        /// <summary>
        /// Host entry from LandminePatch for a variant-14 mine; runs once per mine.
        /// </summary>
        internal static void Begin(CustomMine mine, PlayerControllerB activator)
        {
            // AmbushTriggered makes a repeated trigger of the same mine return at once, and calls
            // made on clients return at once as well.
            if (mine == null || !mine.IsServer || mine.AmbushTriggered) return;
            mine.AmbushTriggered = true;
            Ensure();
            // Ensure may leave manager null when the session is not listening; the mine is already
            // marked, so it is not tried again.
            if (manager == null || !manager.IsServer) return;
            Vector3 position = mine.transform.position;
            StartOfRound round = StartOfRound.Instance;
            // Without a player the mine's own place decides: its facility flag and the ship's bounds.
            bool insideFacility = activator != null ? activator.isInsideFactory : mine.isInFactory;
            bool insideShip = activator != null ? activator.isInHangarShipRoom
                : round != null && round.shipBounds != null && round.shipBounds.bounds.Contains(position + Vector3.up * 0.5f);
            // A starter inside the facility or the ship, as AmbushRules decides, gets a normal
            // mine explosion instead of a comet.
            if (!AmbushRules.CanStart(insideFacility, insideShip))
            {
                Plugin.Log.LogInfo($"[Ambush] Mine={mine.NetworkObjectId}: starter sheltered (facility={insideFacility}, ship={insideShip}); ordinary explosion.");
                WorldMineExplosion.Activate(mine);
                return;
            }
            // There are three outcomes. Before the running event's impact, the mine is hidden and
            // joins that event. During the cooldown, it is hidden and folds into one queued event.
            // Otherwise it starts a new event. Example: with impact at 112 and a cooldown of 30,
            // cooldownEnd is 142, so a mine at 115 queues and the queued event fires at 142.
            if (current != null && Now < current.ImpactTime)
            {
                HideAndTell(mine);
                Plugin.Log.LogInfo($"[Ambush] Mine={mine.NetworkObjectId} joined the running event (impact in {current.ImpactTime - Now:F1}s).");
            }
            else if (Now < cooldownEnd)
            {
                HideAndTell(mine);
                Plugin.Log.LogInfo(queued
                    ? $"[Ambush] Mine={mine.NetworkObjectId} merged into the queued event."
                    : $"[Ambush] Mine={mine.NetworkObjectId} queued one event for the cooldown's end in {cooldownEnd - Now:F1}s.");
                if (!queued) { queued = true; queuedLaunch = position; }
            }
            else StartEvent(mine.NetworkObjectId, position);
            // Runs in all three outcomes, after the mine has been hidden either directly or by Add
            // for a new event.
            mine.Cleanup();
        }

        /// <summary>
        /// Keeps manager in step with the active session and resets every static field whenever it
        /// changes, including when a session is left.
        /// </summary>
        private static void Ensure()
        {
            NetworkManager active = NetworkManager.Singleton;
            // A manager that is not listening counts as none, so leaving a session clears all state;
            // so does a client that is not yet connected, whose requests could be dropped.
            if (active != null && (!active.IsListening || !active.IsServer && !active.IsConnectedClient)) active = null;
            // This runs every frame, so the reset below happens only when the manager switches.
            if (manager == active) return;
            // Unregisters from the old manager so that manager stops delivering messages to
            // Receive.
            if (manager != null && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            Finish();
            queued = false;
            kills.Clear();
            cooldownEnd = double.MinValue;
            manager = active;
            if (manager == null) return;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            // A newly joined client asks the host for the event already running.
            if (!manager.IsServer)
                using (var writer = new FastBufferWriter(1, Allocator.Temp))
                {
                    // A one-byte message. The host answers with SendStart only if an event is
                    // still before its End.
                    byte kind = SyncKind;
                    writer.WriteValueSafe(kind);
                    manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
        }

        /// <summary>
        /// Host only. Builds the event from config values, sets the cooldown from its impact time,
        /// shows the event locally through Add and sends it to every other client. Add's call to
        /// Hide takes care of the starting mine.
        /// </summary>
        private static void StartEvent(ulong mineId, Vector3 launch)
        {
            var e = new Event
            {
                Mine = mineId,
                Seed = Random.Range(1, int.MaxValue),
                Impact = PickImpact(launch),
                Launch = launch,
                Start = Now + Plugin.AmbushWarning.Value,
                Diameter = Plugin.AmbushDiameter.Value,
                ExplosionScale = Plugin.AmbushExplosionScale.Value
            };
            // The cooldown counts from the impact, not from the start, so it also covers the
            // warning and the dive.
            cooldownEnd = e.ImpactTime + Plugin.AmbushCooldown.Value;
            Add(e);
            // The host's own client id is skipped because Add has already run here.
            foreach (ulong client in manager.ConnectedClientsIds)
                if (client != manager.LocalClientId) SendStart(client, e);
            Plugin.Log.LogInfo($"[Ambush] Event seed={e.Seed}, launch={launch}, impact={e.Impact}, sequence in {Plugin.AmbushWarning.Value:F1}s, impact in {e.ImpactTime - Now:F1}s.");
        }

        /// <summary>
        /// The comet comes down 8 to 25 m from the mine, on whatever floor lies below that point.
        /// </summary>
        private static Vector3 PickImpact(Vector3 launch)
        {
            // Picks a uniform angle around the launch point and a distance of 8 to 25 m on the
            // horizontal plane.
            float angle = Random.Range(0f, Mathf.PI * 2f), distance = Random.Range(8f, 25f);
            Vector3 point = launch + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            StartOfRound round = StartOfRound.Instance;
            // Casts down from 30 m above the chosen point over 80 m, so floors from 30 m above to
            // 50 m below are found. With no hit, the flat point at launch height is kept.
            if (round != null && Physics.Raycast(point + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 80f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                point = hit.point;
            return point;
        }

        /// <summary>
        /// Shared by host and clients. Checks the event, replaces any current event, hides the
        /// starting mine and builds the comet objects.
        /// </summary>
        private static void Add(Event e)
        {
            // Duplicates (a resync reply for the event already shown) and finished events are ignored.
            if (e.End <= Now || current != null && current.Seed == e.Seed && current.Start == e.Start) return;
            // Finish destroys the previous event's objects and restores the tint before this event
            // takes over.
            Finish();
            Hide(e.Mine);
            e.Created = Now;
            e.Path = new AmbushTrajectory(e.Seed);
            // The path is centred on the impact point, so the launch is given relative to it.
            e.LaunchOffset = new AmbushTrajectory.Point(e.Launch.x - e.Impact.x, e.Launch.y - e.Impact.y, e.Launch.z - e.Impact.z);
            e.Root = new GameObject("AmbushLandMine.Event");
            e.Comet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            e.Comet.name = "AmbushLandMine.Comet";
            e.Comet.transform.SetParent(e.Root.transform, false);
            // The comet is only visual; removing its collider keeps it out of physics and
            // raycasts.
            Object.Destroy(e.Comet.GetComponent<Collider>());
            // Tries the HDRP unlit shader first, then the built-in one. With neither, the sphere
            // keeps its default material.
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                var material = new Material(shader) { color = new Color(1f, 0.35f, 0.1f) };
                // The HDRP unlit shader takes its colour from _UnlitColor, so the colour is set
                // there too.
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", material.color);
                e.Comet.GetComponent<Renderer>().sharedMaterial = material;
                e.Root.AddComponent<DemonCoreMaterial>().Material = material;
            }
            // Stays hidden until AmbushMotion.Visible reports the comet in view.
            e.Comet.SetActive(false);
            // The sound session is tied to the event root's transform; Finish calls its Cleanup
            // before destroying the root.
            e.Sound = new AmbushSoundSession(e.Root.transform);
            current = e;
        }

        /// <summary>
        /// Runs every frame for the current event on every peer. All positions come from the age
        /// since Start, so a peer that joined late lands at the same point.
        /// </summary>
        private static void Show(Event e)
        {
            // An event whose objects were destroyed from outside (a scene reset) ends at once.
            if (Now >= e.End || e.Root == null || e.Comet == null)
            {
                Finish();
                Plugin.Log.LogInfo($"[Ambush] Event seed={e.Seed} cleaned up.");
                return;
            }
            // The age is negative during the warning, because Start lies AmbushWarning seconds
            // after the host started the event.
            double age = Now - e.Start;
            AmbushTrajectory.Point point = AmbushMotion.Sample(e.Path, e.LaunchOffset, age);
            // The sampled point is an offset from the impact point, matching how LaunchOffset was
            // built in Add.
            Vector3 comet = e.Impact + new Vector3((float)point.X, (float)point.Y, (float)point.Z);
            e.Comet.transform.position = comet;
            e.Comet.transform.localScale = Vector3.one * (float)(point.Scale * e.Diameter);
            bool visible = AmbushMotion.Visible(age);
            if (e.Comet.activeSelf != visible) e.Comet.SetActive(visible);

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Whether this peer's own player is sheltered; this is passed to the sound session.
            bool sheltered = local != null && Sheltered(local);
            // The impact sound starts once during the dive, ahead of the impact itself.
            if (!e.ImpactCalled && age >= AmbushTiming.Dive && age < AmbushTiming.Impact)
            {
                e.ImpactCalled = true;
                e.Sound.Impact(e.Impact, sheltered);
            }
            e.Sound.Tick(age, comet, e.Impact, sheltered);
            if (!e.Exploded && age >= AmbushTiming.Impact)
            {
                e.Exploded = true;
                Explode(e);
                // Only the host decides who dies, at the moment its own clock passes the impact.
                if (manager.IsServer) Record();
            }

            // Fades in over 2 s from the announcement and out over the last 3 s; only a player who
            // looks at the outdoors (not inside the facility) sees it.
            float envelope = Mathf.Clamp01((float)(Now - e.Created) / 2f) * Mathf.Clamp01((float)(e.End - Now) / 3f);
            // Example: with AmbushSky at 1, one second after Created and five seconds before End,
            // the amount is 0.5 × 1 = 0.5, a half blend toward crimson. A player inside the
            // facility gets 0.
            float amount = Plugin.AmbushSky.Value * envelope * (local != null && local.isInsideFactory ? 0f : 1f);
            // Near zero, the saved ambient colour is put back, so the next tint captures whatever
            // ambient colour is current then.
            if (amount <= 0.001f) RestoreTint();
            else
            {
                // The original ambient colour is saved only on the first tinted frame, so repeated
                // blends never build on each other.
                if (!tinted) { savedAmbient = RenderSettings.ambientLight; tinted = true; }
                RenderSettings.ambientLight = Color.Lerp(savedAmbient, Crimson, amount);
            }
        }

        /// <summary>
        /// Shelter combines the player's flags with whether the hangar doors are closed, as
        /// AmbushRules.Safe weighs them.
        /// </summary>
        private static bool Sheltered(PlayerControllerB player) =>
            AmbushRules.Safe(player.isInsideFactory, player.isInHangarShipRoom, StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed);

        /// <summary>
        /// Visual only: a silent, collider-free explosion scaled by ExplosionScale, destroyed with the
        /// event.
        /// </summary>
        private static void Explode(Event e)
        {
            // Uses the round's explosion prefab. If there is none, it falls back to the particle
            // object of the vanilla landmine inside the registered custom mine prefab.
            GameObject prefab = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
            if (prefab == null && Plugin.customMinePrefab != null)
            {
                Landmine vanilla = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
                if (vanilla != null && vanilla.explosionParticle != null) prefab = vanilla.explosionParticle.gameObject;
            }
            if (prefab == null) { Plugin.Log.LogWarning("[Ambush] Explosion visual unavailable."); return; }
            GameObject fx = Object.Instantiate(prefab, e.Impact, Quaternion.identity, e.Root.transform);
            // Audio and colliders are turned off on the new instance only; the prefab itself is
            // not changed.
            foreach (AudioSource source in fx.GetComponentsInChildren<AudioSource>(true)) { source.Stop(); source.enabled = false; }
            foreach (Collider collider in fx.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            fx.transform.localScale *= e.ExplosionScale;
            foreach (ParticleSystem particles in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Hierarchy scaling makes the particles follow the ExplosionScale applied to the
                // transform. Play(false) starts each system on its own, because the loop already
                // reaches every child.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                particles.Play(false);
            }
        }

        /// <summary>
        /// Host: everyone not sheltered at the moment of impact dies after DeathDelaySeconds, even if
        /// they reach shelter meanwhile.
        /// </summary>
        private static void Record()
        {
            // The list can be empty; an empty entry still produces a kill message with no ids.
            var exposed = new List<ulong>();
            if (StartOfRound.Instance != null)
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead && !Sheltered(player))
                        exposed.Add(player.actualClientId);
            // Example: with impact at 112 and AmbushDeathDelay at 1.5, a kill comes due at 113.5
            // in Tick.
            kills.Add((Now + Plugin.AmbushDeathDelay.Value, exposed.ToArray()));
            Plugin.Log.LogInfo($"[Ambush] Impact: exposed players=[{string.Join(",", exposed)}], deaths in {Plugin.AmbushDeathDelay.Value:F2}s.");
        }

        /// <summary>
        /// Runs on the host and on every client with the same list.
        /// </summary>
        private static void Kill(ulong[] players)
        {
            if (StartOfRound.Instance == null) return;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                // Only the owner may kill its player; each client kills its own from the list.
                if (player != null && player.IsOwner && !player.isPlayerDead && System.Array.IndexOf(players, player.actualClientId) >= 0)
                {
                    // The player is pushed upward with CauseOfDeath.Blast. The isPlayerDead check
                    // above stops a repeated message from killing the player twice.
                    player.KillPlayer(Vector3.up * 10f, true, CauseOfDeath.Blast);
                    Plugin.Log.LogInfo($"[Ambush] Killed player={player.actualClientId}.");
                }
        }

        /// <summary>
        /// Host only. Hides the mine locally and tells every client to hide it too, using the
        /// kill-message layout with an empty player list.
        /// </summary>
        private static void HideAndTell(CustomMine mine)
        {
            ulong id = mine.NetworkObjectId;
            Hide(id);
            SendAll(HideKind, id, new ulong[0]);
        }

        /// <summary>
        /// Finds the mine by network id and skips ids that are unknown here.
        /// </summary>
        private static void Hide(ulong id)
        {
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj)) return;
            CustomMine mine = obj.GetComponent<CustomMine>();
            if (mine == null) return;
            // Marks the mine as used so Begin ignores it, and takes it out of its own behaviour
            // through BeginAbduction. It then stops the mine rendering and marks its landmine as
            // exploded and disabled.
            mine.AmbushTriggered = true;
            mine.BeginAbduction();
            foreach (Renderer renderer in mine.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
            Landmine landmine = mine.GetComponentInChildren<Landmine>(true);
            if (landmine != null) { landmine.hasExploded = true; landmine.enabled = false; }
        }

        private static void RestoreTint()
        {
            if (!tinted) return;
            RenderSettings.ambientLight = savedAmbient;
            tinted = false;
        }

        private static void Finish()
        {
            // Does nothing without an event. Otherwise it restores the sky, stops the sound and
            // destroys the comet and explosion objects together with their root.
            if (current == null) return;
            RestoreTint();
            current.Sound?.Cleanup();
            if (current.Root != null) Object.Destroy(current.Root);
            current = null;
        }

        private static void SendStart(ulong client, Event e)
        {
            // Layout: kind, Mine, Seed, Impact, Launch, Start, Diameter, ExplosionScale, which
            // Receive reads back in the same order. 1 + 8 + 4 + 12 + 12 + 8 + 4 + 4 = 53 bytes,
            // which fits the 64-byte buffer.
            using (var writer = new FastBufferWriter(64, Allocator.Temp))
            {
                byte kind = StartKind;
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(e.Mine); writer.WriteValueSafe(e.Seed); writer.WriteValueSafe(e.Impact); writer.WriteValueSafe(e.Launch);
                writer.WriteValueSafe(e.Start); writer.WriteValueSafe(e.Diameter); writer.WriteValueSafe(e.ExplosionScale);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Kinds 2 and 3 share one layout: kind, mine id, player count, player ids.
        /// </summary>
        private static void SendAll(byte kind, ulong id, ulong[] players)
        {
            foreach (ulong client in manager.ConnectedClientsIds)
            {
                if (client == manager.LocalClientId) continue;
                // The 13 bytes are the kind byte, the 8-byte id and the 4-byte count. Each player
                // adds 8 bytes, so three players need 37.
                using (var writer = new FastBufferWriter(13 + players.Length * 8, Allocator.Temp))
                {
                    int count = players.Length;
                    writer.WriteValueSafe(kind); writer.WriteValueSafe(id); writer.WriteValueSafe(count);
                    foreach (ulong player in players) writer.WriteValueSafe(player);
                    manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>
        /// Handler on every peer. The host only answers resync requests, and clients accept
        /// messages only from the host.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte kind);
            if (manager.IsServer)
            {
                // Replies to the requester alone, and only while the current event has not ended.
                if (kind == SyncKind && current != null && Now < current.End) SendStart(sender, current);
                return;
            }
            if (sender != NetworkManager.ServerClientId) return;
            if (kind == StartKind)
            {
                // Fields are read in SendStart's order. Add discards the event if it is already
                // shown or already over.
                var e = new Event();
                reader.ReadValueSafe(out e.Mine); reader.ReadValueSafe(out e.Seed); reader.ReadValueSafe(out e.Impact); reader.ReadValueSafe(out e.Launch);
                reader.ReadValueSafe(out e.Start); reader.ReadValueSafe(out e.Diameter); reader.ReadValueSafe(out e.ExplosionScale);
                Add(e);
            }
            else if (kind == KillKind || kind == HideKind)
            {
                reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out int count);
                // A count outside 0 to 256 drops the message before any array is allocated.
                if (count < 0 || count > 256) return;
                var players = new ulong[count];
                for (int i = 0; i < count; i++) reader.ReadValueSafe(out players[i]);
                if (kind == KillKind) Kill(players);
                else Hide(id);
            }
        }
    }
}
