/*
 * Decides which saboteur-type enemies drive to the ship battery instead of following their normal
 * AI, and tracks each one in a per-enemy state record keyed by Unity instance ID. The host rolls a
 * one-shot chance per enemy on a throttled tick and replicates the chosen enemies as a set of
 * network object IDs; clients mirror that set and send throttled force or clear requests, which
 * the host re-validates. While targeting, an enemy can be interrupted by a nearby visible player,
 * is routed through the main entrance when inside, and counts as sabotaging once within the
 * configured radius of the battery stand. When a masked enemy loses its target, it is handed back
 * to its normal AI from a reachable outside node. Every real change of a target flag bumps a
 * version counter.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ZENRIRIXCore.Modules.Net;
using TelviVia.Bootstrap;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Layout;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Static, so all state lives in the static fields declared at the end of the class and persists
/// across rounds until OnRoundReset or CleanupDeadEnemies prunes it.
/// </summary>
internal static class BatterySabotageDirector
{
    /// <summary>
    /// Behaviour state indices of the masked enemy, compared with currentBehaviourStateIndex during
    /// hand-back.
    /// </summary>
    private const int MaskedIdleState = 0;
    private const int MaskedChaseState = 1;
    /// <summary>
    /// Dog contact is suspended at this state index and above; hawk contact is suspended only at
    /// exactly its index.
    /// </summary>
    internal const int DogChaseState = 2;
    internal const int HawkThreatState = 2;
    /// <summary>
    /// An inside enemy this close to the main entrance, or closer, is teleported to the outside
    /// entrance instead of being sent to walk there.
    /// </summary>
    private const float EntranceTeleportDistance = 1.25f;
    /// <summary>
    /// Seconds of real time between host ticks; TickServer returns early until this much has
    /// passed.
    /// </summary>
    private const float AmbientRollInterval = 1.5f;
    /// <summary>
    /// Seconds during which a handed-back masked enemy has its ship-interest cooldown forced to
    /// zero.
    /// </summary>
    private const float HandBackShipInterestDelay = 30f;
    /// <summary>
    /// Upper bound on outside nodes tried per hand-back before falling back to searching from the
    /// current position.
    /// </summary>
    private const int HandBackPathAttempts = 4;
    /// <summary>
    /// Squared tolerance, 0.1 units, for deciding that a masked enemy is still heading to its
    /// recorded battery destination.
    /// </summary>
    private const float BatteryDestinationMatchSquared = 0.01f;
    /// <summary>
    /// Minimum seconds between two client requests of the same kind, force or clear, for one enemy.
    /// </summary>
    private const float TargetRequestInterval = 1f;
    // Most battery targets one replicated set carries.
    internal const int MaxBatteryTargets = 64;

    /// <summary>
    /// Real-time moment at which the next TickServer pass may run.
    /// </summary>
    private static float _nextAmbientRollAt;
    /// <summary>
    /// Incremented only by SetTargetBattery, and only when a flag actually flips.
    /// </summary>
    private static int _targetVersion;
    /// <summary>
    /// Set once the cap warning has been logged; nothing in this class resets it.
    /// </summary>
    private static bool _loggedTargetCap;

    /// <summary>
    /// Lets callers tell whether any target flag has changed since they last read the value.
    /// </summary>
    internal static int TargetVersion => _targetVersion;

    /// <summary>
    /// True when anything is damaging the battery right now, checked from three sources in turn:
    /// tracked saboteurs that target the battery and are not interrupted, any spawned saboteur type
    /// in range, and configured additional attackers within the radius.
    /// </summary>
    internal static bool HasActiveBatterySabotage
    {
        get
        {
            var controller = ShipSystemsController.Instance;
            // With no controller or no stand position there is nothing to sabotage, so the answer
            // is false before any enemy is examined.
            if (controller == null ||
                !controller.TryGetBatterySabotagePosition(out var batteryPosition))
            {
                return false;
            }

            foreach (var state in States.Values)
            {
                // Interrupted saboteurs are skipped here, since their current target is a player
                // rather than the battery.
                if (state.Enemy != null &&
                    !state.Enemy.isEnemyDead &&
                    state.TargetBattery &&
                    state.InterruptTarget == null &&
                    IsEnemySabotagingAtBattery(state.Enemy, batteryPosition, out _))
                {
                    return true;
                }
            }

            var enemies = RoundManager.Instance?.SpawnedEnemies;
            // The radius is floored at 0.1 and defaults to 4.2; with 4.2 the squared bound is
            // 17.64, so no square root is needed per enemy.
            var radius = Mathf.Max(
                0.1f,
                ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f);
            var radiusSquared = radius * radius;
            // Additional attackers near the battery count by radius; saboteur types still have
            // to be actively targeting the battery.
            if (enemies is not null)
            {
                for (var i = 0; i < enemies.Count; i++)
                {
                    // Covers saboteurs that have no tracked state yet; IsEnemySabotagingAtBattery
                    // still requires an active battery target for them.
                    if (IsSaboteurType(enemies[i]) && IsEnemySabotagingAtBattery(enemies[i], batteryPosition, out _))
                    {
                        return true;
                    }

                    if (!IsAdditionalAttacker(enemies[i]))
                    {
                        continue;
                    }

                    if ((enemies[i].transform.position - batteryPosition).sqrMagnitude <= radiusSquared)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    internal static void TickServer()
    {
        // Host-only: clients never roll and only follow the replicated set.
        if (!NetworkRole.IsListeningServer() ||
            Time.realtimeSinceStartup < _nextAmbientRollAt)
        {
            return;
        }

        // The next slot is scheduled before any early return, so a tick that finds nothing to do
        // still waits the full interval.
        _nextAmbientRollAt = Time.realtimeSinceStartup + AmbientRollInterval;
        // Dead or destroyed enemies are pruned first so they never count toward the cap or receive
        // a roll.
        CleanupDeadEnemies();

        // If the battery cannot hold targets at all (broken, disabled or break spent), every held
        // target is dropped, handing masked enemies back.
        if (!CanHoldBatteryTargets(ShipSystemsController.Instance))
        {
            if (HasAnyBatteryTarget())
            {
                ClearAllBatteryTargets();
                ShipSystemsController.LogVerbose(
                    "Ship battery unavailable; cleared every battery target.");
            }
            return;
        }

        // The battery can hold targets but is not yet placed (search pending): existing targets
        // keep waiting and no new rolls happen.
        if (!IsBatteryAvailable())
        {
            return;
        }

        var roundManager = RoundManager.Instance;
        var enemies = roundManager != null ? roundManager.SpawnedEnemies : null;
        if (enemies is null)
        {
            return;
        }

        // A player hiding behind the closed ship door can draw already-rolled saboteurs
        // onto the battery.
        var doorClosedPlayer = IsPlayerHidingBehindClosedShipDoor();
        // The setting is a percentage; the default 0.35 becomes 0.0035, a 0.35% chance per enemy
        // per 1.5-second tick.
        var doorClosedChance = Mathf.Clamp01(
            (ShipSystemsBootstrap.BatteryDoorClosedRetargetChancePercent?.Value ?? 0.35f) / 100f);
        for (var i = 0; i < enemies.Count; i++)
        {
            var enemy = enemies[i];
            if (!IsSaboteurType(enemy))
            {
                continue;
            }

            // A state record is created for every living saboteur seen, so each one gets exactly
            // one roll per round.
            var state = GetOrCreateState(enemy);
            if (!state.Rolled)
            {
                // First sighting: roll once. Later sightings only take the door-closed re-roll
                // below.
                TryRollBatteryTarget(enemy);
            }
            else if (doorClosedPlayer && !state.TargetBattery && doorClosedChance > 0f &&
                     UnityEngine.Random.value < doorClosedChance &&
                     TryAddTarget(state))
            {
                // A newly gained target starts without a player interrupt.
                state.InterruptTarget = null;
                ShipSystemsController.LogVerbose(
                    $"{GetEnemyName(enemy)} re-rolled onto the ship battery (door-closed pressure).");
            }
        }
    }

    /// <summary>
    /// True only when the hangar doors are closed and at least one living, player-controlled player
    /// is inside the ship room.
    /// </summary>
    internal static bool IsPlayerHidingBehindClosedShipDoor()
    {
        var startOfRound = StartOfRound.Instance;
        return startOfRound != null &&
               startOfRound.hangarDoorsClosed &&
               IsAnyPlayerInShipRoom(startOfRound);
    }

    /// <summary>
    /// Scans allPlayerScripts and skips null, uncontrolled or dead entries; returns false when the
    /// array is missing.
    /// </summary>
    private static bool IsAnyPlayerInShipRoom(StartOfRound startOfRound)
    {
        if (startOfRound.allPlayerScripts is not { } players)
        {
            return false;
        }

        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player != null &&
                player.isPlayerControlled &&
                !player.isPlayerDead &&
                player.isInHangarShipRoom)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One-shot chance roll for a saboteur. On clients, and for an enemy that has already rolled,
    /// it reports the current target status without rolling.
    /// </summary>
    internal static bool TryRollBatteryTarget(EnemyAI enemy)
    {
        if (!NetworkRole.IsListeningServer())
        {
            return IsBatteryTargetActive(enemy);
        }

        if (!IsSaboteurType(enemy))
        {
            return false;
        }

        var state = GetOrCreateState(enemy);
        if (state.Rolled)
        {
            return IsBatteryTargetActive(enemy);
        }

        // The roll waits for the battery: Rolled stays false, so the next tick tries again. The
        // log appears once until RearmRolls clears the flag.
        if (!IsBatteryAvailable())
        {
            // Leave the roll deferred until the battery is ready.
            if (!state.LoggedUnavailable)
            {
                state.LoggedUnavailable = true;
                ShipSystemsController.LogVerbose(
                    $"{GetEnemyName(enemy)} battery sabotage roll deferred; ship battery is not ready.");
            }
            return false;
        }

        // Rolled is set before drawing, so a failed roll stands for the rest of the round.
        state.Rolled = true;
        // Default 25% becomes 0.25. With a player behind the closed door and the default
        // multiplier of 2 it becomes 0.5. The multiplier is floored at 1, so it never lowers the
        // chance, and the clamp caps 60% times 2 at 1.
        var chance = Mathf.Clamp01(
            (ShipSystemsBootstrap.BatterySabotageTargetChancePercent?.Value ?? 25f) / 100f);
        if (IsPlayerHidingBehindClosedShipDoor())
        {
            chance = Mathf.Clamp01(
                chance * Mathf.Max(1f, ShipSystemsBootstrap.BatteryDoorClosedTargetChanceMultiplier?.Value ?? 2f));
        }
        if (UnityEngine.Random.value < chance)
        {
            // TryAddTarget can refuse at the cap, which leaves the enemy rolled but not targeting.
            TryAddTarget(state);
        }
        else
        {
            SetTargetBattery(state, false);
        }

        // Logged at info level regardless of the verbose setting, once per roll.
        ShipSystemsBootstrap.Log?.LogInfo(
            $"[MITEZOShipSystems.BatterySabotage] {GetEnemyName(enemy)} id={enemy.GetInstanceID()} " +
            $"chose {(state.TargetBattery ? "battery" : "normal targeting")} " +
            $"(chance={chance * 100f:0.##}%).");
        return state.TargetBattery;
    }

    /// <summary>
    /// Makes a saboteur target the battery with no chance roll. A client forwards the request to
    /// the host; the host applies it directly, subject to battery availability and the target cap.
    /// </summary>
    internal static bool TryForceBatteryTarget(EnemyAI enemy)
    {
        if (!IsSaboteurType(enemy))
        {
            return false;
        }

        if (!NetworkRole.IsListeningServer())
        {
            // Clients run no roll of their own: ask the host for the target instead.
            if (IsBatteryTargetActive(enemy))
            {
                return true;
            }

            // RequestServerTarget sends only for enemies this client owns and is throttled, so
            // repeated calls do not flood the host.
            RequestServerTarget(enemy, true);
            return false;
        }

        var state = GetOrCreateState(enemy);
        if (!IsBatteryAvailable())
        {
            // Defer until the battery is ready.
            if (!state.LoggedUnavailable)
            {
                state.LoggedUnavailable = true;
                ShipSystemsController.LogVerbose(
                    $"{GetEnemyName(enemy)} forced battery sabotage deferred; ship battery is not ready.");
            }
            return false;
        }

        if (!TryAddTarget(state))
        {
            return false;
        }

        // Marking the enemy rolled keeps TickServer from rolling it again and overriding the
        // forced target.
        state.Rolled = true;
        state.InterruptTarget = null;
        ShipSystemsController.LogVerbose($"{GetEnemyName(enemy)} forced ship battery sabotage target.");
        return true;
    }

    /// <summary>
    /// Central gate used by nearly every query here; it has side effects. The host reads its own
    /// state, clients read the replicated set. When the battery can no longer hold targets, it
    /// drops the target (marking a masked enemy for hand-back if the battery broke, systems are off
    /// or the break is spent).
    /// </summary>
    internal static bool IsBatteryTargetActive(EnemyAI enemy)
    {
        if (enemy == null || enemy.isEnemyDead)
        {
            return false;
        }

        BatterySabotageDirector.SabotageState state;
        if (NetworkRole.IsListeningServer())
        {
            state = GetState(enemy);
            if (state is null || !state.TargetBattery)
            {
                return false;
            }
        }
        else
        {
            // Clients follow the target set replicated from the host.
            if (!_replicatedTargets.Contains(enemy.NetworkObjectId))
            {
                return false;
            }

            // On clients the state is created on demand so local flags can mirror the host's
            // choice.
            state = GetOrCreateState(enemy);
        }

        var controller = ShipSystemsController.Instance;
        if (!CanHoldBatteryTargets(controller))
        {
            if (controller != null &&
                (controller.BatteryBroken ||
                 !controller.SystemsEnabled ||
                 controller.BatteryBreakSpentThisRound))
            {
                // MarkHandBackPending must run while TargetBattery is still true, because it
                // ignores enemies that are not targeting.
                MarkHandBackPending(state);
            }

            SetTargetBattery(state, false);
            state.InterruptTarget = null;
            ReleaseAgentStop(state);
            return false;
        }

        // On the host this is a no-op since the flag is already set. On a client it raises the
        // local mirror flag and cancels any pending hand-back.
        AcquireTarget(state);
        return true;
    }

    /// <summary>
    /// Reads the stored interrupt only; it does not re-check range or targetability.
    /// </summary>
    internal static bool IsBatteryInterruptActive(EnemyAI enemy)
    {
        var state = GetState(enemy);
        return state is not null && state.InterruptTarget != null;
    }

    internal static bool TryGetBatteryDestination(EnemyAI enemy, out Vector3 destination)
    {
        return TryGetBatteryDestination(enemy, out destination, out _);
    }

    /// <summary>
    /// Returns false when not targeting, when the controller is missing or the battery search is
    /// pending. An inside enemy first gets the inside main-entrance position. isSabotageStand is
    /// true only when the returned destination is the battery stand itself.
    /// </summary>
    internal static bool TryGetBatteryDestination(
        EnemyAI enemy,
        out Vector3 destination,
        out bool isSabotageStand)
    {
        destination = Vector3.zero;
        isSabotageStand = false;
        if (!IsBatteryTargetActive(enemy))
        {
            return false;
        }

        var controller = ShipSystemsController.Instance;
        if (controller == null || controller.IsBatterySabotageSearchPending)
        {
            return false;
        }

        // If the routing teleports the enemy outside, it returns false and the stand position
        // below overwrites the crossing point.
        if (TryRouteAcrossMainEntrance(enemy, out destination))
        {
            return true;
        }

        isSabotageStand = controller.TryGetBatterySabotagePosition(out destination);
        return isSabotageStand;
    }

    /// <summary>
    /// Keeps a held interrupt while it stays valid; otherwise looks for the nearest visible,
    /// targetable player within interrupt range and stores it. Returns false when no enemy target
    /// is active or no player qualifies.
    /// </summary>
    internal static bool TryGetInterruptTarget(EnemyAI enemy, out PlayerControllerB player)
    {
        player = null;
        if (!IsBatteryTargetActive(enemy))
        {
            return false;
        }

        var state = GetState(enemy);
        if (state is null)
        {
            return false;
        }

        if (IsInterruptTargetValid(enemy, state.InterruptTarget))
        {
            player = state.InterruptTarget;
            return true;
        }

        // A stale interrupt is cleared before searching, so a failed search leaves none behind.
        state.InterruptTarget = null;
        player = FindInterruptPlayer(enemy);
        if (player == null)
        {
            return false;
        }

        state.InterruptTarget = player;
        ShipSystemsController.LogVerbose(
            $"{GetEnemyName(enemy)} battery sabotage interrupted by {PlayerLabel(player)}.");
        return true;
    }

    /// <summary>
    /// Hysteresis: a player is caught within the interrupt range but is only released at the larger
    /// release distance. With the defaults, a player caught at 8 units is held until 15 units away,
    /// until they die, or until they stop being targetable.
    /// </summary>
    internal static bool ShouldReleaseInterrupt(EnemyAI enemy, PlayerControllerB player)
    {
        if (enemy == null || player == null || player.isPlayerDead)
        {
            return true;
        }

        if (!enemy.PlayerIsTargetable(player, false, false))
        {
            return true;
        }

        var releaseDistance = Mathf.Max(
            GetInterruptRange(enemy),
            ShipSystemsBootstrap.BatterySabotageReleaseDistance?.Value ?? 15f);
        return Vector3.Distance(enemy.transform.position, player.transform.position) >= releaseDistance;
    }

    internal static void ClearInterrupt(EnemyAI enemy)
    {
        var state = GetState(enemy);
        if (state is not null)
        {
            state.InterruptTarget = null;
        }
    }

    /// <summary>
    /// Decides whether an enemy counts as damaging the battery and reports its distance, which
    /// stays infinite when the enemy is not a candidate. Additional attackers need only proximity
    /// while the battery is available. Saboteurs must also target the battery and not have contact
    /// suspended.
    /// </summary>
    internal static bool IsEnemySabotagingAtBattery(
        EnemyAI enemy,
        Vector3 batteryPosition,
        out float distance)
    {
        distance = float.PositiveInfinity;
        if (IsAdditionalAttacker(enemy) && IsBatteryAvailable())
        {
            // Additional attackers carry no host-allocated target; any proximity counts.
            distance = Vector3.Distance(enemy.transform.position, batteryPosition);
            return distance <= Mathf.Max(
                0.1f,
                ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f);
        }

        if (!IsBatteryTargetActive(enemy))
        {
            return false;
        }

        distance = Vector3.Distance(enemy.transform.position, batteryPosition);
        if (distance > Mathf.Max(
            0.1f,
            ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f))
        {
            return false;
        }

        // A saboteur in range still does not count while stunned, animating, chasing or held by a
        // player interrupt.
        return !IsContactSuspended(enemy);
    }

    /// <summary>
    /// True when the enemy should not make battery contact: it is null, stunned or in a special
    /// animation, or it is a dog in chase or a hawk in its threat state. Otherwise the player
    /// interrupt decides.
    /// </summary>
    internal static bool IsContactSuspended(EnemyAI enemy)
    {
        if (enemy == null || enemy.stunNormalizedTimer > 0f || enemy.inSpecialAnimation)
        {
            return true;
        }

        var kind = GetSaboteurKind(enemy);
        if ((kind == BatterySaboteurKind.Dog && enemy.currentBehaviourStateIndex >= DogChaseState) ||
            (kind == BatterySaboteurKind.Hawk && enemy.currentBehaviourStateIndex == HawkThreatState))
        {
            return true;
        }

        // For an enemy owned by a client, the host evaluates the interrupt itself. A held player
        // suspends contact; a released one is cleared so contact resumes.
        if (NetworkRole.IsListeningServer() && !enemy.IsOwner)
        {
            if (!TryGetInterruptTarget(enemy, out var player))
            {
                return false;
            }

            if (!ShouldReleaseInterrupt(enemy, player))
            {
                return true;
            }

            ClearInterrupt(enemy);
            return false;
        }

        // The owner side relies on the interrupt recorded by its own AI path.
        return IsBatteryInterruptActive(enemy);
    }

    /// <summary>
    /// Freezes a masked enemy that has a state record: stops its player search, clears both
    /// movement flags and drops its path. MaskedMovementHeld records this so the hold can be undone
    /// later.
    /// </summary>
    internal static void HoldMaskedMovement(MaskedPlayerEnemy masked)
    {
        var state = GetState(masked);
        if (state is null)
        {
            return;
        }

        state.MaskedMovementHeld = true;
        if (masked.searchForPlayers is not null && masked.searchForPlayers.inProgress)
        {
            masked.StopSearch(masked.searchForPlayers, true);
        }

        masked.moveTowardsDestination = false;
        masked.movingTowardsTargetPlayer = false;
        if (masked.agent != null && masked.agent.enabled && masked.agent.isOnNavMesh)
        {
            masked.agent.ResetPath();
        }
    }

    /// <summary>
    /// Ends any movement hold, then remembers the masked's destination as it stands after that
    /// release, so ReleaseMaskedBatteryDrive can tell whether it is still heading to the battery.
    /// </summary>
    internal static void RecordMaskedBatteryDestination(MaskedPlayerEnemy masked)
    {
        var state = GetState(masked);
        if (state is null)
        {
            return;
        }

        ReleaseMaskedMovementHold(state, masked);
        state.BatteryDestination = masked.destination;
        state.HasBatteryDestination = true;
    }

    /// <summary>
    /// Records that this class stopped the agent, so ReleaseAgentStop only undoes a stop it made
    /// itself.
    /// </summary>
    internal static void SetMaskedStandStop(MaskedPlayerEnemy masked, bool stopped)
    {
        masked.agent.isStopped = stopped;
        var state = GetState(masked);
        if (state is not null)
        {
            state.AgentStoppedByDirector = stopped;
        }
    }

    /// <summary>
    /// Undoes the agent stop and the movement hold. If a battery destination was recorded, an
    /// owned, living masked enemy that is not chasing a player and whose destination is still
    /// within 0.1 units of it is told to stand where it is.
    /// </summary>
    internal static void ReleaseMaskedBatteryDrive(MaskedPlayerEnemy masked)
    {
        var state = GetState(masked);
        if (state is null)
        {
            return;
        }

        ReleaseAgentStop(state);
        ReleaseMaskedMovementHold(state, masked);
        if (!state.HasBatteryDestination)
        {
            return;
        }

        state.HasBatteryDestination = false;
        // Example: a destination 0.05 units off the recorded one gives 0.0025, under 0.01, so the
        // masked enemy is stopped. A destination 0.2 units off gives 0.04, so it keeps its new
        // destination.
        if (!masked.IsOwner ||
            masked.isEnemyDead ||
            masked.movingTowardsTargetPlayer ||
            (masked.destination - state.BatteryDestination).sqrMagnitude >= BatteryDestinationMatchSquared)
        {
            return;
        }

        // Vanilla would otherwise keep driving to the battery stand; stop at the body.
        masked.SetDestinationToPosition(masked.transform.position);
    }

    /// <summary>
    /// Unstops the agent only if this class stopped it. When the agent is missing, disabled or off
    /// the NavMesh, the flag stays set so a later call can retry.
    /// </summary>
    private static void ReleaseAgentStop(SabotageState state)
    {
        if (!state.AgentStoppedByDirector)
        {
            return;
        }

        var agent = state.Enemy != null ? state.Enemy.agent : null;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = false;
        state.AgentStoppedByDirector = false;
    }

    private static void ReleaseDroppedTarget(SabotageState state)
    {
        ReleaseAgentStop(state);
        if (state.Enemy is MaskedPlayerEnemy masked)
        {
            ReleaseMaskedMovementHold(state, masked);
        }
    }

    /// <summary>
    /// Lifts a movement hold once. Only an owned, living masked enemy that is not already moving
    /// toward a destination is re-aimed: at its chased player if that player is alive, otherwise at
    /// its own position. The destination is then pushed to the agent.
    /// </summary>
    private static void ReleaseMaskedMovementHold(SabotageState state, MaskedPlayerEnemy masked)
    {
        if (!state.MaskedMovementHeld)
        {
            return;
        }

        state.MaskedMovementHeld = false;
        if (!masked.IsOwner || masked.isEnemyDead || masked.moveTowardsDestination)
        {
            return;
        }

        var target = masked.movingTowardsTargetPlayer ? masked.targetPlayer : null;
        if (target != null && !target.isPlayerDead)
        {
            masked.SetDestinationToPosition(target.transform.position);
            masked.SetMovingTowardsTargetPlayer(target);
        }
        else
        {
            masked.SetDestinationToPosition(masked.transform.position);
        }

        if (masked.agent != null && masked.agent.enabled && masked.agent.isOnNavMesh)
        {
            masked.agent.SetDestination(masked.destination);
        }
    }

    /// <summary>
    /// Drops one enemy's battery target. Rolled is left set, so TickServer will not re-roll it this
    /// round, though the door-closed re-roll can still retarget it.
    /// </summary>
    internal static void ClearBatteryTarget(EnemyAI enemy)
    {
        if (!NetworkRole.IsListeningServer())
        {
            // Clients only ask the host to clear targets they know about.
            if (enemy != null && _replicatedTargets.Contains(enemy.NetworkObjectId))
            {
                RequestServerTarget(enemy, false);
            }
            return;
        }

        var state = GetState(enemy);
        if (state is null)
        {
            return;
        }

        SetTargetBattery(state, false);
        state.InterruptTarget = null;
        ReleaseDroppedTarget(state);
    }

    /// <summary>
    /// Drops every target. With hand-back, targeting masked enemies are marked pending, and if the
    /// battery is broken every living masked enemy is also watched for diagnostics. Without
    /// hand-back, all hand-back and watch bookkeeping is reset instead.
    /// </summary>
    internal static void ClearAllBatteryTargets(bool handBackToVanilla = true)
    {
        var controller = ShipSystemsController.Instance;
        var watchAfterBreak = handBackToVanilla && controller != null && controller.BatteryBroken;
        foreach (var state in States.Values)
        {
            if (handBackToVanilla)
            {
                // Runs before SetTargetBattery below, since marking requires the target flag to
                // still be set.
                MarkHandBackPending(state);
                if (watchAfterBreak &&
                    state.Enemy != null &&
                    !state.Enemy.isEnemyDead &&
                    state.Enemy is MaskedPlayerEnemy)
                {
                    WatchMasked(state);
                }
            }
            else
            {
                state.HandBackPending = false;
                state.SuppressShipInterestUntil = 0f;
                state.LoggedHandBack = false;
                state.DiagnosticsWatched = false;
            }

            SetTargetBattery(state, false);
            state.InterruptTarget = null;
            ReleaseDroppedTarget(state);
        }
    }

    /// <summary>
    /// Only masked enemies that are currently targeting are marked. Example: marked at real time
    /// 100, the ship-interest suppression lasts until 130.
    /// </summary>
    private static void MarkHandBackPending(SabotageState state)
    {
        if (!state.TargetBattery || state.Enemy is not MaskedPlayerEnemy)
        {
            return;
        }

        state.HandBackPending = true;
        state.SuppressShipInterestUntil = Time.realtimeSinceStartup + HandBackShipInterestDelay;
        WatchMasked(state);
    }

    /// <summary>
    /// Arms the diagnostic watch, records whether the battery was broken at that moment, and resets
    /// the three one-shot log flags.
    /// </summary>
    private static void WatchMasked(SabotageState state)
    {
        var controller = ShipSystemsController.Instance;
        state.DiagnosticsWatched = true;
        state.BrokenWhenWatched = controller != null && controller.BatteryBroken;
        state.LoggedAfterRestore = false;
        state.LoggedEnteredShipRoom = false;
        state.LoggedSharesShipRoom = false;
    }

    /// <summary>
    /// Called for a masked enemy on its owner. Returns false when there is nothing to hand back.
    /// Returns true while a pending hand-back for an outside masked enemy is either completed by
    /// this call or still waiting on its agent, a live chase, or the round singletons.
    /// </summary>
    internal static bool TryHandBackMaskedToVanilla(MaskedPlayerEnemy masked)
    {
        if (masked == null || !masked.IsOwner || masked.isEnemyDead)
        {
            return false;
        }

        var state = GetState(masked);
        if (state is null)
        {
            return false;
        }

        if (state.DiagnosticsWatched)
        {
            LogWatchedMaskedEvents(masked, state);
        }

        // For the 30 seconds after marking, the interest cooldown is zeroed on every call, whether
        // or not a hand-back is pending.
        if (Time.realtimeSinceStartup < state.SuppressShipInterestUntil)
        {
            masked.interestInShipCooldown = 0f;
        }

        if (!state.HandBackPending || !masked.isOutside)
        {
            return false;
        }

        if (masked.agent == null || !masked.agent.enabled || !masked.agent.isOnNavMesh)
        {
            return true;
        }

        // The battery-stand stop must not hold it in the pre-search pose.
        masked.agent.isStopped = false;
        state.AgentStoppedByDirector = false;

        // The pending flag stays set, so a later call completes the hand-back once the chase state
        // ends.
        if (masked.currentBehaviourStateIndex == MaskedChaseState)
        {
            // A live contact outranks the hand-back; re-check once the chase ends.
            return true;
        }

        var startOfRound = StartOfRound.Instance;
        var roundManager = RoundManager.Instance;
        if (startOfRound == null ||
            startOfRound.elevatorTransform == null ||
            roundManager == null)
        {
            return true;
        }

        if (masked.currentBehaviourStateIndex != MaskedIdleState)
        {
            masked.SwitchToBehaviourState(MaskedIdleState);
        }

        masked.interestInShipCooldown = 0f;
        masked.targetPlayer = null;
        masked.movingTowardsTargetPlayer = false;
        masked.moveTowardsDestination = false;
        masked.agent.ResetPath();
        if (masked.stareAtTransform != null)
        {
            masked.stareAtTransform = null;
            // Clearing the local stare is paired with an RPC so the look-at stops for other peers
            // too.
            masked.StopLookingAtTransformServerRpc();
        }

        // Collect the outside AI nodes; the path attempts walk the list and fall back to
        // searching from the current position.
        var nodes = roundManager.outsideAINodes;
        var nodeCount = 0;
        if (nodes is not null)
        {
            // The buffer only grows and is reused across calls; only the first nodeCount entries
            // are meaningful.
            if (_handBackNodes.Length < nodes.Length)
            {
                Array.Resize(ref _handBackNodes, nodes.Length);
            }

            for (var i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] != null)
                {
                    _handBackNodes[nodeCount++] = nodes[i].transform.position;
                }
            }
        }

        var shipPosition = startOfRound.elevatorTransform.position;
        var sabotageStand = masked.transform.position;
        // Default search origin is the current position, used if no node yields a path.
        masked.SetDestinationToPosition(sabotageStand);

        for (var attempt = 0;
             attempt < HandBackPathAttempts && nodeCount > 0;
             attempt++)
        {
            var chosenNode = BatteryExteriorPlacement.ChooseHandBackNode(
                _handBackNodes,
                nodeCount,
                shipPosition,
                masked.transform.position);
            var nodePosition = _handBackNodes[chosenNode];
            // Swap-remove: the tried node is replaced by the last one and the count drops.
            // Example: with 10 nodes, a failed pick at index 3 takes node 9's position and leaves
            // 9 nodes.
            _handBackNodes[chosenNode] = _handBackNodes[--nodeCount];
            // With checkForPath the destination is accepted only when a path exists; the first
            // reachable node becomes the search origin.
            if (masked.SetDestinationToPosition(nodePosition, checkForPath: true))
            {
                sabotageStand = nodePosition;
                break;
            }
        }

        masked.StartSearch(sabotageStand, masked.searchForPlayers);
        state.HandBackPending = false;
        if (!state.LoggedHandBack)
        {
            state.LoggedHandBack = true;
            // The logged ship distance ignores height.
            var leftBy = Mathf.Sqrt(BatteryExteriorPlacement.HorizontalDistanceSquared(
                sabotageStand,
                shipPosition));
            LogMaskedDiagnostic(
                masked,
                state,
                $"handed back to vanilla AI: node={sabotageStand}, shipDistance={leftBy:0.##};");
        }
        return true;
    }

    /// <summary>
    /// Emits up to three one-shot diagnostics for a watched masked enemy: after the battery is
    /// restored (only if watched while broken), on entering the ship room, and on sharing the room
    /// with a player. The watch closes once every event that applies has been logged.
    /// </summary>
    private static void LogWatchedMaskedEvents(MaskedPlayerEnemy masked, SabotageState state)
    {
        if (state.BrokenWhenWatched && !state.LoggedAfterRestore)
        {
            var controller = ShipSystemsController.Instance;
            if (controller != null && controller.SystemsEnabled && !controller.BatteryBroken)
            {
                state.LoggedAfterRestore = true;
                LogMaskedDiagnostic(masked, state, "after battery restore:");
            }
        }

        if (!state.LoggedEnteredShipRoom || !state.LoggedSharesShipRoom)
        {
            if (IsInShipInnerRoom(masked.transform.position))
            {
                if (!state.LoggedEnteredShipRoom)
                {
                    state.LoggedEnteredShipRoom = true;
                    LogMaskedDiagnostic(masked, state, "entered the ship room after the battery broke:");
                }

                if (!state.LoggedSharesShipRoom && IsAnyPlayerInShipRoom(StartOfRound.Instance))
                {
                    state.LoggedSharesShipRoom = true;
                    LogMaskedDiagnostic(masked, state, "shares the ship room with a player:");
                }
            }
        }

        if (state.LoggedAfterRestore && (state.LoggedEnteredShipRoom && state.LoggedSharesShipRoom))
        {
            state.DiagnosticsWatched = false;
        }
        else if (!state.BrokenWhenWatched)
        {
            if (state.LoggedEnteredShipRoom && state.LoggedSharesShipRoom)
            {
                state.DiagnosticsWatched = false;
            }
        }
    }

    /// <summary>
    /// Bounds with any non-positive size are treated as containing nothing.
    /// </summary>
    private static bool IsInShipInnerRoom(Vector3 position)
    {
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null || startOfRound.shipInnerRoomBounds == null)
        {
            return false;
        }

        var bounds = startOfRound.shipInnerRoomBounds.bounds;
        if (bounds.size.x <= 0f || bounds.size.y <= 0f || bounds.size.z <= 0f)
        {
            return false;
        }

        return bounds.Contains(position);
    }

    /// <summary>
    /// Any exception while building the description is caught and logged as a warning, so
    /// diagnostics cannot break the AI call that triggered them.
    /// </summary>
    private static void LogMaskedDiagnostic(
        MaskedPlayerEnemy masked,
        SabotageState state,
        string lead)
    {
        try
        {
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.BatterySabotage] Masked {masked.GetInstanceID()} {lead} " +
                $"{DescribeMasked(masked, state)}; {DescribePlayerViews(masked)}");
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[MITEZOShipSystems.BatterySabotage] Masked {masked.GetInstanceID()} {lead} diagnostics failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a one-line snapshot of the masked enemy's movement, targeting and ship state. The
    /// agent's stop flag is read only when the agent is enabled and on the NavMesh; stand distances
    /// show n/a when there is no stand position.
    /// </summary>
    private static string DescribeMasked(MaskedPlayerEnemy masked, SabotageState state)
    {
        var agent = masked.agent;
        var agentStopped = agent != null && agent.enabled && agent.isOnNavMesh
            ? agent.isStopped.ToString()
            : "n/a";
        var target = masked.targetPlayer != null ? masked.targetPlayer.playerClientId.ToString() : "none";
        var stare = masked.stareAtTransform != null ? masked.stareAtTransform.name : "none";
        var suppressedFor = Mathf.Max(0f, state.SuppressShipInterestUntil - Time.realtimeSinceStartup);
        var destToStand = "n/a";
        var focusToStand = "n/a";
        var controller = ShipSystemsController.Instance;
        if (controller != null &&
            controller.TryGetBatterySabotagePosition(out var stand))
        {
            destToStand = Vector3.Distance(masked.destination, stand).ToString("0.##");
            focusToStand = Vector3.Distance(masked.focusOnPosition, stand).ToString("0.##");
        }

        return
            $"id={masked.GetInstanceID()} state={masked.currentBehaviourStateIndex} pos={masked.transform.position} " +
            $"dest={masked.destination} moveToDest={masked.moveTowardsDestination} target={target} " +
            $"movingToTarget={masked.movingTowardsTargetPlayer} stopped={agentStopped} stare={stare} " +
            $"lookTimer={masked.lookAtPositionTimer:0.##} headPitch={masked.verticalLookAngle:0.#} crouch={masked.crouching} " +
            $"insideShip={masked.isInsidePlayerShip} outside={masked.isOutside} interest={masked.interestInShipCooldown:0.#} " +
            $"prefixDrives={state.TargetBattery} handBackPending={state.HandBackPending} " +
            $"interestSuppressedFor={suppressedFor:0.#} destToStand={destToStand} focusToStand={focusToStand}";
    }

    /// <summary>
    /// Appends door state, then for each living controlled player their room presence, distance,
    /// targetability and, on the host only, the mob-ignore flag.
    /// </summary>
    private static string DescribePlayerViews(MaskedPlayerEnemy masked)
    {
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return "doorsClosed=n/a";
        }

        var sb = new System.Text.StringBuilder("doorsClosed=").Append(startOfRound.hangarDoorsClosed);
        var players = startOfRound.allPlayerScripts;
        if (players is null)
        {
            return sb.ToString();
        }

        var host = NetworkRole.IsListeningServer();
        var maskedPosition = masked.transform.position;
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                continue;
            }

            sb.Append(" p").Append(player.playerClientId)
                .Append("(inShipRoom=").Append(player.isInHangarShipRoom)
                .Append(" dist=").Append(Vector3.Distance(maskedPosition, player.transform.position).ToString("0.#"))
                .Append(" targetable=").Append(masked.PlayerIsTargetable(player, false, false, true))
                .Append(" mobIgnored=").Append(host
                    ? MobIgnoreBridge.IsIgnored(player).ToString()
                    : "n/a")
                .Append(')');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys are gathered first and removed afterwards, since a Dictionary cannot be modified while
    /// it is being enumerated. Dropping a dead target still goes through SetTargetBattery, so the
    /// version counter reflects it.
    /// </summary>
    internal static void CleanupDeadEnemies()
    {
        if (States.Count == 0)
        {
            return;
        }

        DeadStateKeys.Clear();
        foreach (var pair in States)
        {
            var state = pair.Value;
            if (state.Enemy == null || state.Enemy.isEnemyDead)
            {
                SetTargetBattery(state, false);
                DeadStateKeys.Add(pair.Key);
            }
        }

        for (var i = 0; i < DeadStateKeys.Count; i++)
        {
            States.Remove(DeadStateKeys[i]);
        }
        DeadStateKeys.Clear();
    }

    /// <summary>
    /// Round boundary: drops all targets, closes the watches that the clear may just have opened,
    /// re-arms every roll and empties the client-side set. HandBackPending and the suppression
    /// window set by the clear survive into the new round.
    /// </summary>
    internal static void OnRoundReset(bool handBackToVanilla = true)
    {
        ClearAllBatteryTargets(handBackToVanilla);

        // A round boundary re-arms every saboteur's roll and closes diagnostic watches.
        foreach (var state in States.Values)
        {
            state.DiagnosticsWatched = false;
        }
        var rearmed = RearmRolls();

        _replicatedTargets.Clear();
        CleanupDeadEnemies();
        ShipSystemsController.LogVerbose(
            $"Battery targets reset for the round; re-armed {rearmed} battery target roll(s).");
    }

    /// <summary>
    /// Returns how many states had rolled, for the log. It also clears the deferred-roll log flag
    /// so each round can log once again.
    /// </summary>
    private static int RearmRolls()
    {
        var rearmed = 0;
        foreach (var state in States.Values)
        {
            if (state.Rolled)
            {
                rearmed++;
            }

            state.Rolled = false;
            state.LoggedUnavailable = false;
        }

        return rearmed;
    }

    /// <summary>
    /// Host-only. Fills the list with network IDs of living targets, or leaves it empty when the
    /// battery cannot hold targets, so clients then drop theirs. TryAddTarget's cap keeps the count
    /// at or below MaxBatteryTargets.
    /// </summary>
    internal static void CollectReplicatedTargets(List<ulong> into)
    {
        into.Clear();
        if (!NetworkRole.IsListeningServer() ||
            !CanHoldBatteryTargets(ShipSystemsController.Instance))
        {
            return;
        }

        foreach (var state in States.Values)
        {
            var enemy = state.Enemy;
            if (state.TargetBattery && enemy != null && !enemy.isEnemyDead)
            {
                into.Add(enemy.NetworkObjectId);
            }
        }
    }

    /// <summary>
    /// Client-only. Replaces the mirrored set with the host's list and releases every local target
    /// whose ID is no longer listed. A duplicate ID collapses into one entry.
    /// </summary>
    internal static void ApplyReplicatedTargets(List<ulong> ids)
    {
        if (NetworkRole.IsListeningServer())
        {
            return;
        }

        _incomingTargets.Clear();
        if (ids is not null)
        {
            for (var i = 0; i < ids.Count; i++)
            {
                _incomingTargets.Add(ids[i]);
            }
        }

        // Count first, then membership. Example: old {5,7} and new {5,9} have the same count, but
        // 9 is missing from the old set, so the change is logged.
        var changed = _incomingTargets.Count != _replicatedTargets.Count;
        if (!changed)
        {
            foreach (var id in _incomingTargets)
            {
                if (!_replicatedTargets.Contains(id))
                {
                    changed = true;
                    break;
                }
            }
        }

        (_replicatedTargets, _incomingTargets) = (_incomingTargets, _replicatedTargets);
        _incomingTargets.Clear();
        ReleaseUnlistedTargets();
        CleanupDeadEnemies();
        if (changed)
        {
            ShipSystemsController.LogVerbose(
                $"Battery targets replicated from the host: {_replicatedTargets.Count} target(s).");
        }
    }

    /// <summary>
    /// The host never reads this set for its own decisions, so only clients need the release pass.
    /// </summary>
    internal static void ClearReplicatedTargets()
    {
        _replicatedTargets.Clear();
        if (!NetworkRole.IsListeningServer())
        {
            ReleaseUnlistedTargets();
        }
    }

    /// <summary>
    /// Drops local targets missing from the mirrored set. Masked enemies are marked for hand-back
    /// before the flag is cleared, as marking requires it.
    /// </summary>
    private static void ReleaseUnlistedTargets()
    {
        foreach (var state in States.Values)
        {
            var enemy = state.Enemy;
            if (state.TargetBattery &&
                enemy != null &&
                !_replicatedTargets.Contains(enemy.NetworkObjectId))
            {
                MarkHandBackPending(state);
                SetTargetBattery(state, false);
                state.InterruptTarget = null;
                ReleaseDroppedTarget(state);
            }
        }
    }

    /// <summary>
    /// Host entry point for client requests. The first failing check wins: unknown enemy, sender
    /// not the owner, not a living saboteur, or (for force only) battery unavailable. Returns false
    /// on rejection or cap refusal; a clear that passes validation always returns true.
    /// </summary>
    internal static bool HandleTargetRequest(
        ulong senderClientId,
        ulong networkObjectId,
        bool target)
    {
        if (!NetworkRole.IsListeningServer())
        {
            return false;
        }

        var enemy = FindSpawnedEnemy(networkObjectId);
        // The host re-validates every client request.
        string reject = null;
        if (enemy == null)
        {
            reject = "no such spawned enemy";
        }
        else if (enemy.OwnerClientId != senderClientId)
        {
            reject = "sender does not own the enemy";
        }
        else if (!IsSaboteurType(enemy))
        {
            reject = "not a living battery saboteur";
        }
        else if (target && !IsBatteryAvailable())
        {
            reject = "ship battery unavailable";
        }

        var kind = target ? "force" : "clear";
        if (reject is not null)
        {
            if (IsVerbose)
            {
                ShipSystemsController.LogVerbose(
                    $"Battery target {kind} request from client {senderClientId} for enemy " +
                    $"{networkObjectId} rejected: {reject}.");
            }
            return false;
        }

        var accepted = true;
        if (target)
        {
            accepted = TryForceBatteryTarget(enemy);
        }
        else
        {
            ClearBatteryTarget(enemy);
        }

        if (IsVerbose)
        {
            ShipSystemsController.LogVerbose(
                $"Battery target {kind} request from client {senderClientId} for " +
                $"{GetEnemyName(enemy)} {networkObjectId} {(accepted ? "accepted" : "refused at the target cap")}.");
        }
        return accepted;
    }

    /// <summary>
    /// Owner-only. Each direction has its own one-second throttle, chosen by reference. Example: a
    /// force sent at t=10 blocks further forces until t=11 but leaves clears unaffected.
    /// </summary>
    private static void RequestServerTarget(EnemyAI enemy, bool target)
    {
        var controller = ShipSystemsController.Instance;
        if (enemy == null || !enemy.IsOwner || controller == null)
        {
            return;
        }

        var state = GetOrCreateState(enemy);
        var now = Time.realtimeSinceStartup;
        ref var nextAllowed = ref (target ? ref state.NextForceRequestAt : ref state.NextClearRequestAt);
        if (now < nextAllowed)
        {
            return;
        }

        nextAllowed = now + TargetRequestInterval;
        controller.SendBatteryTargetRequest(enemy.NetworkObjectId, target);
        if (IsVerbose)
        {
            ShipSystemsController.LogVerbose(
                $"{GetEnemyName(enemy)} battery target {(target ? "force" : "clear")} requested from the host.");
        }
    }

    /// <summary>
    /// Linear search of the spawned enemy list; null when the list is missing or the ID is absent.
    /// </summary>
    private static EnemyAI FindSpawnedEnemy(ulong networkObjectId)
    {
        var roundManager = RoundManager.Instance;
        var enemies = roundManager != null ? roundManager.SpawnedEnemies : null;
        if (enemies is null)
        {
            return null;
        }

        for (var i = 0; i < enemies.Count; i++)
        {
            var enemy = enemies[i];
            if (enemy != null && enemy.NetworkObjectId == networkObjectId)
            {
                return enemy;
            }
        }

        return null;
    }

    /// <summary>
    /// Outside enemies get no routing. An inside enemy farther than 1.25 units from the inside main
    /// entrance is sent there (returns true). A closer one is moved to the outside entrance and the
    /// method returns false, so the caller proceeds to the stand.
    /// </summary>
    private static bool TryRouteAcrossMainEntrance(EnemyAI enemy, out Vector3 destination)
    {
        destination = Vector3.zero;
        if (enemy == null || enemy.isOutside)
        {
            return false;
        }

        destination = RoundManager.FindMainEntrancePosition(true, enemy.isOutside);
        if (Vector3.Distance(enemy.transform.position, destination) > EntranceTeleportDistance)
        {
            return true;
        }

        // Always true here, since only inside enemies reach this point.
        var destinationOutside = !enemy.isOutside;
        var crossing = RoundManager.FindMainEntrancePosition(true, destinationOutside);
        // An owned masked enemy uses its own synced teleport; other enemies are moved directly.
        if (enemy is MaskedPlayerEnemy localMasked && localMasked.IsOwner)
        {
            localMasked.TeleportMaskedEnemyAndSync(crossing, destinationOutside);
        }
        else
        {
            TeleportEnemyAcrossEntrance(enemy, crossing, destinationOutside);
        }

        destination = crossing;
        return false;
    }

    /// <summary>
    /// Snaps the target point onto the NavMesh within 5 units when a RoundManager exists. The agent
    /// is disabled while the transform moves and then warped, so it does not path from the old
    /// spot. serverPosition and the outside flag are updated to match.
    /// </summary>
    private static void TeleportEnemyAcrossEntrance(EnemyAI enemy, Vector3 position, bool outside)
    {
        if (enemy == null)
        {
            return;
        }

        var placement = RoundManager.Instance != null
            ? RoundManager.Instance.GetNavMeshPosition(position, default, 5f)
            : position;

        var agent = enemy.agent;
        if (agent != null && agent.enabled)
        {
            agent.enabled = false;
            enemy.transform.position = placement;
            agent.enabled = true;
            if (agent.isOnNavMesh)
            {
                agent.Warp(placement);
            }
        }
        else
        {
            enemy.transform.position = placement;
        }

        enemy.serverPosition = placement;
        enemy.SetEnemyOutside(outside);
    }

    /// <summary>
    /// Returns the closest qualifying player. Each accepted player shrinks nearestDistance, so
    /// later candidates must be closer still. The starting bound is the interrupt range floored at
    /// 0.5.
    /// </summary>
    private static PlayerControllerB FindInterruptPlayer(EnemyAI enemy)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players is null || enemy == null)
        {
            return null;
        }

        PlayerControllerB nearest = null;
        var nearestDistance = Mathf.Max(0.5f, GetInterruptRange(enemy));
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (!IsInterruptCandidate(enemy, player, nearestDistance, out var distance))
            {
                continue;
            }

            nearest = player;
            nearestDistance = distance;
        }

        return nearest;
    }

    private static bool IsInterruptTargetValid(EnemyAI enemy, PlayerControllerB player)
    {
        return player != null && !ShouldReleaseInterrupt(enemy, player);
    }

    /// <summary>
    /// A candidate is alive, targetable, within maxDistance and visible from the enemy. Visibility
    /// is tested against the gameplay camera, or 1.6 units above the feet when the camera is
    /// missing.
    /// </summary>
    private static bool IsInterruptCandidate(
        EnemyAI enemy,
        PlayerControllerB player,
        float maxDistance,
        out float distance)
    {
        distance = float.PositiveInfinity;
        if (enemy == null || player == null || player.isPlayerDead)
        {
            return false;
        }

        if (!enemy.PlayerIsTargetable(player, false, false))
        {
            return false;
        }

        distance = Vector3.Distance(enemy.transform.position, player.transform.position);
        if (distance > maxDistance)
        {
            return false;
        }

        var eye = player.gameplayCamera != null
            ? player.gameplayCamera.transform.position
            : player.transform.position + Vector3.up * 1.6f;
        // Example: maxDistance 8 with interrupt range 8 gives a sight range of ceil(max(10, 8)) =
        // 10.
        var range = Mathf.CeilToInt(Mathf.Max(maxDistance + 2f, GetInterruptRange(enemy)));
        return enemy.CheckLineOfSightForPosition(eye, 80f, range, 0f);
    }

    /// <summary>
    /// Configured range defaults to 8 with a floor of 0.5; enemies whose name contains "bundy" in
    /// any case are capped at 5.
    /// </summary>
    private static float GetInterruptRange(EnemyAI enemy)
    {
        var configured = Mathf.Max(
            0.5f,
            ShipSystemsBootstrap.BatterySabotageInterruptRange?.Value ?? 8f);
        return GetEnemyName(enemy).IndexOf("bundy", System.StringComparison.OrdinalIgnoreCase) >= 0
            ? Mathf.Min(configured, 5f)
            : configured;
    }

    /// <summary>
    /// Stricter than CanHoldBatteryTargets: it also requires a placed stand position.
    /// </summary>
    private static bool IsBatteryAvailable()
    {
        var controller = ShipSystemsController.Instance;
        return controller != null &&
               controller.IsBatterySabotageAvailable() &&
               !controller.BatteryBreakSpentThisRound &&
               controller.TryGetBatterySabotagePosition(out _);
    }

    /// <summary>
    /// Looser than IsBatteryAvailable, so existing targets survive a pending search but are dropped
    /// once the battery breaks, is disabled, or its break is spent.
    /// </summary>
    private static bool CanHoldBatteryTargets(ShipSystemsController controller)
    {
        // During a pending search the battery is not placed yet; held targets keep waiting.
        return controller != null &&
               controller.IsBatterySabotageAvailable() &&
               !controller.BatteryBreakSpentThisRound &&
               (controller.IsBatterySabotageSearchPending ||
                controller.TryGetBatterySabotagePosition(out _));
    }

    private static bool HasAnyBatteryTarget()
    {
        foreach (var state in States.Values)
        {
            if (state.TargetBattery)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every write of TargetBattery goes through here, which keeps the version counter exact; a
    /// write that changes nothing is ignored.
    /// </summary>
    private static void SetTargetBattery(SabotageState state, bool target)
    {
        if (state.TargetBattery == target)
        {
            return;
        }

        state.TargetBattery = target;
        _targetVersion++;
    }

    /// <summary>
    /// Already-targeting enemies are left untouched, so a pending hand-back is only cancelled by a
    /// fresh acquisition.
    /// </summary>
    private static void AcquireTarget(SabotageState state)
    {
        if (state.TargetBattery)
        {
            return;
        }

        // A fresh target cancels any pending hand-back.
        state.HandBackPending = false;
        state.SuppressShipInterestUntil = 0f;
        SetTargetBattery(state, true);
    }

    /// <summary>
    /// An enemy already targeting bypasses the cap. Example: with 64 living targets, a 65th enemy
    /// is refused until one clears; a re-add by one of the 64 still succeeds.
    /// </summary>
    private static bool TryAddTarget(SabotageState state)
    {
        if (!state.TargetBattery && CountLivingTargets() >= MaxBatteryTargets)
        {
            // Announce the ceiling once.
            if (!_loggedTargetCap)
            {
                _loggedTargetCap = true;
                ShipSystemsBootstrap.Log?.LogWarning(
                    $"[MITEZOShipSystems.BatterySabotage] {MaxBatteryTargets} battery targets held, the most one replicated set carries; further targets are refused until one clears.");
            }
            return false;
        }

        AcquireTarget(state);
        return true;
    }

    private static int CountLivingTargets()
    {
        var count = 0;
        foreach (var state in States.Values)
        {
            var enemy = state.Enemy;
            if (state.TargetBattery && enemy != null && !enemy.isEnemyDead)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Keyed by Unity instance ID; creates and stores a record on first use. Callers must pass a
    /// non-null enemy.
    /// </summary>
    private static BatterySabotageDirector.SabotageState GetOrCreateState(EnemyAI enemy)
    {
        var id = enemy.GetInstanceID();
        if (!States.TryGetValue(id, out var state))
        {
            state = new BatterySabotageDirector.SabotageState { Enemy = enemy };
            States[id] = state;
        }

        return state;
    }

    /// <summary>
    /// Null-safe lookup that never creates a record.
    /// </summary>
    private static BatterySabotageDirector.SabotageState GetState(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return null;
        }

        States.TryGetValue(enemy.GetInstanceID(), out var state);
        return state;
    }

    internal static bool HasSabotageState(EnemyAI enemy)
    {
        return GetState(enemy) is not null;
    }

    /// <summary>
    /// Living, unstunned enemies whose name or type name matches the configured list; they need no
    /// tracked state or roll.
    /// </summary>
    private static bool IsAdditionalAttacker(EnemyAI enemy)
    {
        return enemy != null &&
               !enemy.isEnemyDead &&
               enemy.stunNormalizedTimer <= 0f &&
               BatteryAttackerNames.Matches(
                   ShipSystemsBootstrap.AdditionalBatteryAttackers?.Value,
                   GetEnemyName(enemy),
                   enemy.GetType().Name);
    }

    private static bool IsSaboteurType(EnemyAI enemy)
    {
        return enemy != null &&
               !enemy.isEnemyDead &&
               GetSaboteurKind(enemy) != BatterySaboteurKind.None;
    }

    /// <summary>
    /// Type-based classification is cached per concrete type, walking base types up to EnemyAI. A
    /// cached None still falls back to name-based classification on each call, since names belong
    /// to instances.
    /// </summary>
    internal static BatterySaboteurKind GetSaboteurKind(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return BatterySaboteurKind.None;
        }

        // The hierarchy walk runs once per concrete type (subtypes inherit their base's
        // classification).
        var enemyType = enemy.GetType();
        if (!TypeKinds.TryGetValue(enemyType, out var kind))
        {
            kind = BatterySaboteurKind.None;
            var type = enemyType;
            while (type is not null && type != typeof(EnemyAI) && kind == BatterySaboteurKind.None)
            {
                kind = BatteryAttackerEligibility.ClassifyTypeName(type.Name);
                type = type.BaseType;
            }

            TypeKinds[enemyType] = kind;
        }

        return kind == BatterySaboteurKind.None
            ? BatteryAttackerEligibility.ClassifyEnemyName(GetEnemyName(enemy))
            : kind;
    }

    /// <summary>
    /// Prefers the enemy type's display name, then the object name, then "enemy".
    /// </summary>
    private static string GetEnemyName(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return "enemy";
        }

        if (enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName))
        {
            return enemy.enemyType.enemyName;
        }

        return enemy.name ?? "enemy";
    }

    private static string PlayerLabel(PlayerControllerB player)
    {
        if (player == null)
        {
            return "<null>";
        }

        return string.IsNullOrWhiteSpace(player.playerUsername)
            ? $"player {player.playerClientId}"
            : player.playerUsername;
    }

    /// <summary>
    /// False when the setting is missing.
    /// </summary>
    private static bool IsVerbose =>
        ShipSystemsBootstrap.VerboseLogging?.Value ?? false;

    /// <summary>
    /// Per-enemy bookkeeping shared by the host roll, client mirroring, interrupts, masked movement
    /// control, hand-back and diagnostics.
    /// </summary>
    private sealed class SabotageState
    {
        internal EnemyAI Enemy;
        /// <summary>
        /// Set once per round by the roll or a forced target; cleared only by RearmRolls.
        /// </summary>
        internal bool Rolled;
        /// <summary>
        /// Written only through SetTargetBattery; on clients it mirrors the replicated set.
        /// </summary>
        internal bool TargetBattery;
        internal bool MaskedMovementHeld;
        internal bool AgentStoppedByDirector;
        /// <summary>
        /// Meaningful only while HasBatteryDestination is true.
        /// </summary>
        internal Vector3 BatteryDestination;
        internal bool HasBatteryDestination;
        internal bool LoggedUnavailable;
        /// <summary>
        /// Player currently holding this enemy away from the battery; null when none.
        /// </summary>
        internal PlayerControllerB InterruptTarget;
        internal bool HandBackPending;
        /// <summary>
        /// Real time until which the masked enemy's ship-interest cooldown is forced to zero; 0
        /// when inactive.
        /// </summary>
        internal float SuppressShipInterestUntil;
        internal bool LoggedHandBack;
        internal float NextForceRequestAt;
        internal float NextClearRequestAt;
        internal bool DiagnosticsWatched;
        internal bool BrokenWhenWatched;
        internal bool LoggedAfterRestore;
        internal bool LoggedEnteredShipRoom;
        internal bool LoggedSharesShipRoom;
    }

    /// <summary>
    /// All tracked enemies, keyed by Unity instance ID; entries leave only through
    /// CleanupDeadEnemies.
    /// </summary>
    private static readonly Dictionary<int, SabotageState> States = new();
    private static Vector3[] _handBackNodes = Array.Empty<Vector3>();
    private static readonly List<int> DeadStateKeys = new();
    private static readonly Dictionary<Type, BatterySaboteurKind> TypeKinds = new();
    /// <summary>
    /// Not readonly because ApplyReplicatedTargets swaps these two sets on every update.
    /// </summary>
    private static HashSet<ulong> _replicatedTargets = new();
    private static HashSet<ulong> _incomingTargets = new();
}
