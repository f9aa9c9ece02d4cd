// Terminal firework: a player at the terminal of a landed ship is carried out of the door and blown up at the top.
using System.Linq;
using GameNetcodeStuff;
using LorsaLio;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LorsaLio.Tests;

public class TerminalFireworkTests
{
    /// <summary>
    /// All log lines joined, used as the failure message so a failing assert shows what was logged.
    /// </summary>
    static string Log => string.Join("\n", BepInEx.Logging.LogHistory.Lines);
    /// <summary>
    /// Matches the outside-door position Ship sets, 4 m along +z.
    /// </summary>
    static readonly Vector3 Door = new Vector3(0f, 0.5f, 4f);

    /// <summary>A landed ship (centre at the origin, door 4 m along +z) with a terminal the local player is using.</summary>
    static PlayerControllerB Ship(float chance = 100f)
    {
        PlayerControllerB player = Game.NewRound(0f, 0f);
        StartOfRound round = StartOfRound.Instance;
        round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
        round.outsideDoorPosition = new GameObject("OutsideDoor").transform;
        round.outsideDoorPosition.position = Door;
        new GameObject("Terminal").AddComponent<Terminal>().terminalInUse = true;
        // A one-second check interval lets a capture happen inside the 1.5 s wait used by the
        // tests.
        Plugin.TerminalCheckInterval.Value = 1f;
        Plugin.TerminalChance.Value = chance;
        Engine.Step();
        round.shipHasLanded = true;
        player.inTerminalMenu = true;
        return player;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void APlayerAtTheTerminalIsCarriedOutOfTheDoorAndDiesByBlastAtTheTop(bool removeBody)
    {
        PlayerControllerB player = Ship();
        Plugin.TerminalRemoveBody.Value = removeBody;
        Assert.True(Game.Until(() => Game.Logged("[TerminalFirework] Capture player=0"), 1.5f), Log);
        // Three steps after capture the player is out of the terminal menu and the terminal is
        // free again.
        Engine.Step(3);
        Assert.False(player.inTerminalMenu);
        Assert.False(Object.FindObjectOfType<Terminal>().terminalInUse);
        float nearestDoor = float.MaxValue;
        Assert.True(Game.Until(() =>
        {
            // Tracks the closest approach to a point 0.8 m above the door, to show the ride passes
            // through the doorway.
            nearestDoor = Mathf.Min(nearestDoor, Vector3.Distance(player.transform.position, Door + Vector3.up * 0.8f));
            return player.isPlayerDead;
        }, 5f), Log);
        // The top is the door moved TerminalDistance along +z and raised by TerminalHeight plus
        // the same 0.8 m offset.
        Vector3 top = Door + Vector3.forward * Plugin.TerminalDistance.Value + Vector3.up * (Plugin.TerminalHeight.Value + 0.8f);
        Assert.True(nearestDoor < 0.5f, nearestDoor.ToString());
        Assert.True(Vector3.Distance(player.transform.position, top) < 0.5f, player.transform.position.ToString());
        Assert.Equal(CauseOfDeath.Blast, player.causeOfDeath);
        // With removeBody set no corpse remains; otherwise one does.
        Assert.Equal(removeBody, player.deadBody == null);
        Assert.NotNull(GameObject.Find("Galrorex.TerminalExplosionChain"));
    }

    [Theory]
    [InlineData(0)] // the ship has not landed
    [InlineData(1)] // the roll fails at 0%
    [InlineData(2)] // the player left the terminal before the check
    public void NobodyIsCapturedOffTheGroundOnAFailedRollOrAwayFromTheTerminal(int kind)
    {
        PlayerControllerB player = Ship(kind == 1 ? 0f : 100f);
        if (kind == 0) StartOfRound.Instance.shipHasLanded = false;
        // The player leaves the terminal two frames in, before the first one-second check.
        if (kind == 2) { Engine.Step(2); player.inTerminalMenu = false; }
        Game.Seconds(kind == 0 ? 31f : 2.5f); // past the 30 s first check a round-start timer would have made
        Assert.False(Game.Logged("[TerminalFirework] Capture"), Log);
        Assert.False(player.isPlayerDead || player.GetComponent<AbductionRide>() != null);
    }

    [Fact]
    public void AClientsTerminalReportGetsItCapturedAndTheRideSentToClients()
    {
        PlayerControllerB local = Ship();
        local.inTerminalMenu = false;
        PlayerControllerB remote = Game.AddPlayer(1, new Vector3(2f, 0.5f, 0f));
        using (var writer = new FastBufferWriter(8, Allocator.Temp))
        {
            // The client's report is a type byte of 1 followed by a bool saying the terminal is in
            // use.
            byte type = 1; bool inUse = true;
            writer.WriteValueSafe(in type); writer.WriteValueSafe(in inUse);
            NetworkManager.Singleton.CustomMessagingManager.Receive(1, "galrorex.landmines.terminalfirework.v3", writer.ToArray());
        }
        Assert.True(Game.Until(() => Game.Logged("[TerminalFirework] Capture player=1"), 1.5f), Log);
        OutboxMessage capture = NetworkManager.Singleton.CustomMessagingManager.Outbox.Last(m => m.MessageName == "galrorex.landmines.terminalfirework.v3");
        // The capture is sent to client 1, with the captured player's id, 1, as a ulong at offset
        // 9.
        Assert.Equal(1ul, capture.ClientId);
        Assert.Equal(1ul, System.BitConverter.ToUInt64(capture.Payload, 9));
        Assert.NotNull(remote.GetComponent<AbductionRide>());
    }
}
