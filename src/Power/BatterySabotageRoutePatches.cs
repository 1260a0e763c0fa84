/*
 * Steers outside dogs and hawks to the battery stand on their owner while the director keeps a
 * battery target for them, tracking each carrier in a weakly keyed RouteState ledger.
 * GetRouteForTarget hands a carrier back (Idle) when it is not owned, dead, inside or no longer
 * targeted. An engaged or distracted carrier, or one with no destination, is soft-released
 * (Released). Otherwise BeginRoute switches it to Routing, vanilla searches are stopped and the
 * agent halts inside the arrival radius. The dog prefix always lets vanilla run afterwards, while
 * the hawk prefix skips vanilla on the ticks it routes.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using UnityEngine.AI;

namespace TelviVia.ShipSystems.Power;

// Routed sabotage for dogs and hawks. A carrier whose owner still sends it for the battery gets the
// stand from BatterySabotageDirector, walks there and stops. An engaged, distracted or stand-less
// carrier is released to vanilla; one that is no longer owned, alive, outside or targeted is handed back.
[HarmonyPatch]
internal static class BatterySabotageRoutePatches
{
    // --- Harmony prefixes: routed driving and soft release ---

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MouthDogAI), "DoAIInterval")]
    static bool DriveDogBatteryTarget(MouthDogAI __instance)
    {
        // Dog routing never suppresses vanilla: the prefix returns true on success and on failure
        // alike.
        try
        {
            DriveDog(__instance);
        }
        catch (Exception ex)
        {
            if (!_loggedDogFailure)
            {
                // The static flag limits the warning to the first failure for the process's
                // lifetime.
                _loggedDogFailure = true;
                ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems] Dog battery routing failed: " + ex.Message);
            }
        }

        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BaboonBirdAI), "DoAIInterval")]
    static bool DriveHawkBatteryTarget(BaboonBirdAI __instance)
    {
        try
        {
            // False skips vanilla's interval on ticks where DriveHawk kept the hawk routed.
            return !DriveHawk(__instance);
        }
        catch (Exception ex)
        {
            if (!_loggedHawkFailure)
            {
                _loggedHawkFailure = true;
                ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems] Hawk battery routing failed: " + ex.Message);
            }
        }

        // After an exception vanilla runs as usual.
        return true;
    }

    // Steers a dog whose owner is still going for the battery: walk to the machine's stand, stop when
    // it arrives. Vanilla's own interval still runs afterwards.
    private static void DriveDog(MouthDogAI dog)
    {
        if (dog == null)
            return;
        // Null means the dog was handed back or was never a routing candidate, so vanilla runs
        // untouched.
        var route = GetRouteForTarget(dog, DogKind);
        if (route == null)
            return;

        // A chase, a special animation, a stun or a distraction is answered before the stand.
        var hold = GetDogEngagement(dog) ?? (IsDistracted(dog) ? "player distraction" : null);
        var destination = Vector3.zero;
        var isStand = false;
        // The destination is queried only when nothing else holds the dog.
        if (hold == null && !BatterySabotageDirector.TryGetBatteryDestination(dog,
            out destination, out isStand))
            hold = "no battery stand";

        if (hold != null)
        {
            SoftRelease(dog, route, DogKind, hold);
            return;
        }

        BeginRoute(dog, route, DogKind);
        if (dog.currentBehaviourStateIndex == DogRoamingState)
            dog.SwitchToBehaviourState(DogAlertedState);
        if (dog.roamPlanet != null && dog.roamPlanet.inProgress)
            dog.StopSearch(dog.roamPlanet);
        // Raises suspicion to at least 3 without lowering a higher value.
        if (dog.suspicionLevel < DogRouteSuspicion)
            dog.suspicionLevel = DogRouteSuspicion;

        dog.SetDestinationToPosition(destination, false);
        var distance = Vector3.Distance(dog.transform.position, destination);
        HoldAtStand(dog, route, DogKind, distance, GetStopRadius(dog, destination, distance, isStand));
        // Set after HoldAtStand, so the incomplete-path log can fire only from the second routed
        // tick onward, once a path has been requested.
        route.PathRequested = true;
    }

    // Steers a hawk whose owner is still going for the battery: walk to the machine's stand and stop
    // there. Returns whether the carrier stayed on the sabotage.
    private static bool DriveHawk(BaboonBirdAI hawk)
    {
        if (hawk == null)
            return false;
        var route = GetRouteForTarget(hawk, HawkKind);
        if (route == null)
            return false;

        var hold = GetHawkEngagement(hawk) ?? (IsDistracted(hawk) ? "player distraction" : null);
        var destination = Vector3.zero;
        var isStand = false;

        if (hold == null && !BatterySabotageDirector.TryGetBatteryDestination(hawk,
            out destination, out isStand))
            hold = "no battery stand";

        if (hold != null)
        {
            SoftRelease(hawk, route, HawkKind, hold);
            return false;
        }

        BeginRoute(hawk, route, HawkKind);
        // A camping hawk is moved to scouting before it is routed.
        if (hawk.currentBehaviourStateIndex == HawkCampState)
            hawk.SwitchToBehaviourState(HawkScoutingState);
        if (hawk.scoutingSearchRoutine != null && hawk.scoutingSearchRoutine.inProgress)
            hawk.StopSearch(hawk.scoutingSearchRoutine);
        StandHawkUp(hawk);

        hawk.SetDestinationToPosition(destination, false);
        var distance = Vector3.Distance(hawk.transform.position, destination);
        var stopRadius = GetStopRadius(hawk, destination, distance, isStand);
        // Passes whether the hawk is still outside the stop radius.
        ApplyHawkDestination(hawk, route, distance > stopRadius);
        if (!HoldAtStand(hawk, route, HawkKind, distance, stopRadius))
        {
            // Travel speed is set only while the hawk has not arrived.
            if (IsAgentUsable(hawk.agent))
                hawk.agent.speed = HawkTravelSpeed;
        }

        route.PathRequested = true;
        // Vanilla is skipped this tick, so the position is synced here.
        hawk.SyncPositionToClients();
        return true;
    }

    // A carrier that is no longer ours, or no longer has a target worth routing, goes back to vanilla here.
    private static RouteState GetRouteForTarget(EnemyAI enemy, string kind)
    {
        // The checks run in order and the first failing one becomes the logged reason.
        var reason = !enemy.IsOwner
            ? "not owner"
            : enemy.isEnemyDead
                ? "dead"
                : !enemy.isOutside
                    ? "not outside"
                    : !BatterySabotageDirector.IsBatteryTargetActive(enemy)
                        ? "target cleared"
                        : null;
        if (reason == null)
            return GetOrCreateRoute(enemy);

        // Only carriers already in the ledger are handed back; no entry is created for them.
        if (Routes.TryGetValue(enemy, out var route))
            HandBack(enemy, route, kind, reason);
        return null;
    }

    private static string GetDogEngagement(MouthDogAI dog)
    {
        // Covers the chase state and every higher state index.
        if (dog.currentBehaviourStateIndex >= DogChaseState)
            return "chasing";
        if (dog.inSpecialAnimation)
            return "special animation";
        if (dog.stunNormalizedTimer > 0f)
            return "stunned";
        return null;
    }

    private static string GetHawkEngagement(BaboonBirdAI hawk)
    {
        if (hawk.currentBehaviourStateIndex == HawkThreatState)
            return "focusing a threat";
        if (hawk.inSpecialAnimation)
            return "special animation";
        if (hawk.stunNormalizedTimer > 0f)
            return "stunned";
        return null;
    }

    // A distracted carrier keeps vanilla's answer while the distraction holds; an interrupt the director
    // releases is cleared here.
    private static bool IsDistracted(EnemyAI enemy)
    {
        // With no interrupt target the carrier is not distracted.
        if (!BatterySabotageDirector.TryGetInterruptTarget(enemy, out var lure))
            return false;

        if (!BatterySabotageDirector.ShouldReleaseInterrupt(enemy, lure))
            return true;

        BatterySabotageDirector.ClearInterrupt(enemy);
        return false;
    }

    private static void StandHawkUp(BaboonBirdAI hawk)
    {
        var animator = hawk.creatureAnimator;
        // Acts only on a sitting hawk: it sends the get-up RPC and clears the local flag.
        if (animator == null || !animator.GetBool("sit"))
            return;
        hawk.EnemyGetUpServerRpc();
        animator.SetBool("sit", false);
    }

    private static void ApplyHawkDestination(BaboonBirdAI hawk, RouteState route, bool outsideArrival)
    {
        var agent = hawk.agent;
        if (!IsAgentUsable(agent))
            return;

        // Read right after SetDestinationToPosition set it in DriveHawk.
        var destination = hawk.destination;
        var now = Time.realtimeSinceStartup;
        // && binds before ||. The value is true either when the hawk is outside the radius with no
        // path and none pending, or when the agent's destination has drifted more than 0.5 units
        // from the hawk's.
        var atSpot = outsideArrival && !agent.hasPath && !agent.pathPending
            || (agent.destination - destination).sqrMagnitude > DestinationToleranceSquared;
        // Example: a destination applied at t=100 is not re-issued before t=115 unless the target
        // moves or the check above is true.
        if (route.HasAppliedDestination && route.AppliedDestination == destination
            && now < route.RefreshDestinationAt && !atSpot)
            return;

        // A failed SetDestination leaves the ledger unchanged, so the next tick retries.
        if (!agent.SetDestination(destination))
            return;

        route.HasAppliedDestination = true;
        route.AppliedDestination = destination;
        route.RefreshDestinationAt = now + DestinationRefreshSeconds;
    }

    // A carrier on its own stand stops right on it; one heading elsewhere, or with a rival nearer the
    // stand, stops a little short.
    private static float GetStopRadius(EnemyAI enemy, Vector3 stand, float distance, bool isStand)
    {
        if (!isStand || IsAnotherEnemyNearer(enemy, stand, distance))
            return BatteryExteriorPlacement.SharedStandArrivalRadius;
        return BatteryExteriorPlacement.StandArrivalRadius;
    }

    private static bool HoldAtStand(EnemyAI enemy, RouteState route, string kind, float distance,
        float stopRadius)
    {
        var agent = enemy.agent;
        if (!IsAgentUsable(agent))
            return false;

        var arrived = distance <= stopRadius;

        // isStopped follows arrival on every tick, and route.Stopped records it so ReleaseAgent
        // knows to undo it.
        agent.isStopped = arrived;
        route.Stopped = arrived;

        // Logged once per ledger entry; BeginRoute does not reset the flag.
        if (!arrived
            && route.PathRequested
            && !route.LoggedIncompletePath
            && !agent.pathPending
            && agent.pathStatus != NavMeshPathStatus.PathComplete)
        {
            route.LoggedIncompletePath = true;
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.BatterySabotage] {kind} {enemy.GetInstanceID()} has no complete path to the battery stand " +
                $"(pathStatus={agent.pathStatus}, agentTypeID={agent.agentTypeID}, distance={distance:0.##}); it stops where its path ends.");
        }

        return arrived;
    }

    private static bool IsAnotherEnemyNearer(EnemyAI enemy, Vector3 stand, float distance)
    {
        var roundManager = RoundManager.Instance;
        var enemies = roundManager != null ? roundManager.SpawnedEnemies : null;
        if (enemies == null)
            return false;

        // Any living spawned enemy counts as a rival, not only one of the same kind; a tie does
        // not count.
        var nearestDistance = distance * distance;
        for (var i = 0; i < enemies.Count; i++)
        {
            var rival = enemies[i];
            if (rival == null || ReferenceEquals(rival, enemy) || rival.isEnemyDead)
                continue;

            if ((rival.transform.position - stand).sqrMagnitude < nearestDistance)
                return true;
        }

        return false;
    }

    // --- Route transitions ---

    private static void BeginRoute(EnemyAI enemy, RouteState route, string kind)
    {
        // Re-entry is a no-op, so the route fields reset only on the transition into Routing.
        if (route.Mode == RouteMode.Routing)
            return;

        route.Mode = RouteMode.Routing;
        route.PathRequested = false;
        route.HasAppliedDestination = false;
        LogRoute(enemy, kind, "started", "walking to the stand");
    }

    private static void SoftRelease(EnemyAI enemy, RouteState route, string kind, string reason)
    {
        // The agent is freed before the mode check, so a stopped agent is released even when the
        // mode is already Released.
        ReleaseAgent(enemy, route);
        if (route.Mode == RouteMode.Released)
            return;

        route.Mode = RouteMode.Released;
        LogRoute(enemy, kind, "released to vanilla", reason);
    }

    private static void HandBack(EnemyAI enemy, RouteState route, string kind, string reason)
    {
        ReleaseAgent(enemy, route);
        if (route.Mode == RouteMode.Idle)
            return;

        route.Mode = RouteMode.Idle;
        LogRoute(enemy, kind, "handed back to vanilla", reason);
    }

    private static void ReleaseAgent(EnemyAI enemy, RouteState route)
    {
        // Touches only agents this route stopped itself.
        if (!route.Stopped || !IsAgentUsable(enemy.agent))
            return;

        enemy.agent.isStopped = false;
        route.Stopped = false;
    }

    private static bool IsAgentUsable(NavMeshAgent agent)
    {
        return agent != null && agent.enabled && agent.isOnNavMesh;
    }

    private static RouteState GetOrCreateRoute(EnemyAI enemy)
    {
        if (!Routes.TryGetValue(enemy, out var route))
        {
            route = new RouteState();
            Routes.Add(enemy, route);
        }

        return route;
    }

    private static void LogRoute(EnemyAI enemy, string kind, string transition, string reason)
    {
        if (ShipSystemsBootstrap.VerboseLogging?.Value ?? false)
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems] {kind} {enemy.GetInstanceID()} battery route {transition} ({reason}).");
    }

    // --- Per-monster ledger ---

    private static readonly ConditionalWeakTable<EnemyAI, RouteState> Routes = new();
    private static bool _loggedDogFailure;
    private static bool _loggedHawkFailure;
    // --- Harmony target-type and state constants ---

    private const string DogKind = "Dog";
    private const string HawkKind = "Hawk";
    private const int DogRoamingState = 0;
    private const int DogAlertedState = 1;
    private const int DogChaseState = 2;
    private const int DogRouteSuspicion = 3;
    private const int HawkScoutingState = 0;
    private const int HawkCampState = 1;
    private const int HawkThreatState = 2;
    private const float HawkTravelSpeed = 9f;
    // The same destination is re-issued this often; a deviation in the meantime re-issues at once
    // (ApplyHawkDestination).
    private const float DestinationRefreshSeconds = 15f;
    /// <summary>
    /// Allows 0.5 units of drift between the agent's destination and the hawk's.
    /// </summary>
    private const float DestinationToleranceSquared = 0.25f;

    // --- The route ledger ---

    private sealed class RouteState
    {
        /// <summary>
        /// The route's phase: Idle after a hand-back, Routing while steering, Released while
        /// vanilla answers an engagement.
        /// </summary>
        internal RouteMode Mode;
        internal bool Stopped;
        internal bool PathRequested;
        internal bool HasAppliedDestination;
        internal Vector3 AppliedDestination;
        internal float RefreshDestinationAt;
        internal bool LoggedIncompletePath;
    }

    private enum RouteMode { Idle, Routing, Released }

}
