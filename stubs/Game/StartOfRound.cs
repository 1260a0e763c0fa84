// Stand-in for the game's classes (Assembly-CSharp): StartOfRound (the round and ship state of a session),
// SelectableLevel, SpawnableItemWithRarity, ManualCameraRenderer. RPCs run their body on the host.
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Holds the session's round and ship state. Start fills currentLevel from levels by currentLevelID
/// when it is unset. ChangeLevel sets the terminal's credits and the level, and mirrors the level
/// into RoundManager. Starting the game leaves the ship phase, and a coroutine marks the ship
/// landed with its doors open two frames later. Ending the game goes back to the ship phase within
/// the same call. SpawnUnlockable creates an unlockable's prefab at most once per index, stamps
/// that index on its placeable, spawns its NetworkObject if needed and records it.
/// </summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool travellingToNewLevel;
    public bool beganLoadingNewLevel;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool shipLeftAutomatically;
    public bool hangarDoorsClosed = true;
    public bool allPlayersDead;
    public bool firingPlayersCutsceneRunning;
    public bool suckingFurnitureOutOfShip;
    public bool isChallengeFile;
    public bool localPlayerUsingController;
    public int connectedPlayersAmount;
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public Transform elevatorTransform;
    public Transform middleOfShipNode;
    public Transform propsContainer;
    public Animator shipAnimator;
    public Animator shipDoorsAnimator;
    public NetworkObject shipAnimatorObject;
    public AudioSource speakerAudioSource;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Collider shipStrictInnerRoomBounds;
    public GameObject explosionPrefab;
    public Image profitQuotaMonitorBGImage;
    public TextMeshProUGUI profitQuotaMonitorText;
    public ManualCameraRenderer mapScreen;
    public ShipLights shipRoomLights;
    public Volume blackSkyVolume;
    public int collidersAndRoomMaskAndDefault;
    public int walkableSurfacesMask;

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        if (currentLevel == null && levels != null && currentLevelID >= 0 && currentLevelID < levels.Length)
        {
            currentLevel = levels[currentLevelID];
        }

        // The host brings back the ship's items from the save (here: nothing is stored).
        if (IsServer)
        {
            LoadShipGrabbableItems();
        }
    }

    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        ChangeLevelClientRpc(levelID, newGroupCreditsAmount);
    }

    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.groupCredits = newGroupCreditsAmount;
        }

        if (levels != null && levelID >= 0 && levelID < levels.Length)
        {
            currentLevelID = levelID;
            currentLevel = levels[levelID];
            if (RoundManager.Instance != null)
            {
                RoundManager.Instance.currentLevel = currentLevel;
            }
        }
    }

    // Lever pulled on the host: the ship leaves orbit and lands on the current level.
    public void StartGameServerRpc()
    {
        if (!inShipPhase || travellingToNewLevel)
        {
            return;
        }

        inShipPhase = false;
        beganLoadingNewLevel = true;
        shipHasLanded = false;
        shipIsLeaving = false;
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.currentLevel = currentLevel;
            RoundManager.Instance.SpawnScrapInLevel();
        }

        StartCoroutine(openingDoorsSequence());
    }

    public IEnumerator openingDoorsSequence()
    {
        yield return null;
        yield return null;
        shipHasLanded = true;
        hangarDoorsClosed = false;
        OnShipLandedMiscEvents();
    }

    public void OnShipLandedMiscEvents()
    {
    }

    public void EndGameServerRpc(int playerClientId)
    {
        if (inShipPhase || shipIsLeaving)
        {
            return;
        }

        shipIsLeaving = true;
        shipHasLanded = false;
        hangarDoorsClosed = true;
        ShipHasLeft();
        EndOfGameClientRpc(0, 0, connectedPlayersAmount, 0);
    }

    public void ShipHasLeft()
    {
    }

    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        shipIsLeaving = false;
        SetShipReadyToLand();
    }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        beganLoadingNewLevel = false;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    public void EndPlayersFiredSequenceClientRpc()
    {
        firingPlayersCutsceneRunning = false;
    }

    public void LoadShipGrabbableItems()
    {
    }

    // Private in the game, and the code finds it by reflection with NonPublic: kept non-public here.
    internal void SpawnUnlockable(int unlockableIndex, bool spawnFromSave = false)
    {
        if (unlockablesList == null || unlockablesList.unlockables == null
            || unlockableIndex < 0 || unlockableIndex >= unlockablesList.unlockables.Count)
        {
            return;
        }

        UnlockableItem unlockable = unlockablesList.unlockables[unlockableIndex];
        if (unlockable == null || unlockable.prefabObject == null || SpawnedShipUnlockables.ContainsKey(unlockableIndex))
        {
            return;
        }

        GameObject spawned = UnityEngine.Object.Instantiate(unlockable.prefabObject);
        PlaceableShipObject placeable = spawned.GetComponentInChildren<PlaceableShipObject>();
        if (placeable != null)
        {
            placeable.unlockableID = unlockableIndex;
        }

        NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
        if (networkObject != null && !networkObject.IsSpawned)
        {
            networkObject.Spawn();
        }

        SpawnedShipUnlockables[unlockableIndex] = spawned;
    }

    public void PowerSurgeShip()
    {
    }

    public void SetShipDoorsClosed(bool closed)
    {
        hangarDoorsClosed = closed;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string LevelDescription = "";
    public string riskLevel = "";
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public bool spawnEnemiesAndScrap = true;
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

[Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity()
    {
    }

    public SpawnableItemWithRarity(Item item, int rarity)
    {
        spawnableItem = item;
        this.rarity = rarity;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public void SwitchScreenOn(bool on = true)
    {
    }
}
