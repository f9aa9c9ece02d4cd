// Tests of the Card mine (variant 13): the offer, the rewards, the punishments, the escape and the timeout.
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using LorsaLio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

/// <summary>
/// Every test starts with Game.NewRound, which puts every setting back to its default, so the
/// Plugin values set here last for that test only.
/// </summary>
public class CardMineTests
{
    /// <summary>Walks the player over a Card mine 3 m ahead until the four cards are up; returns the dealt faces.</summary>
    private static string[] Offer(PlayerControllerB player, out CustomMineHandle mine)
    {
        // Mine at z = 0 with the player at the NewRound spot z = -3; Walk moves along +z, so 1.3 s
        // of walking brings the player onto it.
        mine = Game.SpawnMine(player.transform.position + new Vector3(0f, 0f, 3f), 13);
        Game.Walk(player, 1.3f);
        // Cards are numbered 0 to 3, so the fourth card existing means the whole offer is up; up
        // to 6 s is allowed.
        Assert.True(Game.Until(() => GameObject.Find("Cards.Card3") != null, 6f), Log());
        // The offer has to appear centred on the mine, within 0.6 m of its root.
        Assert.True(Vector3.Distance(mine.Root.transform.position, GameObject.Find("Cards.Offer").transform.position) < 0.6f);
        string line = LogHistory.Lines.Last(l => l.Contains("[Cards] Offer mine="));
        // Takes the text after "cards=", drops the final period and splits on commas;
        // "cards=Scrap,Heal,Ziro,Rysu." gives four faces whose indices match the Card0 to Card3
        // objects Choose looks up.
        return line.Substring(line.IndexOf("cards=") + 6).TrimEnd('.').Split(',');
    }

    /// <summary>Looks at the card and presses Interact.</summary>
    private static void Choose(PlayerControllerB player, int card)
    {
        // The Interact press picks the card the camera faces, so the camera is aimed at the card's
        // centre first.
        player.gameplayCamera.transform.LookAt(GameObject.Find("Cards.Card" + card).transform.position);
        InputAction interact = InputSystem.actions.FindAction("Interact");
        interact.Press(true);
        // Held for two frames so the press is seen, then released with one more frame so the
        // choice is handled before the caller asserts.
        Engine.Step(2);
        interact.Press(false);
        Engine.Step();
    }

    /// <summary>The smallest item AnvilMine and the scrap reward accept: a scrap "Cash register" with a network prefab.</summary>
    private static void AddCashRegister()
    {
        GameObject prefab = GameObject.CreateAsset("CashRegister");
        prefab.AddComponent<NetworkObject>();
        Item item = ScriptableObject.CreateInstance<Item>();
        item.itemName = "Cash register";
        item.isScrap = true;
        item.spawnPrefab = prefab;
        prefab.AddComponent<PhysicsProp>().itemProperties = item;
        // Replaces the whole item list, so this register is the only item any lookup can find.
        StartOfRound.Instance.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        StartOfRound.Instance.allItemsList.itemsList.Add(item);
    }

    /// <summary>
    /// Failure message: the last 30 log lines, enough to show how far the mine got.
    /// </summary>
    private static string Log() => string.Join("\n", LogHistory.Lines.TakeLast(30));

    [Fact]
    public void ScrapCardSpawnsScrapWorthScrapValue()
    {
        PlayerControllerB player = Game.NewRound();
        AddCashRegister();
        // With 77 as the reward, the level total must rise by exactly 77 and a prop worth 77 must
        // exist.
        Plugin.CardScrap.Value = 77;
        string[] faces = Offer(player, out _);
        // Read before choosing, so the comparison counts only the reward.
        float before = RoundManager.Instance.totalScrapValueInLevel;
        Choose(player, Array.IndexOf(faces, "Scrap"));
        Assert.True(Game.Until(() => RoundManager.Instance.totalScrapValueInLevel > before, 2f), Log());
        Assert.Equal(before + 77, RoundManager.Instance.totalScrapValueInLevel);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<PhysicsProp>(), p => p.scrapValue == 77);
        Assert.False(player.isPlayerDead);
    }

    /// <summary>
    /// 50 + 20 = 70; 90 + 20 = 110, capped to 100.
    /// </summary>
    [Theory]
    [InlineData(50, 70)]
    [InlineData(90, 100)]
    public void HealCardRaisesHealthByHealAmountCappedAt100(int health, int expected)
    {
        PlayerControllerB player = Game.NewRound();
        Plugin.CardHeal.Value = 20;
        string[] faces = Offer(player, out _);
        // Set after the offer so walking onto the mine cannot change it before the choice.
        player.health = health;
        Choose(player, Array.IndexOf(faces, "Heal"));
        Assert.True(Game.Until(() => player.health != health, 2f), Log());
        Assert.Equal(expected, player.health);
    }

    /// <summary>
    /// Each punishment kind is paired with its cause of death and a wait long enough for it to
    /// finish.
    /// </summary>
    [Theory]
    [InlineData(2, CauseOfDeath.Gravity, 8f)]
    [InlineData(3, CauseOfDeath.Crushing, 6f)]
    [InlineData(4, CauseOfDeath.Electrocution, 6f)]
    [InlineData(5, CauseOfDeath.Blast, 7f)]
    [InlineData(6, CauseOfDeath.Crushing, 6f)]
    public void ZiroCardKillsByTheTestPunishment(int kind, CauseOfDeath cause, float seconds)
    {
        PlayerControllerB player = Game.NewRound();
        AddCashRegister();
        // All four cards are Ziro and the feint chance is zero, so card 1 shows Ziro straight
        // away.
        Plugin.CardAllZiro.Value = true;
        Plugin.CardFeintChance.Value = 0f;
        Plugin.CardPunishmentMode.Value = kind;
        Assert.All(Offer(player, out _), face => Assert.Equal("Ziro", face));
        Choose(player, 1);
        Assert.Equal("Ziro", GameObject.Find("Cards.Card1").GetComponentInChildren<TMPro.TextMeshPro>().text);
        Assert.True(Game.Until(() => player.isPlayerDead, seconds), Log());
        Assert.Equal(cause, player.causeOfDeath);
        // target=0 is the host player's client id.
        Assert.True(Game.Logged($"[Cards] Punishment={kind}, target=0"), Log());
    }

    [Fact]
    public void FalseRysuShowsFirstThenBurnsToZiro()
    {
        PlayerControllerB player = Game.NewRound();
        Plugin.CardAllZiro.Value = true;
        // A feint chance of 100 with all cards Ziro makes the chosen card first pretend to be
        // Rysu.
        Plugin.CardFeintChance.Value = 100f;
        Plugin.CardPunishmentMode.Value = 5;
        Offer(player, out _);
        Choose(player, 2);
        TMPro.TextMeshPro label = GameObject.Find("Cards.Card2").GetComponentInChildren<TMPro.TextMeshPro>();
        Game.Seconds(0.5f);
        Assert.Equal("Rysu", label.text);
        Assert.True(Game.Logged("chose card 2: Ziro (false Rysu)"), Log());
        Assert.True(Game.Until(() => label.text == "Ziro", 4f), Log());
        // Still alive when the label turns, so the blast comes only after the reveal.
        Assert.False(player.isPlayerDead);
        Assert.True(Game.Until(() => player.isPlayerDead, 8f), Log());
        Assert.Equal(CauseOfDeath.Blast, player.causeOfDeath);
    }

    [Fact]
    public void WalkingAwayRunsTheEscapeAndItsNineBlasts()
    {
        PlayerControllerB player = Game.NewRound();
        // Sets the escape distance that the extra 2.5 s of walking has to carry the player past.
        Plugin.CardEscapeDistance.Value = 9f;
        Offer(player, out _);
        Game.Walk(player, 2.5f);
        Assert.True(Game.Logged("walked away from the offer; escape sequence started"), Log());
        Assert.NotNull(player.GetComponent<CardEscapeSequence>());
        // The clock LED appears up to 12 s after the escape starts, and must carry a Light.
        Assert.True(Game.Until(() => GameObject.Find("Clock.ActivationLED") != null, 12f), Log());
        Assert.NotNull(GameObject.Find("Clock.ActivationLED").GetComponent<Light>());
        Assert.True(Game.Logged("[Cards Escape] Activation pitch="), Log());
        Assert.True(Game.Until(() => player.isPlayerDead, 18f), Log());
        Assert.Equal(CauseOfDeath.Blast, player.causeOfDeath);
        Assert.True(Game.Logged("[Cards Escape] Nine simultaneous normal-radius blasts"), Log());
    }

    [Fact]
    public void TimedOutOfferEndsAndLeavesThePlayerAlive()
    {
        PlayerControllerB player = Game.NewRound();
        Plugin.CardTimeout.Value = 2f;
        Offer(player, out CustomMineHandle mine);
        // !mine.Mine is true once the component is destroyed; otherwise the mine must no longer be
        // spawned.
        Assert.True(Game.Until(() => !mine.Mine || !mine.Mine.IsSpawned, 4f), Log());
        Assert.True(Game.Logged("ended: choice timed out"), Log());
        Assert.Null(GameObject.Find("Cards.Card0"));
        Assert.False(player.isPlayerDead);
    }

    [Fact]
    public void ClientChoiceIsTakenOnlyFromTheActivatorsPeer()
    {
        PlayerControllerB host = Game.NewRound();
        // The mine sits at the origin; the host starts 3 m before it.
        CustomMineHandle mine = Game.SpawnMine(new Vector3(0f, 0.5f, 0f), 13);
        Game.Walk(host, 0.7f);
        // Client 1 stands on the mine and client 2 stands 5 m aside, so client 1 becomes the
        // activator.
        Game.AddPlayer(1, new Vector3(0f, 0.5f, 0f));
        Game.AddPlayer(2, new Vector3(5f, 0.5f, 0f));
        Engine.Step(2);
        Game.Walk(host, 0.8f);
        Assert.True(Game.Until(() => GameObject.Find("Cards.Card3") != null, 6f), Log());
        // Confirms client 1 is the activator before any choice is sent.
        Assert.True(Game.Logged(", player=1, point="), Log());
        var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        // Payload: a one-byte kind of 1, the mine's 8-byte network id and a 4-byte card index of
        // 3, 13 bytes in the 16-byte buffer.
        writer.WriteValueSafe((byte)1); writer.WriteValueSafe(mine.Mine.NetworkObjectId); writer.WriteValueSafe(3);
        byte[] choice = writer.ToArray();
        var messages = NetworkManager.Singleton.CustomMessagingManager;
        // The same bytes from client 2 must be ignored, since client 2 did not activate the offer.
        messages.Receive(2, "galrorex.landmines.cards.v1", choice);
        Engine.Step();
        Assert.False(Game.Logged("chose card"), Log());
        messages.Receive(1, "galrorex.landmines.cards.v1", choice);
        Engine.Step();
        Assert.True(Game.Logged("[Cards] Player=1 chose card 3"), Log());
        // The reply goes back only to client 1, with 2 as its first byte.
        Assert.Contains(messages.Outbox, m => m.ClientId == 1 && m.MessageName == "galrorex.landmines.cards.v1" && m.Payload[0] == 2);
    }
}
