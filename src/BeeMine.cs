/*
 * Runs a networked mine effect: a hive item is lifted from the mine to the triggering player's
 * head and dropped there. A bee swarm then chases that player until the event ends and the hive is
 * released as loose scrap. The server builds each Event in Activate, spawns the hive and sends
 * every field to clients over one named message channel. Clients only ask the server to activate
 * mines, or to resend active events after connecting. Tick tracks the session and drives
 * animation, the local eye mask, swarm spawning and event endings; LateTick places the hive and
 * mask. All state sits in static fields shared by these paths and is cleared whenever the network
 * session changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LorsaLio.Behaviours;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace LorsaLio
{
    /// <summary>Red Locust variant 11: abduction plus native hive/swarm effects.</summary>
    internal static class BeeMine
    {
        /// <summary>
        /// Mine variant this class handles; Receive activates a client-requested mine only when its
        /// Variant matches this value.
        /// </summary>
        internal const int Variant = 11;
        /// <summary>
        /// Name of the named message used for every request and broadcast below; Tick registers the
        /// handler under it for the current manager.
        /// </summary>
        private const string Channel = "galrorex.landmines.bee.v2";
        /// <summary>
        /// Manager whose channel handler is registered; null while no usable session exists, which
        /// makes Tick, LateTick and Activate return early.
        /// </summary>
        private static NetworkManager manager;

        /// <summary>
        /// Running events keyed by mine network id, so a mine has at most one event; server and
        /// clients each hold copies built from the same broadcast fields.
        /// </summary>
        private static readonly Dictionary<ulong, Event> active = new Dictionary<ulong, Event>();
        /// <summary>
        /// Mine ids the server has successfully activated in this session; blocks a second
        /// activation of the same mine after its event ends.
        /// </summary>
        private static readonly HashSet<ulong> triggered = new HashSet<ulong>();
        /// <summary>
        /// Scratch list of server-side events to end, filled during the Tick loop and processed
        /// afterwards, because Finish removes entries from active, which cannot change while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<ulong> ended = new List<ulong>();

        /// <summary>
        /// Per-activation state. Timing fields are server time in seconds; ImpactAt is when the
        /// hive finishes its drop, e.g. Start 100 with attach 1.5, hover 1 and drop 0.5 gives 103.
        /// Ids are what travel over the network, while Bees, Hive and Player are local lookups
        /// resolved later by Apply and ApplySwarm.
        /// </summary>
        internal sealed class Event
        {
            internal ulong MineId, BeeId, HiveId, PlayerId;
            internal Vector3 Origin, MotionVelocity;
            internal double Start, End;
            internal float Speed, AttachTime, HoverTime, DropTime, SpawnDelay, Duration;
            internal int Value;
            internal double ImpactAt => Start + AttachTime + HoverTime + DropTime;
            internal RedLocustBees Bees;
            internal GrabbableObject Hive;
            internal PlayerControllerB Player;
            /// <summary>
            /// Ready is set by Apply once player and hive are found, and Tick and LateTick skip
            /// events until then. OriginalHoldMask keeps the animator flag seen on the first tick
            /// so RestoreAnimation can put it back.
            /// </summary>
            internal bool Ready, AnimationStarted, OriginalHoldMask, PopPlayed;
            /// <summary>
            /// SwarmApplying stops ApplySwarm from running twice for one event, since Apply,
            /// SpawnSwarm and a kind-3 message can each start it.
            /// </summary>
            internal bool SwarmReady, SwarmApplying;
            /// <summary>
            /// NextSpawnTry throttles SpawnSwarm retries; SwarmAt is the planned swarm start, then
            /// the actual one once the swarm is spawned.
            /// </summary>
            internal double NextSpawnTry, SwarmAt;
        }

        // Direct localized mask, deterministically selected per hit.
        private static GameObject blind;
        /// <summary>
        /// Material, texture and mask object belong to one event, recorded in maskMine; all three
        /// are destroyed together when the session or the event changes.
        /// </summary>
        private static Material blindMaterial;
        private static Texture2D blindTexture;
        private static ulong maskMine = ulong.MaxValue;
        /// <summary>
        /// Set after a failed mask load so SetBlind stops reading files every tick for the same
        /// event; cleared when a different event needs a mask.
        /// </summary>
        private static bool maskLoadFailed;
        /// <summary>
        /// pop is the loaded head-impact clip and stays null if loading fails; wetPop is
        /// synthesized on first use and reused afterwards.
        /// </summary>
        private static AudioClip pop, wetPop;

        /// <summary>
        /// Searches controlled players only, so an uncontrolled slot carrying the same id is not
        /// matched; returns null when there is no round or no match.
        /// </summary>
        internal static PlayerControllerB Player(ulong id)
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.isPlayerControlled && player.actualClientId == id)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the event whose spawned swarm is this bee object; events still waiting for
        /// their swarm are skipped by the MaxValue check so they never match.
        /// </summary>
        internal static Event ForBees(RedLocustBees bees)
        {
            if (bees == null || !bees.IsSpawned)
            {
                return null;
            }
            foreach (Event e in active.Values)
            {
                if (e.BeeId != ulong.MaxValue && e.BeeId == bees.NetworkObjectId)
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// True when this spawned hive belongs to any active event, whether or not that event is
        /// Ready yet.
        /// </summary>
        internal static bool Attached(GrabbableObject hive)
        {
            if (hive == null || !hive.IsSpawned)
            {
                return false;
            }
            foreach (Event e in active.Values)
            {
                if (e.HiveId == hive.NetworkObjectId)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Tick()
        {
            NetworkManager current = NetworkManager.Singleton;
            // A manager that is not listening, or a client not yet connected (its requests could be
            // dropped), counts as none.
            if (current != null && (!current.IsListening || !current.IsServer && !current.IsConnectedClient))
            {
                current = null;
            }
            // On a session change, including connect and disconnect, the old handler is removed
            // and all event and mask state is dropped, since network ids from the old session mean
            // nothing in the new one. Animation flags are restored first so no player keeps the
            // forced HoldMask pose.
            if (current != manager)
            {
                if (manager != null && manager.CustomMessagingManager != null)
                {
                    manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
                }
                foreach (Event old in active.Values)
                {
                    RestoreAnimation(old);
                }

                active.Clear();
                triggered.Clear();
                UnityEngine.Object.Destroy(blind);
                blind = null;
                UnityEngine.Object.Destroy(blindMaterial);
                blindMaterial = null;
                UnityEngine.Object.Destroy(blindTexture);
                blindTexture = null;
                maskLoadFailed = false;
                manager = current;

                if (manager != null)
                {
                    manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
                    // A client that has just joined asks the server (request kind 2) to resend
                    // every active event, so hives already in flight are picked up.
                    if (!manager.IsServer)
                    {
                        Request(2, 0);
                    }
                }
            }
            if (manager == null)
            {
                return;
            }

            ended.Clear();
            Event visual = null;
            // All timing is compared against synchronized server time, so server and clients reach
            // attach, impact and end together.
            double now = manager.ServerTime.Time;

            foreach (KeyValuePair<ulong, Event> item in active)
            {
                Event e = item.Value;
                if (!e.Ready)
                {
                    continue;
                }

                PlayerControllerB player = e.Player;
                bool invalid = player == null || !player.isPlayerControlled || player.isPlayerDead;
                // An event ends at End, when its player is gone, dead or no longer controlled, or
                // when the ship phase begins. Only the server queues it for Finish; clients just
                // restore animation and keep the entry until the server's kind-1 message arrives.
                if (now >= e.End || invalid || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                {
                    if (manager.IsServer)
                    {
                        ended.Add(item.Key);
                    }

                    RestoreAnimation(e);
                    continue;
                }

                // Hold through the entire chest-to-head flight.
                bool carrying = now < e.Start + e.AttachTime;
                // The animator value is captured once, before the first override, so the player's
                // own HoldMask state is what gets restored.
                if (!e.AnimationStarted)
                {
                    e.AnimationStarted = true;
                    e.OriginalHoldMask = player.playerBodyAnimator.GetBool("HoldMask");
                }
                // True during the attach flight, otherwise the captured value is used; e.g.
                // AttachTime 1.5 forces the pose for the first 1.5 s after Start.
                player.playerBodyAnimator.SetBool("HoldMask", carrying || e.OriginalHoldMask);

                if (now >= e.ImpactAt)
                {
                    // The pop plays once per event and only within one second after impact, so an
                    // event received late through a resync does not play a stale sound.
                    if (!e.PopPlayed)
                    {
                        e.PopPlayed = true;
                        if (now - e.ImpactAt < 1d)
                        {
                            PlayPop(player);
                        }
                    }

                    // Only the local player's impacted event goes to SetBlind; since a player has
                    // at most one event, at most one qualifies.
                    if (player == GameNetworkManager.Instance?.localPlayerController)
                    {
                        visual = e;
                    }
                }
                // On the server the swarm is spawned once SwarmAt is reached and no bee exists
                // yet; SpawnSwarm pushes NextSpawnTry forward so failed attempts repeat every half
                // second.
                if (manager.IsServer && e.BeeId == ulong.MaxValue && now >= e.SwarmAt && now >= e.NextSpawnTry)
                {
                    SpawnSwarm(e);
                }
            }

            // Called even with no visual, which hides the mask once the local event ends.
            SetBlind(visual);

            foreach (ulong id in ended)
            {
                Event e = active[id];
                // The hive drops 0.3 above the player's feet, or at the mine position if the
                // player object is gone. Clients are told first (kind 1) with this same position,
                // then the server releases its own copy.
                Vector3 drop = e.Player != null ? e.Player.transform.position + Vector3.up * 0.3f : e.Origin;
                Broadcast(1, e, drop);
                Finish(e, drop);
            }
        }

        /// <summary>
        /// Positions every ready hive and the eye mask. The hive path has four phases by age since
        /// Start. First it sweeps from the mine to a point 0.65 in front of the viewing camera
        /// during 65% of AttachTime, then up to an orbit point above the head for the rest of it.
        /// It orbits during HoverTime and falls to just above the head over DropTime.
        /// </summary>
        internal static void LateTick()
        {
            if (manager == null)
            {
                return;
            }
            // Camera and animation state are finalised in LateUpdate; applying here avoids
            // the one-frame chest residue that Update can leave after native updates.
            foreach (Event e in active.Values)
            {
                if (!e.Ready || e.Hive == null || e.Player == null)
                {
                    continue;
                }
                Transform head = e.Player.playerGlobalHead;
                if (head == null)
                {
                    continue;
                }

                // The owner's near camera clips normal meshes. Only the local client moves the
                // mesh in front of the camera; remote clients use the head transform.
                bool localView = e.Player == GameNetworkManager.Instance?.localPlayerController;
                Transform camera = localView && e.Player.gameplayCamera != null ? e.Player.gameplayCamera.transform : head;
                // Age comes from server time, so every machine computes the same phase.
                float age = (float)(manager.ServerTime.Time - e.Start);
                Vector3 localPosition = camera.position + camera.forward * 0.65f;

                // Small bounded reveal orbit, then a slight weight-driven pendulum.
                float hold = Mathf.Max(0f, age - e.AttachTime);
                // hold stays zero until AttachTime passes, so the orbit point is fixed 0.38 to the
                // head's right and 0.85 above it; afterwards it circles at 3.5 rad/s with a 0.05
                // bob at twice that rate.
                float orbit = hold * 3.5f;
                Vector3 headPosition = head.position + Vector3.up * (0.85f + Mathf.Sin(orbit * 2.0f) * 0.05f) +
                                       (head.right * Mathf.Cos(orbit) + head.forward * Mathf.Sin(orbit)) * 0.38f;
                Vector3 drop = head.position + Vector3.up * 0.1f;
                Vector3 target;
                float sweepStart = e.AttachTime * 0.65f;
                // Worked case: AttachTime 2 gives sweepStart 1.3; at age 0.65 the SmoothStep of
                // 0.5 is 0.5, so the target is halfway between the lifted mine position and the
                // camera-front point.
                if (age < sweepStart)
                {
                    target = Vector3.Lerp(e.Origin + Vector3.up * 0.25f, localPosition,
                                          Mathf.SmoothStep(0f, 1f, age / sweepStart));
                }
                else if (age < e.AttachTime)
                {
                    target = Vector3.Lerp(localPosition, headPosition,
                                          Mathf.SmoothStep(0f, 1f, (age - sweepStart) / (e.AttachTime - sweepStart)));
                }
                else if (age < e.AttachTime + e.HoverTime)
                {
                    target = headPosition;
                }
                else
                {
                    // Squared progress eases the fall in: halfway through DropTime the hive has
                    // covered a quarter of the distance.
                    float fall = Mathf.Clamp01((age - e.AttachTime - e.HoverTime) / e.DropTime);
                    target = Vector3.Lerp(headPosition, drop, fall * fall);
                }
                // Damping is looser during flight and hover and tighter while falling, so the hive
                // keeps up with the accelerating drop target; unscaled delta keeps motion
                // independent of time scale.
                float smooth = age < e.AttachTime + e.HoverTime ? 0.09f : 0.035f;
                e.Hive.transform.position = Vector3.SmoothDamp(
                    e.Hive.transform.position, target, ref e.MotionVelocity, smooth, 100f, Time.unscaledDeltaTime);

                // Tilt follows the damped velocity at 2 degrees per unit of speed, clamped to 14
                // either way, while yaw copies the head; e.g. a forward speed of 3 gives 6 degrees
                // of pitch.
                float pitch = Mathf.Clamp(Vector3.Dot(e.MotionVelocity, head.forward) * 2.0f, -14f, 14f);
                float roll = Mathf.Clamp(-Vector3.Dot(e.MotionVelocity, head.right) * 2.0f, -14f, 14f);
                Quaternion pendulum = Quaternion.Euler(pitch, head.eulerAngles.y, roll);
                // The factor 1 - exp(-10·dt) makes the easing rate independent of frame rate: at
                // 60 frames per second it is about 0.15 per frame.
                e.Hive.transform.rotation = Quaternion.Slerp(e.Hive.transform.rotation, pendulum,
                                                            1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
                // After impact the local player sees the eye mask instead of the native mesh.
                e.Hive.EnableItemMeshes(!localView || manager.ServerTime.Time < e.ImpactAt);
            }

            // First-person layout can change until the final camera transform of a frame.
            // LateUpdate gives one authoritative assignment with no lerp/frame drift.
            if (blind != null && blind.activeSelf)
            {
                // Only the local player's camera is used, because only that player's event turns
                // the mask on.
                Camera cam = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;
                if (cam != null)
                {
                    // Parenting without keeping world position puts the quad in camera space, and
                    // since the canvas is 1×1 its localScale is its world size. Example: near
                    // plane 0.1 and a 60° vertical view put it at 0.14, giving height 2·0.14·tan
                    // 30° ≈ 0.162, scaled by aspect for width and by 1.01 for slight overscan.
                    blind.transform.SetParent(cam.transform, false);
                    float d = cam.nearClipPlane + 0.04f;
                    float height = 2f * d * Mathf.Tan(cam.fieldOfView * Mathf.PI / 360f);
                    blind.transform.localPosition = new Vector3(0f, 0f, d);
                    blind.transform.localRotation = Quaternion.identity;
                    blind.transform.localScale = new Vector3(height * cam.aspect * 1.01f, height * 1.01f, 1f);
                }
            }
        }

        /// <summary>
        /// Starts an event for a mine. Tick runs first so manager reflects the current session. A
        /// client only forwards the mine id to the server (request kind 0), whose Receive calls
        /// back into this method. On the server the mine must be spawned and not yet triggered, and
        /// the activating player must be alive.
        /// </summary>
        internal static void Activate(CustomMine mine)
        {
            Tick();
            if (manager == null)
            {
                return;
            }
            if (!manager.IsServer)
            {
                Request(0, mine.NetworkObjectId);
                return;
            }
            if (!mine.IsSpawned || triggered.Contains(mine.NetworkObjectId))
            {
                return;
            }

            // When reached from Receive, the mine's TpTarget was set to the requesting client just
            // before this call.
            PlayerControllerB player = MineActivator.Resolve(mine);
            EnemyType beeType = null;
            // The bee enemy type is found by scanning loaded EnemyType assets for a prefab
            // carrying RedLocustBees; the first match is used.
            foreach (EnemyType enemyType in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (enemyType.enemyPrefab != null && enemyType.enemyPrefab.GetComponent<RedLocustBees>() != null)
                {
                    beeType = enemyType;
                    break;
                }
            }
            if (player == null || player.isPlayerDead || beeType == null || RoundManager.Instance == null)
            {
                Plugin.Log.LogWarning("[Bee] Cancelled: no living activator or native bee prefab.");
                return;
            }

            // One event per player at a time.
            foreach (Event existing in active.Values)
            {
                if (existing.PlayerId == player.actualClientId)
                {
                    return;
                }
            }

            // Config values are copied into the event so they can be broadcast as one set.
            // Random.Range with ints excludes its upper bound, hence the +1, and Math.Max keeps
            // the range non-empty: min 50 with max 40 yields 50.
            Event e = new Event
            {
                MineId = mine.NetworkObjectId,
                PlayerId = player.actualClientId,
                Player = player,
                Origin = mine.transform.position,
                Start = manager.ServerTime.Time,
                AttachTime = Plugin.BeeAttachTime.Value,
                // Identifies the delayed swarm that has not been spawned yet.
                BeeId = ulong.MaxValue,
                HoverTime = Plugin.BeeHoverTime.Value,
                DropTime = Plugin.BeeDropTime.Value,
                SpawnDelay = Plugin.BeeSpawnDelay.Value,
                Duration = Plugin.BeeDuration.Value,
                Speed = Plugin.BeeSpeed.Value,
                Value = Random.Range(Plugin.BeeValueMin.Value, Math.Max(Plugin.BeeValueMin.Value, Plugin.BeeValueMax.Value) + 1)
            };
            // Add the requested delay after the falling + chest + hover animation
            // instead of causing the player's mask and hive to race.
            e.SwarmAt = e.ImpactAt + e.SpawnDelay;
            // Worked timing: attach 1.5, hover 1, drop 0.5, delay 2 and duration 20 from Start 100
            // give ImpactAt 103, SwarmAt 105 and End 125; SpawnSwarm moves SwarmAt and End later
            // if the spawn is late.
            e.End = e.SwarmAt + e.Duration;

            NetworkObject hiveNetworkObject = null;
            try
            {
                // The event is added before spawning so the catch can remove it again; the hive is
                // parented to the level's scrap container.
                active.Add(e.MineId, e);
                GameObject hive = UnityEngine.Object.Instantiate(beeType.enemyPrefab.GetComponent<RedLocustBees>().hivePrefab, e.Origin + Vector3.up * 0.25f,
                                              Quaternion.identity, RoundManager.Instance.spawnedScrapContainer);
                hiveNetworkObject = hive.GetComponent<NetworkObject>();
                // Spawning on the network gives the hive the id that every machine later resolves
                // in Apply.
                hiveNetworkObject.Spawn();
                e.HiveId = hiveNetworkObject.NetworkObjectId;
                // The mine is marked triggered only after the spawn succeeds, so a failed attempt
                // leaves it activatable.
                triggered.Add(e.MineId);
                // Clients receive the full event (kind 0) and run their own Apply, while the
                // server runs Apply as well.
                Broadcast(0, e, e.Origin);
                ThrowRunner.Instance.StartCoroutine(Apply(e));
                Plugin.Log.LogInfo($"[Bee] Activated mine={e.MineId}, player={e.PlayerId}, duration={Plugin.BeeDuration.Value}s, speed={e.Speed}, hive={e.HiveId}.");
            }
            catch (Exception ex)
            {
                // Undo the reservation and despawn a partially spawned hive so it cannot be orphaned.
                active.Remove(e.MineId);
                if (hiveNetworkObject != null && hiveNetworkObject.IsSpawned)
                {
                    hiveNetworkObject.Despawn();
                }
                Plugin.Log.LogError("[Bee] Spawn cancelled: " + ex);
            }
        }

        /// <summary>
        /// Binds an event to its live objects on each machine. After one frame it polls for up to 8
        /// real seconds until the player and the hive's network object exist locally, which on
        /// clients may lag behind the broadcast. It then pins the hive as held, non-grabbable and
        /// without physics, marks the event Ready and removes the mine. If the swarm already
        /// exists, as with an event resent after its swarm spawned, the swarm is bound too.
        /// </summary>
        private static IEnumerator Apply(Event e)
        {
            yield return null;
            float deadline = Time.realtimeSinceStartup + 8f;
            // The loop also stops once the event has been removed meanwhile, e.g. by a finish
            // message.
            while (manager != null && Time.realtimeSinceStartup < deadline && active.ContainsKey(e.MineId))
            {
                e.Player = Player(e.PlayerId);
                if (e.Player != null && manager.SpawnManager.SpawnedObjects.TryGetValue(e.HiveId, out NetworkObject networkObject))
                {
                    e.Hive = networkObject.GetComponent<GrabbableObject>();
                    e.Hive.SetScrapValue(e.Value);
                    e.Hive.grabbable = e.Hive.grabbableToEnemies = false;
                    e.Hive.isHeld = true;
                    e.Hive.EnablePhysics(false);
                    e.Hive.transform.position = e.Origin + Vector3.up * 0.25f;
                    e.Ready = true;
                    if (e.BeeId != ulong.MaxValue)
                    {
                        ThrowRunner.Instance.StartCoroutine(ApplySwarm(e));
                    }
                    if (manager.IsServer)
                    {
                        // Only the server adds the hive's value to the level total, so it is
                        // counted once.
                        RoundManager.Instance.totalScrapValueInLevel += e.Value;
                    }
                    // Validation complete: the spawned abduction mine now disappears.
                    if (manager.SpawnManager.SpawnedObjects.TryGetValue(e.MineId, out NetworkObject mineObject))
                    {
                        CustomMine mine = mineObject.GetComponent<CustomMine>();
                        if (mine != null)
                        {
                            // BeginAbduction runs on every machine; only the server calls Cleanup.
                            mine.BeginAbduction();
                            if (manager.IsServer)
                            {
                                mine.Cleanup();
                            }
                        }
                    }
                    yield break;
                }
                yield return null;
            }
            // On timeout the server also tells clients to finish; each machine then releases the
            // hive at the mine position.
            if (manager != null && active.ContainsKey(e.MineId))
            {
                Plugin.Log.LogWarning("[Bee] Synchronization timed out; ending event.");
                if (manager.IsServer)
                {
                    Broadcast(1, e, e.Origin);
                }
                Finish(e, e.Origin);
            }
        }
        /// <summary>
        /// Same asset scan as in Activate: the first EnemyType whose prefab has RedLocustBees, or
        /// null.
        /// </summary>
        private static EnemyType BeeType()
        {
            foreach (EnemyType enemyType in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (enemyType.enemyPrefab != null && enemyType.enemyPrefab.GetComponent<RedLocustBees>() != null)
                {
                    return enemyType;
                }
            }
            return null;
        }

        private static void SpawnSwarm(Event e)
        {
            // Retry without blocking; cancel if prefab/NavMesh/target remains unavailable.
            e.NextSpawnTry = manager.ServerTime.Time + 0.5;
            // The spawn point is the NavMesh position nearest to 4 m behind the player, searched
            // within 8 m. Until 5 s past SwarmAt a failure only waits for the next try; after that
            // End is set to now and Tick ends the event.
            EnemyType enemyType = BeeType();
            if (enemyType == null || RoundManager.Instance == null || e.Player == null ||
                !NavMesh.SamplePosition(e.Player.transform.position - e.Player.transform.forward * 4f, out NavMeshHit hit, 8f, NavMesh.AllAreas))
            {
                if (manager.ServerTime.Time > e.SwarmAt + 5d)
                {
                    Plugin.Log.LogWarning("[Bee] Delayed swarm cancelled: no prefab or nearby NavMesh; releasing hive.");
                    e.End = manager.ServerTime.Time;
                }
                return;
            }

            NetworkObject beeObject = null;
            try
            {
                // TryGet resolves the returned network reference; a false result is turned into an
                // exception so the catch path despawns and ends the event.
                if (!RoundManager.Instance.SpawnEnemyGameObject(hit.position, 0f, -1, enemyType)
                        .TryGet(out beeObject))
                {
                    throw new InvalidOperationException("Native bee spawn failed");
                }
                e.BeeId = beeObject.NetworkObjectId;
                // SwarmAt and End restart from the actual spawn time, so the chase lasts the full
                // Duration even after retries; a spawn 1.5 s late moves End 1.5 s later.
                e.SwarmAt = manager.ServerTime.Time;
                e.End = e.SwarmAt + e.Duration;
                // Announce the actual pursuit object; clients do not invent a second swarm.
                Broadcast(3, e, e.Origin);
                ThrowRunner.Instance.StartCoroutine(ApplySwarm(e));
                Plugin.Log.LogInfo($"[Bee] Pursuit started player={e.PlayerId}, bee={e.BeeId}, duration={e.Duration}s, speed={e.Speed}.");
            }
            catch (Exception ex)
            {
                if (beeObject != null && beeObject.IsSpawned)
                {
                    beeObject.Despawn();
                }
                e.End = manager.ServerTime.Time;
                Plugin.Log.LogError("[Bee] Delayed spawn failed: " + ex);
            }
        }

        /// <summary>
        /// Hooks the spawned bee object to this event's hive and player on each machine. It waits
        /// until the event is Ready and the bee id is spawned locally, polling for up to 8 real
        /// seconds. Then it points the bee at the hive, the player's position and the player's
        /// inside or outside state, and sets it chasing that player.
        /// </summary>
        private static IEnumerator ApplySwarm(Event e)
        {
            if (e.SwarmApplying)
            {
                yield break;
            }
            e.SwarmApplying = true;
            yield return null;
            float deadline = Time.realtimeSinceStartup + 8;
            while (manager != null && active.ContainsKey(e.MineId) && Time.realtimeSinceStartup < deadline)
            {
                if (e.Ready && manager.SpawnManager.SpawnedObjects.TryGetValue(e.BeeId, out NetworkObject networkObject))
                {
                    e.Bees = networkObject.GetComponent<RedLocustBees>();
                    e.Bees.hive = e.Hive;
                    e.Bees.lastKnownHivePosition = e.Player.transform.position;
                    AccessTools.Field(typeof(RedLocustBees), "hasSpawnedHive").SetValue(e.Bees, true);
                    e.Bees.SetEnemyOutside(!e.Player.isInsideFactory);
                    e.Bees.targetPlayer = e.Player;
                    e.Bees.currentBehaviourStateIndex = 2; // native chasing state
                    e.SwarmReady = true;
                    yield break;
                }
                yield return null;
            }
            if (manager != null && active.ContainsKey(e.MineId))
            {
                Plugin.Log.LogWarning("[Bee] Delayed swarm synchronization timed out.");
                // End the event rather than leaking loot/state if the swarm never appears.
                if (manager.IsServer)
                {
                    // Only the server moves End; Tick then ends the event and broadcasts the
                    // finish.
                    e.End = manager.ServerTime.Time;
                }
            }
        }

        /// <summary>
        /// Puts back the HoldMask value captured on the first tick; does nothing if the override
        /// never started.
        /// </summary>
        private static void RestoreAnimation(Event e)
        {
            if (e.AnimationStarted && e.Player != null && e.Player.playerBodyAnimator != null)
            {
                e.Player.playerBodyAnimator.SetBool("HoldMask", e.OriginalHoldMask);
            }
        }

        /// <summary>
        /// Ends an event locally on server or client: restores the animator, removes the entry, and
        /// turns the hive back into loose loot that falls from drop. A client may pass an event
        /// built only from a kind-1 message, in which case the hive is found by its id.
        /// </summary>
        private static void Finish(Event e, Vector3 drop)
        {
            RestoreAnimation(e);
            active.Remove(e.MineId);
            // Late Apply may have been interrupted before this finalizer. Release the
            // already-spawned hive by its stable ID instead of leaving it stuck to a player.
            if (e.Hive == null && manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(e.HiveId, out NetworkObject hiveObject))
            {
                e.Hive = hiveObject.GetComponent<GrabbableObject>();
            }
            if (e.Hive != null)
            {
                // Clears every held flag and re-enables grabbing, undoing what Apply set.
                e.Hive.isHeld = e.Hive.isHeldByEnemy = e.Hive.heldByPlayerOnServer = false;
                e.Hive.playerHeldBy = null;
                e.Hive.parentObject = null;
                e.Hive.grabbable = e.Hive.grabbableToEnemies = true;
                e.Hive.EnableItemMeshes(true);
                e.Hive.EnablePhysics(true);
                e.Hive.transform.position = drop;
                // Client prediction and physics must both fall from the synchronized
                // drop position, not the player's pre-animation local transform.
                e.Hive.startFallingPosition = e.Hive.transform.localPosition;
                e.Hive.hasHitGround = e.Hive.reachedFloorTarget = false;
                e.Hive.fallTime = 0f;
                e.Hive.SetScrapValue(e.Value);
                e.Hive.FallToGround(false, false, default);
                Plugin.Log.LogInfo($"[Bee] Loot released hive={e.HiveId}, position={e.Hive.transform.position}, value={e.Value}.");
            }
            // The release sound omits the wet component used at impact.
            PlaySound(drop, false);
            // Only the server despawns the swarm, and only if its id is still spawned.
            if (manager != null && manager.IsServer && manager.SpawnManager.SpawnedObjects.TryGetValue(e.BeeId, out NetworkObject bees))
            {
                bees.Despawn();
            }
            Plugin.Log.LogInfo($"[Bee] Finished player={e.PlayerId}; hive released.");
        }

        /// <summary>
        /// Shows, hides or rebuilds the full-screen eye mask for the local player's impacted event;
        /// null hides it. An event other than maskMine destroys the old objects and clears the
        /// failure flag, so each event loads its own image once and a failed load is not retried
        /// for it.
        /// </summary>
        private static void SetBlind(Event current)
        {
            if (current == null)
            {
                if (blind != null)
                {
                    blind.SetActive(false);
                }
                return;
            }

            if (blind != null && maskMine != current.MineId)
            {
                blind.SetActive(false);
                UnityEngine.Object.Destroy(blind);
                blind = null;
                UnityEngine.Object.Destroy(blindMaterial);
                blindMaterial = null;
                UnityEngine.Object.Destroy(blindTexture);
                blindTexture = null;
            }
            if (maskMine != current.MineId)
            {
                maskLoadFailed = false;
            }
            if (maskLoadFailed)
            {
                return;
            }
            if (blind == null)
            {
                maskMine = current.MineId;
                long bits = BitConverter.DoubleToInt64Bits(current.Start);
                // The seed mixes mine id, player id and both halves of Start's bit pattern,
                // truncated to int; the same event gives the same seed, so rebuilding its mask
                // picks the same image.
                System.Random deterministic = new System.Random(unchecked((int)(((long)(current.MineId ^ current.PlayerId) ^ bits) ^ (bits >> 32))));
                string path;
                try
                {
                    string directory = Path.Combine(ResourcePack.Directory, "hivemasks");
                    string[] images = Directory.GetFiles(directory, "*.png");
                    // Ordinal sorting makes the file order, and so the chosen index, independent
                    // of the order the file system lists them in.
                    Array.Sort(images, StringComparer.Ordinal);
                    if (images.Length == 0)
                    {
                        throw new FileNotFoundException("No packed hive masks found");
                    }
                    // Deterministic choice per event.
                    path = images[deterministic.Next(images.Length)];
                    // LoadImage resizes the texture to the PNG's dimensions; passing true makes it
                    // non-readable on the CPU afterwards.
                    blindTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(blindTexture, File.ReadAllBytes(path), true))
                    {
                        throw new InvalidDataException("Invalid hive mask PNG: " + path);
                    }
                    blindTexture.wrapMode = TextureWrapMode.Clamp;
                    blindTexture.filterMode = FilterMode.Bilinear;

                }
                catch (Exception ex)
                {
                    UnityEngine.Object.Destroy(blindTexture);
                    blindTexture = null;
                    maskLoadFailed = true;
                    Plugin.Log.LogError("[Bee] Cannot load hive mask: " + ex);
                    return;
                }
                // A world-space canvas lets LateTick place the mask in front of the camera like a
                // scene object; the child RawImage stretches over the whole 1×1 canvas.
                blind = new GameObject("BeeLandMine.EyeMask", typeof(RectTransform), typeof(Canvas));
                Canvas canvas = blind.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.sortingOrder = 100;
                blind.GetComponent<RectTransform>().sizeDelta = new Vector2(1f, 1f);
                GameObject mask = new GameObject("HiveMaskPNG", typeof(RectTransform), typeof(RawImage));
                mask.transform.SetParent(blind.transform, false);
                RectTransform rect = mask.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;

                RawImage overlay = mask.GetComponent<RawImage>();
                overlay.texture = blindTexture;
                overlay.raycastTarget = false;
                // The material is a copy, so changing its render queue leaves the shared default
                // UI material untouched.
                blindMaterial = new Material(overlay.defaultMaterial);
                blindMaterial.renderQueue = 3099;
                overlay.material = blindMaterial;
                Plugin.Log.LogInfo($"[Bee] Eye mask mine={current.MineId}, asset={Path.GetFileName(path)}, size={blindTexture.width}x{blindTexture.height}, queue=3099.");
            }
            blind.SetActive(true);
        }

        /// <summary>
        /// Loads the head-impact clip from the resource folder through a file URI; on failure pop
        /// stays null and PlaySound falls back to the wet sound or to silence.
        /// </summary>
        internal static IEnumerator LoadAudio()
        {
            string path = Path.Combine(ResourcePack.Directory, "beehiveout.ogg");
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogError("[Bee] Cannot load beehiveout.ogg: " + request.error);
                }
                else
                {
                    pop = DownloadHandlerAudioClip.GetContent(request);
                    Plugin.Log.LogInfo($"[Bee] Head-impact audio loaded: {pop.length:F2}s.");
                }
            }
        }

        /// <summary>
        /// Impact sound at the head, mixed with the procedural wet component.
        /// </summary>
        private static void PlayPop(PlayerControllerB player)
        {
            PlaySound(player.playerGlobalHead.position, true);
        }

        /// <summary>
        /// Plays a positional one-shot from a temporary object. Volume 0 or below disables it, and
        /// with no loaded clip and no wet mix there is nothing to play.
        /// </summary>
        private static void PlaySound(Vector3 position, bool mixWetPop)
        {
            if (Plugin.BeePopVolume.Value <= 0f)
            {
                return;
            }
            // Procedural wet component only; the bee-hive OGG remains the head-impact start.
            if (mixWetPop && wetPop == null)
            {
                // 6240 samples at 24000 Hz last 0.26 s. The tone starts at 445 Hz and decays
                // toward 65 Hz, a smoothed noise layer is added, and the envelope rises over 1 ms
                // and then decays; the fixed seed makes every synthesis identical.
                const int rate = 24000, samples = 6240;
                float[] data = new float[samples];
                System.Random random = new System.Random(27391);
                float phase = 0f, noise = 0f;
                for (int i = 0; i < samples; i++)
                {
                    float t = i / (float)rate;
                    phase += 2f * Mathf.PI * (65f + 380f * Mathf.Exp(-t * 32f)) / rate;
                    noise = Mathf.Lerp(noise, (float)random.NextDouble() * 2f - 1f, 0.13f);
                    float edge = Mathf.Min(1f, t * 1000f) * Mathf.Exp(-t * 20f);
                    data[i] = ((Mathf.Sin(phase) + 0.3f * Mathf.Sin(phase * 1.7f)) * 0.48f + noise * 0.45f) * edge;
                }
                wetPop = AudioClip.Create("BeeLandMine.WetPop", samples, 1, rate, false);
                wetPop.SetData(data, 0);
            }
            if (pop == null && (!mixWetPop || wetPop == null))
            {
                return;
            }
            GameObject audioObject = new GameObject("BeeLandMine.PopAudio") { transform = { position = position } };
            AudioSource source = audioObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialize = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 18f;
            source.rolloffMode = AudioRolloffMode.Linear;
            if (pop != null)
            {
                source.PlayOneShot(pop, Plugin.BeePopVolume.Value);
            }
            if (mixWetPop)
            {
                source.PlayOneShot(wetPop, Plugin.BeePopVolume.Value * 0.75f);
            }
            // The object lives for the longer clip plus 0.2 s; e.g. a 0.8 s pop mixed with the
            // 0.26 s wet sound is destroyed after 1.0 s.
            UnityEngine.Object.Destroy(audioObject, Mathf.Max(pop != null ? pop.length : 0f, mixWetPop ? wetPop.length : 0f) + 0.2f);
        }

        /// <summary>
        /// Client-to-server request of one kind byte plus a mine id, 9 bytes. Kind 0 asks to
        /// activate that mine; kind 2, sent with id 0, asks for all active events.
        /// </summary>
        private static void Request(byte kind, ulong id)
        {
            using (FastBufferWriter writer = new FastBufferWriter(9, Allocator.Temp))
            {
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(id);
                manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Server-to-client event message of 97 bytes, within the 128-byte buffer. Kind 0 carries a
        /// full event, 1 a finish at the given position, 3 a spawned swarm. Receive reads the
        /// fields in this order, so any change must be made in both. With client set it goes to
        /// that client only; otherwise to every connected client except the server id.
        /// </summary>
        private static void Broadcast(byte kind, Event e, Vector3 position, ulong? client = null)
        {
            using (FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp))
            {
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(e.MineId);
                writer.WriteValueSafe(e.BeeId);
                writer.WriteValueSafe(e.HiveId);
                writer.WriteValueSafe(e.PlayerId);
                writer.WriteValueSafe(position);
                writer.WriteValueSafe(e.Start);
                writer.WriteValueSafe(e.End);
                writer.WriteValueSafe(e.Speed);
                writer.WriteValueSafe(e.AttachTime);
                writer.WriteValueSafe(e.Value);
                writer.WriteValueSafe(e.HoverTime);
                writer.WriteValueSafe(e.DropTime);
                writer.WriteValueSafe(e.SpawnDelay);
                writer.WriteValueSafe(e.Duration);
                writer.WriteValueSafe(e.SwarmAt);
                if (client.HasValue)
                {
                    manager.CustomMessagingManager.SendNamedMessage(Channel, client.Value, writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    foreach (ulong id in manager.ConnectedClientsIds)
                    {
                        if (id != NetworkManager.ServerClientId)
                        {
                            manager.CustomMessagingManager.SendNamedMessage(Channel, id, writer, NetworkDelivery.ReliableSequenced);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles both directions on one channel; kind and mine id are shared by requests and
        /// broadcasts. The server answers kind 2 by resending each active event to the sender, and
        /// for kind 0 activates the mine only if it is spawned and of this variant. Clients accept
        /// only kinds 0, 1 and 3, and only from the server.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong mine);
            if (manager.IsServer)
            {
                if (kind == 2)
                {
                    foreach (Event current in active.Values)
                    {
                        Broadcast(0, current, current.Origin, sender);
                    }
                    return;
                }
                if (kind == 0 && manager.SpawnManager.SpawnedObjects.TryGetValue(mine, out NetworkObject networkObject))
                {
                    CustomMine custom = networkObject.GetComponent<CustomMine>();
                    if (custom != null && custom.Variant == Variant)
                    {
                        // The requesting client is stored on the mine before Activate resolves the
                        // player.
                        custom.TpTarget = sender;
                        Activate(custom);
                    }
                }
                return;
            }
            if (sender != NetworkManager.ServerClientId || (kind != 0 && kind != 1 && kind != 3))
            {
                return;
            }
            // Fields are read in the order Broadcast wrote them; the position lands in Origin,
            // which for kind 1 is the drop point.
            Event received = new Event { MineId = mine };
            reader.ReadValueSafe(out received.BeeId);
            reader.ReadValueSafe(out received.HiveId);
            reader.ReadValueSafe(out received.PlayerId);
            reader.ReadValueSafe(out received.Origin);
            reader.ReadValueSafe(out received.Start);
            reader.ReadValueSafe(out received.End);
            reader.ReadValueSafe(out received.Speed);
            reader.ReadValueSafe(out received.AttachTime);
            reader.ReadValueSafe(out received.Value);
            reader.ReadValueSafe(out received.HoverTime);
            reader.ReadValueSafe(out received.DropTime);
            reader.ReadValueSafe(out received.SpawnDelay);
            reader.ReadValueSafe(out received.Duration);
            reader.ReadValueSafe(out received.SwarmAt);
            if (kind == 1)
            {
                // A finish releases the known event, or an event built from the message if this
                // client never had it, so the hive is still released by its id.
                Finish(active.TryGetValue(mine, out Event old) ? old : received, received.Origin);
                return;
            }
            // A swarm update patches the bee id and timing of a known event and binds the swarm;
            // for an unknown event it falls through and is added like a new one.
            if (kind == 3 && active.TryGetValue(mine, out Event existing))
            {
                existing.BeeId = received.BeeId;
                existing.SwarmAt = received.SwarmAt;
                existing.End = received.End;
                ThrowRunner.Instance.StartCoroutine(ApplySwarm(existing));
                return;
            }
            // Duplicate start messages, such as a resync reply for an event already held, are
            // ignored.
            if (active.ContainsKey(mine)) return;
            active.Add(mine, received);
            ThrowRunner.Instance.StartCoroutine(Apply(received));
        }
    }
}
