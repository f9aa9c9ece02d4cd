/*
 * Disguises a custom mine as a cash register or gold bar until a player picks it up, then reveals
 * it and detonates it. Initialize starts BuildDisguise. On the server, BuildDisguise picks the
 * item by configured weights and rolls a scaled scrap value; on clients it waits for the host's
 * choice to arrive. It then builds a copy of the item's meshes, hides the mine's own renderers and
 * shifts its lights. Update has clients ask the host for the value, and on the server it arms a
 * countdown on pickup and tells the other clients to reveal. All messages travel on one static
 * named channel handled by Receive.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;
using LorsaLio.Behaviours;

namespace LorsaLio;

internal sealed class MimicMine : MonoBehaviour
{
    /// <summary>
    /// Both ends must register this exact name for messages to reach Receive.
    /// </summary>
    private const string Channel = "galrorex.landmines.mimic.v3";
    /// <summary>
    /// Shared by every mimic and used only for the disguise value roll.
    /// </summary>
    private static readonly System.Random ValueRandom = new System.Random();
    /// <summary>
    /// Manager that currently has the handler registered, or null when none is listening; only
    /// EnsureRegistered changes it.
    /// </summary>
    private static NetworkManager manager;
    private CustomMine mine;
    private Landmine native;
    private GameObject disguise;
    private bool triggered;
    /// <summary>
    /// Stays -1 until the server rolls it or a client receives it in a kind 2 message; Update and
    /// Receive treat a negative value as unknown.
    /// </summary>
    private int disguiseValue = -1;
    /// <summary>
    /// 0 selects the cash register and 1 the gold bar, as FindItem maps them; -1 until chosen.
    /// </summary>
    private int disguiseIndex = -1;
    /// <summary>
    /// Set by the first Reveal call; BuildDisguise checks it so that a mine revealed before its
    /// copy is built never gets one.
    /// </summary>
    internal bool Revealed;
    private float explodeAt;
    private float nextValueRequest;
    /// <summary>
    /// Only renderers that were enabled when hidden, so Reveal turns back on just these.
    /// </summary>
    private readonly List<MeshRenderer> hidden = new List<MeshRenderer>();
    /// <summary>
    /// Each hidden renderer's prior forceRenderingOff flag, put back by Reveal.
    /// </summary>
    private readonly Dictionary<MeshRenderer, bool> originalForcedOff = new Dictionary<MeshRenderer, bool>();
    /// <summary>
    /// Local position of each light before it was shifted, restored by Reveal.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> lights = new Dictionary<Transform, Vector3>();

    /// <summary>
    /// Without this call mine stays null and Update does nothing; the disguise is built over later
    /// frames, so it does not exist when this returns.
    /// </summary>
    internal void Initialize(CustomMine owner)
    {
        mine = owner;
        native = owner.GetComponentInChildren<Landmine>(true);
        StartCoroutine(BuildDisguise());
    }

    private IEnumerator BuildDisguise()
    {
        Item selected = null;
        // Gives up after 10 real seconds, for example when the item list never loads or a client
        // never gets the host's choice.
        float deadline = Time.realtimeSinceStartup + 10f;
        while (selected == null && Time.realtimeSinceStartup < deadline)
        {
            // The server rolls only once, and only when both candidate items can be found, so
            // either result resolves.
            if (mine.IsServer && disguiseIndex < 0 && FindItem(0) != null && FindItem(1) != null)
            {
                float total = Plugin.MimicCashWeight.Value + Plugin.MimicGoldWeight.Value;
                // Weighted pick. With cash weight 3 and gold weight 1 the total is 4, and
                // Random.value*4 lies in [0,4); a result of 3 or more (a 25% chance) picks gold,
                // anything lower picks cash. A total of zero or less always gives cash.
                disguiseIndex = total > 0f && UnityEngine.Random.value * total >= Plugin.MimicCashWeight.Value ? 1 : 0;
                selected = FindItem(disguiseIndex);
                float mul = RoundManager.Instance != null ? RoundManager.Instance.scrapValueMultiplier : 1f;
                // Next excludes maxValue. A range of [50,100) with multiplier 0.5 yields 50..99
                // scaled to 25..49.5, which truncates to 25..49.
                SetValue((int)(ValueRandom.Next(selected.minValue, selected.maxValue) * mul));
                Plugin.Log.LogInfo($"[Mimic] Value mine={mine.NetworkObjectId}, disguise={selected.itemName}, range=[{selected.minValue},{selected.maxValue}), multiplier={mul}, value={disguiseValue}");
            }
            // On a client this finds the index that WaitForValue stored.
            if (disguiseIndex >= 0) selected = FindItem(disguiseIndex);
            // Waits a frame only while nothing has resolved, so the loop ends right after a match.
            if (selected == null) yield return null;
        }
        if (Revealed)
        {
            yield break;
        }
        if (selected == null || native == null)
        {
            Plugin.Log.LogError("[Mimic] Disguise unavailable or host state not received");
            yield break;
        }

        disguise = new GameObject("MimicDisguiseVisual");
        disguise.transform.SetParent(transform, false);
        // Undoes the mine's resting rotation and applies the item's, so the copy lies the way the
        // item would.
        disguise.transform.localRotation =
            Quaternion.Inverse(Quaternion.Euler(mine.itemProperties.restingRotation)) *
            Quaternion.Euler(selected.restingRotation);
        Vector3 sourceScale = transform.lossyScale;
        Vector3 itemScale = selected.spawnPrefab.transform.localScale;
        // Dividing by the parent's world scale gives the copy the prefab's own world scale before
        // MimicScale is applied; a parent scale of 2 with a prefab scale of 1 and MimicScale 1
        // gives a local scale of 0.5.
        disguise.transform.localScale = new Vector3(
            itemScale.x / sourceScale.x,
            itemScale.y / sourceScale.y,
            itemScale.z / sourceScale.z) * Plugin.MimicScale.Value;
        CopyRenderer(selected.spawnPrefab.transform, disguise);
        CopyVisualChildren(selected.spawnPrefab.transform, disguise.transform);
        MeshRenderer[] renderers = disguise.GetComponentsInChildren<MeshRenderer>();
        if (renderers.Length > 0)
        {
            // Union of all copied bounds. The shift centres it horizontally on the mine and puts
            // its lowest point at the mine's height, so the copy rests where the mine stands.
            Bounds bounds = renderers[0].bounds;
            foreach (MeshRenderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            disguise.transform.position += new Vector3(
                transform.position.x - bounds.center.x,
                transform.position.y - bounds.min.y,
                transform.position.z - bounds.center.z);
        }

        // Every mine renderer outside the copy is hidden twice over, by forceRenderingOff and by
        // disabling, and its prior state is recorded first.
        foreach (MeshRenderer renderer in mine.GetComponentsInChildren<MeshRenderer>(true))
        {
            // The copy is itself under the mine, so its renderers must be skipped.
            if (renderer.transform.IsChildOf(disguise.transform)) continue;
            originalForcedOff[renderer] = renderer.forceRenderingOff;
            renderer.forceRenderingOff = true;
            if (renderer.enabled)
            {
                hidden.Add(renderer);
                renderer.enabled = false;
            }
        }
        foreach (Light light in native.GetComponentsInChildren<Light>(true))
        {
            // Lights under the explosion particle stay put; only the others are recorded and moved
            // along the mine's up axis.
            if (native.explosionParticle != null && light.transform.IsChildOf(native.explosionParticle.transform)) continue;
            lights[light.transform] = light.transform.localPosition;
            light.transform.position += transform.up * Plugin.MimicLightHeight.Value;
        }
        // Scanning then shows the disguise's name; Reveal sets both back to LandMine.
        mine.itemProperties.itemName = selected.itemName;
        foreach (ScanNodeProperties scan in mine.GetComponentsInChildren<ScanNodeProperties>(true))
            scan.headerText = selected.itemName;
        if (disguiseValue >= 0) mine.SetScrapValue(disguiseValue);
        if (native.mineAnimator != null)
            native.mineAnimator.speed = 1f / Plugin.MimicInterval.Value;
        Plugin.Log.LogInfo($"[Mimic] Disguised mine={mine.NetworkObjectId}, warning interval x{Plugin.MimicInterval.Value}");
        yield break;
    }

    /// <summary>
    /// Returns the first listed item whose prefab name contains the chosen substring, ignoring
    /// case, or null if the list is not loaded or nothing matches; any index except 1 means the
    /// cash register.
    /// </summary>
    private static Item FindItem(int index)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return null;
        string prefab = index == 1 ? "GoldBar" : "CashRegister";
        foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
        {
            if (item != null && item.spawnPrefab != null &&
                item.spawnPrefab.name.IndexOf(prefab, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return item;
        }
        return null;
    }

    /// <summary>
    /// Does nothing unless source has both a MeshFilter and a MeshRenderer; the mesh and materials
    /// are assigned as shared references along with enabled and shadow settings.
    /// </summary>
    internal static void CopyRenderer(Transform source, GameObject target)
    {
        MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
        MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
        if (sourceFilter == null || sourceRenderer == null) return;
        MeshFilter filter = target.AddComponent<MeshFilter>();
        filter.sharedMesh = sourceFilter.sharedMesh;
        MeshRenderer renderer = target.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = sourceRenderer.sharedMaterials;
        renderer.enabled = sourceRenderer.enabled;
        renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
        renderer.receiveShadows = sourceRenderer.receiveShadows;
    }

    /// <summary>
    /// Rebuilds the source hierarchy recursively as bare objects with the same layer, local
    /// transform and active state, carrying over only mesh rendering. Scan nodes, found by
    /// component or by name prefix, are skipped along with their subtrees, so the copy adds no
    /// second scan entry.
    /// </summary>
    internal static void CopyVisualChildren(Transform source, Transform target)
    {
        foreach (Transform sourceChild in source)
        {
            if (sourceChild.GetComponent<ScanNodeProperties>() != null ||
                sourceChild.name.StartsWith("ScanNode", System.StringComparison.OrdinalIgnoreCase)) continue;
            GameObject child = new GameObject(sourceChild.name);
            child.layer = sourceChild.gameObject.layer;
            child.transform.SetParent(target, false);
            child.transform.localPosition = sourceChild.localPosition;
            child.transform.localRotation = sourceChild.localRotation;
            child.transform.localScale = sourceChild.localScale;
            CopyRenderer(sourceChild, child);
            CopyVisualChildren(sourceChild, child.transform);
            child.SetActive(sourceChild.gameObject.activeSelf);
        }
    }

    private void Update()
    {
        // While this test flag is set, nothing runs until the mine is put down; the flag is then
        // cleared.
        if (mine != null && mine.TestingMimicAwaitDrop)
        {
            if (mine.isHeld) return;
            mine.TestingMimicAwaitDrop = false;
        }
        if (mine == null || native == null || mine.IsExploding) return;

        // A client without the value asks the host (client 0) with a kind 1 request at most once
        // per real second.
        if (!mine.IsServer && disguiseValue < 0 && Time.realtimeSinceStartup >= nextValueRequest)
        {
            nextValueRequest = Time.realtimeSinceStartup + 1f;
            EnsureRegistered();
            if (manager != null) Send(1, mine.NetworkObjectId, 0);
        }

        // Every peer reveals locally as soon as it sees the mine held.
        if (mine.isHeld && mine.playerHeldBy != null) Reveal();
        if (!mine.IsServer) return;

        // The server arms only once, on the first pickup by a living player. It stores the
        // holder's client id in TpTarget, schedules detonation MimicDelay seconds later, and sends
        // kind 0 to each other client.
        if (!triggered && mine.isHeld && mine.playerHeldBy != null && !mine.playerHeldBy.isPlayerDead)
        {
            triggered = true;
            mine.TpTarget = mine.playerHeldBy.actualClientId;
            explodeAt = Time.realtimeSinceStartup + Plugin.MimicDelay.Value;
            Reveal();
            EnsureRegistered();
            if (manager != null)
                foreach (ulong id in manager.ConnectedClientsIds)
                    if (id != manager.LocalClientId) Send(0, mine.NetworkObjectId, id);
            Plugin.Log.LogInfo($"[Mimic] Pickup mine={mine.NetworkObjectId}, player={mine.TpTarget}, reveal delay={Plugin.MimicDelay.Value}");
        }
        // With MimicDelay 1.5, this fires 1.5 real seconds after the pickup.
        if (triggered && Time.realtimeSinceStartup >= explodeAt)
            mine.Detonate("Mimic pickup");
    }

    private void OnDestroy() { if (disguise != null) Destroy(disguise); }

    /// <summary>
    /// The first call hides the copy, restores each recorded renderer, flag and light, returns the
    /// animation to normal speed and the name to LandMine; later calls return at once. An early
    /// call finds the lists empty.
    /// </summary>
    internal void Reveal()
    {
        if (Revealed) return;
        Revealed = true;
        if (disguise != null) disguise.SetActive(false);
        foreach (MeshRenderer renderer in hidden)
            if (renderer != null) renderer.enabled = true;
        foreach (KeyValuePair<MeshRenderer, bool> item in originalForcedOff)
            if (item.Key != null) item.Key.forceRenderingOff = item.Value;
        foreach (KeyValuePair<Transform, Vector3> item in lights)
            if (item.Key != null) item.Key.localPosition = item.Value;
        if (native != null && native.mineAnimator != null)
            native.mineAnimator.speed = 1f;
        if (mine != null)
        {
            mine.itemProperties.itemName = "LandMine";
            foreach (ScanNodeProperties scan in mine.GetComponentsInChildren<ScanNodeProperties>(true))
                scan.headerText = "LandMine";
        }
    }

    /// <summary>
    /// Leaves the handler on the current listening manager: it does nothing if that is unchanged,
    /// otherwise it unregisters from the old manager and registers on the new one, or leaves none
    /// registered.
    /// </summary>
    internal static void EnsureRegistered()
    {
        NetworkManager current = NetworkManager.Singleton;
        if (current != null && !current.IsListening) current = null;
        if (manager == current) return;
        if (manager != null && manager.CustomMessagingManager != null)
            manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
        manager = current;
        if (manager != null)
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
    }

    /// <summary>
    /// Each message starts with a kind byte and an object id. The server answers only kind 1,
    /// replying with kind 2 once the value and index are known. Clients accept only sender 0, where
    /// kind 0 means reveal and kind 2 carries the value and index.
    /// </summary>
    private static void Receive(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte kind);
        reader.ReadValueSafe(out ulong id);
        if (manager.IsServer)
        {
            if (kind != 1) return;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned)) return;
            MimicMine spawnedMimic = spawned.GetComponent<MimicMine>();
            if (spawnedMimic != null && spawnedMimic.disguiseValue >= 0 && spawnedMimic.disguiseIndex >= 0)
                Send(2, id, sender, spawnedMimic.disguiseValue, (byte)spawnedMimic.disguiseIndex);
            return;
        }
        if (sender != 0) return;
        if (kind == 0)
            ThrowRunner.Instance.StartCoroutine(WaitForReveal(id));
        if (kind == 2)
        {
            reader.ReadValueSafe(out int value);
            reader.ReadValueSafe(out byte index);
            // Any index other than 0 or 1 is dropped.
            if (index > 1) return;
            ThrowRunner.Instance.StartCoroutine(WaitForValue(id, value, index));
        }
    }

    /// <summary>
    /// Keeps the copy that answers requests and stops client polling in step with the mine's scrap
    /// value.
    /// </summary>
    private void SetValue(int value)
    {
        disguiseValue = value;
        mine.SetScrapValue(value);
    }

    /// <summary>
    /// Kind takes 1 byte and id 8; kind 2 adds value (4) and index (1), for 14 at most, matching
    /// the buffer size.
    /// </summary>
    private static void Send(byte kind, ulong id, ulong client, int value = 0, byte index = 0)
    {
        using FastBufferWriter writer = new FastBufferWriter(14, Allocator.Temp);
        writer.WriteValueSafe(kind);
        writer.WriteValueSafe(id);
        if (kind == 2)
        {
            writer.WriteValueSafe(value);
            writer.WriteValueSafe(index);
        }
        manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer);
    }

    /// <summary>
    /// Polls every frame for up to 5 real seconds, stopping silently on timeout or when the manager
    /// goes away. The index is set before the value so that BuildDisguise can resolve the item.
    /// </summary>
    private static IEnumerator WaitForValue(ulong id, int value, byte index)
    {
        float deadline = Time.realtimeSinceStartup + 5f;
        while (manager != null && Time.realtimeSinceStartup < deadline)
        {
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned))
            {
                MimicMine spawnedMimic = spawned.GetComponent<MimicMine>();
                if (spawnedMimic != null)
                {
                    spawnedMimic.disguiseIndex = index;
                    spawnedMimic.SetValue(value);
                    yield break;
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Same polling as WaitForValue, but it calls Reveal on the CustomMine's Mimic.
    /// </summary>
    private static IEnumerator WaitForReveal(ulong id)
    {
        float deadline = Time.realtimeSinceStartup + 5f;
        while (manager != null && Time.realtimeSinceStartup < deadline)
        {
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned))
            {
                CustomMine spawnedMine = spawned.GetComponent<CustomMine>();
                if (spawnedMine != null && spawnedMine.Mimic != null)
                {
                    spawnedMine.Mimic.Reveal();
                    yield break;
                }
            }
            yield return null;
        }
    }
}
