// Stand-in for the game's classes (Assembly-CSharp): EnemyAI and the enemies the code drives, EnemyType,
// AISearchRoutine, EnemyAICollisionDetect, and the hazards Landmine, SteamValveHazard, StormyWeather.
// Enemies run their AI interval and walk by their navmesh agent; nothing explodes.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public bool canDie = true;
}

[Serializable]
public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public PlayerControllerB targetPlayer;
    public Vector3 destination;
    public Vector3 serverPosition;
    public bool moveTowardsDestination = true;
    public bool movingTowardsTargetPlayer;
    public bool inSpecialAnimation;
    public bool isEnemyDead;
    public bool isInsidePlayerShip;
    public bool isOutside;
    public float stunNormalizedTimer;
    public int currentBehaviourStateIndex;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;

    // The AI thinks once every AIIntervalTime; a chase keeps the destination on the target player.
    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }

        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
        }

        if (updateDestinationInterval >= 0f)
        {
            updateDestinationInterval -= Time.deltaTime;
            return;
        }

        DoAIInterval();
        updateDestinationInterval = AIIntervalTime;
    }

    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation)
        {
            return;
        }

        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.SetDestination(destination);
        }

        SyncPositionToClients();
    }

    public virtual void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default(Vector3), PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canDie)
        {
            return;
        }

        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemyClientRpc(false);
        }
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkPlayerInsideFactory = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead)
        {
            return false;
        }

        return !(cannotBeInShip && playerScript.isInHangarShipRoom);
    }

    // The position has to be in range, unblocked by the level's colliders, and in front.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Transform eye = overrideEye != null ? overrideEye : transform;
        Vector3 toTarget = objectPosition - eye.position;
        float distance = toTarget.magnitude;
        if (distance > range || (StartOfRound.Instance != null
            && Physics.Linecast(eye.position, objectPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)))
        {
            return false;
        }

        return distance < proximityAwareness || Vector3.Angle(eye.forward, toTarget) <= width;
    }

    // The destination is the nearest navmesh point; with checkForPath, a position off the navmesh is refused.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && !NavMesh.SamplePosition(position, out _, 1.75f, NavMesh.AllAreas))
        {
            return false;
        }

        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(position, default, -1f) : position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    /// <summary>
    /// Only the inProgress flag is set here, so the enemy is not moved and no search runs, unlike
    /// the game, which starts a coroutine that walks the enemy between search nodes. A routine
    /// created for a null argument is not stored anywhere.
    /// </summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        if (newSearch == null)
        {
            newSearch = new AISearchRoutine();
        }

        newSearch.inProgress = true;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search != null)
        {
            search.inProgress = false;
        }
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
    }

    public void KillEnemyClientRpc(bool destroy)
    {
        isEnemyDead = true;
        if (destroy)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null)
        {
            return false;
        }

        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public AISearchRoutine searchForPlayers = new AISearchRoutine();
    public Transform stareAtTransform;
    public Vector3 focusOnPosition;
    public bool crouching;
    public float interestInShipCooldown;
    public float lookAtPositionTimer;
    public float verticalLookAngle;

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    /// <summary>
    /// This and SetRunningClientRpc do nothing in this stub, unlike the game, where they set the
    /// masked enemy's animation for the hands-out and running poses.
    /// </summary>
    public void SetHandsOutClientRpc(bool setOut)
    {
    }

    public void SetRunningClientRpc(bool running)
    {
    }

    public void StopLookingAtTransformServerRpc()
    {
        stareAtTransform = null;
    }

    public void TeleportMaskedEnemyAndSync(Vector3 pos, bool setOutside)
    {
        transform.position = pos;
        serverPosition = pos;
        SetEnemyOutside(setOutside);
    }
}

public class BaboonBirdAI : EnemyAI
{
    public AISearchRoutine scoutingSearchRoutine = new AISearchRoutine();

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    public void EnemyGetUpServerRpc()
    {
        inSpecialAnimation = false;
    }
}

public class MouthDogAI : EnemyAI
{
    public AISearchRoutine roamPlanet = new AISearchRoutine();
    public int suspicionLevel;

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>
    /// The body is empty here, so no effect appears and nothing in range is killed, damaged or
    /// pushed, unlike the game, where the explosion hurts players and enemies within killRange and
    /// damageRange.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
    }
}

public class SteamValveHazard : NetworkBehaviour
{
    public ParticleSystem valveSteamParticle;
}

public class StormyWeather : MonoBehaviour
{
    public ParticleSystem staticElectricityParticle;
}
