/*
 * Runs a timed, network-timed cutscene on one player. Prepare builds a Settings snapshot: the
 * landing spot, nine mine points, the sky start point and the durations. Begin attaches the
 * component, saves the player's flags, camera pitch, rotation and collider states, and locks the
 * player. LateUpdate then drives each frame from elapsed time since the shared Start: it pulls the
 * player to the landing point, pops in eight ring mines, lowers a giant mine, steers the camera,
 * and shows a warning light and sound. ApplyBlast hides the mines and spawns explosions at all
 * nine points, once per player and Start, and Restore and OnDestroy put saved player state back.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace LorsaLio
{
    /// <summary>
    /// The high order value makes this LateUpdate run after default-order components, so its
    /// position and camera writes come later in the frame than theirs.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class CardEscapeSequence : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles to private pitch fields; LateUpdate overwrites both with the camera's
        /// real pitch, and Restore writes the saved values back when interrupted.
        /// </summary>
        private static readonly FieldInfo Pitch = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
        private static readonly FieldInfo OldPitch = AccessTools.Field(typeof(PlayerControllerB), "oldCameraUp");
        /// <summary>
        /// Client id mapped to the Start of the last sequence blasted for it; ApplyBlast skips any
        /// blast whose Start is not newer, and ResetNetwork clears the map.
        /// </summary>
        private static readonly Dictionary<ulong, double> lastBlasts = new Dictionary<ulong, double>();
        private PlayerControllerB player;
        private CardEscapeSequence.Settings settings;
        private GameObject effects;
        /// <summary>
        /// The old* flags hold player values captured in Begin; arrived becomes true on the first
        /// frame past Recall, and exploded once ApplyBlast has run for this sequence.
        /// </summary>
        private bool initialized, restored, oldMove, oldInteract, oldSpecial, oldInside, oldShip, oldElevator, arrived, exploded;
        private Quaternion cameraRotation, bodyRotation;
        private float oldPitch, oldOldPitch;
        /// <summary>
        /// Every collider under the player, inactive ones included, with its enabled state at
        /// Begin; Lock turns them off until arrival and RestoreCollisions sets them back.
        /// </summary>
        private readonly Dictionary<Collider, bool> collisions = new Dictionary<Collider, bool>();
        /// <summary>
        /// Slots 0 to 7 hold ring mines and slot 8 the giant; each is created lazily the first time
        /// LateUpdate or Warning needs it.
        /// </summary>
        private readonly GameObject[] mines = new GameObject[9];
        /// <summary>
        /// Static cache shared by every sequence, filled by ActivationClip on first success.
        /// </summary>
        private static AudioClip activationClip;
        private AudioSource warningAudio;
        private Material warningMaterial;
        private bool warningStarted;
        /// <summary>
        /// Each warning light's HD data paired with its peak intensity in candela; Warning
        /// multiplies that peak by the current pulse value.
        /// </summary>
        private readonly List<KeyValuePair<HDAdditionalLightData, float>> warningLights = new List<KeyValuePair<HDAdditionalLightData, float>>();
        /// <summary>
        /// pendingBlast is set when ApplyBlast arrives while warning audio still plays, so
        /// LateUpdate reruns ApplyBlast once playback stops; blastRequested keeps the server from
        /// sending the blast request more than once.
        /// </summary>
        private bool pendingBlast, blastRequested;

        /// <summary>
        /// The full timeline snapshot built by Prepare and serialized with Write and Read, so each
        /// machine runs the same numbers. Start is an absolute clock value, and Mines holds nine
        /// points: eight ring slots and the giant at index 8.
        /// </summary>
        internal struct Settings
        {
            internal double Start;
            internal Vector3 Origin, Center, Offer, Sky;
            internal Vector3[] Mines;
            internal float Recall, Interval, GiantHold, GiantScale, VisualScale;
            internal bool Inside, Ship;
            internal float ReturnLook, LookUp, Approach, EyeHeight;
            internal float ActivationPitch, DetonationPitch, ActivationDuration;
            /// <summary>
            /// Both are offsets in seconds from Start, derived by CardEscapePlan from the
            /// durations, and LateUpdate compares them with elapsed time; ApplyBlast adds Start to
            /// Blast to get an absolute time.
            /// </summary>
            internal double ActivationAt => CardEscapePlan.ActivationBegins(Recall, Interval, ReturnLook, LookUp, Approach, GiantHold);
            internal double Blast => CardEscapePlan.Detonation(Recall, Interval, ReturnLook, LookUp, Approach, GiantHold, ActivationDuration);
            /// <summary>
            /// The field order here must match Read exactly. Mines is written as exactly nine
            /// entries, so it must be non-null with at least nine elements.
            /// </summary>
            internal void Write(ref FastBufferWriter writer)
            {
                writer.WriteValueSafe(ref Start); writer.WriteValueSafe(ref Origin); writer.WriteValueSafe(ref Center); writer.WriteValueSafe(ref Offer);
                writer.WriteValueSafe(ref Recall); writer.WriteValueSafe(ref Interval); writer.WriteValueSafe(ref GiantHold); writer.WriteValueSafe(ref GiantScale); writer.WriteValueSafe(ref VisualScale); writer.WriteValueSafe(ref Sky); writer.WriteValueSafe(ref ReturnLook); writer.WriteValueSafe(ref LookUp); writer.WriteValueSafe(ref Approach); writer.WriteValueSafe(ref EyeHeight); writer.WriteValueSafe(ref ActivationPitch); writer.WriteValueSafe(ref DetonationPitch); writer.WriteValueSafe(ref ActivationDuration); writer.WriteValueSafe(ref Inside); writer.WriteValueSafe(ref Ship);
                for (int i = 0; i < 9; i++) writer.WriteValueSafe(ref Mines[i]);
            }
            internal static Settings Read(ref FastBufferReader reader)
            {
                Settings s = new Settings();
                reader.ReadValueSafe(out s.Start); reader.ReadValueSafe(out s.Origin); reader.ReadValueSafe(out s.Center); reader.ReadValueSafe(out s.Offer);
                // Mines is allocated before the loop because reading into its elements needs an
                // existing array of nine.
                reader.ReadValueSafe(out s.Recall); reader.ReadValueSafe(out s.Interval); reader.ReadValueSafe(out s.GiantHold); reader.ReadValueSafe(out s.GiantScale); reader.ReadValueSafe(out s.VisualScale); reader.ReadValueSafe(out s.Sky); reader.ReadValueSafe(out s.ReturnLook); reader.ReadValueSafe(out s.LookUp); reader.ReadValueSafe(out s.Approach); reader.ReadValueSafe(out s.EyeHeight); reader.ReadValueSafe(out s.ActivationPitch); reader.ReadValueSafe(out s.DetonationPitch); reader.ReadValueSafe(out s.ActivationDuration); reader.ReadValueSafe(out s.Inside); reader.ReadValueSafe(out s.Ship); s.Mines = new Vector3[9];
                for (int i = 0; i < 9; i++) reader.ReadValueSafe(out s.Mines[i]);
                return s;
            }
        }
        /// <summary>
        /// True from Begin until the first Restore, after which the sequence no longer controls the
        /// player.
        /// </summary>
        internal bool Active => initialized && !restored;
        internal bool WaitingForAudio => Active && warningAudio != null && warningAudio.isPlaying;
        /// <summary>
        /// HideOffer turns true once elapsed time reaches the point where CardEscapePlan says the
        /// ring begins.
        /// </summary>
        internal double Age => Now - settings.Start; internal bool HideOffer => Age >= CardEscapePlan.RingBegins(settings.Recall);
        /// <summary>
        /// Uses server time whenever a NetworkManager exists, so a Start computed on one machine is
        /// comparable on another; otherwise it falls back to local real time.
        /// </summary>
        private static double Now => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.realtimeSinceStartup;

        /// <summary>
        /// Returns false and a default Settings when no landing point is found. The ship argument
        /// is overwritten below by a bounds test on the chosen point.
        /// </summary>
        internal static bool Prepare(PlayerControllerB player, Vector3 offer, bool inside, bool ship, out Settings s)
        {
            s = default(Settings);
            // Horizontal direction from the offer to the player; if they are within 0.1 units
            // horizontally (sqrMagnitude under 0.01), the player's backward direction is used.
            Vector3 away = player.transform.position - offer; away.y = 0f; if (away.sqrMagnitude < .01f) away = -player.transform.forward;
            Vector3 anchor = offer - Vector3.up, center = Vector3.zero;
            bool found = false;
            // Sixteen candidates around a point one unit below the offer: eight directions in 45
            // degree steps at 1.8 units, then the same eight at 2.8 units; for example, i = 9 is
            // 45 degrees at 2.8. The first one AbductionMine.Landing accepts wins.
            for (int i = 0; i < 16; i++)
            {
                Vector3 v = Quaternion.Euler(0, i * 45, 0) * away.normalized;
                if (AbductionMine.Landing(anchor + v * (i < 8 ? 1.8f : 2.8f), out center)) { found = true; break; }
            }
            if (!found) return false;
            // Ship is true only when the point half a unit above the landing center lies inside
            // the ship bounds.
            ship = StartOfRound.Instance.shipBounds != null && StartOfRound.Instance.shipBounds.bounds.Contains(center + Vector3.up * .5f);
            // Start is two seconds ahead, so elapsed time stays negative that long and LateUpdate
            // only locks the player until it reaches zero.
            s = new Settings {
                Start = Now + 2d, Origin = player.transform.position, Center = center, Offer = offer, Recall = Plugin.CardEscapeRecall.Value,
                Interval = Plugin.CardEscapeInterval.Value, GiantHold = Plugin.CardEscapeHold.Value, GiantScale = Plugin.CardEscapeScale.Value,
                VisualScale = Plugin.CardEscapeFx.Value, Inside = inside, Ship = ship, Mines = new Vector3[9],
                ReturnLook = Plugin.CardEscapeReturnLook.Value, LookUp = Plugin.CardEscapeLookUp.Value, Approach = Plugin.CardEscapeApproach.Value,
                EyeHeight = Mathf.Clamp(player.gameplayCamera.transform.position.y - player.transform.position.y, .8f, 2f),
                ActivationPitch = Plugin.CardEscapeWarningPitch.Value, DetonationPitch = Plugin.CardEscapeBlastPitch.Value
            };
            // ActivationDuration comes from the clip length and the pitch through CardEscapePlan;
            // with no clip, a length of zero is passed.
            var clip = ActivationClip(); s.ActivationDuration = (float)CardEscapePlan.ActivationSeconds(clip != null ? clip.length : 0f, s.ActivationPitch);
            float eyeHeight = s.EyeHeight;
            // toward is the horizontal unit direction from the landing center to the offer, and
            // perp is horizontal at right angles to it; ring offsets use lateral along perp and
            // vertical along toward.
            Vector3 toward = offer - center; toward.y = 0f; toward.Normalize();
            Vector3 perp = Vector3.Cross(Vector3.up, toward);
            for (int i = 0; i < CardEscapePlan.Count; i++)
            {
                CardEscapePlan.Offset(i, Plugin.CardEscapeRadius.Value, out double lateral, out double vertical);
                Vector3 d = perp * (float)lateral + toward * (float)vertical; RaycastHit hit;
                // A wall between center and slot pulls the mine in to 0.25 short of the hit, but
                // never closer than 0.7; for example, a hit at 2.0 gives 1.75 and a hit at 0.5
                // gives 0.7.
                if (Physics.Raycast(center + Vector3.up * .6f, d.normalized, out hit, d.magnitude, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    d = d.normalized * Mathf.Max(.7f, hit.distance - .25f);
                // Ring mines hang at 55% of eye height above the landing center; with eye height
                // 1.6 that is 0.88 up.
                s.Mines[i] = center + d + Vector3.up * (eyeHeight * .55f);
            }
            // Indoors or in the ship the giant sits mostly ahead with a small rise (0.22 up per
            // unit forward); outdoors it is steep, 0.65 forward per unit up, before normalizing.
            Vector3 giantDir = (inside || ship ? toward + Vector3.up * .22f : toward * .65f + Vector3.up).normalized;
            float giantRadius = GiantRadius(s.GiantScale);
            // Outdoors, the larger of two distances is used: the distance along giantDir needed to
            // reach the configured height above the eyes, and the CardEscapePlan fit distance for
            // the giant's radius times the scale setting. For example, height 20, eye height 1.6
            // and giantDir.y of about 0.84 give about 21.9.
            float distance = Mathf.Max((Plugin.CardEscapeHeight.Value - eyeHeight) / giantDir.y, (float)CardEscapePlan.FitDistance(giantRadius) * Plugin.CardEscapeDistanceScale.Value);
            // Indoors, the configured interior distance replaces the above and is cut to 0.2 short
            // of any obstacle along giantDir, with 0.35 as the floor.
            if (inside || ship)
            {
                distance = Plugin.CardEscapeInteriorDistance.Value;
                RaycastHit hit; Vector3 origin = center + Vector3.up * eyeHeight;
                if (Physics.Raycast(origin, giantDir, out hit, distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    distance = Mathf.Min(distance, Mathf.Max(.35f, hit.distance - .2f));
            }
            // Final giant point measured from the eye point above the landing center.
            s.Mines[8] = center + Vector3.up * eyeHeight + giantDir * distance;
            // The giant starts straight above its final point, at least the Sky setting above the
            // center and at least 15 units above its final height.
            s.Sky = new Vector3(s.Mines[8].x, Mathf.Max(center.y + Plugin.CardEscapeSky.Value, s.Mines[8].y + 15f), s.Mines[8].z);
            return true;
        }

        /// <summary>
        /// Radius from the prefab root that encloses every enabled mesh on an active branch,
        /// skipping scan nodes and the explosion particle subtree; it starts at a 0.25 minimum and
        /// is multiplied by scale.
        /// </summary>
        private static float GiantRadius(float scale)
        {
            Transform root = Plugin.customMinePrefab.transform; float radius = .25f;
            Landmine active = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled || filter.GetComponentInParent<ScanNodeProperties>() != null) continue;
                // The inert blast cloud is a separate disabled child whose larger axis-aligned bounds
                // dominate the active core/ring renderers. A proximity bomb must fit the armed silhouette.
                if (active != null && active.explosionParticle != null && filter.transform.IsChildOf(active.explosionParticle.transform)) continue;
                // activeSelf is checked on each object up to but not including the root, so the
                // result does not depend on whether the prefab root itself is active.
                bool branchActive = true;
                for (Transform t = filter.transform; t != root && t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) { branchActive = false; break; }
                if (!branchActive) continue;
                var bounds = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the sign per axis, giving all eight box
                    // corners: i = 0 is (-,-,-), i = 5 is (+,-,+), i = 7 is (+,+,+).
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    radius = Mathf.Max(radius, (filter.transform.TransformPoint(corner) - root.position).magnitude);
                }
            }
            return radius * scale;
        }
        /// <summary>
        /// At most one sequence per player: a second call returns the running one and ignores the
        /// new Settings. All saved state is captured before Lock changes it.
        /// </summary>
        internal static CardEscapeSequence Begin(PlayerControllerB player, Settings s)
        {
            var existing = player.GetComponent<CardEscapeSequence>(); if (existing != null) return existing;
            var seq = player.gameObject.AddComponent<CardEscapeSequence>(); seq.player = player; seq.settings = s;
            seq.oldMove = player.disableMoveInput; seq.oldInteract = player.disableInteract; seq.oldSpecial = player.inSpecialInteractAnimation;
            seq.oldInside = player.isInsideFactory; seq.oldShip = player.isInHangarShipRoom; seq.oldElevator = player.isInElevator;
            seq.cameraRotation = player.gameplayCamera.transform.localRotation; seq.bodyRotation = player.transform.rotation;
            seq.oldPitch = (float)Pitch.GetValue(player); seq.oldOldPitch = (float)OldPitch.GetValue(player);
            foreach (Collider c in player.GetComponentsInChildren<Collider>(true)) seq.collisions[c] = c.enabled;
            // effects is the parent of every spawned mine so OnDestroy can remove them together;
            // initialized is set here, which makes Active true.
            seq.effects = new GameObject("Cards.ClockPunishment"); seq.initialized = true; seq.Lock(); return seq;
        }
        /// <summary>
        /// Reapplied every frame, because position is driven directly: fall, velocity and external
        /// forces are zeroed so none of them build up. Colliders are switched off only until
        /// arrival.
        /// </summary>
        private void Lock()
        {
            player.disableMoveInput = player.disableInteract = player.inSpecialInteractAnimation = true;
            player.fallValue = player.fallValueUncapped = player.averageVelocity = 0f;
            player.takingFallDamage = player.isFallingFromJump = player.isFallingNoJump = false;
            player.velocityLastFrame = player.externalForces = player.externalForceAutoFade = Vector3.zero;
            if (!arrived) foreach (var pair in collisions) if (pair.Key != null) pair.Key.enabled = false;
        }
        /// <summary>
        /// Puts each collider back to its saved state, except that for a dead player the character
        /// controller and player collider stay off.
        /// </summary>
        private void RestoreCollisions()
        {
            foreach (var pair in collisions) if (pair.Key != null) pair.Key.enabled = (!player.isPlayerDead ||
                (pair.Key != player.thisController && pair.Key != player.playerCollider)) && pair.Value;
        }
        private void LateUpdate()
        {
            if (!initialized) return;
            // Any abort destroys the component, and OnDestroy then runs Restore(true).
            if (!CardPunishments.InRound || player == null || player.isPlayerDead || !player.isPlayerControlled) { Destroy(this); return; }
            double elapsed = Age;
            // After the blast, the component only waits half a second past the Blast offset before
            // removing itself.
            if (exploded) { if (elapsed > settings.Blast + .5d) Destroy(this); return; }
            Lock(); if (elapsed < 0d) return;
            // SmoothStep eases the pull; for example, with Recall 1.5 and elapsed 0.75 the ratio
            // is 0.5, and the player is halfway from Origin to Center.
            float move = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(elapsed / settings.Recall)));
            player.transform.position = Vector3.Lerp(settings.Origin, settings.Center, move);
            // On the first frame past Recall, the location flags come from Settings, the player is
            // teleported, and colliders come back; Lock no longer disables them because arrived is
            // set.
            if (elapsed >= settings.Recall && !arrived)
            {
                arrived = true; player.isInsideFactory = settings.Inside; player.isInHangarShipRoom = player.isInElevator = settings.Ship;
                player.TeleportPlayer(settings.Center, false, 0f, true, false); player.serverPlayerPosition = settings.Center; RestoreCollisions();
            }
            Vector3 look = settings.Offer + Vector3.up * (elapsed >= settings.Recall ? .75f : .25f);
            // Number of ring mines due so far according to CardEscapePlan; the loop creates any
            // missing ones in order.
            int shown = CardEscapePlan.Shown(elapsed, settings.Recall, settings.Interval);
            for (int i = 0; i < shown; i++)
            {
                if (mines[i] == null) mines[i] = Mine(i, false);
                // Mine i starts its pop-in i intervals after the ring begins and takes the smaller
                // of 0.28 s and 80% of Interval; with Interval 0.2 that is 0.16 s.
                float progress = (float)CardEscapePlan.Smooth((elapsed - CardEscapePlan.RingBegins(settings.Recall) - i * settings.Interval) / Math.Min(.28, settings.Interval * .8));
                Vector3 outward = settings.Mines[i] - settings.Center; outward.y = 0f; outward.Normalize();
                // Each mine slides in from 1.8 units outward and 0.25 below its slot, with an arc
                // that peaks 0.15 up at progress 0.5.
                mines[i].transform.position = Vector3.Lerp(settings.Mines[i] + outward * 1.8f - Vector3.up * .25f,
                    settings.Mines[i], progress) + Vector3.up * Mathf.Sin(progress * Mathf.PI) * .15f;
                FacePlayer(mines[i].transform);
            }
            // Once any ring mine exists, the camera target becomes the newest one, and the giant
            // is created and moved from Sky toward its final point by the CardEscapePlan descent
            // fraction.
            if (shown > 0)
            {
                look = mines[shown - 1].transform.position;
                if (mines[8] == null) mines[8] = Mine(8, true);
                float drop = (float)CardEscapePlan.GiantDescent(elapsed, settings.Recall, settings.Interval, settings.ReturnLook, settings.Approach);
                mines[8].transform.position = Vector3.Lerp(settings.Sky, settings.Mines[8], drop); FacePlayer(mines[8].transform);
            }
            Vector3 from = player.gameplayCamera.transform.position;
            double circuitComplete = CardEscapePlan.CircuitComplete(settings.Recall, settings.Interval);
            double lookBegin = CardEscapePlan.LookUpBegins(settings.Recall, settings.Interval, settings.ReturnLook);
            // Sweep back around the circuit once every ring mine has appeared,
            // then look up at the giant mine.
            if (elapsed >= circuitComplete && elapsed < lookBegin)
            {
                // The sweep turns from the direction of the last ring mine to the first over
                // ReturnLook seconds; the look point sits 10 units along the blended direction.
                float sweep = (float)CardEscapePlan.Smooth((elapsed - circuitComplete) / settings.ReturnLook);
                look = from + Vector3.Slerp((settings.Mines[7] - from).normalized, (settings.Mines[0] - from).normalized, sweep) * 10f;
            }
            else if (elapsed >= lookBegin && mines[8] != null)
            {
                float up = (float)CardEscapePlan.Smooth((elapsed - lookBegin) / settings.LookUp);
                look = from + Vector3.Slerp((settings.Mines[0] - from).normalized, (mines[8].transform.position - from).normalized, up) * 10f;
            }
            // Warning receives seconds since activation began, not total elapsed time.
            if (elapsed >= settings.ActivationAt) Warning(elapsed - settings.ActivationAt);
            // Only the owning client rotates its camera and visor; other machines only see the
            // driven position.
            if (player.IsOwner)
            {
                Vector3 forward = look - player.gameplayCamera.transform.position;
                if (forward.sqrMagnitude > .001f)
                {
                    // Keep the first sweep level; only tilt the view's up axis once the look-up begins.
                    Vector3 head = Vector3.up;
                    if (elapsed >= lookBegin)
                    {
                        Vector3 awayFromCenter = settings.Mines[0] - settings.Center; awayFromCenter.y = 0f; awayFromCenter.Normalize();
                        // After the look-up starts, the up vector is built at right angles to
                        // forward and to a fixed horizontal side axis, so roll stays defined as
                        // the view nears vertical, where Vector3.up would be parallel to forward.
                        head = Vector3.Cross(forward.normalized, Vector3.Cross(Vector3.up, awayFromCenter));
                    }
                    player.gameplayCamera.transform.rotation = Quaternion.Slerp(
                        player.gameplayCamera.transform.rotation,
                        Quaternion.LookRotation(forward, head),
                        1f - Mathf.Exp(-(elapsed >= lookBegin ? 5 : 10) * Time.deltaTime));
                    // Some gameplay paths reassert the vanilla pitch after late-update smoothing.
                    float limited = Mathf.DeltaAngle(0f, player.gameplayCamera.transform.localEulerAngles.x);
                    Pitch.SetValue(player, limited); OldPitch.SetValue(player, limited);
                }
                if (player.localVisor != null && player.localVisorTargetPoint != null) player.localVisor.SetPositionAndRotation(player.localVisorTargetPoint.position, player.localVisorTargetPoint.rotation);
            }
            // A blast deferred by ApplyBlast runs here once warning audio has stopped or never
            // existed.
            if (pendingBlast && (warningAudio == null || !warningAudio.isPlaying)) { ApplyBlast(player.actualClientId, settings); return; }
            // Only the server asks for the blast, only once, and only after the Blast offset with
            // warning audio finished; the return skips the fallback check this frame.
            if (elapsed >= settings.Blast && NetworkManager.Singleton.IsServer && !blastRequested &&
                (warningAudio == null || !warningAudio.isPlaying)) { blastRequested = true; CardMine.SendEscapeBlast(player.actualClientId, settings); return; }
            // Fallback removal if no blast arrived within four seconds past Blast plus
            // ActivationDuration.
            if (elapsed > settings.Blast + settings.ActivationDuration + 4d && (warningAudio == null || !warningAudio.isPlaying)) Destroy(this);
        }

        /// <summary>
        /// Builds a visual-only mine under effects: an empty object at the prefab's world scale
        /// (times GiantScale for the giant), with renderer and visual children copied by MimicMine.
        /// Ring mines play the press sound when spawned.
        /// </summary>
        private GameObject Mine(int index, bool giant)
        {
            GameObject source = Plugin.customMinePrefab;
            GameObject mine = new GameObject(giant ? "Clock.GiantMine" : "Clock.Mine" + (index + 1));
            mine.transform.SetParent(effects.transform, false); mine.transform.position = giant ? settings.Sky : settings.Mines[index];
            FacePlayer(mine.transform); mine.transform.localScale = source.transform.lossyScale * (giant ? settings.GiantScale : 1f);
            MimicMine.CopyRenderer(source.transform, mine);
            MimicMine.CopyVisualChildren(source.transform, mine.transform);
            Landmine landmine = source.GetComponentInChildren<Landmine>(true);
            MinePressAudio.Repair(landmine);
            if (!giant) Sound(mine.transform.position, landmine != null ? landmine.minePress : null, 1f);
            return mine;
        }
        /// <summary>
        /// Search order: the cache, the prefab's trigger clip, any loaded Landmine's trigger clip,
        /// then the prefab's press clip. Only trigger clips are cached; null means nothing was
        /// found.
        /// </summary>
        private static AudioClip ActivationClip()
        {
            if (activationClip != null) return activationClip;
            Landmine active = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
            if (active != null && active.mineTrigger != null) return activationClip = active.mineTrigger;
            foreach (var mine in Resources.FindObjectsOfTypeAll<Landmine>())
                if (mine.mineTrigger != null) return activationClip = mine.mineTrigger;
            if (active != null) { MinePressAudio.Repair(active); return active.minePress; }
            return null;
        }
        /// <summary>
        /// The first call creates the giant at its final point if missing, then sets up audio and
        /// lights; every call updates the pulse from elapsed seconds since activation began.
        /// </summary>
        private void Warning(double elapsed)
        {
            if (!warningStarted)
            {
                warningStarted = true;
                if (mines[8] == null)
                {
                    mines[8] = Mine(8, true); mines[8].transform.position = settings.Mines[8]; FacePlayer(mines[8].transform);
                }
                var clip = ActivationClip();
                if (clip != null)
                {
                    warningAudio = mines[8].AddComponent<AudioSource>(); warningAudio.spatialBlend = 1f; warningAudio.spatialize = false;
                    warningAudio.dopplerLevel = 0f; warningAudio.minDistance = 2f; warningAudio.maxDistance = 40f;
                    warningAudio.rolloffMode = AudioRolloffMode.Linear; warningAudio.playOnAwake = false; warningAudio.loop = false;
                    warningAudio.pitch = settings.ActivationPitch; warningAudio.clip = clip;
                    Landmine active = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
                    if (active != null && active.mineAudio != null) warningAudio.outputAudioMixerGroup = active.mineAudio.outputAudioMixerGroup;
                    // A late start joins the clip midway, scaled by pitch; for example, elapsed
                    // 0.5 at pitch 0.6 starts 0.3 s in. If that offset is past the clip's end,
                    // nothing plays, so the blast does not wait on audio.
                    float resume = (float)Math.Max(0d, elapsed) * settings.ActivationPitch;
                    if (resume < clip.length) { warningAudio.time = resume; warningAudio.Play(); }
                }
                else Plugin.Log.LogWarning("[Cards Escape] Native activation clip unavailable; showing timed warning light only.");
                warningMaterial = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
                // Lights are added only to mines that exist at this moment; later mines get none.
                for (int i = 0; i < 9; i++) if (mines[i] != null) WarningLight(mines[i].transform, i == 8);
                Plugin.Log.LogInfo($"[Cards Escape] Activation pitch={settings.ActivationPitch}, sound={clip?.name}, scheduled warning={settings.ActivationDuration:F2}s; blast waits for playback.");
            }
            // fade runs 0 to 1 over ActivationDuration.
            float fade = Mathf.Clamp01((float)(elapsed / settings.ActivationDuration));
            // One full sine priming cycle, with a minimum glow so it remains visible off the native
            // activation peaks. It is timed from pitch-adjusted clip length, not looped.
            float sine = .2f + .8f * Mathf.Pow(Mathf.Sin(fade * Mathf.PI), 2);
            // At fade 0 the pulse is 0.2 and red is 5.4; at fade 0.5 the pulse is 1 and red is 15.
            // The values above 1 give an HDR glow.
            Color color = new Color(3f + 12f * sine, .01f, .01f);
            if (warningMaterial != null)
            {
                if (warningMaterial.HasProperty("_UnlitColor")) warningMaterial.SetColor("_UnlitColor", color);
                if (warningMaterial.HasProperty("_Color")) warningMaterial.SetColor("_Color", color);
            }
            // Light intensity follows the same pulse; the giant's 1200 peak ranges from 240 to
            // 1200 candela.
            foreach (var pair in warningLights) if (pair.Key != null) pair.Key.SetIntensity(pair.Value * sine, LightUnit.Candela);
        }
        /// <summary>
        /// Places a small glowing sphere on a mine. It uses a child named LED, or failing that one
        /// named Light, skipping anything under an Explosion-named branch; otherwise it uses the
        /// mesh surface facing the player's eye point, plus 0.03.
        /// </summary>
        private void WarningLight(Transform mine, bool giant)
        {
            Vector3 toward = (settings.Center + Vector3.up * settings.EyeHeight - mine.position).normalized;
            Transform led = null;
            foreach (Transform t in mine.GetComponentsInChildren<Transform>(true))
            {
                bool insideExplosion = false;
                for (Transform p = t; p != null && p != mine; p = p.parent)
                    if (p.name.IndexOf("Explosion", StringComparison.OrdinalIgnoreCase) >= 0) { insideExplosion = true; break; }
                if (insideExplosion) continue;
                // Mines have no guaranteed bulb object. Prefer a real LED/light,
                // but otherwise fall back to the mesh surface nearest the player.
                if (t.name.IndexOf("LED", StringComparison.OrdinalIgnoreCase) >= 0) { led = t; break; }
                // A child named LED ends the search at once; a Light match is kept only as the
                // first fallback.
                if (led == null && t.name.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0) led = t;
            }
            Vector3 start;
            if (led != null) start = led.position + toward * .03f;
            else
            {
                // Start beyond the mine's actual meshes so the light is visibly on the near side.
                float front = 0f;
                foreach (MeshFilter f in mine.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = f.GetComponent<MeshRenderer>();
                    if (f.sharedMesh == null || renderer == null || !renderer.enabled || !f.gameObject.activeInHierarchy) continue;
                    Bounds b = f.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // front is the farthest mesh corner along the direction to the player, so
                        // the bulb starts just outside the visible surface.
                        front = Mathf.Max(front, Vector3.Dot(f.transform.TransformPoint(corner) - mine.position, toward));
                    }
                }
                start = mine.position + toward * (front + .03f);
            }
            GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere); bulb.name = "Clock.ActivationLED";
            // The collider is disabled as well as destroyed, because destruction is deferred to
            // the end of the frame.
            bulb.GetComponent<Collider>().enabled = false; Destroy(bulb.GetComponent<Collider>());
            bulb.transform.position = start; bulb.transform.localScale = Vector3.one * (giant ? .3f : .07f);
            // Keeping world position and scale on parenting makes the bulb's world size 0.3 or
            // 0.07 whatever the mine's scale.
            bulb.transform.SetParent(mine, true);
            bulb.GetComponent<MeshRenderer>().sharedMaterial = warningMaterial;
            Light glow = bulb.AddComponent<Light>(); glow.type = LightType.Point; glow.color = Color.red; glow.range = giant ? 6f : 1.5f; glow.shadows = LightShadows.None;
            HDAdditionalLightData hd = bulb.AddComponent<HDAdditionalLightData>(); warningLights.Add(new KeyValuePair<HDAdditionalLightData, float>(hd, giant ? 1200f : 60f));
        }
        /// <summary>
        /// Points the mine's up axis at the player's eye point, then applies the prefab's resting
        /// rotation; with no usable direction, only the resting rotation is used.
        /// </summary>
        private void FacePlayer(Transform mine)
        {
            Vector3 toward = settings.Center + Vector3.up * settings.EyeHeight - mine.position;
            Quaternion visual = Quaternion.Euler(Plugin.customMinePrefab.GetComponent<CustomMine>().itemProperties.restingRotation);
            mine.rotation = toward.sqrMagnitude > .001f ? Quaternion.FromToRotation(Vector3.up, toward.normalized) * visual : visual;
        }
        internal static void ResetNetwork() { lastBlasts.Clear(); }
        /// <summary>
        /// Reached from the network and from LateUpdate's deferred path. It exits when out of round
        /// or already blasted for this Start, and ignores a stale blast more than four seconds past
        /// its time unless a matching active sequence exists.
        /// </summary>
        internal static void ApplyBlast(ulong playerId, Settings settings)
        {
            if (!CardPunishments.InRound) return;
            if (lastBlasts.TryGetValue(playerId, out double recorded) && recorded >= settings.Start) return;
            PlayerControllerB player = Tp2Mine.Player(playerId);
            CardEscapeSequence sequence = player != null ? player.GetComponent<CardEscapeSequence>() : null;
            if (Now > settings.Start + settings.Blast + 4d && (sequence == null || !sequence.Active || sequence.settings.Start != settings.Start)) return;
            if (sequence != null && sequence.settings.Start == settings.Start)
            {
                // If the blast arrives before the warning started, the warning starts now, and the
                // blast is deferred while its audio plays.
                if (!sequence.warningStarted) sequence.Warning(Math.Max(0d, sequence.Age - settings.ActivationAt));
                if (sequence.warningAudio != null && sequence.warningAudio.isPlaying) { sequence.pendingBlast = true; return; }
                // Restore(false) keeps the player at the landing point and the current camera, and
                // the mine visuals are hidden before the real explosions spawn.
                sequence.exploded = true; sequence.Restore(false); foreach (GameObject mine in sequence.mines) if (mine != null) mine.SetActive(false);
            }
            // Recorded before spawning effects, so a repeat call with the same Start returns
            // early.
            lastBlasts[playerId] = settings.Start;
            for (int i = 0; i < 9; i++)
            {
                VisualExplosion(settings.Mines[i], i == 8 ? settings.VisualScale : 1f);
                Landmine landmine = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
                Sound(settings.Mines[i], landmine != null ? landmine.mineDetonate : null, i == 8 ? settings.DetonationPitch : 1f);
                // All nine points get the same explosion call; only the giant's visual scale and
                // detonation pitch differ.
                MineDiagnostics.Explosion(settings.Mines[i] + Vector3.up * .2f, false, 5.7f, 6f, 50, 0f, null, false, false);
            }
            Plugin.Log.LogInfo("[Cards Escape] Nine simultaneous normal-radius blasts; giant FX scale=" + settings.VisualScale);
        }
        /// <summary>
        /// Spawns a silent copy of the game's explosion prefab with colliders off, scaled, with
        /// particles following hierarchy scale, and removed after eight seconds.
        /// </summary>
        private static void VisualExplosion(Vector3 point, float scale)
        {
            GameObject prefab = StartOfRound.Instance.explosionPrefab; if (prefab == null) return;
            GameObject fx = Object.Instantiate(prefab, point, Quaternion.identity);
            // Keep the cloud visible, but leave it silent. The native mine sounds supply
            // the detonation cues before the normal radius damage resolves.
            foreach (AudioSource source in fx.GetComponentsInChildren<AudioSource>(true)) { source.Stop(); source.enabled = false; }
            foreach (Collider collider in fx.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            fx.transform.localScale *= scale;
            // Do not scale authored particles again; let them follow the scaled hierarchy.
            foreach (ParticleSystem particle in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                particle.Play(false);
            }
            Object.Destroy(fx, 8f);
        }
        /// <summary>
        /// Plays a one-shot spatial clip from a temporary object that lives for clip length divided
        /// by pitch plus 0.2; a 1.2 s clip at pitch 0.6 lives 2.2 s.
        /// </summary>
        private static void Sound(Vector3 point, AudioClip clip, float pitch = 1f)
        {
            if (clip == null) return;
            var speaker = new GameObject("Clock.MineSound"); speaker.transform.position = point;
            var source = speaker.AddComponent<AudioSource>(); source.spatialBlend = 1f; source.spatialize = false;
            source.minDistance = 2f; source.maxDistance = 40f; source.rolloffMode = AudioRolloffMode.Linear; source.pitch = pitch; source.dopplerLevel = 0f;
            Landmine mine = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
            if (mine != null && mine.mineAudio != null) source.outputAudioMixerGroup = mine.mineAudio.outputAudioMixerGroup;
            source.PlayOneShot(clip); Object.Destroy(speaker, clip.length / pitch + .2f);
        }
        /// <summary>
        /// Runs at most once. Only an interrupted restore moves the player back to Origin (when not
        /// yet arrived) and restores the owner's pitch and camera, and each of those also requires
        /// the round to be in progress.
        /// </summary>
        private void Restore(bool interrupted)
        {
            if (restored || !initialized || player == null) return; restored = true; RestoreCollisions();
            player.disableMoveInput = oldMove; player.disableInteract = oldInteract; player.inSpecialInteractAnimation = oldSpecial;
            if (!player.isPlayerDead) {
                if (interrupted && !arrived && CardPunishments.InRound) { player.transform.position = settings.Origin; player.serverPlayerPosition = settings.Origin; player.isInsideFactory = oldInside; player.isInHangarShipRoom = oldShip; player.isInElevator = oldElevator; }
                if (interrupted && player.IsOwner && CardPunishments.InRound) { Pitch.SetValue(player, oldPitch); OldPitch.SetValue(player, oldOldPitch); player.gameplayCamera.transform.localRotation = cameraRotation; }
                player.transform.rotation = bodyRotation;
                player.fallValue = player.fallValueUncapped = 0f;
            }
        }
        /// <summary>
        /// After a blast this Restore(true) returns at once, because restored is already set.
        /// </summary>
        private void OnDestroy() { Restore(true); if (effects != null) Object.Destroy(effects); if (warningMaterial != null) Object.Destroy(warningMaterial); }
    }
}
