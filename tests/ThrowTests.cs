// Z throw, screamer return and Mouse4 parry, driven through input and the throw/parry channels.
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LorsaLio;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

public class ThrowTests
{
    /// <summary>
    /// Throw and flight messages all use this channel; the first payload byte gives the message
    /// kind.
    /// </summary>
    const string Channel = "galrorex.landmines.frisbee.v2";
    static string Log => string.Join("\n", BepInEx.Logging.LogHistory.Lines);
    static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    /// <summary>A fresh round with every chance that is not under test at 0, so no roll decides a test.</summary>
    static PlayerControllerB Round(float x = 0f, float z = -3f)
    {
        PlayerControllerB player = Game.NewRound(x, z);
        // Evasion, follow, misfire, screamer and rare chances are all zeroed; tests that need one
        // set it again.
        Plugin.PickupEvasionChance.Value = Plugin.FollowChance.Value = Plugin.MisfirePercent.Value = Plugin.ScreamerChance.Value = Plugin.RareChance.Value = 0f;
        return player;
    }

    /// <summary>Picks up a fresh mine 1.5 m ahead (along dz): the local player aims and holds Interact, a remote one grabs as its client would.</summary>
    static CustomMineHandle Grab(PlayerControllerB player, float dz = 1.5f)
    {
        CustomMineHandle mine = Game.SpawnMine(player.transform.position + new Vector3(0f, 0.2f, dz));
        player.gameplayCamera.transform.LookAt(mine.Root.transform.position);
        InputAction interact = InputSystem.actions.FindAction("Interact");
        // A remote player has no local input, so its private BeginGrabObject is invoked by
        // reflection, while the local player holds Interact.
        if (player != Game.Local) AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject").Invoke(player, null);
        else interact.Press(true);
        // Waits the configured hold time plus one second for the pickup to finish.
        Game.Until(() => mine.Mine.isHeld, Plugin.DisarmSeconds.Value + 1f);
        interact.Press(false);
        Engine.Step(3);
        Assert.True(player.currentlyHeldObjectServer == mine.Mine, Log);
        return mine;
    }

    static void PressZ(PlayerControllerB player, Vector3 direction)
    {
        // Z throws along the camera's facing, so the camera is turned to the requested direction
        // first.
        player.gameplayCamera.transform.rotation = Quaternion.LookRotation(direction);
        Keyboard.current.zKey.Press(true);
        Engine.Step(2);
        Keyboard.current.zKey.Press(false);
        Engine.Step(2);
    }

    static void Send(ulong client, byte kind, ulong id, Vector3? direction = null)
    {
        // The payload is a kind byte, the mine's ulong id, and the three direction floats when
        // given; Receive makes it arrive as if sent by the given client.
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        writer.WriteValueSafe(in kind);
        writer.WriteValueSafe(in id);
        if (direction is Vector3 d) { writer.WriteValueSafe(in d.x); writer.WriteValueSafe(in d.y); writer.WriteValueSafe(in d.z); }
        Messages.Receive(client, Channel, writer.ToArray());
    }

    /// <summary>
    /// True when any message of this kind went to this client on the throw channel.
    /// </summary>
    static bool Sent(ulong client, byte kind) => Messages.Outbox.Any(m => m.MessageName == Channel && m.ClientId == client && m.Payload[0] == kind);

    /// <summary>A remote client's throw as the host sees it: request (0), approval to the client (1), ready (2), then the client's drop.</summary>
    static CustomMineHandle RemoteThrow(PlayerControllerB thrower, Vector3 direction, float dz = 1.5f)
    {
        CustomMineHandle mine = Grab(thrower, dz);
        Send(thrower.actualClientId, 0, mine.Mine.NetworkObjectId, direction);
        Assert.True(Sent(thrower.actualClientId, 1), Log);
        Send(thrower.actualClientId, 2, mine.Mine.NetworkObjectId);
        Engine.Step(2);
        Assert.False(mine.Mine.InFlight); // not before the host sees the drop
        // Drops the mine where it is, as the client's own drop would arrive at the host.
        thrower.DiscardHeldObject(true, null, mine.Mine.transform.position, false);
        Engine.Step(2);
        return mine;
    }

    [Fact]
    public void ZThrowsTheHeldMineIntoAWallWhereItExplodes()
    {
        PlayerControllerB player = Round(0f, -10f);
        // A wall at the origin stands between the player at z -10 and anything flying +z.
        new GameObject("Wall").AddComponent<BoxCollider>().size = new Vector3(20f, 6f, 1f);
        CustomMineHandle mine = Grab(player);
        PressZ(player, Vector3.forward);
        Assert.True(Game.Logged("[Frisbee] Launch id=" + mine.Mine.NetworkObjectId), Log);
        Assert.True(mine.Mine.InFlight && !mine.Mine.isHeld && !player.isHoldingObject);
        Assert.True(Game.Until(() => mine.Landmine.hasExploded, 3f), Log);
        Assert.True(Game.Logged("[Frisbee] Impact Wall") && Game.Logged("explode=True"));
        Assert.False(player.isPlayerDead);
    }

    [Fact]
    public void AThrowOntoTheFloorLandsWithoutExploding()
    {
        PlayerControllerB player = Round();
        CustomMineHandle mine = Grab(player);
        // Aiming 45° down and forward makes the first hit the floor.
        PressZ(player, new Vector3(0f, -1f, 1f));
        Assert.True(Game.Until(() => Game.Logged("[Frisbee] Impact Floor"), 3f), Log);
        Game.Seconds(0.5f);
        Assert.True(Game.Logged("explode=False") && !mine.Mine.IsExploding && !mine.Mine.InFlight && mine.Mine.grabbable);
    }

    [Fact]
    public void AThrowKillsTheRemotePlayerItHits()
    {
        PlayerControllerB player = Round(0f, -10f);
        PlayerControllerB other = Game.AddPlayer(1, new Vector3(0f, 0.5f, -3f));
        CustomMineHandle mine = Grab(player);
        // Aims from the local camera straight at the other player's camera.
        PressZ(player, other.gameplayCamera.transform.position - player.gameplayCamera.transform.position);
        Assert.True(Game.Until(() => other.isPlayerDead, 2f), Log);
        Assert.Equal(CauseOfDeath.Blast, other.causeOfDeath);
        Assert.True(mine.Landmine.hasExploded && !player.isPlayerDead);
        // Client 1 also receives the detonation message, kind 7.
        Assert.True(Sent(1, 7));
    }

    [Fact]
    public void AFlightWithNothingToHitStopsAfterTwelveSeconds()
    {
        PlayerControllerB player = Round();
        // Low gravity and a fast straight-up throw keep the mine aloft with nothing to hit before
        // the timeout.
        Plugin.Gravity.Value = 1f;
        Plugin.ThrowSpeed.Value = 40f;
        CustomMineHandle mine = Grab(player);
        PressZ(player, Vector3.up + Vector3.forward * 0.01f);
        // Still in flight at 11.5 s, and stopped within the next second, so the flight ends at
        // about twelve seconds without exploding.
        Game.Seconds(11.5f);
        Assert.True(mine.Mine.InFlight, Log);
        Assert.True(Game.Until(() => !mine.Mine.InFlight, 1f));
        Assert.True(Game.Logged("[Frisbee] Flight timeout") && !mine.Mine.IsExploding);
    }

    [Fact]
    public void MisfireAtHundredPercentDetonatesInHand()
    {
        PlayerControllerB player = Round();
        Plugin.MisfirePercent.Value = 100f;
        CustomMineHandle mine = Grab(player);
        PressZ(player, Vector3.forward);
        Assert.True(Game.Logged("[Frisbee] Z misfire"), Log);
        Assert.False(Game.Logged("[Frisbee] Launch"));
        Assert.True(mine.Landmine.hasExploded && player.isPlayerDead);
    }

    [Fact]
    public void ThrowingDisabledRefusesZ()
    {
        PlayerControllerB player = Round();
        // With throwing disabled, Z must leave the mine held and out of flight.
        Plugin.EnableThrow.Value = false;
        CustomMineHandle mine = Grab(player);
        PressZ(player, Vector3.forward);
        Game.Seconds(0.5f);
        Assert.False(Game.Logged("[Frisbee] Launch"), Log);
        Assert.True(mine.Mine.isHeld && player.currentlyHeldObjectServer == mine.Mine && !mine.Mine.InFlight);
    }

    [Fact]
    public void TheHostLaunchesARemoteClientsThrowAfterItsDrop()
    {
        // The local player is put 20 m away so the remote throw does not involve them.
        Round(0f, -20f);
        PlayerControllerB thrower = Game.AddPlayer(1, new Vector3(0f, 0.5f, 0f));
        CustomMineHandle mine = RemoteThrow(thrower, Vector3.forward);
        Assert.True(Game.Logged("[Frisbee] Launch id=" + mine.Mine.NetworkObjectId + ", client=1"), Log);
        Assert.True(mine.Mine.InFlight && Sent(1, 3));
    }

    [Fact]
    public void TheHostRejectsThrowRequestsThatAreNotTheHoldersOwn()
    {
        Round(0f, -20f);
        PlayerControllerB holder = Game.AddPlayer(1, new Vector3(0f, 0.5f, 0f));
        Game.AddPlayer(2, new Vector3(5f, 0.5f, 0f));
        CustomMineHandle mine = Grab(holder);
        ulong id = mine.Mine.NetworkObjectId;
        // Client 2 does not hold the mine, so its request is refused with kind 5 and no approval.
        Send(2, 0, id, Vector3.forward);
        Assert.True(Sent(2, 5) && !Sent(2, 1));
        // A zero direction from the holder is refused the same way.
        Send(1, 0, id, Vector3.zero);
        Assert.True(Sent(1, 5) && !Sent(1, 1));
        // A valid request from the holder, then a drop, then a ready signal from client 2: the
        // mismatched ready must not launch the mine.
        Send(1, 0, id, Vector3.forward);
        holder.DiscardHeldObject();
        Send(2, 2, id);
        Game.Seconds(0.5f);
        Assert.False(mine.Mine.InFlight, Log);
    }

    [Theory]
    [InlineData(0ul)]
    [InlineData(1ul)]
    public void AScreamerReturnTurnsTheMineBackAtItsThrowerWhoAloneHearsIt(ulong throwerId)
    {
        PlayerControllerB local = Round(-5f, 0f);
        PlayerControllerB remote = Game.AddPlayer(1, new Vector3(5f, 0.5f, 0f));
        PlayerControllerB thrower = throwerId == 0 ? local : remote;
        Plugin.ScreamerChance.Value = 100f;
        Plugin.ReturnDelayMin.Value = 0.5f;
        // A return delay of 0.5 to 0.7 s; the assert allows 0.05 s on either side for frame
        // timing.
        Plugin.ReturnDelayMax.Value = 0.7f;
        if (throwerId == 0) { Grab(local); PressZ(local, Vector3.forward); }
        else RemoteThrow(remote, Vector3.forward);
        float launched = Time.time;
        Assert.True(Game.Until(() => Game.Logged("[Screamer] Return"), 1f), Log);
        Assert.InRange(Time.time - launched, 0.45f, 0.75f);
        // The screamer sound plays locally only when the local player threw.
        Assert.Equal(throwerId == 0, Object.FindObjectsOfType<AudioSource>().Any(s => s.name == "LandmineScreamerAudio"));
        // A remote thrower gets a kind 8 message; the first of its last eight bytes is 1, the low
        // byte of id 1 in a little-endian ulong.
        Assert.Equal(throwerId == 1, Messages.Outbox.Any(m => m.MessageName == Channel && m.ClientId == 1 && m.Payload[0] == 8 && m.Payload[^8] == 1));
        Assert.True(Game.Until(() => thrower.isPlayerDead, 1f), Log);
    }

    /// <summary>A remote player 8 m ahead throws at the local one, who presses Mouse4 once the mine is `press` metres off.</summary>
    static (PlayerControllerB, PlayerControllerB, CustomMineHandle) ParryRun(float press, float tap = 0f)
    {
        PlayerControllerB local = Round(0f, 0f);
        PlayerControllerB thrower = Game.AddPlayer(1, new Vector3(0f, 0.5f, 8f));
        // Distances to the local player are measured to a chest point 0.25 m below the camera.
        Vector3 chest = local.gameplayCamera.transform.position - Vector3.up * 0.25f;
        // The thrower at z 8 grabs a mine 1.5 m towards the local player and throws it back along
        // -z.
        CustomMineHandle mine = RemoteThrow(thrower, Vector3.back, -1.5f);
        // An optional earlier tap once the mine is within tap metres, used to check the retap
        // rule.
        if (tap > 0f && Game.Until(() => (mine.Mine.FlightPosition - chest).magnitude < tap, 2f))
        {
            Mouse.current.backButton.Press(true);
            Engine.Step(2);
            Mouse.current.backButton.Press(false);
        }
        // The 0.02 s window must hold a physics step: every sixth frame has none (1/60 s frames, 0.02 s steps).
        Game.Until(() => (mine.Mine.FlightPosition - chest).magnitude < press && Time.frameCount % 6 != 5, 2f);
        Mouse.current.backButton.Press(true);
        // Mouse4 is held for 0.2 s so the parry window has frames to register.
        Game.Seconds(0.2f);
        Mouse.current.backButton.Press(false);
        return (local, thrower, mine);
    }

    [Fact]
    public void Mouse4AsTheMineArrivesParriesItBackAtTheThrower()
    {
        var (local, thrower, mine) = ParryRun(1.8f);
        // After the parry the local client, id 0, owns the mine.
        Assert.Equal(0ul, mine.Mine.ParryOwner);
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.name == "Parry.Sound" && s.clip != null);
        // Client 1 gets a parry message with 1 in the first byte and 1 at offset 9.
        Assert.Contains(Messages.Outbox, m => m.MessageName == "galrorex.landmines.parry.v2" && m.ClientId == 1 && m.Payload[0] == 1 && m.Payload[9] == 1);
        Assert.True(Game.Until(() => thrower.isPlayerDead, 2f), Log);
        Assert.False(local.isPlayerDead);
    }

    [Theory]
    [InlineData(6f, 0f)]
    [InlineData(1.8f, 3.5f)]
    public void Mouse4OutsideTheWindowOrRetappedWithinAQuarterSecondDoesNotParry(float press, float tap)
    {
        var (local, _, mine) = ParryRun(press, tap);
        Assert.True(Game.Until(() => local.isPlayerDead, 2f), Log);
        Assert.Equal(ulong.MaxValue, mine.Mine.ParryOwner);
    }
}
