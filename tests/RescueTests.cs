/*
 * Checks the Rescue mine, variant 9, through the steps its log names. Stepping on it lifts the
 * player, teleports them to the ship doorway and heals them to 100. It then lowers them and spawns
 * a scrap reward by the door. While the Tp2Sequence component is on the player, damage and death
 * are ignored. Ending the round removes the component and restores movement, and a round without
 * ship data refuses the rescue. Round builds a trigger for the ship bounds, an outside spawn point
 * and a single scrap item, Bolt, as the only reward candidate.
 */
using System.Linq;
using GameNetcodeStuff;
using LorsaLio;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LorsaLio.Tests;

public class RescueTests
{
    /// <summary>
    /// Expected doorway point, inside the ship's x range of 25..35 on the side facing the outside
    /// spawn at x 20.
    /// </summary>
    private static readonly Vector3 Door = new Vector3(26.5f, 0.58f, 0f);

    /// <summary>A round with a ship (bounds 25..35 on x, spawn outside at x 20), one scrap item, and a Rescue mine ahead of the player.</summary>
    private static (PlayerControllerB, CustomMineHandle) Round(bool ship = true)
    {
        PlayerControllerB player = Game.NewRound();
        StartOfRound round = StartOfRound.Instance;
        if (ship)
        {
            BoxCollider bounds = new GameObject("ShipBounds").AddComponent<BoxCollider>();
            bounds.isTrigger = true;
            bounds.transform.position = new Vector3(30f, 2.5f, 0f);
            bounds.size = new Vector3(10f, 4f, 10f);
            round.shipBounds = bounds;
            round.outsideShipSpawnPosition = new GameObject("OutsideSpawn").transform;
            round.outsideShipSpawnPosition.position = new Vector3(20f, 2.5f, 0f);
        }
        GameObject prefab = new GameObject("Bolt", typeof(NetworkObject), typeof(PhysicsProp));
        // The prefab is parked far off, so a reward found near the door must have been placed
        // there.
        prefab.transform.position = new Vector3(-50f, 0.5f, -50f);
        Item bolt = ScriptableObject.CreateInstance<Item>();
        bolt.itemName = "Bolt";
        bolt.isScrap = true;
        bolt.spawnPrefab = prefab;
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.Add(bolt);
        return (player, Game.SpawnMine(new Vector3(0f, 0.6f, 0f), 9));
    }

    [Fact]
    public void SteppingOnRescueLiftsTeleportsHealsLowersAndRewards()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round();
        player.health = 40;
        Game.Walk(player, 0.7f);
        Assert.True(Game.Logged("[RescueLandMine] Started"));
        Game.Seconds(3f);
        // Three seconds in, the player is above 1.2 m and still at 40 health, so healing waits
        // until the teleport.
        Assert.True(player.transform.position.y > 1.2f && player.transform.position.z < 3f, player.transform.position.ToString());
        Assert.Equal(40, player.health);
        Game.Seconds(1.2f);
        Vector3 at = player.transform.position;
        // By 4.2 s the player is within 0.2 m of the door horizontally, healed to 100 and counted
        // as inside the ship room.
        Assert.True(new Vector2(at.x - Door.x, at.z - Door.z).magnitude < 0.2f && at.y > 1f, at.ToString());
        Assert.Equal(100, player.health);
        Assert.True(player.isInHangarShipRoom);
        Assert.True(Game.Until(() => Game.Logged("[RescueLandMine] Reward=Bolt"), 3f));
        // After the reward the component is removed and the player stays at the door.
        Assert.Null(player.GetComponent<Tp2Sequence>());
        Assert.True(Vector3.Distance(player.transform.position, Door) < 0.2f, player.transform.position.ToString());
        PhysicsProp reward = Object.FindObjectsOfType<PhysicsProp>().Single(p => p.name.StartsWith("Bolt(Clone)"));
        // The spawned reward must be network-spawned with a value from 90 to 130.
        Assert.True(reward.NetworkObject.IsSpawned && reward.scrapValue >= 90 && reward.scrapValue <= 130);
        Assert.True(Vector3.Distance(reward.transform.position, Door) < 1f);
    }

    [Fact]
    public void PlayerInTheSequenceCannotBeHurtOrKilledUntilItEnds()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round();
        Game.Walk(player, 0.7f);
        Assert.NotNull(player.GetComponent<Tp2Sequence>());
        // Damage and a kill during the sequence must both be ignored.
        player.DamagePlayer(60);
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
        Assert.Equal(100, player.health);
        Assert.False(player.isPlayerDead);
        // After the sequence ends, within 7 s, damage takes full effect again: 100 − 30 = 70.
        Assert.True(Game.Until(() => player.GetComponent<Tp2Sequence>() == null, 7f));
        player.DamagePlayer(30);
        Assert.Equal(70, player.health);
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
        Assert.True(player.isPlayerDead);
    }

    [Fact]
    public void RoundEndAbortsTheSequenceAndItsProtection()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round();
        Game.Walk(player, 0.7f);
        // Setting inShipPhase marks the round's end; within two steps the sequence is gone and
        // input is no longer blocked.
        StartOfRound.Instance.inShipPhase = true;
        Engine.Step(2);
        Assert.Null(player.GetComponent<Tp2Sequence>());
        Assert.False(player.disableMoveInput || player.inSpecialInteractAnimation);
        player.DamagePlayer(30);
        Assert.Equal(70, player.health);
    }

    [Fact]
    public void WithoutAShipDoorTheRescueIsRefused()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(ship: false);
        Game.Walk(player, 0.7f);
        // With no ship bounds or outside spawn, no doorway can be found and no sequence starts.
        Assert.True(Game.Logged("[RescueLandMine] Ship doorway destination unavailable"));
        Assert.Null(player.GetComponent<Tp2Sequence>());
        player.DamagePlayer(30);
        Assert.Equal(70, player.health);
    }
}
