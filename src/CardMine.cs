/*
 * Runs the card offer for one mine variant. On the host, Begin places the offer in front of the
 * activator, deals a deck and sends the offer to clients. Every peer's Tick then flies the mine to
 * the offer on the server clock, lays out four cards on arrival and lets the activator look at a
 * card and pick it. The choice goes to the host, which decides whether a Ziro first shows as a
 * false Rysu, times the reveal, the reward or punishment and the end, and broadcasts each step.
 * Walking too far away starts an escape sequence, and Thwomp and escape-blast messages share the
 * same channel.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

namespace LorsaLio
{
    /// <summary>
    /// Variant 13: the mine rises, approaches its activator and offers four face-down cards. The
    /// host deals, decides and times every step; every peer shows the same offer from the host's
    /// messages on the shared server clock.
    /// </summary>
    internal static class CardMine
    {
        /// <summary>
        /// Named message channel shared by all eleven message kinds listed at Receive.
        /// </summary>
        private const string Channel = "galrorex.landmines.cards.v1";
        private const int CardVariant = 13;
        /// <summary>Card faces: 0 Ziro kills, 1 scrap, 2 heal, 3 praise.</summary>
        private const int Ziro = 0, Scrap = 1, Heal = 2, Praise = 3;
        /// <summary>
        /// Indexed by face value, for labels and logs.
        /// </summary>
        private static readonly string[] Faces = { "Ziro", "Scrap", "Heal", "Praise" };

        /// <summary>
        /// One offer per mine, keyed by MineId in offers. The fields up to Speed travel in the
        /// kind-0 message; the rest are local view state.
        /// </summary>
        private sealed class Offer
        {
            internal ulong MineId, PlayerId;
            /// <summary>
            /// From is the mine's starting position, Point the centre of the card row, and Toward
            /// the horizontal direction from the offer back toward the player.
            /// </summary>
            internal Vector3 From, Point, Toward;
            internal double Start;
            internal float Speed;
            internal CustomMine Mine;
            internal GameObject Root;
            internal readonly GameObject[] Cards = new GameObject[4];
            internal readonly TextMeshPro[] Labels = new TextMeshPro[4];
            internal readonly Material[] Materials = new Material[4];
            /// <summary>
            /// Hidden stops the flight and the drawing once the escape sequence asks for it.
            /// Escaping switches Tick to following that sequence.
            /// </summary>
            internal bool Shown, Hidden, Escaping, BurnPlayed, ZiroPlayed;
            /// <summary>
            /// Looked is the raised card or -1, Chosen is the picked index or -1 until a reveal,
            /// and Face is the picked card's face.
            /// </summary>
            internal int Looked = -1, Chosen = -1, Face;
            internal double BurnAt, ZiroAt;
            // Host only.
            internal int[] Deck;
            /// <summary>
            /// Server times for the host's timeline, set when the cards are shown and by Choose.
            /// </summary>
            internal double ShownAt, RewardAt, PunishAt, EndAt;
            internal bool Rewarded, Punished;

            internal Vector3 Hover => Point + Vector3.up * 0.45f;
            /// <summary>
            /// Directly above the starting point at hover height; this is the corner between the
            /// two legs of the flight.
            /// </summary>
            internal Vector3 Rise => new Vector3(From.x, Hover.y, From.z);
            /// <summary>The mine flies straight up to hover height, then straight to the offer.</summary>
            internal double Arrival => Start + (Vector3.Distance(From, Rise) + Vector3.Distance(Rise, Hover)) / Speed;
        }

        /// <summary>
        /// Takes the writer by ref because FastBufferWriter is a struct, so writes made in the
        /// lambda advance the writer that Broadcast then sends.
        /// </summary>
        private delegate void Fill(ref FastBufferWriter writer);

        /// <summary>
        /// Offers by mine network id. Begin refuses a second offer for the same mine or for the
        /// same player.
        /// </summary>
        private static readonly Dictionary<ulong, Offer> offers = new Dictionary<ulong, Offer>();
        /// <summary>
        /// Snapshot of offers used by Tick, because End and Close remove entries while the loop
        /// runs and a dictionary cannot change during its own enumeration.
        /// </summary>
        private static readonly List<Offer> pass = new List<Offer>();
        private static NetworkManager manager;
        /// <summary>
        /// The Interact state from the previous Tick, used to detect a fresh press.
        /// </summary>
        private static bool interactHeld;
        private static double Now => manager.ServerTime.Time;

        /// <summary>
        /// Called every frame on every peer. Follows the session, reads Interact, then advances
        /// each offer.
        /// </summary>
        internal static void Tick()
        {
            NetworkManager current = NetworkManager.Singleton;
            if (current != null && !current.IsListening) current = null;
            // On a session change, all offers are dropped and the escape networking is reset; then
            // the handler moves to the new manager.
            if (manager != current)
            {
                if (manager != null && manager.CustomMessagingManager != null)
                    manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
                foreach (Offer old in offers.Values) DestroyVisuals(old);
                offers.Clear();
                CardEscapeSequence.ResetNetwork();
                manager = current;
                if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            }
            if (manager == null) return;

            // Interact is read as DisarmHold reads it; a choice needs a fresh press.
            bool held = InputSystem.actions?.FindAction("Interact", false)?.IsPressed() == true;
            bool press = held && !interactHeld;
            // Updated before the early return below, so a key already held when an offer appears
            // does not count as a press.
            interactHeld = held;
            if (offers.Count == 0) return;

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            pass.Clear(); pass.AddRange(offers.Values);
            foreach (Offer o in pass)
            {
                // The player may be null when gone; each branch below checks for that before using
                // it.
                PlayerControllerB player = Tp2Mine.Player(o.PlayerId);
                Approach(o);
                if (o.Escaping)
                {
                    CardEscapeSequence sequence = player != null ? player.GetComponent<CardEscapeSequence>() : null;
                    if (sequence != null && sequence.HideOffer) Hide(o);
                    // The host ends the offer once the player no longer carries the sequence
                    // component, or once the player is gone.
                    if (manager.IsServer && sequence == null) End(o, "escape finished");
                    continue;
                }
                // After a choice, only the reveal and the host's timeline run; looking and the
                // distance checks stop.
                if (o.Chosen >= 0) { ShowReveal(o); if (manager.IsServer) HostTimeline(o, player); continue; }
                if (!o.Shown) continue;
                if (local != null && local == player) Look(o, local, press);
                if (!manager.IsServer) continue;
                // The remaining checks belong to the host. A finished round or a dead player ends
                // the offer, and a CardTimeout of 0 or less turns the timeout off.
                if (!CardPunishments.InRound || player == null || player.isPlayerDead) { End(o, "round ended or player gone"); continue; }
                if (Plugin.CardTimeout.Value > 0f && Now >= o.ShownAt + Plugin.CardTimeout.Value) { End(o, "choice timed out"); continue; }
                // Distance is measured on the horizontal plane from the card row. A
                // CardEscapeDistance of 0 or less turns escaping off.
                Vector3 away = player.transform.position - o.Point; away.y = 0f;
                if (Plugin.CardEscapeDistance.Value > 0f && away.magnitude > Plugin.CardEscapeDistance.Value) Escape(o, player);
            }
        }

        /// <summary>
        /// Host entry from LandminePatch for a variant-13 mine with an activator; once per mine.
        /// </summary>
        internal static void Begin(CustomMine mine, PlayerControllerB activator)
        {
            // Tick runs first so manager reflects the current session before the host check.
            Tick();
            if (manager == null || !manager.IsServer || mine == null || activator == null || activator.isPlayerDead
                || mine.Variant != CardVariant || offers.ContainsKey(mine.NetworkObjectId)) return;
            foreach (Offer other in offers.Values)
                if (other.PlayerId == activator.actualClientId) { Plugin.Log.LogWarning("[Cards] Player already has an offer; mine ignored."); return; }

            // The offer stands 1.6 m in front of the player (closer before a wall), 1.3 m above
            // the floor, so the escape sequence finds landings under it.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 feet = activator.transform.position, forward = activator.transform.forward; forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            float ahead = 1.6f;
            // Probes forward at card height for up to 1.9 m. For example, a wall hit at 1.2 m
            // gives ahead = max(0.6, 0.9) = 0.9.
            if (Physics.Raycast(feet + Vector3.up * 1.3f, forward, out RaycastHit wall, ahead + 0.3f, mask, QueryTriggerInteraction.Ignore))
                ahead = Mathf.Max(0.6f, wall.distance - 0.3f);
            Vector3 point = feet + forward * ahead + Vector3.up * 1.3f;
            // Resets the height from the floor found within 3 m below, so on a slope or a step the
            // cards stay 1.3 m above it.
            if (Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out RaycastHit floor, 3f, mask, QueryTriggerInteraction.Ignore))
                point.y = floor.point.y + 1.3f;

            // Toward is the reverse of the player's facing, so the cards face the activator; Start
            // is the shared clock's current time.
            var o = new Offer
            {
                MineId = mine.NetworkObjectId, PlayerId = activator.actualClientId, From = mine.transform.position,
                Point = point, Toward = -forward, Start = Now, Speed = Plugin.CardSpeed.Value
            };
            // One Ziro and three good cards in shuffled order, or four Ziro for testing.
            int[] order = CardDeck.Shuffle(n => Random.Range(0, n));
            o.Deck = new int[4];
            for (int i = 0; i < 4; i++) o.Deck[i] = Plugin.CardAllZiro.Value ? Ziro : order[i];
            // The host opens the offer locally, then sends its fields as kind 0 in the order that
            // case 0 of Receive reads them.
            Open(o);
            Broadcast(0, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(o.MineId); w.WriteValueSafe(o.PlayerId); w.WriteValueSafe(o.From); w.WriteValueSafe(o.Point);
                w.WriteValueSafe(o.Toward); w.WriteValueSafe(o.Start); w.WriteValueSafe(o.Speed);
            });
            Plugin.Log.LogInfo($"[Cards] Offer mine={o.MineId}, player={o.PlayerId}, point={o.Point}, cards={string.Join(",", System.Array.ConvertAll(o.Deck, d => Faces[d]))}.");
        }

        /// <summary>
        /// Host only. Relays a Thwomp drop to clients as kind 7 and locks it locally with the same
        /// seed and ground point.
        /// </summary>
        internal static void SendThwompDrop(int seed, Vector3 ground)
        {
            if (manager == null || !manager.IsServer) return;
            Broadcast(7, (ref FastBufferWriter w) => { w.WriteValueSafe(seed); w.WriteValueSafe(ground); });
            CardThwomp.LockDrop(seed, ground);
        }

        internal static void SendThwompImpact(int seed, Vector3 ground, Quaternion rotation, float radius)
        {
            if (manager == null || !manager.IsServer || StartOfRound.Instance == null) return;
            // The block rests on the ground point; every living player within the crush radius
            // of it is a victim. The block turns only about the vertical axis, so the rotation
            // does not change that sphere.
            var victims = new List<ulong>();
            // Example: a radius of 2 catches a player 1.5 m from the ground point but not one 2.5
            // m away. Dead and uncontrolled players are skipped.
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.isPlayerControlled && !player.isPlayerDead && Vector3.Distance(player.transform.position, ground) <= radius)
                    victims.Add(player.actualClientId);
            ulong[] ids = victims.ToArray();
            // Sent as kind 8 with the victim count first; clients read at most 64 ids.
            Broadcast(8, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(seed); w.WriteValueSafe(ground); w.WriteValueSafe(ids.Length);
                foreach (ulong id in ids) w.WriteValueSafe(id);
            });
            CardThwomp.ApplyImpact(seed, ground, ids);
        }

        /// <summary>
        /// Host only. Kind 9 carries the player and the escape settings written by Settings.Write;
        /// the blast is then applied locally.
        /// </summary>
        internal static void SendEscapeBlast(ulong playerId, CardEscapeSequence.Settings settings)
        {
            if (manager == null || !manager.IsServer) return;
            Broadcast(9, (ref FastBufferWriter w) => { w.WriteValueSafe(playerId); settings.Write(ref w); });
            CardEscapeSequence.ApplyBlast(playerId, settings);
        }

        // ---------------------------------------------------------------- every peer: showing

        private static void Open(Offer o)
        {
            // Shared by host and clients. Registers the offer, takes hold of the mine and builds
            // the card row, which stays hidden.
            offers[o.MineId] = o;
            // The mine may not be found among spawned objects here; the offer then moves nothing
            // and only shows the cards.
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(o.MineId, out NetworkObject obj)) o.Mine = obj.GetComponent<CustomMine>();
            if (o.Mine != null)
            {
                // Takes the mine out of its own update, arming and grabbing so it can be flown.
                o.Mine.BeginAbduction();
                // Colliders are turned off so the flying mine does not collide with anything.
                foreach (Collider c in o.Mine.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            }
            o.Root = new GameObject("Cards.Offer");
            o.Root.transform.position = o.Point;
            // Right is horizontal and runs across the player's view. The cards sit at -0.63,
            // -0.21, 0.21 and 0.63 m along it, 0.42 m apart.
            Vector3 right = Vector3.Cross(Vector3.up, o.Toward);
            Quaternion facing = Quaternion.LookRotation(-o.Toward);
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
            for (int i = 0; i < 4; i++)
            {
                GameObject card = GameObject.CreatePrimitive(PrimitiveType.Cube);
                card.name = "Cards.Card" + i;
                // The cards are only visual, so their colliders are removed.
                Object.Destroy(card.GetComponent<Collider>());
                card.transform.SetParent(o.Root.transform, false);
                card.transform.SetPositionAndRotation(o.Point + right * ((i - 1.5f) * 0.42f), facing);
                card.transform.localScale = new Vector3(0.3f, 0.45f, 0.015f);
                o.Materials[i] = new Material(shader);
                card.GetComponent<Renderer>().sharedMaterial = o.Materials[i];
                Paint(o, i, new Color(0.18f, 0.05f, 0.3f));
                var label = new GameObject("Label");
                label.transform.SetParent(o.Root.transform, false);
                // The label sits 0.02 m in front of the card, toward the player. It is then
                // reparented with its world pose kept, so it stays in place while following the
                // card.
                label.transform.SetPositionAndRotation(card.transform.position + o.Toward * 0.02f, facing);
                label.transform.SetParent(card.transform, true);
                TextMeshPro text = label.AddComponent<TextMeshPro>();
                // Borrows the HUD's control-tip font when one is present; otherwise TextMeshPro
                // keeps its default font.
                if (HUDManager.Instance != null && HUDManager.Instance.controlTipLines != null && HUDManager.Instance.controlTipLines.Length > 0) text.font = HUDManager.Instance.controlTipLines[0].font;
                text.fontSize = 1.2f;
                text.alignment = TextAlignmentOptions.Center;
                text.color = Color.white;
                text.text = "?";
                o.Labels[i] = text;
                o.Cards[i] = card;
            }
            // Stays hidden until Approach reaches the arrival time.
            o.Root.SetActive(false);
        }

        private static void Paint(Offer o, int i, Color color)
        {
            // The colour is set both as the generic colour and as HDRP's _UnlitColor, so either
            // shader shows it.
            Material m = o.Materials[i];
            if (m == null) return;
            m.color = color;
            if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", color);
        }

        /// <summary>Flies the mine along the shared path and lays out the cards on arrival.</summary>
        private static void Approach(Offer o)
        {
            if (o.Hidden) return;
            // The distance along the path comes from the elapsed shared time. The first rise
            // metres go straight up and the rest go across. Example: rise 1.75, Speed 2 and 1.2 s
            // elapsed give 2.4 m, which is 0.65 m along the second leg.
            float travelled = (float)System.Math.Max(0d, Now - o.Start) * o.Speed, rise = Vector3.Distance(o.From, o.Rise);
            Vector3 at = travelled < rise ? Vector3.MoveTowards(o.From, o.Rise, travelled) : Vector3.MoveTowards(o.Rise, o.Hover, travelled - rise);
            if (o.Mine != null) o.Mine.transform.position = at;
            // The cards appear once, at Arrival on this peer's reading of the server clock;
            // ShownAt starts the host's timeout.
            if (o.Shown || Now < o.Arrival) return;
            o.Shown = true;
            o.ShownAt = Now;
            o.Root.SetActive(true);
            CardAudio.Play("page-flip", o.Point);
            if (manager.IsServer) Plugin.Log.LogInfo($"[Cards] Four cards offered to player={o.PlayerId}.");
        }

        /// <summary>The activator's view: the card nearest the camera's aim is raised; Interact takes it.</summary>
        private static void Look(Offer o, PlayerControllerB player, bool press)
        {
            Transform eye = player.gameplayCamera.transform;
            // Only cards within 12 degrees of the camera's forward direction can be looked at, and
            // the nearest by angle wins.
            int looked = -1; float best = 12f;
            for (int i = 0; i < 4; i++)
            {
                float angle = Vector3.Angle(eye.forward, o.Cards[i].transform.position - eye.position);
                if (angle < best) { best = angle; looked = i; }
            }
            if (looked != o.Looked)
            {
                // The sound plays when the gaze moves onto a card, not when it leaves all of them.
                if (looked >= 0) CardAudio.Play("selection", o.Point, true);
                // Rescales every card so that only the looked-at one is 1.12 times its base size.
                for (int i = 0; i < 4; i++) o.Cards[i].transform.localScale = new Vector3(0.3f, 0.45f, 0.015f) * (i == looked ? 1.12f : 1f);
                o.Looked = looked;
            }
            // A choice needs a fresh press on a looked-at card, by a living player who is neither
            // typing in chat nor using the terminal.
            if (!press || looked < 0 || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu) return;
            if (manager.IsServer) { Choose(o, looked); return; }
            // Clients send kind 1 with the mine id and the card index; the host checks that the
            // sender owns the offer before choosing.
            var writer = new FastBufferWriter(16, Allocator.Temp);
            try
            {
                byte kind = 1; writer.WriteValueSafe(kind); writer.WriteValueSafe(o.MineId); writer.WriteValueSafe(looked);
                manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            finally { writer.Dispose(); }
        }

        private static void Reveal(Offer o, int index, int face, bool feint, double burnAt, double ziroAt)
        {
            // Ignores a second reveal and out-of-range indexes, so a repeated message changes
            // nothing.
            if (o.Chosen >= 0 || index < 0 || index > 3) return;
            o.Chosen = index; o.Face = face; o.BurnAt = burnAt; o.ZiroAt = ziroAt;
            for (int i = 0; i < 4; i++) if (i != index) o.Cards[i].SetActive(false);
            CardAudio.Play("confirm", o.Point);
            // Good cards and a false Rysu play the success sound at once; a plain Ziro does not.
            if (face != Ziro || feint) CardAudio.Play("correct", o.Point);
        }

        /// <summary>
        /// A good card shows its gift; Ziro shows at once, or first as Rysu that burns away.
        /// </summary>
        private static void ShowReveal(Offer o)
        {
            // Runs every frame after a choice and is driven by the times set in Choose.
            if (o.Hidden) return;
            TextMeshPro label = o.Labels[o.Chosen];
            if (o.Face != Ziro) { label.text = "Rysu\n" + Faces[o.Face]; Paint(o, o.Chosen, new Color(0.9f, 0.75f, 0.2f)); return; }
            double now = Now;
            if (now < o.ZiroAt)
            {
                label.text = "Rysu";
                // The burn fraction runs from 0 at BurnAt to 1 at ZiroAt. Example: BurnAt 101,
                // ZiroAt 102.4 and now 101.7 give 0.5. The 0.01 floor keeps the division finite.
                float burnt = now < o.BurnAt ? 0f : (float)((now - o.BurnAt) / System.Math.Max(0.01d, o.ZiroAt - o.BurnAt));
                Paint(o, o.Chosen, Color.Lerp(new Color(0.9f, 0.75f, 0.2f), Color.black, burnt));
                if (now >= o.BurnAt && !o.BurnPlayed) { o.BurnPlayed = true; CardAudio.Play("burn", o.Point); }
                return;
            }
            // From ZiroAt on, the card shows Ziro. Without a feint, BurnAt and ZiroAt both equal
            // the reveal time, so Ziro shows here at once.
            label.text = "Ziro";
            label.color = Color.red;
            Paint(o, o.Chosen, new Color(0.25f, 0f, 0f));
            // The Ziro sounds play only once.
            if (o.ZiroPlayed) return;
            o.ZiroPlayed = true;
            CardAudio.Play("darkenergy", o.Point);
            CardAudio.Play("demonlaugh", o.Point);
        }

        private static void Hide(Offer o)
        {
            // Turns off the card row and the mine's renderers without removing the offer from
            // offers.
            if (o.Hidden) return;
            o.Hidden = true;
            if (o.Root != null) o.Root.SetActive(false);
            if (o.Mine != null)
                foreach (Renderer r in o.Mine.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
        }

        private static void DestroyVisuals(Offer o)
        {
            if (o.Root != null) Object.Destroy(o.Root);
            foreach (Material m in o.Materials) if (m != null) Object.Destroy(m);
        }

        private static void Close(Offer o)
        {
            // Removes the offer for good on this peer; the mine object itself is cleaned up only
            // by End on the host.
            Hide(o);
            DestroyVisuals(o);
            offers.Remove(o.MineId);
        }

        private static void BeginEscape(Offer o, PlayerControllerB player, CardEscapeSequence.Settings settings)
        {
            // Marks the offer so Tick follows the escape sequence instead. Without a player, the
            // sequence is not started and the host's Tick ends the offer.
            o.Escaping = true;
            if (player != null) CardEscapeSequence.Begin(player, settings);
        }

        private static void ApplyReward(ulong playerId, int face, int amount)
        {
            PlayerControllerB player = Tp2Mine.Player(playerId);
            // Acts only on the peer that owns the player, although host and clients both make the
            // call. Example: a heal of 30 at health 85 gives min(100, 115) = 100.
            if (player == null || !player.IsOwner || player.isPlayerDead) return;
            if (face == Heal)
            {
                player.health = Mathf.Min(100, player.health + amount);
                if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(player.health, false);
                Plugin.Log.LogInfo($"[Cards] Healed player={playerId} by {amount} to {player.health}.");
            }
            if (face == Praise && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Rysu", "Well chosen! The cards admire your nerve.", false, false, "LC_Tip1");
        }

        // ---------------------------------------------------------------- host: deciding

        private static void Choose(Offer o, int index)
        {
            // Host only. Ignores repeats, choices made during an escape or before the cards are
            // shown, and bad indexes from client messages.
            if (o.Chosen >= 0 || o.Escaping || !o.Shown || index < 0 || index > 3) return;
            int face = o.Deck[index];
            // A Ziro becomes a false Rysu with a chance of CardFeintChance percent.
            bool feint = face == Ziro && Random.Range(0f, 100f) < Plugin.CardFeintChance.Value;
            double reveal = Now;
            // A false Rysu shows for a second, then burns for the length of the burn sound.
            double burnAt = feint ? reveal + 1d : reveal;
            // Example with a feint: a reveal at 100 and a 1.4 s burn sound give burnAt 101, ziroAt
            // 102.4, punishment at 103.6 and end at 104.1. A good card rewards at 100.6 and ends
            // at 102.5. The burn length defaults to 1 s and is clamped to 0.5 to 2.
            double ziroAt = feint ? burnAt + Mathf.Clamp(CardAudio.Length("burn", 1f), 0.5f, 2f) : burnAt;
            if (face == Ziro) { o.PunishAt = ziroAt + 1.2d; o.EndAt = o.PunishAt + 0.5d; }
            else { o.RewardAt = reveal + 0.6d; o.EndAt = reveal + 2.5d; }
            // Shows the reveal locally first, then sends kind 2 with the same times so clients
            // draw the same sequence.
            Reveal(o, index, face, feint, burnAt, ziroAt);
            Broadcast(2, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(o.MineId); w.WriteValueSafe(index); w.WriteValueSafe(face); w.WriteValueSafe(feint);
                w.WriteValueSafe(burnAt); w.WriteValueSafe(ziroAt);
            });
            Plugin.Log.LogInfo($"[Cards] Player={o.PlayerId} chose card {index}: {Faces[face]}{(feint ? " (false Rysu)" : "")}.");
        }

        private static void HostTimeline(Offer o, PlayerControllerB player)
        {
            double now = Now;
            // Flags make the reward and the punishment fire once each; the end follows at EndAt
            // either way.
            if (o.Face != Ziro && !o.Rewarded && now >= o.RewardAt) { o.Rewarded = true; Reward(o, player); }
            if (o.Face == Ziro && !o.Punished && now >= o.PunishAt) { o.Punished = true; Punish(o, player); }
            if (now >= o.EndAt) End(o, "card resolved");
        }

        private static void Reward(Offer o, PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead) return;
            if (o.Face == Scrap)
            {
                // Scrap spawns 0.8 m in front of the player, toward the offer, through a coroutine
                // on ThrowRunner because spawning waits a frame.
                ThrowRunner.Instance.StartCoroutine(SpawnScrap(player.transform.position - o.Toward * 0.8f));
                return;
            }
            int face = o.Face, amount = Plugin.CardHeal.Value;
            ulong id = o.PlayerId;
            // Heal and praise go to clients as kind 4 and are applied here too; ApplyReward acts
            // only where the player is owned.
            Broadcast(4, (ref FastBufferWriter w) => { w.WriteValueSafe(id); w.WriteValueSafe(face); w.WriteValueSafe(amount); });
            ApplyReward(id, face, amount);
        }

        /// <summary>Spawns one random scrap item worth Cards.ScrapValue, as Tp2Mine spawns its reward.</summary>
        private static IEnumerator SpawnScrap(Vector3 position)
        {
            // Candidates are scrap items whose prefab is networked and grabbable and is not a
            // custom mine.
            var choices = new List<Item>();
            foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
                if (item != null && item.isScrap && item.spawnPrefab != null && item.spawnPrefab.GetComponent<NetworkObject>() != null
                    && item.spawnPrefab.GetComponent<GrabbableObject>() != null && item.spawnPrefab.GetComponent<CustomMine>() == null) choices.Add(item);
            if (choices.Count == 0) { Plugin.Log.LogWarning("[Cards] No scrap prefab for the reward."); yield break; }
            Item selected = choices[Random.Range(0, choices.Count)];
            GameObject clone = Object.Instantiate(selected.spawnPrefab, position + Vector3.up * 0.2f, Quaternion.Euler(selected.restingRotation), RoundManager.Instance.spawnedScrapContainer);
            NetworkObject network = clone.GetComponent<NetworkObject>();
            network.Spawn(false);
            // Waits one frame after spawning before setting the value.
            yield return null;
            int value = Plugin.CardScrap.Value;
            GrabbableObject scrap = clone.GetComponent<GrabbableObject>();
            scrap.SetScrapValue(value);
            scrap.FallToGround();
            // The level total grows by the reward; clients add it too when the kind-10 message
            // finds the object.
            RoundManager.Instance.totalScrapValueInLevel += value;
            ulong id = network.NetworkObjectId;
            Broadcast(10, (ref FastBufferWriter w) => { w.WriteValueSafe(id); w.WriteValueSafe(value); });
            Plugin.Log.LogInfo($"[Cards] Scrap reward={selected.itemName}, value={value}, network={id}.");
        }

        private static IEnumerator ScrapValue(ulong id, int value)
        {
            // The value can arrive before the object spawns here; polls for up to 5 s.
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

        private static void Punish(Offer o, PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead) return;
            // 0 picks among 2-6; 1 is passed on and CardPunishments treats it as 3.
            int kind = Plugin.CardPunishmentMode.Value == 0 ? Random.Range(2, 7) : Plugin.CardPunishmentMode.Value;
            int seed = Random.Range(1, int.MaxValue);
            ulong target = o.PlayerId;
            Vector3 point = player.transform.position;
            bool indoors = player.isInsideFactory;
            float launch = Plugin.CardLaunchHeight.Value;
            CardThwomp.Settings thwomp = CardThwomp.Settings.Current;
            // Kind 3 carries the target, kind, seed, position, indoor flag, launch height and
            // Thwomp settings, so every peer runs the same punishment.
            Broadcast(3, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(target); w.WriteValueSafe(kind); w.WriteValueSafe(seed); w.WriteValueSafe(point);
                w.WriteValueSafe(indoors); w.WriteValueSafe(launch); thwomp.Write(ref w);
            });
            CardPunishments.Begin(target, kind, seed, point, indoors, launch, thwomp);
        }

        /// <summary>
        /// Walking away from an unanswered offer: the escape sequence, or a plain Ziro punishment
        /// when no landing for it is found.
        /// </summary>
        private static void Escape(Offer o, PlayerControllerB player)
        {
            // The escape settings are computed only on the host and then sent, so every peer plays
            // the same landings.
            if (!CardEscapeSequence.Prepare(player, o.Point, player.isInsideFactory, player.isInHangarShipRoom, out CardEscapeSequence.Settings s))
            {
                Plugin.Log.LogWarning("[Cards] Escape: no landing near the offer; forced Ziro.");
                Punish(o, player);
                End(o, "forced Ziro");
                return;
            }
            ulong mine = o.MineId, id = o.PlayerId;
            Broadcast(6, (ref FastBufferWriter w) => { w.WriteValueSafe(mine); w.WriteValueSafe(id); s.Write(ref w); });
            BeginEscape(o, player, s);
            Plugin.Log.LogInfo($"[Cards] Player={id} walked away from the offer; escape sequence started.");
        }

        private static void End(Offer o, string reason)
        {
            ulong mine = o.MineId;
            // Clients close their copy on kind 5. The host closes its own copy and then cleans up
            // the mine if it is still spawned.
            Broadcast(5, (ref FastBufferWriter w) => w.WriteValueSafe(mine));
            Close(o);
            if (o.Mine != null && o.Mine.IsSpawned) o.Mine.Cleanup();
            Plugin.Log.LogInfo($"[Cards] Offer mine={mine} ended: {reason}.");
        }

        // ---------------------------------------------------------------- messages

        /// <summary>Sends to every client but the host, which has already acted itself.</summary>
        private static void Broadcast(byte kind, Fill fill)
        {
            // Clients never broadcast. The writer is built once and sent to each client in turn.
            if (manager == null || !manager.IsServer) return;
            var writer = new FastBufferWriter(512, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(kind);
                fill(ref writer);
                foreach (ulong client in manager.ConnectedClientsIds)
                    if (client != manager.LocalClientId)
                        manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
            }
            finally { writer.Dispose(); }
        }

        /// <summary>
        /// Kinds: 0 offer, 1 choice (client to host), 2 reveal, 3 punishment, 4 heal/praise,
        /// 5 end, 6 escape, 7 Thwomp drop, 8 Thwomp impact, 9 escape blast, 10 scrap value.
        /// </summary>
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte kind);
            if (manager.IsServer)
            {
                if (kind != 1) return;
                reader.ReadValueSafe(out ulong mine); reader.ReadValueSafe(out int index);
                // A choice counts only when it comes from the client whose offer it is.
                if (offers.TryGetValue(mine, out Offer chosen) && chosen.PlayerId == sender) Choose(chosen, index);
                return;
            }
            // Clients take messages only from the host.
            if (sender != NetworkManager.ServerClientId) return;
            switch (kind)
            {
                case 0:
                {
                    var o = new Offer();
                    reader.ReadValueSafe(out o.MineId); reader.ReadValueSafe(out o.PlayerId); reader.ReadValueSafe(out o.From); reader.ReadValueSafe(out o.Point);
                    reader.ReadValueSafe(out o.Toward); reader.ReadValueSafe(out o.Start); reader.ReadValueSafe(out o.Speed);
                    // A repeated offer for a mine that is already known is ignored.
                    if (!offers.ContainsKey(o.MineId)) Open(o);
                    break;
                }
                case 2:
                {
                    reader.ReadValueSafe(out ulong mine); reader.ReadValueSafe(out int index); reader.ReadValueSafe(out int face); reader.ReadValueSafe(out bool feint);
                    reader.ReadValueSafe(out double burnAt); reader.ReadValueSafe(out double ziroAt);
                    if (offers.TryGetValue(mine, out Offer o)) Reveal(o, index, face, feint, burnAt, ziroAt);
                    break;
                }
                case 3:
                {
                    reader.ReadValueSafe(out ulong target); reader.ReadValueSafe(out int punishment); reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out Vector3 point);
                    reader.ReadValueSafe(out bool indoors); reader.ReadValueSafe(out float launch);
                    CardPunishments.Begin(target, punishment, seed, point, indoors, launch, CardThwomp.Settings.Read(ref reader));
                    break;
                }
                case 4:
                {
                    reader.ReadValueSafe(out ulong player); reader.ReadValueSafe(out int face); reader.ReadValueSafe(out int amount);
                    ApplyReward(player, face, amount);
                    break;
                }
                case 5:
                {
                    reader.ReadValueSafe(out ulong mine);
                    if (offers.TryGetValue(mine, out Offer o)) Close(o);
                    break;
                }
                case 6:
                {
                    reader.ReadValueSafe(out ulong mine); reader.ReadValueSafe(out ulong player);
                    CardEscapeSequence.Settings s = CardEscapeSequence.Settings.Read(ref reader);
                    if (offers.TryGetValue(mine, out Offer o)) BeginEscape(o, Tp2Mine.Player(player), s);
                    break;
                }
                case 7:
                {
                    reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out Vector3 ground);
                    CardThwomp.LockDrop(seed, ground);
                    break;
                }
                case 8:
                {
                    reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out Vector3 ground); reader.ReadValueSafe(out int count);
                    // The victim count is clamped to 0 to 64 before the array is made.
                    var victims = new ulong[Mathf.Clamp(count, 0, 64)];
                    for (int i = 0; i < victims.Length; i++) reader.ReadValueSafe(out victims[i]);
                    CardThwomp.ApplyImpact(seed, ground, victims);
                    break;
                }
                case 9:
                {
                    reader.ReadValueSafe(out ulong player);
                    CardEscapeSequence.ApplyBlast(player, CardEscapeSequence.Settings.Read(ref reader));
                    break;
                }
                case 10:
                {
                    reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out int value);
                    // The scrap can spawn on this peer after its value arrives, so a coroutine
                    // waits for it.
                    ThrowRunner.Instance.StartCoroutine(ScrapValue(id, value));
                    break;
                }
            }
        }
    }
}
