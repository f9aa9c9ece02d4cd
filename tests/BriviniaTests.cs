// Tests for BriviniaCheats and the extras behind it (issue 4): the check refuses everyone; aiming rules.
using System.Linq;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

/// <summary>
/// These tests check that every entry point behind BriviniaCheats refuses without authorization,
/// and they check the target selection, aim point and guided parry that sit behind that check.
/// </summary>
public class BriviniaTests
{
    [Fact]
    public void AllowedRefusesNullAndEveryPlayer()
    {
        PlayerControllerB me = Game.NewRound();
        PlayerControllerB other = Game.AddPlayer(1, new Vector3(3f, 0.5f, 0f));
        Assert.False(BriviniaCheats.Allowed(null));
        // The ids cover zero, small values and the maximum; both players share each id, so neither
        // one may pass.
        foreach (ulong steam in new ulong[] { 0, 1, 12345, ulong.MaxValue })
        {
            me.playerSteamId = other.playerSteamId = steam;
            Assert.False(BriviniaCheats.Allowed(me) || BriviniaCheats.Allowed(other));
        }
        Assert.Contains("NOT AUTHORIZED", TestingTargetApi.IdentityStatus());
    }

    [Fact]
    public void SelectTargetPicksTheAimedAtLivingControlledOtherInSight()
    {
        // The local player stands at z -3, with player 1 straight ahead at z 5 and player 2 three
        // units to the side.
        PlayerControllerB me = Game.NewRound(0f, -3f);
        PlayerControllerB ahead = Game.AddPlayer(1, new Vector3(0f, 0.5f, 5f)), side = Game.AddPlayer(2, new Vector3(3f, 0.5f, 5f));
        // Aiming forward picks player 1, the one nearest the aim line, over the player off to the
        // side.
        Assert.Equal(1UL, BriviniaCheats.SelectTarget(me, Vector3.forward));
        // The thrower's own chest lies straight below its eye.
        Assert.Equal(ulong.MaxValue, BriviniaCheats.SelectTarget(me, Vector3.down));
        // ulong.MaxValue stands for no target.
        Assert.Equal(ulong.MaxValue, BriviniaCheats.SelectTarget(me, Vector3.back));
        // The wall stands between the players, 20 wide and 4 high, and blocks the line of sight to
        // both of them.
        BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 2f, 1f);
        wall.size = new Vector3(20f, 4f, 0.5f);
        Assert.Equal(ulong.MaxValue, BriviniaCheats.SelectTarget(me, Vector3.forward));
        wall.gameObject.SetActive(false);
        ahead.isPlayerDead = true;
        // With player 1 dead and the wall off, the off-axis player 2 is chosen.
        Assert.Equal(2UL, BriviniaCheats.SelectTarget(me, Vector3.forward));
        side.isPlayerControlled = false;
        // A player that is not controlled is skipped as well, which leaves nobody to select.
        Assert.Equal(ulong.MaxValue, BriviniaCheats.SelectTarget(me, Vector3.forward));
    }

    [Fact]
    public void AimPointFollowsALivingPlayerAndValidTargetRefusesSelfAndNone()
    {
        PlayerControllerB me = Game.NewRound();
        PlayerControllerB other = Game.AddPlayer(1, new Vector3(2f, 0.5f, 4f));
        // The aim point is the camera position 0.15 below eye height; checking it again after a
        // teleport shows it follows the player's current position.
        for (int step = 0; step < 2; step++)
        {
            Assert.True(BriviniaCheats.AimPoint(1, out Vector3 point));
            Assert.True(Vector3.Distance(other.gameplayCamera.transform.position - Vector3.up * 0.15f, point) < 0.001f);
            other.TeleportPlayer(other.transform.position + new Vector3(5f, 0f, 3f));
        }
        Assert.True(BriviniaCheats.ValidTarget(me, 1));
        // The local client's own id 0 and ulong.MaxValue are both refused.
        Assert.False(BriviniaCheats.ValidTarget(me, 0) || BriviniaCheats.ValidTarget(me, ulong.MaxValue) || BriviniaCheats.AimPoint(ulong.MaxValue, out _));
        other.KillPlayer(Vector3.zero);
        // Once the player is dead, it gives neither an aim point nor a valid target.
        Assert.False(BriviniaCheats.AimPoint(1, out _) || BriviniaCheats.ValidTarget(me, 1));
    }

    [Fact]
    public void GuidedThrowIsRefusedWithoutAuthorization()
    {
        PlayerControllerB me = Game.NewRound();
        Game.AddPlayer(1, new Vector3(0f, 0.5f, 5f));
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.6f, -1.5f));
        MendTests.Hold(me, mine);
        // A middle click would start a guided throw, but without authorization no guided mine
        // appears.
        Mouse.current.middleButton.Press(true);
        Engine.Step(3);
        Assert.Null(CheatHud.Guided);
        Mouse.current.middleButton.Press(false);
        Game.Seconds(1f);
        // The mine stays in hand and is never launched.
        Assert.Same(mine.Mine, me.currentlyHeldObjectServer);
        Assert.False(mine.Mine.InFlight);
    }

    [Fact]
    public void CoinRelayIsRefusedWithoutAuthorization()
    {
        PlayerControllerB me = Game.NewRound();
        Mouse.current.forwardButton.Press(true);
        Game.Seconds(1f);
        // A held forward button must neither spawn a coin nor start a charge, which reads below
        // zero here.
        Assert.True(CheatHud.Coin == null && CheatHud.Charge < 0f);
        Mouse.current.forwardButton.Press(false);
        Game.Seconds(1f);
        Assert.False(CoinSystem.Busy(me.actualClientId));
        Assert.Null(CheatHud.Coin);
    }

    [Fact]
    public void IncomingMineIsRefusedWithoutAuthorization()
    {
        Game.NewRound();
        Assert.Equal("Solo authorized Steam host required.", TestingTargetApi.IncomingMine());
        Engine.Step(3);
        // No mine at all exists after the refusal.
        Assert.Empty(Object.FindObjectsOfType<CustomMine>());
    }

    /// <summary>
    /// Behind the check: the public parry (mode 1) gives a thrown mine the thrower as guided target;
    /// it then steers to the thrower, who has stepped aside and whom an unguided mine would miss.
    /// </summary>
    [Fact]
    public void ParriedMineSteersToItsGuidedTarget()
    {
        PlayerControllerB me = Game.NewRound(0f, -3f);
        PlayerControllerB defender = Game.AddPlayer(1, new Vector3(0f, 0.5f, 9f));
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.6f, -1.5f));
        MendTests.Throw(me, mine);
        // The guard point sits 0.25 below the defender's eye, and the parry is sent once the mine
        // comes within 1.5 of it.
        Vector3 guard = defender.gameplayCamera.transform.position - Vector3.up * 0.25f;
        // The guard opens for 0.02 s, so it is raised just before a frame that runs a physics step
        // (one frame in six runs none: frame 6k+1).
        Assert.True(Game.Until(() => Vector3.Distance(mine.Mine.FlightPosition, guard) < 1.5f && Time.frameCount % 6 != 0, 2f));
        // Client 1 sends the parry on the parry channel, and after one frame the mine records it
        // as the parry owner.
        NetworkManager.Singleton.CustomMessagingManager.Receive(1, "galrorex.landmines.parry.v2", new byte[] { 0, 1, 0, 0, 0, 0 });
        Engine.Step();
        Assert.Equal(1UL, mine.Mine.ParryOwner);
        // The thrower steps two units aside, so only a mine that steers can still reach it within
        // two seconds.
        me.TeleportPlayer(me.transform.position + Vector3.right * 2f);
        Assert.True(Game.Until(() => me.isPlayerDead, 2f));
        Assert.False(defender.isPlayerDead);
    }
}
