// Stand-in for the game's round singletons (StartOfRound, RoundManager, GameNetworkManager) and the item list.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>The round and ship state; Instance is set in Awake.</summary>
public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    /// <summary>Default (0), Room (8) and Colliders (11).</summary>
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public GameObject explosionPrefab;
    public GameObject footprintDecal;
    public bool inShipPhase;
    public bool shipHasLanded;
    public bool hangarDoorsClosed;
    public bool shipDoorsEnabled;
    public bool allowLocalPlayerDeath = true;
    public Collider shipBounds;
    public Transform outsideShipSpawnPosition;
    public Transform outsideDoorPosition;
    public Transform middleOfShipNode;

    private void Awake()
    {
        Instance = this;
    }
}

/// <summary>The level's spawning and scrap bookkeeping; Instance is set in Awake.</summary>
public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject mapPropsContainer;
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 1f;
    public float totalScrapValueInLevel;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Server only: instantiates the enemy type's prefab at the position facing yRot and spawns its
    /// network object. Returns an empty reference when nothing was spawned.
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer || enemyType == null || enemyType.enemyPrefab == null)
            return default;
        GameObject enemy = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject networkObject = enemy.GetComponentInChildren<NetworkObject>(true);
        if (networkObject == null)
        {
            Object.Destroy(enemy);
            return default;
        }
        networkObject.Spawn(true);
        EnemyAI ai = enemy.GetComponentInChildren<EnemyAI>(true);
        if (ai != null && ai.enemyType == null) ai.enemyType = enemyType;
        return new NetworkObjectReference(networkObject);
    }
}

/// <summary>Holds the local player; Instance is set in Awake.</summary>
public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool disableSteam = true;

    private void Awake()
    {
        Instance = this;
    }
}

/// <summary>Every item the game knows.</summary>
public partial class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
