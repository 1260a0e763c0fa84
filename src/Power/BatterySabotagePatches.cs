/*
 * Takes over the Masked's AI interval on its owner while the director has a battery target for it.
 * The prefix asks TryDriveMaskedBatteryTarget whether it steered this tick; if so it skips
 * vanilla's DoAIInterval and syncs the position, and if not it lets vanilla run and releases the
 * director's drive. A pending stand search freezes the Masked, and a live trespasser interrupt is
 * left to vanilla's chase. Otherwise the Masked walks to the director's destination and halts
 * inside an arrival radius, which is the tighter stand radius only when no other Masked is nearer
 * that stand.
 */
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Power;

// Drives a Masked whose owner has sent it for the battery: it walks to the battery stand and stops there.
// Whatever this drive does not take goes back to vanilla, and the director releases the drive.
[HarmonyPatch]
internal static class BatterySabotagePatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MaskedPlayerEnemy), "DoAIInterval")]
    static bool DriveMaskedBatteryTarget(MaskedPlayerEnemy __instance)
    {
        // Starts false, so an exception thrown before the assignment still reaches the finally as
        // unrouted and the drive is released.
        var routed = false;
        try
        {
            routed = TryDriveMaskedBatteryTarget(__instance);
            if (routed)
                __instance.SyncPositionToClients();

            // A Harmony prefix returning false skips the original, so a routed tick replaces
            // vanilla's interval and an unrouted one keeps it.
            return !routed;
        }
        catch (System.Exception ex)
        {
            ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] Masked battery routing failed: " + ex.Message);
            // After an exception vanilla runs this tick. The drive is released only if routing had
            // not already reported success before the throw.
            return true;
        }
        finally
        {
            // Runs on every exit path, including the early returns and the exception path.
            if (!routed)
                BatterySabotageDirector.ReleaseMaskedBatteryDrive(__instance);
        }
    }

    private static bool TryDriveMaskedBatteryTarget(MaskedPlayerEnemy masked)
    {
        if (masked == null || !masked.IsOwner || masked.isEnemyDead)
            return false;

        // The target state is read before the hand-back check runs. A hand-back ends routing
        // whatever that state was.
        var targetActive = BatterySabotageDirector.IsBatteryTargetActive(masked);
        if (BatterySabotageDirector.TryHandBackMaskedToVanilla(masked))
            return false;

        if (!targetActive)
            return false;

        // While the controller's stand search is still pending, the Masked is held in place and
        // true is returned so vanilla does not move it either.
        if (ShipSystemsController.Instance?.IsBatterySabotageSearchPending ?? false)
        {
            BatterySabotageDirector.HoldMaskedMovement(masked);
            return true;
        }

        if (BatterySabotageDirector.TryGetInterruptTarget(masked, out var trespasser))
        {
            // A released interrupt clears the chase and falls through to battery routing in the
            // same tick. A held one chases the trespasser in behaviour state 1 and returns false
            // so vanilla drives the chase.
            if (BatterySabotageDirector.ShouldReleaseInterrupt(masked, trespasser))
            {
                BatterySabotageDirector.ClearInterrupt(masked);
                masked.targetPlayer = null;
                masked.movingTowardsTargetPlayer = false;
            }
            else
            {
                masked.SetMovingTowardsTargetPlayer(trespasser);
                masked.SwitchToBehaviourState(1);
                return false;
            }
        }

        if (!BatterySabotageDirector.TryGetBatteryDestination(masked,
            out var destination, out var isStand))
            return false;

        // Any player search still in progress is stopped before the battery destination is set.
        if (masked.searchForPlayers != null && masked.searchForPlayers.inProgress)
            masked.StopSearch(masked.searchForPlayers);

        masked.targetPlayer = null;
        masked.movingTowardsTargetPlayer = false;
        masked.SwitchToBehaviourState(0);
        masked.SetDestinationToPosition(destination, false);
        BatterySabotageDirector.RecordMaskedBatteryDestination(masked);

        var agent = masked.agent;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            var distance = Vector3.Distance(masked.transform.position, destination);
            // Example: if isStand is true and no other living Masked is nearer the stand,
            // StandArrivalRadius applies; if a rival is nearer, or the destination is not a stand,
            // SharedStandArrivalRadius applies.
            var stopRadius = isStand && !IsAnotherMaskedNearer(masked, destination, distance)
                ? BatteryExteriorPlacement.StandArrivalRadius
                : BatteryExteriorPlacement.SharedStandArrivalRadius;

            if (distance <= stopRadius)
            {
                BatterySabotageDirector.SetMaskedStandStop(masked, true);
                agent.ResetPath();
            }
            else
            {
                BatterySabotageDirector.SetMaskedStandStop(masked, false);
                // Example: at 20 units the speed is 7.5; at exactly 12 units the test is not
                // strictly greater, so the speed is 3.8.
                agent.speed = distance > 12f ? 7.5f : 3.8f;
                agent.SetDestination(destination);
            }
        }

        // Returns true even when the agent is unusable, so vanilla still stays skipped this tick.
        return true;
    }

    private static bool IsAnotherMaskedNearer(MaskedPlayerEnemy masked, Vector3 destination, float distance)
    {
        var roundManager = RoundManager.Instance;
        var enemies = roundManager != null ? roundManager.SpawnedEnemies : null;
        if (enemies == null)
            return false;

        // Compares squared distances to avoid square roots. Example: distance 3 gives 9, and a
        // rival only counts if strictly closer, so a tie does not.
        var rivalDistance = distance * distance;
        for (var i = 0; i < enemies.Count; i++)
        {
            if (enemies[i] is not MaskedPlayerEnemy rival
                || rival == null
                || ReferenceEquals(rival, masked)
                || rival.isEnemyDead)
                continue;

            if ((rival.transform.position - destination).sqrMagnitude < rivalDistance)
                return true;
        }

        return false;
    }
}
