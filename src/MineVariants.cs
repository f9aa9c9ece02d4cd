/*
 * Assigns each spawned CustomMine a variant index, chosen by a weighted random roll on the server
 * and fetched by clients over one named custom message channel. A client whose mine has no variant
 * yet sends the mine's network object id to the server, at most once per second per mine. The
 * server picks a variant for that mine if needed and replies to that client with the id, the
 * variant byte and the mine's quiet flag. A reply for a mine not yet spawned locally is held in
 * Received and Quiet until a later UpdateMine call finds it. Registration and both buffers belong
 * to one NetworkManager and are cleared when it changes or stops listening.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using LorsaLio.Behaviours;

namespace LorsaLio
{
    internal static class MineVariants
    {
        private const string Channel = "galrorex.landmines.variants.v2";
        private static NetworkManager manager;
        /// <summary>
        /// Ids of buffered replies whose quiet flag was true; read and removed together with the
        /// matching Received entry.
        /// </summary>
        private static readonly HashSet<ulong> Quiet = new HashSet<ulong>();
        /// <summary>
        /// Variant bytes from the server for mines that were not in the local spawn table when the
        /// reply arrived, keyed by network object id.
        /// </summary>
        private static readonly Dictionary<ulong, byte> Received = new Dictionary<ulong, byte>();
        /// <summary>
        /// The array index is the variant byte sent over the wire, and UpdateMine indexes
        /// Plugin.VariantWeights with the same index, so the order of Names, Descriptions,
        /// Multipliers and the weights must line up.
        /// </summary>
        internal static readonly string[] Names =
        {
            "FakeLandMine", "Normal LandMine", "SuperLandMine", "DemonCoreLandMine",
            "ChompCallLandMine", "TpLandMine", "AnvilLandMine", "MimicLandMine",
            "LandMineBloom", "RescueLandMine", "AbductionMine", "BeeLandMine",
            "LeviathanLandMine", "CardLandMine", "AmbushLandMine"
        };
        internal static readonly string[] Descriptions =
        {
            "Fake: visual explosion only; no damage.",
            "Normal: vanilla explosion damage and radius.",
            "Super: three times normal explosion damage and radius.",
            "Demon Core: blue radiation, ignores walls; run out of range.",
            "Chomp Call: flashes and spawns an Eyeless Dog instead of dealing explosion damage.",
            "Teleport: sends the activator to a random indoor or outdoor location.",
            "Anvil: drops a lethal cash register on the activator after a delay.",
            "Mimic: disguises itself as valuable scrap; pickup reveals and detonates it.",
            "Bloom: kills the activator in a spore cloud and spawns a Cadaver Bloom.",
            "Rescue: returns the player to the ship, restores health and stamina, keeps inventory and drops reward scrap.",
            "Abduction: carries the player to a distant solid landing, temporarily crossing obstacles.",
            "Bee: covers the activator with a hive and releases slower pursuing bees; the hive drops after the timer.",
            "Leviathan: one native Earth Leviathan emergence, including interiors when enabled; ordinary explosion if unavailable.",
            "Cards: choose one of four cards; one kills, three offer small rewards or praise.",
            "Ambush: outdoor comet catastrophe; shelter inside the facility or in the ship with closed doors at impact."
        };
        /// <summary>
        /// Per-variant factors in Names order; only index 2 differs from 1.
        /// </summary>
        internal static readonly float[] Multipliers = { 1f, 1f, 3f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };

        /// <summary>
        /// Safe to call every frame: it does nothing while the same listening manager stays
        /// registered, and re-registers the handler when the singleton is replaced.
        /// </summary>
        internal static void EnsureRegistered()
        {
            var current = NetworkManager.Singleton;
            if (current == null || !current.IsListening)
            {
                // State is torn down only if a manager was registered before, so repeated calls
                // while offline cost nothing.
                if (manager != null)
                {
                    Reset();
                }
                return;
            }
            if (manager == current)
            {
                return;
            }

            Reset();
            manager = current;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Handle);
        }

        private static void Reset()
        {
            if (manager != null && manager.CustomMessagingManager != null)
            {
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            }
            manager = null;
            Received.Clear();
            Quiet.Clear();
        }

        internal static void UpdateMine(CustomMine mine)
        {
            EnsureRegistered();
            // A negative Variant means none is assigned yet, so a mine that already has one is
            // never rolled or requested again.
            if (manager == null || !mine.IsSpawned || mine.Variant >= 0)
            {
                return;
            }

            if (manager.IsServer)
            {
                float total = 0f;
                foreach (ConfigEntry<float> weight in Plugin.VariantWeights)
                {
                    total += weight.Value;
                }

                byte selected;
                // A total of zero or less falls back to variant 1.
                if (total <= 0f)
                {
                    selected = 1;
                }
                else
                {
                    // Example with weights 1, 1, 2 (total 4) and roll 2.5: subtracting gives 1.5,
                    // then 0.5, then -1.5, so index 2 is chosen.
                    float roll = UnityEngine.Random.value * total;
                    // Fallback for a roll that never goes below zero, such as Random.value
                    // returning exactly 1, which makes the roll equal the total.
                    selected = (byte)(Names.Length - 1);
                    for (byte index = 0; index < Names.Length; index++)
                    {
                        roll -= Plugin.VariantWeights[index].Value;
                        if (roll < 0f)
                        {
                            selected = index;
                            break;
                        }
                    }
                }

                mine.ApplyVariant(selected);
                return;
            }

            ulong id = mine.NetworkObjectId;
            if (Received.TryGetValue(id, out byte received))
            {
                // Remove returns whether the id was flagged, so this reads and consumes the quiet
                // flag in one step.
                mine.QuietDiagnostics = Quiet.Remove(id);
                mine.ApplyVariant(received);
                Received.Remove(id);
            }
            else if (Time.realtimeSinceStartup >= mine.NextVariantRequest)
            {
                // Throttles requests to one per second per mine while no reply has arrived.
                mine.NextVariantRequest = Time.realtimeSinceStartup + 1f;
                using var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp);
                writer.WriteValueSafe(in id);
                manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void Handle(ulong sender, FastBufferReader reader)
        {
            // Both directions begin with the mine's id; a request carries nothing else.
            reader.ReadValueSafe(out ulong id);
            if (manager.IsServer)
            {
                if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var networkObject))
                {
                    return;
                }
                var mine = networkObject.GetComponent<CustomMine>();
                if (mine == null)
                {
                    return;
                }
                // Makes sure the server has rolled and applied a variant before its value is
                // written into the reply.
                UpdateMine(mine);
                using var writer = new FastBufferWriter(sizeof(ulong) + sizeof(byte) + sizeof(bool), Allocator.Temp);
                writer.WriteValueSafe(in id);
                byte variant = (byte)mine.Variant;
                writer.WriteValueSafe(in variant);
                writer.WriteValueSafe(in mine.QuietDiagnostics);
                manager.CustomMessagingManager.SendNamedMessage(Channel, sender, writer, NetworkDelivery.ReliableSequenced);
                return;
            }
            // Only replies from the server are accepted on a client.
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }
            reader.ReadValueSafe(out byte variantValue);
            // The quiet flag is required; a reply without its final byte is dropped.
            if (!reader.TryBeginRead(1))
            {
                return;
            }
            reader.ReadValueSafe(out bool quiet);
            // Rejects indices outside Names before they reach ApplyVariant.
            if (variantValue >= Names.Length)
            {
                return;
            }
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned))
            {
                var mine = spawned.GetComponent<CustomMine>();
                if (mine != null)
                {
                    mine.QuietDiagnostics = quiet;
                    mine.ApplyVariant(variantValue);
                    return;
                }
            }
            // The mine is not spawned here yet, so the result waits for UpdateMine; a newer reply
            // for the same id overwrites it.
            Received[id] = variantValue;
            if (quiet)
            {
                Quiet.Add(id);
            }
            else
            {
                Quiet.Remove(id);
            }
        }
    }
}
