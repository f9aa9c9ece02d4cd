/*
 * Each test starts a round with Ambush mines (variant 14), walks the local player across them,
 * then advances game time until something is logged, appears in the scene or is sent. Results are
 * checked through three outputs: the shared log history, the event's scene objects (the event
 * root, the comet and the approved-sequence audio) and the custom-messaging outbox on the ambush
 * channel. In the outbox a payload whose first byte is 0 is taken as an event start and one whose
 * first byte is 2 as a kill list. Player shelter is set through the flags isInsideFactory and
 * isInHangarShipRoom together with the hangar door state.
 */
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LorsaLio.Tests;

/// <summary>Variant 14: the comet ambush, set off by the local player walking onto and off Ambush mines.</summary>
public class AmbushMineTests
{
    /// <summary>
    /// The tests filter outgoing messages by this name; a client sending a one-byte payload of 1 on
    /// it gets the running event's start again.
    /// </summary>
    private const string Channel = "galrorex.landmines.ambush.v1";
    /// <summary>
    /// Counts event starts by their log lines, so a second start, whether queued or wrongly
    /// created, shows as 2.
    /// </summary>
    private static int Events => LogHistory.Lines.Count(l => l.Contains("[Ambush] Event seed="));

    /// <summary>A fresh round with the shortest warning and the given Ambush mines (spawned along +z).</summary>
    private static PlayerControllerB Round(params float[] minesZ)
    {
        PlayerControllerB local = Game.NewRound();
        // The shortest warning lets the later waits stay short, such as the 9 seconds given for
        // the comet to appear.
        Plugin.AmbushWarning.Value = 8f;
        foreach (float z in minesZ) Game.SpawnMine(new Vector3(0f, 0.6f, z), 14);
        return local;
    }

    [Fact]
    public void OutdoorStepStartsTheCometAndOnlyTheExposedDie()
    {
        // With the doors closed, player 1 in the factory and player 2 in the ship are sheltered;
        // only player 3 and the local host (client 0) stand in the open.
        PlayerControllerB local = Round(0f);
        StartOfRound.Instance.hangarDoorsClosed = true;
        Game.AddPlayer(1, new Vector3(20f, 0.5f, 20f)).isInsideFactory = true;
        Game.AddPlayer(2, new Vector3(-20f, 0.5f, 20f)).isInHangarShipRoom = true;
        Game.AddPlayer(3, new Vector3(20f, 0.5f, -20f));
        Game.Walk(local, 1.5f);
        Assert.Equal(1, Events);
        GameObject root = GameObject.Find("AmbushLandMine.Event");
        Transform comet = root.transform.Find("AmbushLandMine.Comet");
        // During the warning the comet exists but stays inactive.
        Assert.False(comet.gameObject.activeSelf);
        Assert.True(Game.Until(() => comet.gameObject.activeSelf, 9f));
        Assert.True(root.transform.Find("Ambush.ApprovedSequence").GetComponent<AudioSource>().isPlaying);
        Vector3 at = comet.position;
        // Two positions half a second apart must differ, which shows the comet is moving rather
        // than merely shown.
        Game.Seconds(0.5f);
        Assert.NotEqual(at, comet.position);

        Assert.True(Game.Until(() => Game.Logged("[Ambush] Impact:"), 14f));
        Assert.True(Game.Logged("[Ambush] Local impact"));
        Assert.False(local.isPlayerDead);
        // Moving indoors after the impact log must not save the player, so the kill depends on
        // where players were at impact.
        local.isInsideFactory = true; // shelter reached after impact does not save
        Game.Seconds(0.6f);
        Assert.True(local.isPlayerDead);
        // The kill message to client 3 carries a count of 2 as an Int32 at offset 9, followed by
        // 8-byte client ids at offsets 13 and 21 (13 + 8), which must be 0 and 3.
        byte[] kill = NetworkManager.Singleton.CustomMessagingManager.Outbox
            .Where(m => m.ClientId == 3 && m.MessageName == Channel).Select(m => m.Payload)
            .Single(p => p[0] == 2);
        Assert.Equal(2, System.BitConverter.ToInt32(kill, 9));
        Assert.Equal(new ulong[] { 0, 3 }, new[] { System.BitConverter.ToUInt64(kill, 13), System.BitConverter.ToUInt64(kill, 21) });
        // Unity's null comparison reports a destroyed object as null, so this waits for the event
        // to tear itself down.
        Assert.True(Game.Until(() => root == null, 9f));
    }

    [Fact]
    public void ActivationDuringTheEventJoinsIt()
    {
        PlayerControllerB local = Round(0f, 6f);
        // With no cooldown, a second activation that was queued instead of joined would start a
        // new event at impact and raise Events to 2.
        Plugin.AmbushCooldown.Value = 0f; // a wrongly queued event would start at impact
        Game.Walk(local, 2.5f);
        Assert.True(Game.Logged("joined the running event"));
        Assert.True(Game.Until(() => Game.Logged("[Ambush] Impact:"), 22f));
        Game.Seconds(1f);
        // Still a single event one second after impact, so the second mine joined the first.
        Assert.Equal(1, Events);
    }

    [Fact]
    public void ActivationsInTheCooldownQueueOneEvent()
    {
        PlayerControllerB local = Round(0f, 10f, 14f);
        // The second walk happens inside this 6-second cooldown, so its activations must be held
        // back rather than started.
        Plugin.AmbushCooldown.Value = 6f;
        Game.Walk(local, 1.5f);
        Assert.Equal(1, Events);
        local.isInsideFactory = true; // sheltered through the impact
        Assert.True(Game.Until(() => Game.Logged("[Ambush] Impact:"), 22f));
        Game.Seconds(0.6f);
        Assert.False(local.isPlayerDead);
        local.isInsideFactory = false;
        Game.Walk(local, 2.6f);
        // The first activation in the cooldown queues an event and the next merges into it,
        // leaving exactly one pending start.
        Assert.True(Game.Logged("queued one event"));
        Assert.True(Game.Logged("merged into the queued event"));
        Assert.Equal(1, Events);
        Assert.True(Game.Until(() => Events == 2, 4f));
        Game.Seconds(1f);
        Assert.Equal(2, Events);
    }

    [Fact]
    public void ClientsGetTheStartAndALateJoinerIsResynchronised()
    {
        PlayerControllerB local = Round(0f);
        Game.AddPlayer(1, new Vector3(20f, 0.5f, 20f));
        Game.Walk(local, 1.5f);
        CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
        Game.AddPlayer(4, new Vector3(-20f, 0.5f, 20f));
        // Client 4 joins after the start and asks with a payload of 1.
        messages.Receive(4, Channel, new byte[] { 1 });
        byte[][] starts = new ulong[] { 1, 4 }.Select(client => messages.Outbox
            .Single(m => m.ClientId == client && m.MessageName == Channel && m.Payload[0] == 0).Payload).ToArray();
        // The late joiner must receive exactly the same start bytes as client 1 did at the
        // beginning.
        Assert.Equal(starts[0], starts[1]);
    }

    [Fact]
    public void StarterInTheOpenShipGetsTheOrdinaryExplosion()
    {
        PlayerControllerB local = Game.NewRound();
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.6f, 0f), 14);
        // With the doors open the ship room does not shelter the player, yet it is not the open
        // either, so no ambush starts and the mine explodes as an ordinary one.
        local.isInHangarShipRoom = true; // doors open: not safe, yet not outdoors either
        Game.Walk(local, 1.5f);
        Assert.True(mine.Mine.UntargetedExplosion);
        Assert.Equal(0, Events);
        Assert.Null(GameObject.Find("AmbushLandMine.Event"));
    }
}
