// Stand-in for the game's items: Item data, GrabbableObject (held, dropped, falling to the ground), PhysicsProp, StunGrenadeItem, scan nodes.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>An item's shared data.</summary>
public partial class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public Vector3 restingRotation;
    public string[] toolTips;
}

/// <summary>
/// An item in the world: held by a player (follows parentObject, the hand) or lying on the ground.
/// A dropped item falls from startFallingPosition to targetFloorPosition (local positions); when it
/// arrives it has hit the ground (OnHitGround).
/// </summary>
public partial class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Item itemProperties;
    public int scrapValue;
    public bool isInFactory;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public float fallTime;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public Transform radarIcon;
    public Collider[] propColliders;

    public virtual void Start()
    {
        if (propColliders == null || propColliders.Length == 0)
            propColliders = GetComponentsInChildren<Collider>(true);
        if (!isHeld && !isHeldByEnemy && parentObject == null && !hasHitGround && !reachedFloorTarget)
            FallToGround();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isHeld || isHeldByEnemy || parentObject != null || reachedFloorTarget) return;
        FallWithCurve();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.rotation = parentObject.rotation;
            transform.position = parentObject.position;
        }
        if (radarIcon != null) radarIcon.position = transform.position;
    }

    /// <summary>Starts a fall from where the item is to the floor below it.</summary>
    public void FallToGround(bool randomizePosition = false, bool fromExplosion = false, Vector3 startPosition = default)
    {
        if (startPosition != default) transform.position = startPosition;
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
        Vector3 floor = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : (1 << 0) | (1 << 8) | (1 << 11);
        float best = float.MaxValue;
        Vector3 origin = transform.position + Vector3.up * 0.1f;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, 80f, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= best) continue;
            best = hit.distance;
            floor = hit.point;
        }
        if (randomizePosition) floor += new Vector3(Random.Range(-0.7f, 0.7f), 0f, Random.Range(-0.7f, 0.7f));
        startFallingPosition = transform.parent != null ? transform.parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>Moves along the fall like a dropped body (distance grows with the square of time).</summary>
    public void FallWithCurve()
    {
        float distance = Vector3.Distance(startFallingPosition, targetFloorPosition);
        float duration = Mathf.Max(0.05f, Mathf.Sqrt(2f * distance / 9.81f));
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / duration);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        if (fallTime < 1f) return;
        reachedFloorTarget = true;
        if (!hasHitGround)
        {
            hasHitGround = true;
            OnHitGround();
        }
    }

    public virtual void OnHitGround()
    {
    }

    /// <summary>Called when the item comes into a hand: it shows and, for the local holder, sets the control tips.</summary>
    public virtual void EquipItem()
    {
        EnableItemMeshes(true);
        isPocketed = false;
        if (playerHeldBy != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == playerHeldBy)
            SetControlTipsForItem();
    }

    /// <summary>The holder uses the item (button pressed or released); a plain item does nothing.</summary>
    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    /// <summary>Called when the item leaves the hand.</summary>
    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        parentObject = null;
    }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        foreach (ScanNodeProperties scan in GetComponentsInChildren<ScanNodeProperties>(true))
        {
            scan.scrapValue = setValueTo;
            scan.subText = "Value: $" + setValueTo;
        }
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
            renderer.enabled = enable;
    }

    public void EnablePhysics(bool enable)
    {
        if (propColliders == null) return;
        foreach (Collider collider in propColliders)
            if (collider != null) collider.enabled = enable;
    }

    /// <summary>Takes the item out of its holder's hand and slots for good: it can no longer be grabbed.</summary>
    public void DestroyObjectInHand(PlayerControllerB playerHolding)
    {
        grabbable = false;
        grabbableToEnemies = false;
        deactivated = true;
        if (playerHolding == null) return;
        for (int i = 0; i < playerHolding.ItemSlots.Length; i++)
            if (playerHolding.ItemSlots[i] == this) playerHolding.ItemSlots[i] = null;
        if (playerHolding.currentlyHeldObjectServer == this)
        {
            playerHolding.currentlyHeldObjectServer = null;
            playerHolding.isHoldingObject = false;
            playerHolding.twoHanded = false;
        }
        if (playerHeldBy == playerHolding)
        {
            playerHeldBy = null;
            isHeld = false;
            heldByPlayerOnServer = false;
            parentObject = null;
        }
    }
}

public partial class PhysicsProp : GrabbableObject
{
}

public partial class StunGrenadeItem : GrabbableObject
{
    /// <summary>
    /// A stun flash at the point: the local player's flash filter rises with closeness (full at the
    /// point, none from 15 units times the rolloff), plus addToFlashSeverity.
    /// </summary>
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime,
        float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null,
        PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null || local.isPlayerDead || HUDManager.Instance == null) return;
        Vector3 eye = local.gameplayCamera != null ? local.gameplayCamera.transform.position : local.transform.position;
        float distance = Vector3.Distance(eye, explosionPosition);
        float severity = Mathf.Clamp01(1f - distance * flashSeverityDistanceRolloff / 15f) * flashSeverityMultiplier + addToFlashSeverity;
        if (severity > HUDManager.Instance.flashFilter) HUDManager.Instance.flashFilter = severity;
    }
}

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
}
