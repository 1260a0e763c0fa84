// Stand-in for the game's classes (Assembly-CSharp): GameNetcodeStuff.PlayerControllerB (a player), its
// input action set, QuickMenuManager and IngamePlayerSettings. Nothing moves by itself; grabs run on the host.
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInHangarShipRoom;
        public bool isTypingChat;
        public bool isHoldingObject;
        public bool inSpecialInteractAnimation;
        public bool disableLookInput;
        public bool disableMoveInput;
        public int isMovementHindered;
        public float cameraUp;
        public int currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public InteractTrigger hoveringOverTrigger;
        public InteractTrigger currentTriggerInAnimationWith;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public Sprite grabItemIcon;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public QuickMenuManager quickMenuManager;
        public PlayerActions playerActions = new PlayerActions();
        // Private in the game; read by reflection.
        public int interactableObjectsMask = 832;

        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            GrabObjectClientRpc(grabbedObject.TryGet(out NetworkObject _), grabbedObject);
        }

        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject networkObject) || networkObject == null)
            {
                return;
            }

            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item == null || currentItemSlot < 0 || currentItemSlot >= ItemSlots.Length)
            {
                return;
            }

            ItemSlots[currentItemSlot] = item;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.isHeld = true;
            item.hasBeenHeld = true;
            item.heldByPlayerOnServer = true;
            item.playerHeldBy = this;
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            DestroyItemInSlotClientRpc(itemSlot);
        }

        public void DestroyItemInSlotClientRpc(int itemSlot)
        {
            DestroyItemInSlot(itemSlot);
        }

        public void DestroyItemInSlot(int itemSlot)
        {
            if (itemSlot < 0 || itemSlot >= ItemSlots.Length)
            {
                return;
            }

            GrabbableObject item = ItemSlots[itemSlot];
            ItemSlots[itemSlot] = null;
            if (item == null)
            {
                return;
            }

            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
            }

            Object.Destroy(item.gameObject);
        }

        // Drops everything the player carries where they stand (here: the items are let go).
        public void DropAllHeldItemsAndSyncNonexact()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                ItemSlots[i] = null;
                if (item == null)
                {
                    continue;
                }

                item.isHeld = false;
                item.playerHeldBy = null;
            }

            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        // The local player's frame: the cursor tip follows what the player looks at.
        public void Update()
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead)
            {
                SetHoverTipAndCurrentInteractTrigger();
            }
        }

        // The game casts a ray from the camera to find the trigger looked at; no ray meets anything here, so
        // the trigger is the one the host says the player looks at (hoveringOverTrigger).
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            InteractTrigger trigger = hoveringOverTrigger;
            if (cursorIcon != null)
            {
                cursorIcon.enabled = trigger != null;
            }

            if (cursorTip != null)
            {
                cursorTip.text = trigger == null ? "" : trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip;
            }
        }

        // The player's own input callbacks hang on the player's actions while it is enabled: the menu key opens or
        // shuts the quick menu.
        public void OnEnable()
        {
            InputAction openMenu = OpenMenuAction();
            if (openMenu != null) openMenu.performed += OpenMenu_performed;
        }

        public void OnDisable()
        {
            InputAction openMenu = OpenMenuAction();
            if (openMenu != null) openMenu.performed -= OpenMenu_performed;
        }

        private static InputAction OpenMenuAction()
        {
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            return settings != null && settings.playerInput != null && settings.playerInput.actions != null
                ? settings.playerInput.actions.FindAction("OpenMenu", false)
                : null;
        }

        public void OpenMenu_performed(InputAction.CallbackContext context)
        {
            if (quickMenuManager != null)
            {
                quickMenuManager.isMenuOpen = !quickMenuManager.isMenuOpen;
            }
        }
    }
}

// The game's generated input action set; the actions are bound by the host's input system (none here).
public class PlayerActions
{
    public MovementActions Movement = new MovementActions();

    public class MovementActions
    {
        public InputAction Look = new InputAction();
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    public Settings settings = new Settings();
    public PlayerInput playerInput;
    public bool flipCamera;

    public void Awake()
    {
        Instance = this;
    }

    [System.Serializable]
    public class Settings
    {
        public float lookSensitivity = 10f;
        public bool invertYAxis;
    }
}
