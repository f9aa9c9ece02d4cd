// Tests for issue 3's mends: broadcast kinds, host Mimic value, Bee activator, config layout, lightning cause.
using System;
using System.Linq;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

public class MendTests
{
    /// <summary>The local player looks at the mine, presses Interact and ends up holding it, looking along +z.</summary>
    internal static void Hold(PlayerControllerB player, CustomMineHandle mine)
    {
        // Zero hold time, evasion and misfire, plus follow and screamer off, make pickup a single
        // press with no random outcome.
        Plugin.DisarmSeconds.Value = Plugin.PickupEvasionChance.Value = Plugin.MisfirePercent.Value = 0f;
        Plugin.FollowEnabled.Value = Plugin.ScreamerEnabled.Value = false;
        player.gameplayCamera.transform.LookAt(mine.Root.transform.position);
        InputAction interact = InputSystem.actions.FindAction("Interact");
        // Three steps with Interact down and three after release give the press time to register
        // before the held object is checked.
        interact.Press(true);
        Engine.Step(3);
        interact.Press(false);
        Engine.Step(3);
        // Identity rotation makes the camera face +z, the direction Throw relies on.
        player.gameplayCamera.transform.rotation = Quaternion.identity;
        Assert.Same(mine.Mine, player.currentlyHeldObjectServer);
    }

    /// <summary>
    /// Holds the mine via Hold, which leaves the camera facing +z, then taps Z for two frames so
    /// the mine is thrown along +z.
    /// </summary>
    internal static void Throw(PlayerControllerB player, CustomMineHandle mine)
    {
        Hold(player, mine);
        Keyboard.current.zKey.Press(true);
        Engine.Step(2);
        Keyboard.current.zKey.Press(false);
    }

    /// <summary>The frisbee messages the host sent client 1 about a mine: kind, position and age.</summary>
    private static (byte Kind, Vector3 At, float Age)[] Sent(CustomMine mine) =>
        NetworkManager.Singleton.CustomMessagingManager.Outbox
            .Where(m => m.ClientId == 1 && m.MessageName == "galrorex.landmines.frisbee.v2" && m.Payload.Length >= 21 && BitConverter.ToUInt64(m.Payload, 1) == mine.NetworkObjectId)
            .Select(m => (m.Payload[0], new Vector3(BitConverter.ToSingle(m.Payload, 9), BitConverter.ToSingle(m.Payload, 13), BitConverter.ToSingle(m.Payload, 17)),
                m.Payload.Length >= 25 ? BitConverter.ToSingle(m.Payload, 21) : -1f)).ToArray();

    /// <summary>
    /// Sent reads each frisbee message as a kind byte, the mine's 8-byte id at offset 1, position
    /// floats at offsets 9, 13 and 17, and an age at 21 when the payload is long enough, otherwise
    /// -1.
    /// </summary>
    [Fact]
    public void ThrownMinesBroadcastFlightStopAndDetonation()
    {
        PlayerControllerB me = Game.NewRound();
        Game.AddPlayer(1, new Vector3(40f, 0.5f, 40f));
        // The wall is centred at z 6 and is 1 m thick, so its near face is at z 5.5 across a 20 m
        // width, in the path of a mine thrown along +z.
        BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 3f, 6f);
        wall.size = new Vector3(20f, 6f, 1f);
        CustomMineHandle stopping = Game.SpawnMine(new Vector3(0f, 0.6f, -1.5f)), exploding = Game.SpawnMine(new Vector3(1f, 0.6f, -1.5f));
        // Expected launch point: 0.2 m below the camera.
        Vector3 origin = me.gameplayCamera.transform.position - Vector3.up * 0.2f;

        // WallPercent 0 makes the wall hit stop the mine (kind 6); at 100 the same hit detonates
        // it (kind 7).
        Plugin.WallPercent.Value = 0f;
        Throw(me, stopping);
        Assert.True(Game.Until(() => Sent(stopping.Mine).Any(m => m.Kind == 6), 3f));
        Plugin.WallPercent.Value = 100f;
        Throw(me, exploding);
        Assert.True(Game.Until(() => Sent(exploding.Mine).Any(m => m.Kind == 7), 3f));

        foreach (CustomMineHandle mine in new[] { stopping, exploding })
        {
            var sent = Sent(mine.Mine);
            // The first message for each mine is kind 3 with age 0, sent at launch.
            Assert.Equal((3, 0f), (sent[0].Kind, sent[0].Age));
            Assert.True(Vector3.Distance(origin, sent[0].At) < 0.01f, sent[0].At.ToString());
            // A later kind 3 message with positive age and more than 1 m forward shows in-flight
            // position updates being sent.
            Assert.Contains(sent, m => m.Kind == 3 && m.Age > 0f && m.At.z > origin.z + 1f);
            var last = sent.Last();
            Assert.Equal(mine == stopping ? 6 : 7, last.Kind);
            // The final message comes after at least 0.3 s and between z 4.5 and 5.6, around the
            // wall's near face at 5.5.
            Assert.True(last.Age > 0.3f && last.At.z > 4.5f && last.At.z < 5.6f, last.ToString());
        }
    }

    [Fact]
    public void HostAppliedMimicKeepsItsDisguiseValue()
    {
        Game.NewRound();
        // Both candidate items have minValue 80 and maxValue 81, and the test expects the spawned
        // Mimic (variant 7) to report 80.
        AllItemsList items = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (string name in new[] { "CashRegister", "GoldBar" })
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.spawnPrefab = new GameObject(name);
            item.minValue = 80;
            item.maxValue = 81;
            items.itemsList.Add(item);
        }
        StartOfRound.Instance.allItemsList = items;
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.6f, 0f), 7);
        Assert.Equal(80, mine.Mine.scrapValue);
    }

    [Fact]
    public void ClientBeeRequestRecordsItsSenderAsActivator()
    {
        Game.NewRound();
        PlayerControllerB client = Game.AddPlayer(1, new Vector3(4f, 0.5f, 4f));
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.6f, 0f), 11);
        // Byte 0 stays zero and bytes 1 to 8 hold the mine's NetworkObjectId.
        byte[] request = new byte[9];
        BitConverter.GetBytes(mine.Mine.NetworkObjectId).CopyTo(request, 1);
        NetworkManager.Singleton.CustomMessagingManager.Receive(1, "galrorex.landmines.bee.v2", request);
        // The host records the sending client's id, 1, as the target, and the activator lookup
        // resolves to that client's player.
        Assert.Equal(1UL, mine.Mine.TpTarget);
        Assert.Same(client, MineActivator.Resolve(mine.Mine));
    }

    /// <summary>
    /// In the first case the saved empty Old value and the description line before New survive; in
    /// the second, Old, absent from the saved text, takes the template's empty value. Both outputs
    /// end with an extra blank line.
    /// </summary>
    [Theory]
    [InlineData("[A]\nOld = 1\n## desc b\nNew = 2\n", "[A]\nOld = \n## desc b\nNew = 5\n", "[A]\nOld = \n## desc b\nNew = 5\n\n")]
    [InlineData("[A]\nOld = \nNew = 2\n", "[A]\nNew = 5\n", "[A]\nOld = \nNew = 5\n\n")]
    public void ArrangeKeepsAnEmptyValueAndTheNextLine(string template, string saved, string expected) =>
        Assert.Equal(expected, ConfigFormatting.Arrange(template, saved));

    [Fact]
    public void LightningPunishmentElectrocutesItsVictim()
    {
        PlayerControllerB me = Game.NewRound();
        // Starts the punishment directly on the local player; the test expects death within three
        // seconds with Electrocution as the cause.
        CardPunishments.Begin(0, 4, 7, me.transform.position, false, 0f, default);
        Assert.True(Game.Until(() => me.isPlayerDead, 3f));
        Assert.Equal(CauseOfDeath.Electrocution, me.causeOfDeath);
    }
}
