// Stand-in for the game's classes (Assembly-CSharp): the ship's parts — HangarShipDoor, StartMatchLever,
// ShipLights, ShipBuildModeManager, PlaceableShipObject, AutoParentToShip, UnlockableItem, UnlockablesList,
// InteractTrigger and its events, AudioReverbTrigger, TVScript. No animation or sound plays; the build mode's ghost
// is posed and tinted but not drawn.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Turns lever pulls and build-mode input into ship state changes. StartMatchLever ignores pulls
/// while StartOfRound is travelling; otherwise it calls StartOfRound's start RPC in the ship phase
/// or its end RPC on a moon. Build mode runs in three steps. EnterBuildMode raycasts up to 4 units
/// from the local player's camera to pick a PlaceableShipObject and shows the ghost at its pose.
/// Update moves the ghost to the aim point, lets it be confirmed only inside the ship's inner room
/// bounds (or when there are none), and tints it. ConfirmBuildMode hands the ghost's pose to
/// PlaceShipObject, which stores it on AutoParentToShip as an offset in the elevator's frame,
/// reapplied every LateUpdate, and on the unlockable at unlockableID.
/// </summary>
public class HangarShipDoor : NetworkBehaviour
{
    public Transform outsideDoorPoint;
    public Animator shipDoorsAnimator;
    public float doorPowerDuration = 20f;

    public void Start()
    {
    }

    public void SetDoorButtonsEnabled(bool doorButtonsEnabled)
    {
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public Animator leverAnimatorObject;
    public InteractTrigger triggerScript;
    public StartOfRound playersManager;
    public bool leverHasBeenPulled;
    public bool singlePlayerEnabled;

    // The player pulled the lever: in orbit it lands, on a moon it leaves.
    public void LeverAnimation()
    {
        if (playersManager == null || playersManager.travellingToNewLevel)
        {
            return;
        }

        if (playersManager.inShipPhase)
        {
            StartGame();
        }
        else
        {
            EndGame();
        }
    }

    public void StartGame()
    {
        if (playersManager == null || !playersManager.inShipPhase)
        {
            return;
        }

        leverHasBeenPulled = true;
        playersManager.StartGameServerRpc();
    }

    public void EndGame()
    {
        if (playersManager == null || playersManager.inShipPhase)
        {
            return;
        }

        leverHasBeenPulled = false;
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        playersManager.EndGameServerRpc(local != null ? (int)local.playerClientId : 0);
    }

    public void CancelStartGame()
    {
        CancelStartGameClientRpc();
    }

    public void CancelStartGameClientRpc()
    {
        leverHasBeenPulled = false;
    }
}

public class ShipLights : NetworkBehaviour
{
    // Private in the game; patched code reaches it as ___areLightsOn.
    public bool areLightsOn = true;

    public void SetShipLightsServerRpc(bool setLightsOn)
    {
        SetShipLightsClientRpc(setLightsOn);
    }

    public void SetShipLightsClientRpc(bool setLightsOn)
    {
        SetShipLightsOnLocalClientOnly(setLightsOn);
    }

    public void SetShipLightsOnLocalClientOnly(bool setLightsOn)
    {
        areLightsOn = setLightsOn;
    }

    public void ToggleShipLightsOnLocalClientOnly()
    {
        areLightsOn = !areLightsOn;
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    // How far the player's camera reaches to pick a placeable and to aim its ghost.
    private const float BuildReach = 4f;

    public bool InBuildMode;
    // Private in the game; the plug-in reaches these by reflection as non-public members.
    internal bool CanConfirmPosition;
    internal PlaceableShipObject placingObject;
    // The ghost and its tints are the scene's (the host sets them).
    public Transform ghostObject;
    public MeshRenderer ghostObjectRenderer;
    public Material ghostObjectGreen;
    public Material ghostObjectRed;
    public int placementMask;
    public int placementMaskAndBlockers;
    public int placeableShipObjectsMask;

    public void Awake()
    {
        Instance = this;
    }

    public bool PlayerMeetsConditionsToBuild(bool log = true)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player.isPlayerDead || !player.isInHangarShipRoom || player.inSpecialInteractAnimation || player.isTypingChat)
        {
            return false;
        }

        return round == null || !(round.shipIsLeaving || round.suckingFurnitureOutOfShip);
    }

    // The player's build-mode key (an input action in the game): picks the placeable the camera looks at and
    // shows its ghost where it stands.
    public void EnterBuildMode()
    {
        Transform eye = LocalCamera();
        if (InBuildMode || eye == null || !PlayerMeetsConditionsToBuild()
            || !Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, BuildReach, placeableShipObjectsMask, QueryTriggerInteraction.Ignore))
        {
            return;
        }

        PlaceableShipObject placeable = hit.collider.GetComponent<PlaceableShipObject>();
        if (placeable == null)
        {
            return;
        }

        placingObject = placeable;
        InBuildMode = true;
        CanConfirmPosition = false;
        if (ghostObject != null)
        {
            Transform placed = placeable.parentObject != null ? placeable.parentObject.transform : placeable.transform;
            MeshFilter ghostMesh = ghostObject.GetComponent<MeshFilter>();
            if (ghostMesh != null && placeable.mainMesh != null)
            {
                ghostMesh.sharedMesh = placeable.mainMesh.sharedMesh;
            }

            ghostObject.SetPositionAndRotation(placed.position, placed.rotation);
            ghostObject.gameObject.SetActive(true);
        }
    }

    // In build mode the ghost follows the player's aim onto the ship's surfaces, keeping the object's rotation,
    // and may be placed where it stands in the ship's room.
    public void Update()
    {
        if (!InBuildMode)
        {
            return;
        }

        Transform eye = LocalCamera();
        if (placingObject == null || eye == null || !PlayerMeetsConditionsToBuild(false))
        {
            CancelBuildMode();
            return;
        }

        if (ghostObject == null)
        {
            return;
        }

        ghostObject.position = Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, BuildReach, placementMask, QueryTriggerInteraction.Ignore)
            ? hit.point
            : eye.position + eye.forward * BuildReach;
        StartOfRound round = StartOfRound.Instance;
        CanConfirmPosition = round == null || round.shipInnerRoomBounds == null || round.shipInnerRoomBounds.bounds.Contains(ghostObject.position);
        if (ghostObjectRenderer != null)
        {
            ghostObjectRenderer.sharedMaterial = CanConfirmPosition ? ghostObjectGreen : ghostObjectRed;
        }
    }

    // The player's confirm key: the object goes where the ghost stands, only while the ghost may be placed.
    public void ConfirmBuildMode()
    {
        if (!InBuildMode || placingObject == null || ghostObject == null || !CanConfirmPosition)
        {
            return;
        }

        PlaceShipObject(ghostObject.position, ghostObject.eulerAngles, placingObject);
        CancelBuildMode(false);
    }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        InBuildMode = false;
        placingObject = null;
        CanConfirmPosition = false;
        if (ghostObject != null)
        {
            ghostObject.gameObject.SetActive(false);
        }
    }

    private static Transform LocalCamera()
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        return player != null && player.gameplayCamera != null ? player.gameplayCamera.transform : null;
    }

    // Moves the furniture to the world pose and stores the pose on the ship and on its unlockable.
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        if (placeableObject == null)
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        Transform elevator = round != null ? round.elevatorTransform : null;
        AutoParentToShip parent = placeableObject.parentObject;
        if (parent != null)
        {
            if (elevator != null)
            {
                Quaternion inverse = Quaternion.Inverse(elevator.rotation);
                parent.positionOffset = inverse * (placementPosition - elevator.position);
                parent.rotationOffset = (inverse * Quaternion.Euler(placementRotation)).eulerAngles;
            }
            else
            {
                parent.positionOffset = placementPosition;
                parent.rotationOffset = placementRotation;
            }

            parent.MoveToOffset();
        }

        if (round != null && round.unlockablesList != null && round.unlockablesList.unlockables != null
            && placeableObject.unlockableID >= 0 && placeableObject.unlockableID < round.unlockablesList.unlockables.Count)
        {
            UnlockableItem unlockable = round.unlockablesList.unlockables[placeableObject.unlockableID];
            if (unlockable != null)
            {
                unlockable.placedPosition = placementPosition;
                unlockable.placedRotation = placementRotation;
            }
        }
    }

    /// <summary>
    /// This method has no Netcode RPC attribute, so calling it runs only on the instance it is
    /// called on and reaches no other client. A real Netcode ClientRpc called on the server runs on
    /// every client.
    /// </summary>
    public void PlaceShipObjectClientRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        // The player who moved it has already placed it locally; the others follow.
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && (int)local.playerClientId == playerWhoMoved)
        {
            return;
        }

        if (!objectRef.TryGet(out NetworkObject networkObject) || networkObject == null)
        {
            return;
        }

        PlaceableShipObject placeable = networkObject.GetComponentInChildren<PlaceableShipObject>();
        if (placeable != null)
        {
            PlaceShipObject(newPosition, newRotation, placeable, false);
        }
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID = -1;
    public AutoParentToShip parentObject;
    public Transform mainTransform;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
    public AudioClip placeObjectSFX;
    public bool inUse;
    public bool AllowPlacementOnWalls;
    public bool AllowPlacementOnCounters;
    public bool doCollisionPointCheck;
    public bool overrideWallOffset;
    public float wallOffset;
    public float yOffset;
}

// Keeps an object at a fixed pose relative to the ship (the elevator transform), along the ship's axes.
public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 startingPosition;
    public Vector3 startingRotation;
    public int unlockableID = -1;

    public void Awake()
    {
        if (overrideOffset)
        {
            positionOffset = startingPosition;
            rotationOffset = startingRotation;
            return;
        }

        Transform elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (elevator != null)
        {
            Quaternion inverse = Quaternion.Inverse(elevator.rotation);
            positionOffset = inverse * (transform.position - elevator.position);
            rotationOffset = (inverse * transform.rotation).eulerAngles;
        }
        else
        {
            positionOffset = transform.position;
            rotationOffset = transform.eulerAngles;
        }

        startingPosition = positionOffset;
        startingRotation = rotationOffset;
    }

    public void LateUpdate()
    {
        MoveToOffset();
    }

    public void MoveToOffset()
    {
        Transform elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (elevator == null)
        {
            transform.position = positionOffset;
            transform.rotation = Quaternion.Euler(rotationOffset);
            return;
        }

        transform.position = elevator.position + elevator.rotation * positionOffset;
        transform.rotation = elevator.rotation * Quaternion.Euler(rotationOffset);
    }
}

[Serializable]
public class UnlockableItem
{
    public bool hasBeenMoved;
    public string unlockableName = "";
    public int unlockableType;
    public GameObject prefabObject;
    public TerminalNode shopSelectionNode;
    public bool IsPlaceable;
    public bool alreadyUnlocked;
    public bool alwaysInStock;
    public bool canBeStored = true;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
    public bool spawnPrefab = true;
    public float luckValue;
    public int maxNumber = 1;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true;
    public string hoverTip = "Interact";
    public string disabledHoverTip = "";
    public string holdTip = "";
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool hidePlayerItem;
    public bool isLadder;
    public Transform topOfLadderPosition;
    public Transform bottomOfLadderPosition;
    public Transform ladderHorizontalPosition;
    public bool specialCharacterAnimation;
    public bool stopAnimationManually;
    public bool allowUseWhileInAnimation;
    public bool isPlayingSpecialAnimation;
    public string animationString = "";
    public string stopAnimationString = "";
    public float animationWaitTime = 2f;
    public bool setVehicleAnimation;
    public bool lockPlayerPosition;
    public Transform playerPositionNode;
    public Transform lockedPlayer;
    public bool clampLooking;
    public bool disableTriggerMesh = true;
    public int playerUsingId = -1;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    // The player used the trigger: its interact events fire with that player.
    public void Interact(Transform playerTransform)
    {
        if (!interactable || playerTransform == null)
        {
            return;
        }

        PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>();
        if (onInteractEarly != null)
        {
            onInteractEarly.Invoke(player);
        }

        if (onInteract != null)
        {
            onInteract.Invoke(player);
        }
    }

    public void SetInteractTriggerNotInAnimation(int playerUsing = -1)
    {
        isPlayingSpecialAnimation = false;
        lockedPlayer = null;
    }

    public void StopSpecialAnimation()
    {
        isPlayingSpecialAnimation = false;
        lockedPlayer = null;
    }
}

public class AudioReverbTrigger : NetworkBehaviour
{
    public bool isShipRoom;
    public bool elevatorTriggerForProps;
}

public class TVScript : NetworkBehaviour
{
    public bool tvOn;

    public void TurnOffTVServerRpc()
    {
        tvOn = false;
    }
}
