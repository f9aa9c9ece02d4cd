// Test helpers: load the plug-in once the way the example does, and lay out a fresh hosted round for a test.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LorsaLio;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorsaLio.Tests;

internal static class Game
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "LorsaLio.Tests." + Environment.ProcessId);

    static Game()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Paths.SetRoot(Path.Combine(Root, "BepInEx"));
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
    }

    internal static Plugin Plugin => Plugin.Instance;
    internal static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

    /// <summary>Clears the scene and the log, puts every setting back to its default, and hosts a round with
    /// the local player standing on a floor at the given spot.</summary>
    internal static PlayerControllerB NewRound(float x = 0f, float z = -3f)
    {
        _ = Plugin;
        Engine.Reset();
        ConfigFile config = Plugin.Config;
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        foreach (ConfigEntryBase entry in Entries(config)) entry.BoxedValue = entry.DefaultValue;
        // These chances are rolled on an unseeded System.Random; a test that wants one sets it to 100.
        Plugin.FollowChance.Value = Plugin.MisfirePercent.Value = Plugin.PickupEvasionChance.Value = 0f;
        Plugin.RareChance.Value = Plugin.ScreamerChance.Value = Plugin.TpPumaChance.Value = 0f;
        config.SaveOnConfigSet = save;
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        GameObject round = new GameObject("Round");
        round.AddComponent<StartOfRound>();
        round.AddComponent<RoundManager>();
        round.AddComponent<HUDManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("Floor").AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        PlayerControllerB player = AddPlayer(0, new Vector3(x, 0.5f, z));
        GameNetworkManager.Instance.localPlayerController = player;
        LogHistory.Lines.Clear();
        Engine.Step(2);
        return player;
    }

    /// <summary>A player of the given client; client 0 is the host's own.</summary>
    internal static PlayerControllerB AddPlayer(ulong client, Vector3 position)
    {
        if (client != 0) NetworkManager.Singleton.ConnectClient(client);
        GameObject body = new GameObject("Player" + client) { layer = 3 };
        body.transform.position = position;
        NetworkObject network = body.AddComponent<NetworkObject>();
        CharacterController controller = body.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1f, 0f);
        controller.height = 2f;
        controller.radius = 0.4f;
        GameObject camera = new GameObject("Camera");
        camera.transform.SetParent(body.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        camera.AddComponent<Camera>();
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.isPlayerControlled = true;
        player.actualClientId = player.playerClientId = client;
        if (client == 0) network.Spawn(); else network.SpawnWithOwnership(client);
        StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(player).ToArray();
        return player;
    }

    /// <summary>Spawns a mine from the registered prefab, lets it roll and settle, then gives it the variant.</summary>
    internal static CustomMineHandle SpawnMine(Vector3 position, int variant = 1)
    {
        GameObject mine = UnityEngine.Object.Instantiate(Plugin.customMinePrefab, position, Quaternion.identity);
        mine.GetComponent<NetworkObject>().Spawn();
        Seconds(2.5f);
        TestingVariantApi.Apply(mine, variant);
        Engine.Step(2);
        return new CustomMineHandle(mine);
    }

    internal static void Seconds(float seconds) => Engine.Step((int)Math.Ceiling(seconds * 60f));

    /// <summary>Runs frames until the condition holds or the time runs out; returns whether it held.</summary>
    internal static bool Until(Func<bool> condition, float seconds)
    {
        for (int frames = (int)Math.Ceiling(seconds * 60f); frames > 0; frames--)
        {
            if (condition()) return true;
            Engine.Step();
        }
        return condition();
    }

    internal static bool Logged(string text) => LogHistory.Lines.Any(line => line.Contains(text));

    /// <summary>Walks the player forward (along +z) for the given time, then stops.</summary>
    internal static void Walk(PlayerControllerB player, float seconds, float forward = 1f)
    {
        player.moveInputVector = new Vector2(0f, forward);
        Seconds(seconds);
        player.moveInputVector = Vector2.zero;
        Engine.Step(2);
    }

    private static ConfigEntryBase[] Entries(ConfigFile config) =>
        ((IDictionary)typeof(ConfigFile).GetField("entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(config))
            .Values.Cast<ConfigEntryBase>().ToArray();
}

/// <summary>A spawned mine: its root, its CustomMine and its Landmine.</summary>
internal sealed class CustomMineHandle
{
    internal readonly GameObject Root;
    internal readonly LorsaLio.Behaviours.CustomMine Mine;
    internal readonly Landmine Landmine;

    internal CustomMineHandle(GameObject root)
    {
        Root = root;
        Mine = root.GetComponent<LorsaLio.Behaviours.CustomMine>();
        Landmine = root.GetComponentInChildren<Landmine>(true);
    }
}
