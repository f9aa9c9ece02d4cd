/*
 * Checks hold-to-pick-up for mines. Holding Interact fills the game's hold bar and then picks up a
 * disarmed mine. A Mimic or a zero hold time picks up on one press, and evasion makes the mine hop
 * away with a voice clip and a pickup-reaction message. Releasing early resets progress, and a
 * dropped mine rearms only some time after it lands. The follow rebellion chases the holder with
 * rising beeps until it explodes. Aimed zeroes evasion and follow chances so each test turns on
 * only the outcome it checks; Armed reads Landmine's private mineActivated field by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LorsaLio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

public class PickupTests
{
    private static InputAction Interact => InputSystem.actions.FindAction("Interact");
    /// <summary>
    /// Fill amount of the game's hold-interaction bar, from 0 to 1.
    /// </summary>
    private static float Bar => HUDManager.Instance.holdInteractionFillAmount.fillAmount;

    /// <summary>A round with the local player 1.5 m from a resting mine, looking at it; evasion and rebellion off.</summary>
    private static (PlayerControllerB, CustomMineHandle) Aimed(int variant = 1)
    {
        // The player stands at z -1.5 and the mine at the origin, 1.5 m apart.
        PlayerControllerB player = Game.NewRound(0f, -1.5f);
        Plugin.PickupEvasionChance.Value = 0f;
        Plugin.FollowChance.Value = 0f;
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.6f, 0f), variant);
        player.gameplayCamera.transform.LookAt(mine.Root.transform.position);
        return (player, mine);
    }

    private static bool Armed(CustomMineHandle mine) => (bool)AccessTools.Field(typeof(Landmine), "mineActivated").GetValue(mine.Landmine);

    [Fact]
    public void HoldingInteractFillsTheBarThenPicksUp()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Aimed();
        Interact.Press(true);
        try
        {
            Game.Seconds(1f);
            Assert.False(mine.Mine.isHeld);
            // After one second the bar is between 0.4 and 0.6, which fits a hold of about two
            // seconds (1 s / 0.5 = 2 s), and pickup follows within 1.2 s more.
            Assert.InRange(Bar, 0.4f, 0.6f);
            Assert.True(Game.Until(() => mine.Mine.isHeld, 1.2f));
            // A picked-up mine must not be left armed.
            Assert.False(Armed(mine));
        }
        finally { Interact.Press(false); }
        // Half a second after release, the server-side held object is checked, as well as isHeld.
        Game.Seconds(0.5f);
        Assert.Same(mine.Mine, player.currentlyHeldObjectServer);
        Assert.True(Game.Logged("[Disarm] Normal pickup"));
    }

    /// <summary>A Mimic, or a hold time of 0, takes no hold: one press picks the mine up.</summary>
    [Theory]
    [InlineData(7, 2f)]
    [InlineData(1, 0f)]
    public void PickedUpAtOnceWhenNoHoldApplies(int variant, float hold)
    {
        (PlayerControllerB player, CustomMineHandle mine) = Aimed(variant);
        // Variant 7 with a 2 s hold and variant 1 with 0 s both must be held within 0.2 s of a
        // single press.
        Plugin.DisarmSeconds.Value = hold;
        Interact.Press(true);
        Interact.Press(false);
        Assert.True(Game.Until(() => mine.Mine.isHeld, 0.2f));
    }

    [Fact]
    public void EvasionAtFullChanceHopsAwayWithTheVoice()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Aimed();
        // A remote player gives the pickup-reaction message a recipient.
        Game.AddPlayer(1, new Vector3(20f, 0.5f, 20f));
        Plugin.PickupEvasionChance.Value = 100f;
        Vector3 before = mine.Root.transform.position;
        Interact.Press(true);
        try { Assert.True(Game.Until(() => mine.Mine.Evasive, 2.5f)); }
        finally { Interact.Press(false); }
        OutboxMessage hop = NetworkManager.Singleton.CustomMessagingManager.Outbox.Last(m => m.MessageName.Contains("pickup-reaction"));
        // The hop's reaction kind is sent as 2 in the first payload byte.
        Assert.Equal(2, hop.Payload[0]);
        AudioSource voice = Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "Mine.PickupResponse");
        Assert.True(voice.isPlaying && voice.clip != null);
        Game.Seconds(0.5f);
        Assert.False(mine.Mine.isHeld);
        Assert.False(mine.Mine.Evasive);
        // Moving more than 0.3 m shows the mine hopped away rather than just refusing the pickup.
        Assert.True(Vector3.Distance(before, mine.Root.transform.position) > 0.3f);
    }

    [Fact]
    public void ReleasingBeforeHoldSecondsCancelsAndEmptiesTheBar()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Aimed();
        Interact.Press(true);
        Game.Seconds(1.5f);
        Interact.Press(false);
        // Two steps after releasing at 1.5 s the bar reads exactly 0.
        Engine.Step(2);
        Assert.Equal(0f, Bar);
        Interact.Press(true);
        try
        {
            // A new one-second hold does not pick up, so progress restarted from zero; 1.5 s
            // carried over plus 1 s would have passed the hold time.
            Game.Seconds(1f);
            Assert.False(mine.Mine.isHeld);
        }
        finally { Interact.Press(false); }
    }

    [Fact]
    public void DroppedMineRearmsOnlyAfterItRests()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Aimed();
        Plugin.DisarmSeconds.Value = 0f;
        Interact.Press(true);
        Interact.Press(false);
        Assert.True(Game.Until(() => mine.Mine.isHeld, 0.5f));
        Game.Seconds(0.5f);
        player.DiscardHeldObject();
        Assert.True(Game.Until(() => mine.Mine.hasHitGround, 1f));
        // Unarmed 1.6 s after landing but armed by 1.85 s, so rearming waits between those times
        // after the mine rests.
        Game.Seconds(1.6f);
        Assert.False(Armed(mine));
        Game.Seconds(0.25f);
        Assert.True(Armed(mine));
    }

    [Fact]
    public void RebellionChasesTheHolderWithRisingBeepsThenExplodes()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Aimed();
        Plugin.FollowChance.Value = 100f;
        // The four-second chase time is what the frame count below is measured against.
        Plugin.FollowDuration.Value = 4f;
        Interact.Press(true);
        try { Assert.True(Game.Until(() => mine.Mine.Following, 3f)); }
        finally { Interact.Press(false); }
        Assert.Null(player.currentlyHeldObjectServer);
        Vector3 start = mine.Root.transform.position;
        // The player walks along -z, so the mine must move more than 5 m back to keep up.
        player.moveInputVector = new Vector2(0f, -1f);
        List<float> pitches = new List<float>();
        bool wasPlaying = false;
        int frames = 0;
        Assert.True(Game.Until(() =>
        {
            AudioSource beep = mine.Root.transform.Find("LandmineTimerAudio")?.GetComponent<AudioSource>();
            // A pitch is recorded only when a beep starts playing, so each beep counts once.
            if (beep != null && beep.isPlaying && !wasPlaying) pitches.Add(beep.pitch);
            wasPlaying = beep != null && beep.isPlaying;
            frames++;
            return mine.Mine.IsExploding;
        }, 5f));
        player.moveInputVector = Vector2.zero;
        // At 60 frames per second the explosion must land between 3.9 and 4.1 s, matching
        // FollowDuration.
        Assert.InRange(frames / 60f, 3.9f, 4.1f);
        Assert.True(start.z - mine.Root.transform.position.z > 5f, mine.Root.transform.position.ToString());
        // At least four beeps, each strictly higher in pitch than the one before.
        Assert.True(pitches.Count >= 4 && pitches.Zip(pitches.Skip(1)).All(p => p.Second > p.First), string.Join(",", pitches));
        Assert.True(Game.Logged("chase timer expired"));
    }
}
