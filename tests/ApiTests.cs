/*
 * These tests cover the host rolling a mine variant from the configured weights, the host's answer
 * to a client that asks for a mine's variant, and the two public test APIs. For variants, the
 * API's range checks, names and applying a variant to a spawned mine are checked. For the target
 * API, the tests check the dummy target, the identity text, the parry cycle and the incoming-mine
 * refusal in solo, and what changes once another player joins. Answers are read back from the
 * custom-messaging outbox.
 */
using System;
using System.Linq;
using LorsaLio;
using LorsaLio.Behaviours;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LorsaLio.Tests;

/// <summary>
/// Each test opens a fresh round first, so mines and players from other tests do not count.
/// </summary>
public class ApiTests
{
    /// <summary>
    /// Clients ask on this channel with an 8-byte network object id, and the host answers only the
    /// asking client.
    /// </summary>
    private const string Channel = "galrorex.landmines.variants.v2";

    /// <summary>A mine from the registered prefab, spawned by the host and left to roll its own variant.</summary>
    private static CustomMine Rolled(int only)
    {
        // Gives the chosen index weight 5 and every other index 0; passing -1 leaves all weights
        // at zero.
        for (int i = 0; i < Plugin.VariantWeights.Length; i++) Plugin.VariantWeights[i].Value = i == only ? 5f : 0f;
        // A fixed random seed makes the roll repeat the same way on every run.
        UnityEngine.Random.InitState(9);
        GameObject mine = UnityEngine.Object.Instantiate(Plugin.customMinePrefab, new Vector3(4f, 0.6f, 4f), Quaternion.identity);
        mine.GetComponent<NetworkObject>().Spawn();
        // The variant is rolled after spawning, so a few frames run before it is read.
        Engine.Step(3);
        return mine.GetComponent<CustomMine>();
    }

    /// <summary>
    /// Client 1 sends the id, and the result is every message on the variants channel, so an empty
    /// array means no answer was sent.
    /// </summary>
    private static OutboxMessage[] Ask(ulong id)
    {
        using var writer = new FastBufferWriter(8, Allocator.Temp);
        writer.WriteValueSafe(in id);
        NetworkManager.Singleton.CustomMessagingManager.Receive(1, Channel, writer.ToArray());
        return NetworkManager.Singleton.CustomMessagingManager.Outbox.Where(m => m.MessageName == Channel).ToArray();
    }

    [Fact]
    public void HostRollsTheOnlyWeightedVariantAndAnswersAClient()
    {
        Game.NewRound();
        CustomMine mine = Rolled(2);
        Assert.Equal(2, mine.Variant);
        Assert.Equal("LandMine", mine.itemProperties.itemName);
        // Variant 2 is SuperLandMine, with a multiplier of 3 in its log line.
        Assert.True(Game.Logged($"[Variant] mine={mine.NetworkObjectId}, type=SuperLandMine, multiplier=3"));
        Game.AddPlayer(1, new Vector3(-5f, 0.5f, 0f));
        OutboxMessage reply = Assert.Single(Ask(mine.NetworkObjectId));
        Assert.Equal(1UL, reply.ClientId);
        // The reply is the 8 id bytes followed by the variant byte 2 and a 0.
        Assert.Equal(BitConverter.GetBytes(mine.NetworkObjectId).Concat(new byte[] { 2, 0 }), reply.Payload);
    }

    [Fact]
    public void AllWeightsZeroGivesTheNormalMineAndUnknownIdsGetNoAnswer()
    {
        Game.NewRound();
        // When every weight is zero, the roll falls back to variant 1, the normal mine.
        Assert.Equal(1, Rolled(-1).Variant);
        Game.AddPlayer(1, new Vector3(-5f, 0.5f, 0f));
        Assert.Empty(Ask(123456));
    }

    [Fact]
    public void VariantApiNamesReadsAndAppliesVariants()
    {
        Game.NewRound();
        CustomMineHandle mine = Game.SpawnMine(new Vector3(4f, 0.6f, 4f), 2);
        // There are 15 variants, indices 0 to 14; applying 0 switches the mine to FakeLandMine and
        // logs it.
        Assert.Equal(15, TestingVariantApi.Count);
        Assert.Equal("SuperLandMine", TestingVariantApi.Name(2));
        Assert.Equal(2, TestingVariantApi.GetVariant(mine.Root));
        TestingVariantApi.Apply(mine.Root, 0);
        Assert.Equal(0, TestingVariantApi.GetVariant(mine.Root));
        Assert.True(Game.Logged("type=FakeLandMine"));
    }

    [Fact]
    public void VariantApiRefusesWhatIsOutOfRange()
    {
        Game.NewRound();
        CustomMineHandle mine = Game.SpawnMine(new Vector3(4f, 0.6f, 4f), 2);
        TestingVariantApi.Apply(mine.Root, 15);
        TestingVariantApi.Apply(mine.Root, -1);
        // Indices 15 and -1 are ignored, so the mine keeps variant 2.
        Assert.Equal(2, TestingVariantApi.GetVariant(mine.Root));
        // A null object reads as -1, and names outside the range read as Unknown.
        Assert.Equal(-1, TestingVariantApi.GetVariant(null));
        Assert.Equal(new[] { "Unknown", "Unknown" }, new[] { TestingVariantApi.Name(-1), TestingVariantApi.Name(15) });
    }

    private static GameObject Dummy => GameObject.Find("BriviniaTest.Dummy");

    [Fact]
    public void TargetApiWorksInSoloAndRefusesIncomingMine()
    {
        Game.NewRound();
        Assert.True(TestingTargetApi.Create(new Vector3(0f, 0.5f, 5f), Quaternion.identity));
        Assert.NotNull(Dummy);
        TestingTargetApi.Clear();
        // The dummy is gone only after a frame has run, so the removal is not immediate.
        Engine.Step();
        Assert.Null(Dummy);
        Assert.Equal($"Steam: disabled\nDetected ID: {Game.Local.playerSteamId}\nBriviniaCheats: NOT AUTHORIZED", TestingTargetApi.IdentityStatus());
        // Four calls step through the parry modes in this order, ending with automatic timing.
        Assert.Equal(new[] { "Normal (forced)", "Shield (forced)", "Win (forced)", "Automatic timing" },
            Enumerable.Range(0, 4).Select(_ => TestingTargetApi.CycleParry().Replace("Parry: ", "")));
        int mines = UnityEngine.Object.FindObjectsOfType<CustomMine>().Length;
        // The refusal must leave the number of mines unchanged even after two more frames.
        Assert.Equal("Solo authorized Steam host required.", TestingTargetApi.IncomingMine());
        Engine.Step(2);
        Assert.Equal(mines, UnityEngine.Object.FindObjectsOfType<CustomMine>().Length);
    }

    [Fact]
    public void TargetApiOutsideSoloRefusesAndDropsTheDummy()
    {
        Game.NewRound();
        TestingTargetApi.Create(new Vector3(0f, 0.5f, 5f), Quaternion.identity);
        Game.AddPlayer(1, new Vector3(-5f, 0.5f, 0f));
        // Once a second player is present, the dummy is removed within two frames and further
        // creation is refused.
        Engine.Step(2);
        Assert.Null(Dummy);
        Assert.False(TestingTargetApi.Create(new Vector3(0f, 0.5f, 5f), Quaternion.identity));
        Assert.Equal("Forced parry is solo testing only.", TestingTargetApi.CycleParry());
        // Without a local player controller, the identity text reports that no id is available.
        GameNetworkManager.Instance.localPlayerController = null;
        Assert.Contains("Detected ID: not available", TestingTargetApi.IdentityStatus());
    }
}
