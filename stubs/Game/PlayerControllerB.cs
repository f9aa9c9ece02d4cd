// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): state fields, movement, grab, damage and death.
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        // Identity
        public string playerUsername = "Player";
        public ulong actualClientId;
        public ulong playerClientId;
        public ulong playerSteamId;

        // Life
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public bool criticallyInjured;
        public bool hasBeenCriticallyInjured;
        public bool bleedingHeavily;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;

        // Body and view
        public CharacterController thisController;
        public Collider playerCollider;
        public Camera gameplayCamera;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        public Transform playerGlobalHead;
        public Transform localItemHolder;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public QuickMenuManager quickMenuManager;
        public AudioReverbTrigger currentAudioTrigger;
        private float cameraUp;
        private float oldCameraUp;
        public float lookSensitivity = 0.4f;

        // Where the player is
        public bool isInsideFactory;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public Vector3 serverPlayerPosition;

        // Movement
        public Vector2 moveInputVector;
        public float movementSpeed = 4.6f;
        public float sprintMeter = 1f;
        public float averageVelocity;
        public Vector3 velocityLastFrame;
        public Vector3 externalForces;
        public Vector3 externalForceAutoFade;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public bool isFallingFromJump;
        public bool isFallingNoJump;
        public bool isSinking;
        public bool isUnderwater;
        public float sinkingValue;
        public int sourcesCausingSinking;
        public bool isClimbingLadder;

        // Input and interaction state
        public bool disableMoveInput;
        public bool disableInteract;
        public bool disableLookInput;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;
        public bool isHoldingInteract;

        // Items
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool activatingItem;
        public bool IsInspectingItem;
        public bool isGrabbingObjectAnimation;
        public float grabDistance = 3f;
        /// <summary>Layers the grab ray sees: props (6), room (8) and interactables (9).</summary>
        private int interactableObjectsMask = (1 << 6) | (1 << 8) | (1 << 9);
        private bool throwingObject;
        private bool waitingToDropItem;

        private void Awake()
        {
            if (thisController == null) thisController = GetComponent<CharacterController>();
            if (gameplayCamera == null) gameplayCamera = GetComponentInChildren<Camera>(true);
        }

        private bool IsLocalPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        /// <summary>
        /// The local player's frame: look, interact (grab), use the held item, then one controller move
        /// with gravity and fall damage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsLocalPlayer || !isPlayerControlled || isPlayerDead || thisController == null || !thisController.enabled)
                return;
            if (!disableLookInput) PlayerLookInput();
            InputActionAsset actions = InputSystem.actions;
            if (actions != null && !disableInteract && !isTypingChat && !inTerminalMenu)
            {
                InputAction interact = actions.FindAction("Interact", false);
                if (interact != null && interact.WasPressedThisFrame()) BeginGrabObject();
                InputAction activate = actions.FindAction("ActivateItem", false);
                if (activate != null && activate.WasPressedThisFrame() && currentlyHeldObjectServer != null)
                    currentlyHeldObjectServer.ItemActivate(true, true);
            }

            float deltaTime = Time.deltaTime;
            Vector3 velocity = Vector3.zero;
            if (!disableMoveInput && !inSpecialInteractAnimation)
            {
                // moveInputVector is only read here and nothing in this stub fills it from a move
                // action, so the player walks only when other code sets the field, unlike the
                // game, which reads it from player input every frame.
                Vector2 input = Vector2.ClampMagnitude(moveInputVector, 1f);
                velocity = (transform.right * input.x + transform.forward * input.y) * movementSpeed;
            }
            if (thisController.isGrounded)
            {
                // Landing: a fall faster than 48 m/s kills, one faster than 35 m/s hurts.
                if (fallValueUncapped < -48f) DamagePlayer(100, true, true, CauseOfDeath.Gravity, 0, true, Vector3.zero);
                else if (fallValueUncapped < -35f) DamagePlayer(40, true, true, CauseOfDeath.Gravity, 0, true, Vector3.zero);
                isFallingFromJump = isFallingNoJump = takingFallDamage = false;
                fallValue = fallValueUncapped = -7f;
            }
            else
            {
                isFallingNoJump = true;
                fallValue = Mathf.Max(-38f, fallValue - 38f * deltaTime);
                fallValueUncapped -= 38f * deltaTime;
            }
            if (isPlayerDead) return;
            velocity.y = fallValue;
            velocity += externalForces;
            Vector3 before = transform.position;
            thisController.Move(velocity * deltaTime);
            velocityLastFrame = velocity;
            averageVelocity = deltaTime > 0f ? (transform.position - before).magnitude / deltaTime : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead) serverPlayerPosition = transform.position;
        }

        /// <summary>Turns the body and pitches the camera by the "Look" action's delta.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerLookInput()
        {
            InputAction look = InputSystem.actions != null ? InputSystem.actions.FindAction("Look", false) : null;
            Vector2 delta = look != null ? look.ReadValue<Vector2>() : Vector2.zero;
            if (delta == Vector2.zero) return;
            transform.Rotate(0f, delta.x * lookSensitivity, 0f);
            oldCameraUp = cameraUp;
            cameraUp = Mathf.Clamp(cameraUp - delta.y * lookSensitivity, -80f, 60f);
            if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        /// <summary>
        /// The local player's grab: a ray from the gameplay camera forward over grabDistance finds a
        /// grabbable prop, which goes into the first free slot and into the hand.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginGrabObject()
        {
            if (isPlayerDead || !isPlayerControlled || gameplayCamera == null || inSpecialInteractAnimation ||
                isGrabbingObjectAnimation || throwingObject || waitingToDropItem)
                return;
            Transform camera = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(camera.position, camera.forward), out RaycastHit hit, grabDistance, interactableObjectsMask))
                return;
            if (hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp"))
                return;
            GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.deactivated)
                return;
            int slot = Array.IndexOf(ItemSlots, null);
            if (slot < 0)
                return;
            // The grab completes at once on this client, with no grab animation and no request to
            // the server, unlike the game, where grabbing goes through a server RPC before the
            // item counts as held.
            currentItemSlot = slot;
            ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.heldByPlayerOnServer = IsServer;
            item.hasHitGround = false;
            item.isInFactory = isInsideFactory;
            item.parentObject = Hand();
            item.EquipItem();
        }

        /// <summary>The hand the held item follows: localItemHolder, or one made half a unit in front of the camera.</summary>
        private Transform Hand()
        {
            if (localItemHolder == null)
            {
                localItemHolder = new GameObject("LocalItemHolder").transform;
                localItemHolder.SetParent(gameplayCamera.transform, false);
                localItemHolder.localPosition = new Vector3(0.2f, -0.25f, 0.5f);
            }
            return localItemHolder;
        }

        /// <summary>Drops the held item; placed at placePosition when placeObject, then it falls.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            if (currentItemSlot >= 0 && currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == item)
                ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            Release(item);
            if (placeObject) item.transform.position = placePosition;
            item.FallToGround();
        }

        private void Release(GrabbableObject item)
        {
            item.DiscardItem();
            item.parentObject = null;
            item.isHeld = false;
            item.isPocketed = false;
            item.heldByPlayerOnServer = false;
            item.playerHeldBy = null;
            item.isInFactory = isInsideFactory;
        }

        private void DropAllHeldItems()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                ItemSlots[i] = null;
                if (item == null) continue;
                Release(item);
                item.transform.position = transform.position + Vector3.up;
                item.FallToGround();
            }
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
        }

        /// <summary>Whether this player may die now; false while the round forbids local deaths.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AllowPlayerDeath()
        {
            return StartOfRound.Instance == null || StartOfRound.Instance.allowLocalPlayerDeath;
        }

        /// <summary>Lowers health; at zero the player is killed with the given cause.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            // hasDamageSFX and callRPC are ignored in this stub, so no hurt sound plays and
            // nothing is sent to other clients, unlike the game, where callRPC makes the damage go
            // out over the network.
            health = Mathf.Max(0, health - damageNumber);
            if (fallDamage) takingFallDamage = true;
            if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10) criticallyInjured = hasBeenCriticallyInjured = true;
        }

        /// <summary>
        /// Marks the player dead with the cause, drops what it carries, disables its collision and
        /// spawns the body; nothing happens when AllowPlayerDeath says no.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            DropAllHeldItems();
            if (thisController != null) thisController.enabled = false;
            if (playerCollider != null) playerCollider.enabled = false;
            if (spawnBody)
            {
                // The body is a bare object carrying only DeadBodyInfo, with no model or ragdoll
                // physics, and deathAnimation is ignored, unlike the game, which instantiates a
                // ragdoll prefab chosen by deathAnimation.
                GameObject body = new GameObject("Body of " + playerUsername);
                body.transform.position = transform.position + positionOffset;
                body.transform.rotation = transform.rotation;
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.causeOfDeath = causeOfDeath;
                deadBody.velocity = bodyVelocity;
            }
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            serverPlayerPosition = pos;
            if (enableController && thisController != null && !isPlayerDead) thisController.enabled = true;
        }

        /// <summary>Tells the server this player's health after a heal; on the host it already holds it.</summary>
        public void HealServerRpc()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopHoldInteractionOnTrigger()
        {
            isHoldingInteract = false;
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.holdFillAmount = 0f;
                if (HUDManager.Instance.holdInteractionFillAmount != null) HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
            }
        }
    }
}
