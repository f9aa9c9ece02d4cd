// Tests of LorsaLio.Patches.LandminePatch (issue 5): stepping, detonation and the variant dispatch, driven by
// walking onto mines, grabbing them and pressing LMB, as the plug-in is loaded by the example.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

/// <summary>
/// Each test builds its round through Round, and Dispose tears down what the test created so
/// nothing reaches the next round.
/// </summary>
public class LandminePatchTests : IDisposable
{
    /// <summary>
    /// Prefabs and ScriptableObjects made by Asset, EnemyKind and BuildWorld, destroyed in Dispose.
    /// </summary>
    private readonly List<UnityEngine.Object> assets = new();

    public void Dispose()
    {
        // Effects started here (anvil strikes, worms, bees) must not reach the next round's players.
        ThrowRunner.Instance.StopAllCoroutines();
        foreach (UnityEngine.Object asset in assets) UnityEngine.Object.Destroy(asset);
        // Destroy takes effect at the end of a frame, so one step finishes it before the next
        // test.
        Engine.Step();
    }

    /// <summary>A round with the local player 3 m before a mine at the origin; no chance rolls (screamer,
    /// chasing pickup, Puma) interfere.</summary>
    private static (PlayerControllerB, CustomMineHandle) Round(int variant)
    {
        PlayerControllerB player = Game.NewRound();
        // A fixed seed makes every roll on UnityEngine.Random repeat from run to run.
        UnityEngine.Random.InitState(5);
        Plugin.RareChance.Value = Plugin.FollowChance.Value = Plugin.TpPumaChance.Value = 0f;
        // Mine at (0, 0.6, 0) with the player at (0, 0.5, -3), so walking along +z crosses it.
        return (player, Game.SpawnMine(new Vector3(0f, 0.6f, 0f), variant));
    }

    /// <summary>Walks the player over the mine and 6 m past it.</summary>
    private static void StepOnAndOff(PlayerControllerB player) => Game.Walk(player, 2f);

    private static void Grab(PlayerControllerB player, CustomMineHandle mine)
    {
        Plugin.DisarmSeconds.Value = 0f;
        player.gameplayCamera.transform.LookAt(mine.Root.transform.position);
        InputAction interact = InputSystem.actions.FindAction("Interact");
        interact.Press(true);
        Engine.Step(2);
        interact.Press(false);
        Engine.Step(2);
        // The grab worked only if the mine reports this player as its holder.
        Assert.Same(player, mine.Mine.playerHeldBy);
    }

    /// <summary>
    /// Any loss from the full 100 health counts, not just death.
    /// </summary>
    private static bool Hurt(PlayerControllerB player) => player.isPlayerDead || player.health < 100;

    private GameObject Asset(string name, params Type[] components)
    {
        GameObject prefab = GameObject.CreateAsset(name);
        foreach (Type type in components) prefab.AddComponent(type);
        assets.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// The prefab gets a NetworkObject, a NavMeshAgent and the enemy script, and an EnemyType named
    /// after the class points at it. The script is returned so the caller can set prefab fields
    /// such as smokePrefab.
    /// </summary>
    private T EnemyKind<T>() where T : EnemyAI
    {
        GameObject prefab = Asset(typeof(T).Name, typeof(NetworkObject), typeof(NavMeshAgent), typeof(T));
        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = typeof(T).Name;
        type.enemyPrefab = prefab;
        assets.Add(type);
        return prefab.GetComponent<T>();
    }

    /// <summary>Everything the variants with an effect of their own look for: enemy kinds, the hive,
    /// the cash register, AI nodes and the ship.</summary>
    private void BuildWorld()
    {
        EnemyKind<MouthDogAI>();
        EnemyKind<SandWormAI>();
        EnemyKind<CadaverBloomAI>();
        EnemyKind<PufferAI>().smokePrefab = Asset("Smoke");
        EnemyKind<RedLocustBees>().hivePrefab = Asset("Hive", typeof(NetworkObject), typeof(GrabbableObject));
        Item register = ScriptableObject.CreateInstance<Item>();
        register.itemName = "Cash register";
        register.spawnPrefab = Asset("CashRegisterItem", typeof(NetworkObject), typeof(GrabbableObject));
        AllItemsList items = ScriptableObject.CreateInstance<AllItemsList>();
        items.itemsList.Add(register);
        assets.Add(register);
        assets.Add(items);
        StartOfRound.Instance.allItemsList = items;
        // Inside node at (-40, 0.5, 40) and outside node at (0, 0.5, 80); the teleport and
        // abduction tests measure landings against these.
        new GameObject("Node") { tag = "AINode" }.transform.position = new Vector3(-40f, 0.5f, 40f);
        new GameObject("OutsideNode") { tag = "OutsideAINode" }.transform.position = new Vector3(0f, 0.5f, 80f);
        // Ship volume: a 10 × 4 × 10 trigger centred at (40, 2.5, 40), with the outside spawn 12 m
        // further along z.
        BoxCollider ship = new GameObject("Ship").AddComponent<BoxCollider>();
        ship.isTrigger = true;
        ship.transform.position = new Vector3(40f, 2.5f, 40f);
        ship.size = new Vector3(10f, 4f, 10f);
        StartOfRound.Instance.shipBounds = ship;
        StartOfRound.Instance.outsideShipSpawnPosition = new GameObject("ShipSpawn").transform;
        StartOfRound.Instance.outsideShipSpawnPosition.position = new Vector3(40f, 0.5f, 52f);
    }

    /// <summary>
    /// Fake (0) blasts but spares the stepper; Normal (1) kills the stepper but not a player 10 m
    /// away; variant 2 reaches that player too.
    /// </summary>
    [Theory]
    [InlineData(0, false, false)]
    [InlineData(1, true, false)]
    [InlineData(2, true, true)]
    public void SteppingOffMakesTheNativeBlastScaledByVariant(int variant, bool stepperDies, bool farHurt)
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(variant);
        PlayerControllerB far = Game.AddPlayer(1, new Vector3(10f, 0.5f, 0f));
        StepOnAndOff(player);
        // Every native blast, the Fake one too, shows the mine's own explosion.
        Assert.True(mine.Landmine.hasExploded && mine.Landmine.explosionParticle.isPlaying);
        Assert.Equal(stepperDies, player.isPlayerDead);
        if (stepperDies) Assert.Equal(CauseOfDeath.Blast, player.causeOfDeath);
        Assert.Equal(farHurt, Hurt(far));
        // Gives the watchdog 1.5 s to run before its log is checked.
        Game.Seconds(1.5f);
        // The watchdog finds the Landmine.Start patch in place: it neither restores nor re-patches.
        Assert.False(Game.Logged("patches were missing") || Game.Logged("Patching exception"), string.Join("\n", LogHistory.Lines));
    }

    /// <summary>Walks the player over a variant's mine in the laid-out world: its own effect follows, no native blast.</summary>
    private PlayerControllerB StepOnVariant(int variant)
    {
        (PlayerControllerB player, CustomMineHandle _) = Round(variant);
        BuildWorld();
        StepOnAndOff(player);
        // Seeing no native explosion log shows the variant's own effect replaced the blast.
        Assert.False(Game.Logged("[MineDiagnostics] Explosion before"), string.Join("\n", LogHistory.Lines));
        return player;
    }

    /// <summary>Walks the player onto the mine until its effect has started, then stops them where they stand.</summary>
    private static void WalkUntil(PlayerControllerB player, Func<bool> started)
    {
        player.moveInputVector = new Vector2(0f, 1f);
        // The player stops as soon as the effect starts, within 2 s, so the tests can check where
        // it began.
        Assert.True(Game.Until(started, 2f), string.Join("\n", LogHistory.Lines));
        player.moveInputVector = Vector2.zero;
    }

    /// <summary>The one spawned enemy of a kind.</summary>
    private static T Spawned<T>() where T : EnemyAI =>
        Assert.Single(UnityEngine.Object.FindObjectsOfType<T>(), enemy => enemy.IsSpawned);

    /// <summary>
    /// After walking 6 m past the core the player is outside a 3 m radius but inside a 20 m one.
    /// </summary>
    [Theory]
    [InlineData(20f, true)]
    [InlineData(3f, false)]
    public void DemonCoreHurtsPlayersWithinItsRadiusOverTime(float radius, bool hurt)
    {
        (PlayerControllerB player, CustomMineHandle _) = Round(3);
        Plugin.CoreRadius.Value = radius;
        StepOnAndOff(player);
        Assert.True(Game.Logged("[DemonCore] Activated mine="), string.Join("\n", LogHistory.Lines));
        // Walked on past the core, the player keeps losing health only while within its radius.
        int health = player.health;
        // Three seconds at that spot must cost health only in the 20 m case.
        Game.Seconds(3f);
        Assert.Equal(hurt, player.health < health);
    }

    [Fact]
    public void ChompCallSpawnsOneEyelessDogOnTheNavMeshNearTheMine()
    {
        StepOnVariant(4);
        Assert.True(Game.Until(() => Game.Logged("[ChompCall] Spawned one Eyeless Dog"), 2f), string.Join("\n", LogHistory.Lines));
        Vector3 dog = Spawned<MouthDogAI>().transform.position;
        // The dog must stand at floor height, within 5 cm of 0.5, and within 8 m of the mine
        // horizontally.
        Assert.True(Mathf.Abs(dog.y - 0.5f) < 0.05f && new Vector2(dog.x, dog.z).magnitude < 8f, dog.ToString());
    }

    [Fact]
    public void TeleportSendsTheActivatorToTheInsideNode()
    {
        (PlayerControllerB player, CustomMineHandle _) = Round(5);
        BuildWorld();
        // Forces the inside destination; the player must land within 5.5 m of the inside node at
        // (-40, 40).
        Plugin.TpInsideChance.Value = 100f;
        WalkUntil(player, () => player.isInsideFactory);
        Vector3 at = player.transform.position;
        Assert.True(new Vector2(at.x + 40f, at.z - 40f).magnitude < 5.5f, at.ToString());
        Assert.False(player.isPlayerDead);
    }

    [Fact]
    public void AnvilCrushesTheActivatorAfterTheDelayAndLeavesTheRegister()
    {
        PlayerControllerB player = StepOnVariant(6);
        // Still alive one second before the shortest delay; the anvil must land within the next 7
        // s.
        Game.Seconds(Plugin.AnvilDelayMin.Value - 1f);
        Assert.False(player.isPlayerDead);
        Assert.True(Game.Until(() => player.isPlayerDead, 7f), string.Join("\n", LogHistory.Lines));
        Assert.Equal(CauseOfDeath.Crushing, player.causeOfDeath);
        Engine.Step(2);
        GrabbableObject loot = Assert.Single(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), g => g.name.StartsWith("CashRegisterItem"));
        // The register must be spawned, worth at least 100, and lie within 1 m of the crushed
        // player.
        Assert.True(loot.IsSpawned && loot.scrapValue >= 100 && Vector3.Distance(loot.transform.position, player.transform.position) < 1f);
    }

    [Fact]
    public void BloomSuffocatesTheActivatorAndBurstsWhereTheyStood()
    {
        PlayerControllerB player = StepOnVariant(8);
        // The gas appears at once, while the player is still alive.
        Assert.NotNull(GameObject.Find("LandMineBloomGas"));
        Assert.False(player.isPlayerDead);
        Assert.True(Game.Until(() => player.isPlayerDead, Plugin.BloomDelay.Value + 1f), string.Join("\n", LogHistory.Lines));
        Assert.Equal(CauseOfDeath.Suffocation, player.causeOfDeath);
        // The bloom spawns within 0.1 m of where the player died.
        Assert.True(Vector3.Distance(Spawned<CadaverBloomAI>().transform.position, player.transform.position) < 0.1f);
    }

    [Fact]
    public void BeeHiveCoversTheActivatorsHeadThenDropsAsLoot()
    {
        (PlayerControllerB player, CustomMineHandle _) = Round(11);
        BuildWorld();
        // A one-second duration lets the hive drop within the 4 s wait below.
        Plugin.BeeDuration.Value = 1f;
        // The hive is fixed to the head, so the player gets an animator and a head transform 1.7 m
        // up.
        player.playerBodyAnimator = player.gameObject.AddComponent<Animator>();
        player.playerGlobalHead = new GameObject("Head").transform;
        player.playerGlobalHead.SetParent(player.transform, false);
        player.playerGlobalHead.localPosition = new Vector3(0f, 1.7f, 0f);
        StepOnAndOff(player);
        Assert.True(Game.Until(() => Game.Logged("[Bee] Pursuit started player=0"), 8f), string.Join("\n", LogHistory.Lines));
        GrabbableObject hive = Assert.Single(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), g => g.name.StartsWith("Hive"));
        Assert.True(Vector3.Distance(hive.transform.position, player.playerGlobalHead.position) < 0.3f, hive.transform.position.ToString());
        // Not grabbable while it sits on the head.
        Assert.False(hive.grabbable);
        Engine.Step(2);
        Assert.Same(player, Spawned<RedLocustBees>().targetPlayer);
        Assert.True(Game.Until(() => hive.grabbable && hive.reachedFloorTarget, 4f), string.Join("\n", LogHistory.Lines));
        // After it falls the hive lies on the floor near y = 0.5, is not held and is worth at
        // least 50.
        Assert.True(!hive.isHeld && hive.scrapValue >= 50 && Mathf.Abs(hive.transform.position.y - 0.5f) < 0.3f, hive.transform.position.ToString());
    }

    [Fact]
    public void LeviathanEmergesOnceAtTheActivator()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(12);
        BuildWorld();
        WalkUntil(player, () => mine.Mine.AbductionTriggered);
        Assert.True(Game.Until(() => Game.Logged("[Leviathan] Native attack started"), 3f), string.Join("\n", LogHistory.Lines));
        SandWormAI worm = Spawned<SandWormAI>();
        // The worm has to be in its attack animation and spawned within 0.1 m of the activator.
        Assert.True(worm.inSpecialAnimation);
        Assert.True(Vector3.Distance(worm.transform.position, player.transform.position) < 0.1f, worm.transform.position.ToString());
    }

    [Theory]
    [InlineData(9, "[RescueLandMine] Started player=0")]
    [InlineData(10, "[Abduction] Start player=0")]
    public void SteppingOnStartsRescueAndAbduction(int variant, string line)
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(variant);
        BuildWorld();
        WalkUntil(player, () => Game.Logged(line));
        // Started while the player still stands on the mine, not when leaving it.
        Vector3 start = player.transform.position;
        // z below 0.5 means the effect started while the player was still over the mine at z = 0.
        Assert.True(start.z < 0.5f, start.ToString());
        Assert.False(mine.Landmine.hasExploded);
        if (variant != 10) return;
        // The abduction lands the player alive near the outside node, at least MinDistance away.
        Assert.True(Game.Until(() => Game.Logged("[Abduction] Landed player=0"), 15f), string.Join("\n", LogHistory.Lines));
        Vector3 at = player.transform.position;
        // The landing must be at least AbductionMinDistance from the start and within 6 m of the
        // outside node at (0, 80).
        Assert.True(Vector3.Distance(start, at) >= Plugin.AbductionMinDistance.Value && new Vector2(at.x, at.z - 80f).magnitude < 6f, at.ToString());
        Assert.False(player.isPlayerDead);
    }

    [Theory]
    [InlineData(1, "[MineDiagnostics] Explosion after")]
    [InlineData(10, "[Abduction] Start player=0")]
    public void LmbOnAHeldMineDetonatesIt(int variant, string line)
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(variant);
        BuildWorld();
        // 0.3 s of walking brings the mine within reach for Grab.
        Game.Walk(player, 0.3f);
        Grab(player, mine);
        InputAction activate = InputSystem.actions.FindAction("ActivateItem");
        activate.Press(true);
        Engine.Step(2);
        activate.Press(false);
        Assert.True(Game.Logged(line), string.Join("\n", LogHistory.Lines));
        // A held Normal mine kills its holder; a held Abduction mine carries them off instead.
        Assert.Equal(variant == 1, player.isPlayerDead);
    }

    [Fact]
    public void MimicIgnoresSteppingAndItsBlastIsScaledByMimicExplosion()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(7);
        // A factor of 3 on the blast has to reach the player 10 m away, unlike the Normal mine.
        Plugin.MimicExplosion.Value = 3f;
        PlayerControllerB far = Game.AddPlayer(1, new Vector3(10f, 0.5f, 0f));
        StepOnAndOff(player);
        Assert.False(mine.Landmine.hasExploded);
        // Puts the player 1.6 m before the mine so Grab can reach it after the walk past.
        player.TeleportPlayer(new Vector3(0f, 0.5f, -1.6f));
        Grab(player, mine);
        Assert.True(Game.Until(() => mine.Landmine.hasExploded, 3f));
        Engine.Step(2);
        Assert.True(Hurt(far));
    }

    [Fact]
    public void MineThrownIntoTheTrainingDummyMakesTheUntargetedExplosion()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(5);
        BuildWorld();
        // With no misfire, the throw alone decides how the mine goes off.
        Plugin.MisfirePercent.Value = 0f;
        Game.Walk(player, 0.3f);
        Grab(player, mine);
        // The dummy is no player: its hit clears the activator, so the Teleport mine has none.
        Assert.True(TestingTargetApi.Create(new Vector3(0f, 0.5f, 6f), Quaternion.identity));
        player.gameplayCamera.transform.LookAt(new Vector3(0f, 1.4f, 6f));
        Keyboard.current.zKey.Press(true);
        Engine.Step(2);
        Keyboard.current.zKey.Press(false);
        Assert.True(Game.Until(() => Game.Logged("no player activator, ordinary explosion"), 3f), string.Join("\n", LogHistory.Lines));
        // No teleport log at all, so the Teleport effect never ran.
        Assert.False(Game.Logged("[TpMine]"));
        TestingTargetApi.Clear();
    }

    [Fact]
    public void EnemyOnAMineGoesToTheEnemyEffect()
    {
        (PlayerControllerB player, CustomMineHandle mine) = Round(6);
        // Moves the player 20 m back so only the enemy can set the mine off.
        player.transform.position = new Vector3(0f, 0.5f, -20f);
        GameObject body = new GameObject("Enemy");
        body.transform.position = new Vector3(0f, 1f, -3f);
        body.AddComponent<BoxCollider>().size = Vector3.one;
        NetworkObject network = body.AddComponent<NetworkObject>();
        EnemyAI enemy = body.AddComponent<EnemyAI>();
        network.Spawn();
        // 120 frames of 0.05 m carry the enemy 6 m, from z = -3 to z = 3, across the mine at the
        // origin.
        for (int i = 0; i < 120; i++)
        {
            body.transform.position += new Vector3(0f, 0f, 0.05f);
            Engine.Step();
        }
        // The Anvil mine marks the enemy by its network id.
        Assert.True(Game.Logged($"[Anvil] Enemy marked id={enemy.NetworkObjectId}"), string.Join("\n", LogHistory.Lines));
    }

    [Fact]
    public void RareScreamerRollsOnADetonation()
    {
        (PlayerControllerB player, CustomMineHandle _) = Round(1);
        // A rare chance of 100 makes every detonation trigger the screamer.
        Plugin.RareChance.Value = 100f;
        StepOnAndOff(player);
        Assert.True(Game.Logged("[RareScreamer] Triggered mine="), string.Join("\n", LogHistory.Lines));
    }
}
