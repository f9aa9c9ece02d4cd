// The start: the loader's part (BepInEx paths, a GameObject that gets the Plugin component, so Awake runs)
// and the game's part (a hosted round with one player standing on a floor); then one mine from the
// registered prefab near the player, the player walked onto it and off it, and the log and the player's state.
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using LorsaLio;
using Unity.Netcode;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "LorsaLio.Example");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Paths.SetRoot(Path.Combine(root, "BepInEx"));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        GameObject round = new GameObject("Round");
        round.AddComponent<StartOfRound>();
        round.AddComponent<RoundManager>();
        round.AddComponent<HUDManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("Floor").AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);

        GameObject body = new GameObject("Player") { layer = 3 };
        body.transform.position = new Vector3(0f, 0.5f, -3f);
        body.AddComponent<NetworkObject>();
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
        body.GetComponent<NetworkObject>().Spawn();
        StartOfRound.Instance.allPlayerScripts = new[] { player };
        GameNetworkManager.Instance.localPlayerController = player;

        GameObject mine = UnityEngine.Object.Instantiate(Plugin.customMinePrefab, new Vector3(0f, 0.6f, 0f), Quaternion.identity);
        mine.GetComponent<NetworkObject>().Spawn();
        Engine.Step(240);
        TestingVariantApi.Apply(mine, 1);
        Console.WriteLine($"Mine variant: {TestingVariantApi.Name(TestingVariantApi.GetVariant(mine))}");

        Console.WriteLine("Walking onto the mine and off it.");
        player.moveInputVector = new Vector2(0f, 1f);
        Engine.Step(120);
        player.moveInputVector = Vector2.zero;
        Engine.Step(120);

        Console.WriteLine($"Player: position={player.transform.position}, health={player.health}, dead={player.isPlayerDead}, cause={player.causeOfDeath}");
    }
}
