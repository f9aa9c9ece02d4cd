// Stand-in for the game's enemies: EnemyType, EnemyAI (health, targets, AI interval, navigation hooks) and the enemy kinds src names.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>An enemy kind: its prefab and whether it can die.</summary>
public partial class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
}

/// <summary>Put on an enemy's hit colliders; points at the enemy.</summary>
public partial class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public bool daytimeEnemyLeaving;
    public float stunNormalizedTimer;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public bool inSpecialAnimation;
    public Vector3 serverPosition;
    public Vector3 serverRotation;
    public Vector3 destination;
    public AudioSource creatureSFX;
    public float AIIntervalTime = 0.2f;
    private float updateDestinationInterval;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = transform.position;
        serverRotation = transform.eulerAngles;
        destination = transform.position;
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this))
            RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    /// <summary>The owner runs DoAIInterval every AIIntervalTime seconds while the enemy lives.</summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        if (!IsOwner) return;
        CheckTimeOfDayToLeave();
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0f) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>Sends the agent toward the current destination.</summary>
    public virtual void DoAIInterval()
    {
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    /// <summary>Once the ship is back in orbit the enemy is marked as leaving.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckTimeOfDayToLeave()
    {
        if (!daytimeEnemyLeaving && StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase) daytimeEnemyLeaving = true;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
    }

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
    }

    /// <summary>Sets the destination; with checkForPath only when a complete NavMesh path reaches it.</summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            NavMeshPath path = new NavMeshPath();
            int areas = agent != null ? agent.areaMask : NavMesh.AllAreas;
            if (!NavMesh.CalculatePath(transform.position, position, areas, path) || path.status != NavMeshPathStatus.PathComplete)
                return false;
        }
        destination = position;
        return true;
    }

    /// <summary>
    /// A living, controlled player not held by another enemy; on this enemy's side of the facility
    /// unless overridden, not in the ship if cannotBeInShip, and not behind the closed ship doors
    /// when checkShipDoors.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkShipDoors = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null)
            return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        if (checkShipDoors && playerScript.isInHangarShipRoom && !isInsidePlayerShip && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed)
            return false;
        return true;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    /// <summary>Takes force from the enemy's health; an enemy that can die dies at zero.</summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie)) KillEnemy();
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        if (destroy && IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
    }
}

public partial class RedLocustBees : EnemyAI
{
    public GameObject hivePrefab;
    public GrabbableObject hive;
    public Vector3 lastKnownHivePosition;
    private bool hasSpawnedHive;

    public override void Start()
    {
        base.Start();
        if (IsServer) SpawnHiveNearEnemy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
    }

    /// <summary>Angry bees (state 2) go for their target; the others keep to the hive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        if (currentBehaviourStateIndex == 2 && targetPlayer != null) SetDestinationToPosition(targetPlayer.transform.position);
        else if (hive != null) SetDestinationToPosition(lastKnownHivePosition);
        base.DoAIInterval();
    }

    /// <summary>Server: spawns the bees' hive where they are, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnHiveNearEnemy()
    {
        if (!IsServer || hasSpawnedHive || hivePrefab == null) return;
        hasSpawnedHive = true;
        GameObject spawned = Object.Instantiate(hivePrefab, transform.position, Quaternion.identity,
            RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null);
        NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
        if (networkObject != null) networkObject.Spawn();
        hive = spawned.GetComponent<GrabbableObject>();
        lastKnownHivePosition = spawned.transform.position;
    }
}

/// <summary>The Earth Leviathan: emerges from the ground, stays up, then goes back under.</summary>
public partial class SandWormAI : EnemyAI
{
    public float emergeSeconds = 1f;
    public float surfacedSeconds = 3f;
    private Vector3 endOfFlightPathPosition;
    private bool inEmergingState;
    private bool emerged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EmergeServerRpc(int yRot)
    {
        transform.rotation = Quaternion.Euler(0f, yRot, 0f);
        StartEmergeAnimation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartEmergeAnimation()
    {
        if (inEmergingState || emerged) return;
        inEmergingState = true;
        inSpecialAnimation = true;
        StartCoroutine(Emerge());
    }

    private IEnumerator Emerge()
    {
        yield return new WaitForSeconds(emergeSeconds);
        inEmergingState = false;
        emerged = true;
        yield return new WaitForSeconds(surfacedSeconds);
        emerged = false;
        inSpecialAnimation = false;
    }
}

/// <summary>The Spore Lizard: its smoke puff prefab and sound.</summary>
public partial class PufferAI : EnemyAI
{
    public GameObject smokePrefab;
    public AudioClip puff;
}

/// <summary>The Eyeless Dog.</summary>
public partial class MouthDogAI : EnemyAI
{
}

public partial class PumaAI : EnemyAI
{
    public static List<GameObject> AllTreeNodes = new List<GameObject>();
    public Transform lookRigTarget;
}

/// <summary>The Cadaver Bloom: bursts out of a player, once.</summary>
public partial class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;

    /// <summary>Appears at the position and rotation; with killPlayer the owning client's player dies.</summary>
    public void BurstForth(PlayerControllerB player, bool killPlayer, Vector3 position, Vector3 rotation)
    {
        if (hasBurst) return;
        hasBurst = true;
        transform.SetPositionAndRotation(position, Quaternion.Euler(rotation));
        serverPosition = position;
        if (killPlayer && player != null && player.IsOwner && !player.isPlayerDead)
            player.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
    }
}

/// <summary>The Cadaver growth, with its standby Bloom slots.</summary>
public partial class CadaverGrowthAI : EnemyAI
{
    public EnemyAI[] bloomEnemies = new EnemyAI[0];
}
