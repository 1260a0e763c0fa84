// Stand-in for the game's classes (Assembly-CSharp): Item, GrabbableObject and the item kinds the code tells
// apart, Battery, AllItemsList, ItemGroup, ItemCharger. Items keep their state; nothing falls or is drawn.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public bool isScrap;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool requiresBattery;
    public bool automaticallySetUsingPower = true;
    public float batteryUsage;
    public bool isConductiveMetal;
    public bool canBeGrabbedBeforeGameStart;
    public bool canBeInspected;
    public bool allowDroppingAheadOfPlayer;
    public bool disallowUtilitySlot;
    public bool itemSpawnsOnGround = true;
    public bool meshOffset;
    public bool syncGrabFunction;
    public bool syncUseFunction;
    public bool syncDiscardFunction;
    public bool syncInteractLRFunction;
    public float grabAnimationTime;
    public float verticalOffset;
    public int floorYOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public string[] toolTips = new string[0];
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public Material[] materialVariants = new Material[0];
    public Mesh[] meshVariants = new Mesh[0];
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}

public class ItemGroup : ScriptableObject
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[Serializable]
public class Battery
{
    public float charge = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool hasBeenHeld;
    public bool heldByPlayerOnServer;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool isInFactory = true;
    public bool rotateObject;
    public bool scrapPersistedThroughRounds;
    public float fallTime;
    public string customGrabTooltip;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;
    public Vector3 originalScale;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public Battery insertedBattery;

    public virtual void Start()
    {
        if (propColliders == null)
        {
            propColliders = GetComponentsInChildren<Collider>();
        }

        originalScale = transform.localScale;
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null)
        {
            insertedBattery = new Battery();
        }
    }

    public virtual void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.scrapValue = setValueTo;
            node.subText = "Value: $" + setValueTo;
        }
    }

    public void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
        {
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
        }
    }

    public void SyncBatteryClientRpc(int charge)
    {
        if (insertedBattery == null)
        {
            insertedBattery = new Battery();
        }

        insertedBattery.charge = charge / 100f;
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class FlashlightItem : GrabbableObject
{
}

public class LungProp : GrabbableObject
{
}

public class RagdollGrabbableObject : GrabbableObject
{
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
}

public class ShotgunItem : GrabbableObject
{
    /// <summary>
    /// The body is empty here, so no shot is fired and nothing is hit, unlike the game, where
    /// firing spends a shell and damages what is in front of the barrel.
    /// </summary>
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
    }
}

public class ItemCharger : NetworkBehaviour
{
    public AudioSource zapAudio;
}
