// Stand-in for the game's classes (Assembly-CSharp): RoundManager (the level being played), TimeOfDay (the
// profit quota), WeatherEffect. Nothing is generated, spawned or heard.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public SteamValveHazard[] steamValves = new SteamValveHazard[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;
    public bool dungeonIsGenerating;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public bool GotNavMeshPositionResult;

    public void Awake()
    {
        Instance = this;
    }

    // The host has no dungeon: no scrap is placed.
    public void SpawnScrapInLevel()
    {
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
    }

    // Without a navmesh no position is found and the one asked for comes back.
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = false;
        return pos;
    }

    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        return Vector3.zero;
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
    }

    public void RefreshLightsList()
    {
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public WeatherEffect[] effects = new WeatherEffect[0];

    public void Awake()
    {
        Instance = this;
    }

    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = Math.Max(0, quotaFulfilled - profitQuota);
        profitQuota += Math.Max(1, profitQuota / 4);
    }
}

[Serializable]
public class WeatherEffect
{
    public GameObject effectObject;
    public GameObject effectPermanentObject;
}
