// Stand-in for the game's classes (Assembly-CSharp): RoundManager (the level being played), TimeOfDay (the
// profit quota), WeatherEffect, EntranceTeleport. Nothing is generated, spawned or heard.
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

    // The nearest navmesh point within the radius; when there is none, the one asked for comes back.
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    // The main entrance (id 0): its door on the moon (the one into the building) or the one inside.
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance.entranceId == 0 && entrance.isEntranceToBuilding == getOutsideEntrance)
            {
                return getTeleportPosition && entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
            }
        }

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

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}
