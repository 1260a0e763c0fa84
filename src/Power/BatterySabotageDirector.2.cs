/*
 * Decides, on the host, which living saboteur-type enemies walk to the ship battery instead of
 * following their normal targeting, and replicates that set to clients as network object ids.
 * TickServer runs ambient rolls on a throttle. TryRollBatteryTarget and TryForceBatteryTarget add
 * targets under a cap of MaxBatteryTargets. IsBatteryTargetActive is the check the per-enemy
 * queries run, and it also drops targets once the battery can no longer hold them. Per-enemy
 * bookkeeping lives in the static States dictionary, which both host and client paths share.
 * Clients ask the host to force or clear a target through the controller, and a masked that loses
 * its target is queued for a hand-back to its own wander and search behaviour.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Static, so all state below lives for the whole session and is shared by every caller. Host paths
/// mutate TargetBattery through the roll and force methods. Client paths mirror it from
/// _replicatedTargets.
/// </summary>
internal static class BatterySabotageDirector
{
    /// <summary>
    /// Behaviour state indexes compared against currentBehaviourStateIndex of masked enemies: idle
    /// is where the hand-back puts them, and chase defers the hand-back.
    /// </summary>
    private const int MaskedIdleState = 0;
    private const int MaskedChaseState = 1;
    /// <summary>
    /// Dogs count as busy for any state index at or above this value, while hawks count as busy
    /// only at exactly this index; see IsContactSuspended.
    /// </summary>
    internal const int DogChaseState = 2;
    internal const int HawkThreatState = 2;
    /// <summary>
    /// An enemy inside the building that stands within this many units of the main entrance is
    /// teleported across it rather than routed further.
    /// </summary>
    private const float EntranceTeleportDistance = 1.25f;
    /// <summary>
    /// Seconds of real time between host ticks in TickServer.
    /// </summary>
    private const float AmbientRollInterval = 1.5f;
    /// <summary>
    /// Seconds after a hand-back during which TryHandBackMaskedToVanilla keeps zeroing the masked's
    /// ship-interest cooldown.
    /// </summary>
    private const float HandBackShipInterestDelay = 30f;
    /// <summary>
    /// Upper bound on outside nodes tried for a reachable hand-back path before settling for the
    /// masked's own position.
    /// </summary>
    private const int HandBackPathAttempts = 4;
    /// <summary>
    /// Squared tolerance, so a destination counts as the recorded battery destination when it lies
    /// within 0.1 units of it.
    /// </summary>
    private const float BatteryDestinationMatchSquared = 0.01f;
    /// <summary>
    /// Minimum seconds between two force requests, or two clear requests, that one enemy sends to
    /// the host.
    /// </summary>
    private const float TargetRequestInterval = 1f;

    /// <summary>
    /// Scratch buffer for hand-back node positions. It only ever grows and is reused across calls
    /// to avoid allocating each time.
    /// </summary>
    private static UnityEngine.Vector3[] _handBackNodes = Array.Empty<Vector3>();
    /// <summary>
    /// Keyed by Unity GetInstanceID, not by network id, so host and client each keep their own
    /// entries for the same enemy.
    /// </summary>
    private static readonly Dictionary<int, SabotageState> States = new();
    /// <summary>
    /// Holds the keys to remove, because States cannot be modified while CleanupDeadEnemies
    /// enumerates it.
    /// </summary>
    private static readonly List<int> DeadStateKeys = new();
    /// <summary>
    /// Caches the classification of each runtime type found by walking its base types, so that walk
    /// runs once per type.
    /// </summary>
    private static readonly Dictionary<Type, BatterySaboteurKind> TypeKinds = new();
    /// <summary>
    /// Looked up once by reflection. When it resolves to null, masked enemies fall back to
    /// TeleportEnemyAcrossEntrance like any other enemy.
    /// </summary>
    private static readonly MethodInfo? MaskedTeleportAndSync =
        AccessTools.Method(typeof(MaskedPlayerEnemy), "TeleportMaskedEnemyAndSync");

    /// <summary>
    /// Real-time timestamp before which TickServer returns at once.
    /// </summary>
    private static float _nextAmbientRollAt;
    /// <summary>
    /// Bumped on every real flip of TargetBattery, so a reader can compare versions to notice that
    /// the target set changed.
    /// </summary>
    private static int _targetVersion;

    /// <summary>
    /// Client-side mirror of the host's target ids. ApplyReplicatedTargets swaps it with
    /// _incomingTargets, so neither field is readonly.
    /// </summary>
    private static HashSet<ulong> _replicatedTargets = new();
    private static HashSet<ulong> _incomingTargets = new();
    /// <summary>
    /// Keeps the target-cap warning to one log entry per session.
    /// </summary>
    private static bool _loggedTargetCap;

    /// <summary>
    /// True only when the hangar doors are closed and at least one living, controlled player is
    /// inside the ship room.
    /// </summary>
    internal static bool IsPlayerHidingBehindClosedShipDoor()
    {
        var sor = StartOfRound.Instance;
        return sor != null && sor.hangarDoorsClosed && IsAnyPlayerInShipRoom(sor);
    }

    private static bool IsAnyPlayerInShipRoom(StartOfRound sor)
    {
        // A missing player array reads as nobody in the room rather than throwing.
        if (sor.allPlayerScripts == null)
        {
            return false;
        }

        for (var i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            var player = sor.allPlayerScripts[i];
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInHangarShipRoom)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Answers whether anything is attacking the battery right now. The first pass covers enemies
    /// the director is driving; the second covers enemies found by scanning the round's spawned
    /// list.
    /// </summary>
    internal static bool HasActiveBatterySabotage
    {
        get
        {
            var controller = ShipSystemsController.Instance;
            if (controller == null || !controller.TryGetBatterySabotagePosition(out var batteryPosition))
            {
                return false;
            }

            // A live lock. IsBatteryTargetActive reads the authoritative target on the
            // host and the replicated set on a client.
            foreach (var state in States.Values)
            {
                // Enemies that are dead, not targeting the battery, or distracted by a player are
                // skipped in the first pass, but the second pass can still catch them.
                if (state?.Enemy == null || state.Enemy.isEnemyDead || !state.TargetBattery ||
                    state.InterruptTarget != null)
                {
                    continue;
                }

                if (IsEnemySabotagingAtBattery(state.Enemy, batteryPosition, out _))
                {
                    return true;
                }
            }

            // A second pass over every spawned enemy catches saboteurs that have no state entry
            // yet, and additional attackers, by radius alone; saboteur types still have to be
            // actively targeting the battery.
            var living = RoundManager.Instance?.SpawnedEnemies;
            // The configured radius is floored at 0.1, and 4.2 is used when the setting is absent.
            // It is squared once so the loop compares sqrMagnitude without a square root.
            var radius = Mathf.Max(0.1f,
                ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f);
            var radiusSquared = radius * radius;
            if (living != null)
            {
                for (var i = 0; i < living.Count; i++)
                {
                    var enemy = living[i];
                    // Additional attackers qualify by distance alone. Saboteur types go through
                    // IsEnemySabotagingAtBattery, which also requires an active target and no
                    // contact suspension.
                    if ((IsAdditionalAttacker(enemy) &&
                         (enemy.transform.position - batteryPosition).sqrMagnitude <= radiusSquared) ||
                        (IsSaboteurType(enemy) && IsEnemySabotagingAtBattery(enemy, batteryPosition, out _)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Read-only view of _targetVersion for code that polls for changes in the target set.
    /// </summary>
    internal static int TargetVersion => _targetVersion;
    /// <summary>
    /// The warning in TryAddTarget describes this value as the most one replicated set carries, and
    /// TryAddTarget refuses new targets once this many living targets are held.
    /// </summary>
    internal const int MaxBatteryTargets = 64;

    /// <summary>
    /// Host-only tick. Every AmbientRollInterval it prunes dead entries, clears all targets when
    /// the battery cannot hold them, gives each unrolled saboteur its first roll, and otherwise may
    /// re-roll non-targeting saboteurs while a player hides behind the closed door.
    /// </summary>
    internal static void TickServer()
    {
        if (!IsServer()
            || Time.realtimeSinceStartup < _nextAmbientRollAt)
        {
            return;
        }

        // The next tick time is set before any early return below, so even ticks that find nothing
        // to do stay throttled to one per 1.5 seconds.
        _nextAmbientRollAt = Time.realtimeSinceStartup + AmbientRollInterval;
        CleanupDeadEnemies();

        // CanHoldBatteryTargets accepts a pending stand search, but IsBatteryAvailable below does
        // not. During a search, existing targets are kept but no new rolls happen.
        if (!CanHoldBatteryTargets(ShipSystemsController.Instance))
        {
            if (HasAnyBatteryTarget())
            {
                ClearAllBatteryTargets();
                LogVerbose("Ship battery unavailable; cleared every battery target.");
            }

            return;
        }

        if (!IsBatteryAvailable())
        {
            return;
        }

        var roundManager = RoundManager.Instance;
        var spawnedEnemies = roundManager != null ? roundManager.SpawnedEnemies : null;
        if (spawnedEnemies == null)
        {
            return;
        }

        var hidingBehindClosedDoor = IsPlayerHidingBehindClosedShipDoor();
        // The hiding hunt is the second check: a masked that rolled normal is a fresh
        // roll, since the door is the whole reason the first one came up short.
        var doorClosedChance = Mathf.Clamp01(
            (ShipSystemsBootstrap.BatteryDoorClosedRetargetChancePercent?.Value ?? 0.35f) / 100f);

        for (var i = 0; i < spawnedEnemies.Count; i++)
        {
            var enemy = spawnedEnemies[i];
            if (!IsSaboteurType(enemy))
            {
                continue;
            }

            // The first time an enemy is seen, an entry is created for it here, so every saboteur
            // in the spawned list ends up with state.
            var state = GetOrCreateState(enemy);
            if (!state.Rolled)
            {
                // The continue means a freshly rolled enemy never also gets the door-pressure
                // re-roll in the same tick.
                TryRollBatteryTarget(enemy);
                continue;
            }

            // Short-circuit order matters: the random value is drawn only after the cheap checks
            // pass, and TryAddTarget comes last so a slot is taken only once the chance has
            // succeeded.
            if (hidingBehindClosedDoor &&
                !state.TargetBattery &&
                doorClosedChance > 0f &&
                UnityEngine.Random.value < doorClosedChance &&
                TryAddTarget(state))
            {
                // Clearing any stale distraction makes the enemy head straight for the battery.
                state.InterruptTarget = null;
                LogVerbose($"{GetEnemyName(enemy)} re-rolled onto the ship battery (door-closed pressure).");
            }
        }
    }

    /// <summary>
    /// Gives an enemy its one roll per round. On a client, or for an enemy that has already rolled,
    /// it only reports the current target status. The roll is deferred rather than spent while the
    /// battery is not ready.
    /// </summary>
    internal static bool TryRollBatteryTarget(EnemyAI enemy)
    {
        if (!IsServer())
        {
            // Clients never roll; they answer from the replicated set the host sent.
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

        if (!IsBatteryAvailable())
        {
            // The deferral is logged once per enemy until RearmRolls resets LoggedUnavailable.
            if (!state.LoggedUnavailable)
            {
                state.LoggedUnavailable = true;
                LogVerbose($"{GetEnemyName(enemy)} battery sabotage roll deferred; ship battery is not ready.");
            }

            // Not a final roll: the normal choice stands until the battery comes online.
            return false;
        }

        // Rolled is set only after the battery is confirmed ready, so a deferred enemy is rolled
        // again on a later tick.
        state.Rolled = true;
        // The percentage defaults to 25, which gives 0.25. With a player hiding, it is multiplied
        // by at least 1 (2 by default), giving 0.5, and clamped, so 60 percent times 2 becomes 1.
        var chance = Mathf.Clamp01(
            (ShipSystemsBootstrap.BatterySabotageTargetChancePercent?.Value ?? 25f) / 100f);
        if (IsPlayerHidingBehindClosedShipDoor())
        {
            chance = Mathf.Clamp01(chance *
                Mathf.Max(1f, ShipSystemsBootstrap.BatteryDoorClosedTargetChanceMultiplier?.Value ?? 2f));
        }

        if (UnityEngine.Random.value < chance)
        {
            // A roll that loses the capacity check stays "normal" with Rolled set, so
            // the door-closed re-roll (and the retried roll above) can take it up again
            // the moment a slot frees.
            TryAddTarget(state);
        }
        else
        {
            // Already false for a new state, so this only bumps the version if a target was
            // somehow set earlier.
            SetTargetBattery(state, false);
        }

        ShipSystemsBootstrap.Log?.LogInfo(
            $"[MITEZOShipSystems.BatterySabotage] {GetEnemyName(enemy)} id={enemy.GetInstanceID()} chose " +
            $"{(state.TargetBattery ? "battery" : "normal targeting")} (chance={chance * 100f:0.##}%).");
        // The return value reflects the outcome, including a chance that succeeded but lost the
        // capacity check.
        return state.TargetBattery;
    }

    /// <summary>
    /// Puts an enemy on the battery without a roll. On the host it ignores chance and only respects
    /// battery readiness and the target cap; on a client it reports replicated status and otherwise
    /// sends a throttled request to the host.
    /// </summary>
    internal static bool TryForceBatteryTarget(EnemyAI enemy)
    {
        if (!IsSaboteurType(enemy))
        {
            return false;
        }

        if (!IsServer())
        {
            if (IsBatteryTargetActive(enemy))
            {
                return true;
            }

            // A canceled/missed drive re-requests, throttled to one ask per second.
            RequestServerTarget(enemy, target: true);
            return false;
        }

        var state = GetOrCreateState(enemy);
        if (!IsBatteryAvailable())
        {
            if (!state.LoggedUnavailable)
            {
                state.LoggedUnavailable = true;
                LogVerbose($"{GetEnemyName(enemy)} forced battery sabotage deferred; ship battery is not ready.");
            }

            return false;
        }

        // A drive that loses the capacity check keeps Rolled false, so the host's
        // ambient roll can pick it up again later.
        if (!TryAddTarget(state))
        {
            return false;
        }

        // Marking the enemy as rolled only after success stops the ambient roll from overriding
        // the forced choice.
        state.Rolled = true;
        state.InterruptTarget = null;
        LogVerbose($"{GetEnemyName(enemy)} forced ship battery sabotage target.");
        return true;
    }

    /// <summary>
    /// Per-query gate with side effects. When the battery can no longer hold targets, it drops this
    /// enemy's target, clears its distraction and releases any agent stop it applied; otherwise it
    /// ensures TargetBattery is set.
    /// </summary>
    internal static bool IsBatteryTargetActive(EnemyAI enemy)
    {
        if (enemy == null || enemy.isEnemyDead)
        {
            return false;
        }

        BatterySabotageDirector.SabotageState? state;
        if (IsServer())
        {
            state = GetState(enemy);
            if (state == null || !state.TargetBattery)
            {
                return false;
            }
        }
        else
        {
            // On a client, membership in the host's replicated set decides the matter, and the
            // local state is created only so the release paths below have somewhere to record it.
            if (!_replicatedTargets.Contains(enemy.NetworkObjectId))
            {
                return false;
            }

            state = GetOrCreateState(enemy);
        }

        var controller = ShipSystemsController.Instance;
        if (!CanHoldBatteryTargets(controller))
        {
            // A masked is queued for hand-back only when the battery is broken, systems are
            // disabled or the break is already spent. Any other failure drops the target without a
            // hand-back.
            if (controller != null && (controller.BatteryBroken || !controller.SystemsEnabled ||
                                       controller.BatteryBreakSpentThisRound))
            {
                // This runs before SetTargetBattery(false) because MarkHandBackPending ignores
                // states that are no longer targeting.
                MarkHandBackPending(state);
            }

            SetTargetBattery(state, false);
            state.InterruptTarget = null;
            ReleaseAgentStop(state);
            return false;
        }

        // On the host the flag is already true here, so this is a no-op. On a client it turns the
        // replicated id into a local TargetBattery and cancels any pending hand-back.
        AcquireTarget(state);
        return true;
    }

    internal static bool IsBatteryInterruptActive(EnemyAI enemy)
    {
        var state = GetState(enemy);
        return state != null && state.InterruptTarget != null;
    }

    internal static bool TryGetBatteryDestination(EnemyAI enemy, out Vector3 destination)
    {
        return TryGetBatteryDestination(enemy, out destination, out _);
    }

    /// <summary>
    /// Inside enemies are first routed to the main entrance. While the controller is still
    /// searching for a stand, no destination is given even though the target stays active.
    /// isSabotageStand is true only when the returned point is the stand itself.
    /// </summary>
    internal static bool TryGetBatteryDestination(EnemyAI enemy, out Vector3 destination, out bool isSabotageStand)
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

        if (TryRouteAcrossMainEntrance(enemy, out destination))
        {
            return true;
        }

        isSabotageStand = controller.TryGetBatterySabotagePosition(out destination);
        return isSabotageStand;
    }

    /// <summary>
    /// Keeps the current distracting player while ShouldReleaseInterrupt still holds them;
    /// otherwise it picks the nearest targetable player in sight within interrupt range and
    /// remembers them.
    /// </summary>
    internal static bool TryGetInterruptTarget(EnemyAI enemy, out PlayerControllerB? player)
    {
        player = null;
        if (!IsBatteryTargetActive(enemy))
        {
            return false;
        }

        var state = GetState(enemy);
        if (state == null)
        {
            return false;
        }

        if (IsInterruptTargetValid(enemy, state.InterruptTarget))
        {
            player = state.InterruptTarget;
            return true;
        }

        state.InterruptTarget = null;
        player = FindInterruptPlayer(enemy);
        if (player == null)
        {
            return false;
        }

        state.InterruptTarget = player;
        LogVerbose($"{GetEnemyName(enemy)} battery sabotage interrupted by {PlayerLabel(player)}.");
        return true;
    }

    /// <summary>
    /// A distracting player is released when dead, untargetable or far enough away. The release
    /// distance is the larger of the interrupt range and the release setting (default 15). With the
    /// defaults, a player is picked up within 8 units and dropped at 15, so there is a band where
    /// the choice does not flip-flop.
    /// </summary>
    internal static bool ShouldReleaseInterrupt(EnemyAI enemy, PlayerControllerB player)
    {
        if (enemy == null || player == null || player.isPlayerDead)
        {
            return true;
        }

        if (!enemy.PlayerIsTargetable(player, false, false, false))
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
        if (state == null)
        {
            return;
        }

        state.InterruptTarget = null;
    }

    /// <summary>
    /// An additional attacker only has to be within the radius while the battery is available. A
    /// saboteur also needs an active battery target and no contact suspension. The distance stays
    /// at infinity when no distance was computed.
    /// </summary>
    internal static bool IsEnemySabotagingAtBattery(EnemyAI enemy, Vector3 batteryPosition, out float distance)
    {
        distance = float.PositiveInfinity;
        if (IsAdditionalAttacker(enemy) && IsBatteryAvailable())
        {
            distance = Vector3.Distance(enemy.transform.position, batteryPosition);
            return distance <= Mathf.Max(0.1f,
                ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f);
        }

        if (!IsBatteryTargetActive(enemy))
        {
            return false;
        }

        distance = Vector3.Distance(enemy.transform.position, batteryPosition);
        if (distance > Mathf.Max(0.1f,
                ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f))
        {
            return false;
        }

        return !IsContactSuspended(enemy);
    }

    /// <summary>
    /// Reports whether contact with the battery is paused: a missing enemy, a stun, a special
    /// animation, a dog at or above its chase index or a hawk in its threat state. Beyond that, on
    /// clients and for host-owned enemies it reads the stored distraction. For enemies owned by
    /// another client, the host re-evaluates the distraction and clears it once released.
    /// </summary>
    internal static bool IsContactSuspended(EnemyAI? enemy)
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

        if (!IsServer() || enemy.IsOwner)
        {
            return IsBatteryInterruptActive(enemy);
        }

        if (!TryGetInterruptTarget(enemy, out var player))
        {
            return false;
        }

        if (!ShouldReleaseInterrupt(enemy, player!))
        {
            return true;
        }

        ClearInterrupt(enemy);
        return false;
    }

    // ---- Drive-to-battery ----

    internal static void HoldMaskedMovement(MaskedPlayerEnemy masked)
    {
        // HoldMaskedMovement cancels the masked's player search and any path it is following, and
        // flags the state so ReleaseMaskedMovementHold can later restore movement. Masked enemies
        // without a state entry are left alone.
        var state = GetState(masked);
        if (state == null)
        {
            return;
        }

        state.MaskedMovementHeld = true;
        if (masked.searchForPlayers != null && masked.searchForPlayers.inProgress)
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

    internal static void RecordMaskedBatteryDestination(MaskedPlayerEnemy masked)
    {
        // Records where the drive sent the masked, after lifting any movement hold, so
        // ReleaseMaskedBatteryDrive can tell whether the masked is still heading there.
        var state = GetState(masked);
        if (state == null)
        {
            return;
        }

        ReleaseMaskedMovementHold(state, masked);
        state.BatteryDestination = masked.destination;
        state.HasBatteryDestination = true;
    }

    internal static void SetMaskedStandStop(MaskedPlayerEnemy masked, bool stopped)
    {
        // The flag records that the director, not the game, stopped the agent, so ReleaseAgentStop
        // only undoes stops made here.
        masked.agent.isStopped = stopped;
        var state = GetState(masked);
        if (state != null)
        {
            state.AgentStoppedByDirector = stopped;
        }
    }

    /// <summary>
    /// Undoes the drive: lifts the agent stop and movement hold, then stops the masked in place
    /// only when it is owned, alive, not chasing a player, and its destination still matches the
    /// recorded battery point within 0.1 units.
    /// </summary>
    internal static void ReleaseMaskedBatteryDrive(MaskedPlayerEnemy masked)
    {
        var state = GetState(masked);
        if (state == null)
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
        if (!masked.IsOwner || masked.isEnemyDead || masked.movingTowardsTargetPlayer ||
            (masked.destination - state.BatteryDestination).sqrMagnitude >= BatteryDestinationMatchSquared)
        {
            return;
        }

        // Sending the masked to its own position halts it without choosing a new goal for it.
        masked.SetDestinationToPosition(masked.transform.position, checkForPath: false);
    }

    /// <summary>
    /// The flag is left set when the agent is disabled or off the navmesh, so a later call can
    /// still clear the stop once the agent is usable again.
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

    /// <summary>
    /// Shared release step used whenever a target is dropped: agent stop first, then the masked
    /// movement hold.
    /// </summary>
    private static void ReleaseDroppedTarget(SabotageState state)
    {
        ReleaseAgentStop(state);
        if (state.Enemy is MaskedPlayerEnemy masked)
        {
            ReleaseMaskedMovementHold(state, masked);
        }
    }

    /// <summary>
    /// Restores movement after a hold, but only on the owner and only if nothing has set a
    /// destination since. The masked resumes hunting its target player if it was moving towards a
    /// living one; otherwise it stands where it is.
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

        var hunted = masked.movingTowardsTargetPlayer ? masked.targetPlayer : null;
        if (hunted != null && !hunted.isPlayerDead)
        {
            masked.SetDestinationToPosition(hunted.transform.position, checkForPath: false);
            masked.SetMovingTowardsTargetPlayer(hunted);
        }
        else
        {
            masked.SetDestinationToPosition(masked.transform.position, checkForPath: false);
        }

        if (masked.agent != null && masked.agent.enabled && masked.agent.isOnNavMesh)
        {
            // The agent is pointed at the chosen destination immediately rather than waiting for
            // the game's next destination update.
            masked.agent.SetDestination(masked.destination);
        }
    }

    /// <summary>
    /// On a client, a clear is only requested from the host, and only for an enemy that is actually
    /// in the replicated set. On the host, the target, its distraction and any holds are dropped
    /// directly.
    /// </summary>
    internal static void ClearBatteryTarget(EnemyAI enemy)
    {
        if (!IsServer())
        {
            if (enemy != null && _replicatedTargets.Contains(enemy.NetworkObjectId))
            {
                RequestServerTarget(enemy, target: false);
            }

            return;
        }

        var state = GetState(enemy);
        if (state == null)
        {
            return;
        }

        SetTargetBattery(state, false);
        state.InterruptTarget = null;
        ReleaseDroppedTarget(state);
    }

    /// <summary>
    /// Drops every target. With handBackToVanilla set, targeting masked enemies are queued for
    /// hand-back, and while the battery is broken every living masked is watched for diagnostics.
    /// Without it, all hand-back and diagnostic bookkeeping is reset instead.
    /// </summary>
    internal static void ClearAllBatteryTargets(bool handBackToVanilla = true)
    {
        var controller = ShipSystemsController.Instance;
        var batteryBroken = handBackToVanilla && controller != null && controller.BatteryBroken;
        foreach (var state in States.Values)
        {
            if (handBackToVanilla)
            {
                MarkHandBackPending(state);
                // WatchMasked is called here as well because MarkHandBackPending skips masked
                // enemies that were not targeting, yet their behaviour after a break is still
                // logged.
                if (batteryBroken && state.Enemy != null && !state.Enemy.isEnemyDead &&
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

    // Queue the masked for a vanilla hand-back.
    private static void MarkHandBackPending(SabotageState state)
    {
        // Only a masked that still has its target qualifies, so callers must run this before
        // clearing TargetBattery.
        if (!state.TargetBattery || state.Enemy is not MaskedPlayerEnemy)
        {
            return;
        }

        state.HandBackPending = true;
        // For the next 30 seconds, TryHandBackMaskedToVanilla keeps resetting the masked's
        // ship-interest cooldown.
        state.SuppressShipInterestUntil = Time.realtimeSinceStartup + HandBackShipInterestDelay;
        WatchMasked(state);
    }

    // The hand-back's hold window: whatever the masked does during it lands in the log once.
    private static void WatchMasked(SabotageState state)
    {
        // Each watch resets the one-shot flags, so every event below can be logged once more for
        // this watch, and it notes whether the battery was broken when the watch began.
        var controller = ShipSystemsController.Instance;
        state.DiagnosticsWatched = true;
        state.BrokenWhenWatched = controller != null && controller.BatteryBroken;
        state.LoggedAfterRestore = false;
        state.LoggedEnteredShipRoom = false;
        state.LoggedSharesShipRoom = false;
    }

    /// <summary>
    /// Run for an owned, living masked. It logs watched diagnostics, applies the interest window,
    /// then performs a pending hand-back once the masked is outside. It returns false when nothing
    /// is pending, and true once a pending hand-back is done or deferred because the agent is
    /// unusable, the masked is chasing, or round objects are missing.
    /// </summary>
    internal static bool TryHandBackMaskedToVanilla(MaskedPlayerEnemy masked)
    {
        if (masked == null || !masked.IsOwner || masked.isEnemyDead)
        {
            return false;
        }

        var state = GetState(masked);
        if (state == null)
        {
            return false;
        }

        if (state.DiagnosticsWatched)
        {
            LogWatchedMaskedEvents(masked, state);
        }

        // This runs on every call during the window, even after HandBackPending has been cleared.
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

        // The stop is lifted without checking AgentStoppedByDirector, so a stop left from the
        // battery stand cannot pin the masked.
        masked.agent.isStopped = false;
        state.AgentStoppedByDirector = false;

        // A chasing masked is left alone with the hand-back still pending, so it is retried once
        // the chase ends.
        if (masked.currentBehaviourStateIndex == MaskedChaseState)
        {
            return true;
        }

        var sor = StartOfRound.Instance;
        var roundManager = RoundManager.Instance;
        if (sor == null || sor.elevatorTransform == null || roundManager == null)
        {
            return true;
        }

        // The masked is reset to idle and stripped of target, movement and stare, so the search
        // started below begins from a clean state.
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
            masked.StopLookingAtTransformServerRpc();
        }

        // Non-null outside node positions are packed into the front of the scratch buffer.
        // reachableCount is how many entries are valid, and entries past it are stale.
        var outsideNodes = roundManager.outsideAINodes;
        var reachableCount = 0;
        if (outsideNodes != null)
        {
            if (_handBackNodes.Length < outsideNodes.Length)
            {
                Array.Resize(ref _handBackNodes, outsideNodes.Length);
            }

            for (var i = 0; i < outsideNodes.Length; i++)
            {
                if (outsideNodes[i] != null)
                {
                    _handBackNodes[reachableCount++] = outsideNodes[i].transform.position;
                }
            }
        }

        var shipPosition = sor.elevatorTransform.position;
        var handBackPosition = masked.transform.position;

        // The masked's own position is the fallback destination if no node yields a path.
        masked.SetDestinationToPosition(handBackPosition, checkForPath: false);

        // Each attempt lets ChooseHandBackNode pick among the remaining nodes, then removes that
        // node. With 10 nodes, up to 4 tries run over 10, 9, 8 and then 7 candidates.
        for (var attempt = 0; attempt < HandBackPathAttempts && reachableCount > 0; attempt++)
        {
            var index = BatteryExteriorPlacement.ChooseHandBackNode(
                _handBackNodes,
                reachableCount,
                shipPosition,
                masked.transform.position);
            var candidate = _handBackNodes[index];
            // Swap-remove: the last valid entry moves into the chosen slot and the count shrinks,
            // so a node that failed is not picked again.
            _handBackNodes[index] = _handBackNodes[--reachableCount];

            if (masked.SetDestinationToPosition(candidate, checkForPath: true))
            {
                handBackPosition = candidate;
                break;
            }
        }

        // The vanilla search starts from the chosen node, or from the masked's position when every
        // attempt failed.
        masked.StartSearch(handBackPosition, masked.searchForPlayers);
        state.HandBackPending = false;
        LogHandBackDecision(masked, state, handBackPosition, shipPosition);
        return true;
    }

    private static void LogHandBackDecision(
        MaskedPlayerEnemy masked,
        SabotageState state,
        Vector3 node,
        Vector3 shipPosition)
    {
        // Logs once per hand-back. LoggedHandBack is reset only by ClearAllBatteryTargets with
        // handBackToVanilla false.
        if (state.LoggedHandBack)
        {
            return;
        }

        state.LoggedHandBack = true;
        // The helper returns a squared horizontal distance, so its square root gives the distance
        // in units.
        var shipDistance = Mathf.Sqrt(BatteryExteriorPlacement.HorizontalDistanceSquared(node, shipPosition));
        LogMaskedDiagnostic(masked, state,
            $"handed back to vanilla AI: node={node}, shipDistance={shipDistance:0.##};");
    }

    private static void LogWatchedMaskedEvents(MaskedPlayerEnemy masked, SabotageState state)
    {
        // The after-restore entry only applies to watches that began while the battery was broken,
        // and it waits until systems are enabled and the battery is no longer broken.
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
            var overlapsShipRoom = IsInShipInnerRoom(masked.transform.position);
            if (overlapsShipRoom)
            {
                if (!state.LoggedEnteredShipRoom)
                {
                    state.LoggedEnteredShipRoom = true;
                    LogMaskedDiagnostic(masked, state, "entered the ship room after the battery broke:");
                }

                // Sharing the room is logged only while the masked itself is inside the ship room.
                if (!state.LoggedSharesShipRoom && IsAnyPlayerInShipRoom(StartOfRound.Instance))
                {
                    state.LoggedSharesShipRoom = true;
                    LogMaskedDiagnostic(masked, state, "shares the ship room with a player:");
                }
            }
        }

        // Watching ends once every applicable event has been logged, which stops the per-call
        // position and player checks.
        if ((state.LoggedAfterRestore || !state.BrokenWhenWatched) &&
            state.LoggedEnteredShipRoom && state.LoggedSharesShipRoom)
        {
            state.DiagnosticsWatched = false;
        }
    }

    private static bool IsInShipInnerRoom(Vector3 position)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.shipInnerRoomBounds == null)
        {
            return false;
        }

        var bounds = sor.shipInnerRoomBounds.bounds;
        // Zero-size bounds are treated as containing nothing, so a degenerate collider never
        // reports the masked as inside.
        return bounds.size.x > 0f
            && bounds.size.y > 0f
            && bounds.size.z > 0f
            && bounds.Contains(position);
    }

    private static void LogMaskedDiagnostic(MaskedPlayerEnemy masked, SabotageState state, string lead)
    {
        // Diagnostics read many game fields, and any exception is reduced to a warning so it
        // cannot break the caller's AI path.
        try
        {
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.BatterySabotage] Masked {masked.GetInstanceID()} {lead} " +
                $"{DescribeMasked(masked, state)}; {DescribePlayerViews(masked)}");
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[MITEZOShipSystems.BatterySabotage] Masked {masked.GetInstanceID()} {lead} " +
                $"diagnostics failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a single-line snapshot of the masked's movement, targeting and hand-back state.
    /// Agent-dependent and stand-dependent fields print n/a when unavailable.
    /// </summary>
    private static string DescribeMasked(MaskedPlayerEnemy masked, SabotageState state)
    {
        var agent = masked.agent;
        var stopped = agent != null && agent.enabled && agent.isOnNavMesh
            ? agent.isStopped.ToString()
            : "n/a";
        var hunted = masked.targetPlayer != null ? masked.targetPlayer.playerClientId.ToString() : "none";
        var stare = masked.stareAtTransform != null ? masked.stareAtTransform.name : "none";
        var interestHold = Mathf.Max(0f, state.SuppressShipInterestUntil - Time.realtimeSinceStartup);

        var standDistance = "n/a";
        var focusDistance = "n/a";
        var controller = ShipSystemsController.Instance;
        if (controller != null && controller.TryGetBatterySabotagePosition(out var stand))
        {
            // Distances from the masked's destination and focus point to the battery stand show
            // whether it is still oriented on the battery.
            standDistance = Vector3.Distance(masked.destination, stand).ToString("0.##");
            focusDistance = Vector3.Distance(masked.focusOnPosition, stand).ToString("0.##");
        }

        return
            $"id={masked.GetInstanceID()} state={masked.currentBehaviourStateIndex} pos={masked.transform.position} " +
            $"dest={masked.destination} moveToDest={masked.moveTowardsDestination} target={hunted} " +
            $"movingToTarget={masked.movingTowardsTargetPlayer} stopped={stopped} stare={stare} " +
            $"lookTimer={masked.lookAtPositionTimer:0.##} headPitch={masked.verticalLookAngle:0.#} " +
            $"crouch={masked.crouching} " +
            $"insideShip={masked.isInsidePlayerShip} outside={masked.isOutside} " +
            $"interest={masked.interestInShipCooldown:0.#} " +
            $"prefixDrives={state.TargetBattery} handBackPending={state.HandBackPending} " +
            $"interestSuppressedFor={interestHold:0.#} " +
            $"destToStand={standDistance} focusToStand={focusDistance}";
    }

    private static string DescribePlayerViews(MaskedPlayerEnemy masked)
    {
        var sor = StartOfRound.Instance;
        if (sor == null)
        {
            return "doorsClosed=n/a";
        }

        // Only living, controlled players are listed, each with room membership, distance and
        // targetability. The mob-ignore lookup runs on the host only.
        var sb = new System.Text.StringBuilder("doorsClosed=").Append(sor.hangarDoorsClosed);
        var players = sor.allPlayerScripts;
        if (players == null)
        {
            return sb.ToString();
        }

        var server = IsServer();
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
                .Append(" mobIgnored=").Append(server ? MobIgnoreBridge.IsIgnored(player).ToString() : "n/a")
                .Append(')');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Removes entries whose enemy is destroyed or dead. SetTargetBattery runs first so the version
    /// bumps whenever a live target disappears.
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
    /// The order matters. Targets are cleared, with hand-back, while the states still exist.
    /// Watches are then stopped, rolls re-armed, the replicated mirror emptied, and only then are
    /// dead entries pruned.
    /// </summary>
    internal static void OnRoundReset(bool handBackToVanilla = true)
    {
        ClearAllBatteryTargets(handBackToVanilla);
        foreach (var state in States.Values)
        {
            state.DiagnosticsWatched = false;
        }

        var rearmed = RearmRolls();
        _replicatedTargets.Clear();
        CleanupDeadEnemies();
        LogVerbose($"Battery targets reset for the round; re-armed {rearmed} battery target roll(s).");
    }

    /// <summary>
    /// Returns how many enemies had rolled this round, for the reset log. It also re-arms the
    /// unavailable-battery log.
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
    /// The host fills the list with the ids of living targets. A client, or a battery that cannot
    /// hold targets, yields an empty list, which clients then apply as dropping every target.
    /// </summary>
    internal static void CollectReplicatedTargets(List<ulong> into)
    {
        into.Clear();
        if (!IsServer() || !CanHoldBatteryTargets(ShipSystemsController.Instance))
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
    /// Client-side application of the host's list. The sets are swapped instead of copied, so no
    /// allocation happens per update, and any locally targeting enemy no longer listed is released.
    /// </summary>
    internal static void ApplyReplicatedTargets(List<ulong>? ids)
    {
        if (IsServer())
        {
            return;
        }

        _incomingTargets.Clear();
        if (ids != null)
        {
            for (var i = 0; i < ids.Count; i++)
            {
                _incomingTargets.Add(ids[i]);
            }
        }

        // For sets, equal counts plus every incoming id already present means the two sets are
        // identical. That way the log fires only on a real change.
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

        // A Masked that fell out of the list mid-drive has to stop and let the game's
        // wander loop take her back, same release the host's own drop-out paths run.
        ReleaseUnlistedTargets();
        CleanupDeadEnemies();

        if (changed)
        {
            LogVerbose($"Battery targets replicated from the host: {_replicatedTargets.Count} target(s).");
        }
    }

    /// <summary>
    /// Empties the mirror. On a client, every locally targeting enemy is then released as if the
    /// host had dropped it.
    /// </summary>
    internal static void ClearReplicatedTargets()
    {
        _replicatedTargets.Clear();
        if (!IsServer())
        {
            ReleaseUnlistedTargets();
        }
    }

    /// <summary>
    /// Runs the same release sequence as the host's drop paths: queue the hand-back while
    /// TargetBattery is still true, clear the flag, drop the distraction, then lift the holds.
    /// </summary>
    private static void ReleaseUnlistedTargets()
    {
        foreach (var state in States.Values)
        {
            var enemy = state.Enemy;
            if (!state.TargetBattery || enemy == null ||
                _replicatedTargets.Contains(enemy.NetworkObjectId))
            {
                continue;
            }

            MarkHandBackPending(state);
            SetTargetBattery(state, false);
            state.InterruptTarget = null;
            ReleaseDroppedTarget(state);
        }
    }

    /// <summary>
    /// Host-side handler for client requests. It rejects unknown enemies, senders that do not own
    /// the enemy, non-saboteurs and forces while the battery is unavailable. Validation has already
    /// covered readiness, so a refused force can only mean the target cap.
    /// </summary>
    internal static bool HandleTargetRequest(ulong senderClientId, ulong networkObjectId, bool target)
    {
        if (!IsServer())
        {
            return false;
        }

        var enemy = FindSpawnedEnemy(networkObjectId);
        string? rejection = null;
        if (enemy == null)
        {
            rejection = "no such spawned enemy";
        }
        else if (enemy.OwnerClientId != senderClientId)
        {
            rejection = "sender does not own the enemy";
        }
        else if (!IsSaboteurType(enemy))
        {
            rejection = "not a living battery saboteur";
        }
        else if (target && !IsBatteryAvailable())
        {
            rejection = "ship battery unavailable";
        }

        var operation = target ? "force" : "clear";
        if (rejection != null)
        {
            if (IsVerbose)
            {
                LogVerbose(
                    $"Battery target {operation} request from client {senderClientId} for enemy {networkObjectId} " +
                    $"rejected: {rejection}.");
            }

            return false;
        }

        var accepted = true;
        if (target)
        {
            accepted = TryForceBatteryTarget(enemy!);
        }
        else
        {
            ClearBatteryTarget(enemy!);
        }

        if (IsVerbose)
        {
            LogVerbose(
                $"Battery target {operation} request from client {senderClientId} for {GetEnemyName(enemy!)} " +
                $"{networkObjectId} {(accepted ? "accepted" : "refused at the target cap")}.");
        }

        return accepted;
    }

    /// <summary>
    /// Only the owning client sends requests. Force and clear have separate one-second throttles,
    /// so a clear sent right after a force is not held back.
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
        if (now < (target ? state.NextForceRequestAt : state.NextClearRequestAt))
        {
            return;
        }

        if (target)
        {
            state.NextForceRequestAt = now + TargetRequestInterval;
        }
        else
        {
            state.NextClearRequestAt = now + TargetRequestInterval;
        }

        controller.SendBatteryTargetRequest(enemy.NetworkObjectId, target);
        if (IsVerbose)
        {
            LogVerbose($"{GetEnemyName(enemy)} battery target {(target ? "force" : "clear")} requested from the host.");
        }
    }

    /// <summary>
    /// A linear scan over the spawned list. It returns null when the round manager or list is
    /// missing, or when no enemy has the id.
    /// </summary>
    private static EnemyAI? FindSpawnedEnemy(ulong networkObjectId)
    {
        var roundManager = RoundManager.Instance;
        var enemies = roundManager != null ? roundManager.SpawnedEnemies : null;
        if (enemies == null)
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
    /// Enemies outside return false, so the caller uses the stand. An inside enemy farther than
    /// 1.25 units from the entrance gets the entrance as its destination. Closer than that, it is
    /// teleported through, and false is returned so the caller replaces the hop point with the
    /// stand position.
    /// </summary>
    private static bool TryRouteAcrossMainEntrance(EnemyAI enemy, out Vector3 destination)
    {
        destination = Vector3.zero;
        if (enemy == null || enemy.isOutside)
        {
            return false;
        }

        // The entrance lookup's second argument follows the enemy's current side, while the hop
        // below passes the opposite side.
        destination = RoundManager.FindMainEntrancePosition(true, enemy.isOutside);
        if (Vector3.Distance(enemy.transform.position, destination) > EntranceTeleportDistance)
        {
            return true;
        }

        var hop = RoundManager.FindMainEntrancePosition(true, !enemy.isOutside);
        if (enemy is MaskedPlayerEnemy masked && MaskedTeleportAndSync != null && masked.IsOwner)
        {
            // Masked enemies owned locally use the game's own teleport-and-sync method, invoked
            // through reflection.
            MaskedTeleportAndSync.Invoke(masked, new object[] { hop, !enemy.isOutside });
        }
        else
        {
            TeleportEnemyAcrossEntrance(enemy, hop, !enemy.isOutside);
        }

        destination = hop;
        return false;
    }

    private static void TeleportEnemyAcrossEntrance(EnemyAI enemy, Vector3 position, bool outside)
    {
        if (enemy == null)
        {
            return;
        }

        // The target is snapped to the navmesh within 5 units. Without a round manager, the raw
        // position is used.
        var navPosition = RoundManager.Instance != null
            ? RoundManager.Instance.GetNavMeshPosition(position, default, 5f)
            : position;
        if (enemy.agent != null && enemy.agent.enabled)
        {
            // The agent is disabled while the transform moves so it does not drag the enemy back,
            // then it is re-enabled and warped when it lands on the navmesh.
            enemy.agent.enabled = false;
            enemy.transform.position = navPosition;
            enemy.agent.enabled = true;
            if (enemy.agent.isOnNavMesh)
            {
                enemy.agent.Warp(navPosition);
            }
        }
        else
        {
            enemy.transform.position = navPosition;
        }

        // Server position and the outside flag are updated to match the new side of the entrance.
        enemy.serverPosition = navPosition;
        enemy.SetEnemyOutside(outside);
    }

    /// <summary>
    /// Picks the nearest qualifying player. The limit shrinks to each match's distance, so later
    /// players must be strictly closer to replace the current pick.
    /// </summary>
    private static PlayerControllerB? FindInterruptPlayer(EnemyAI enemy)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || enemy == null)
        {
            return null;
        }

        PlayerControllerB? nearest = null;
        var nearestDistance = Mathf.Max(0.5f, GetInterruptRange(enemy));
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (IsInterruptCandidate(enemy, player, nearestDistance, out var distance))
            {
                nearest = player;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    private static bool IsInterruptTargetValid(EnemyAI enemy, PlayerControllerB? player)
    {
        return player != null && !ShouldReleaseInterrupt(enemy, player);
    }

    private static bool IsInterruptCandidate(EnemyAI enemy, PlayerControllerB? player, float maxDistance,
        out float distance)
    {
        distance = float.PositiveInfinity;
        if (enemy == null || player == null || player.isPlayerDead)
        {
            return false;
        }

        if (!enemy.PlayerIsTargetable(player, false, false, false))
        {
            return false;
        }

        distance = Vector3.Distance(enemy.transform.position, player.transform.position);
        if (distance > maxDistance)
        {
            return false;
        }

        // When there is no gameplay camera, an eye point 1.6 units above the player's feet is
        // used.
        var eye = player.gameplayCamera != null
            ? player.gameplayCamera.transform.position
            : player.transform.position + Vector3.up * 1.6f;
        // The sight range rounds up to the larger of the distance limit plus 2 and the interrupt
        // range. For example, a limit of 8 gives a range of 10.
        var checkRange = Mathf.CeilToInt(Mathf.Max(maxDistance + 2f, GetInterruptRange(enemy)));
        return enemy.CheckLineOfSightForPosition(eye, 80f, checkRange, 0f, null);
    }

    private static float GetInterruptRange(EnemyAI enemy)
    {
        // The range setting defaults to 8 and is floored at 0.5. Enemies whose name contains
        // "bundy" in any case are capped at 5 units.
        var range = Mathf.Max(0.5f,
            ShipSystemsBootstrap.BatterySabotageInterruptRange?.Value ?? 8f);
        return GetEnemyName(enemy).IndexOf("bundy", StringComparison.OrdinalIgnoreCase) >= 0
            ? Mathf.Min(range, 5f)
            : range;
    }

    /// <summary>
    /// Stricter than CanHoldBatteryTargets: a stand position must already exist, so new targets are
    /// never created during a stand search.
    /// </summary>
    private static bool IsBatteryAvailable()
    {
        var controller = ShipSystemsController.Instance;
        return controller != null && controller.IsBatterySabotageAvailable() &&
               !controller.BatteryBreakSpentThisRound &&
               controller.TryGetBatterySabotagePosition(out _);
    }

    private static bool CanHoldBatteryTargets(ShipSystemsController? controller)
    {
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
    /// This is the only place TargetBattery changes, and it bumps the version only on a real
    /// change, so repeated clears are free.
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
    /// Becoming a target again cancels any queued hand-back and the interest suppression window.
    /// </summary>
    private static void AcquireTarget(SabotageState state)
    {
        if (state.TargetBattery)
        {
            return;
        }

        state.HandBackPending = false;
        state.SuppressShipInterestUntil = 0f;
        SetTargetBattery(state, true);
    }

    private static bool TryAddTarget(SabotageState state)
    {
        // The cap applies only to enemies not already targeting, so re-confirming an existing
        // target always succeeds. Only living targets count toward it.
        if (!state.TargetBattery && CountLivingTargets() >= MaxBatteryTargets)
        {
            if (!_loggedTargetCap)
            {
                _loggedTargetCap = true;
                ShipSystemsBootstrap.Log?.LogWarning(
                    $"[MITEZOShipSystems.BatterySabotage] {MaxBatteryTargets} battery targets held, the most one " +
                    "replicated set carries; further targets are refused until one clears.");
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

    private static SabotageState GetOrCreateState(EnemyAI enemy)
    {
        // Keyed by instance id, so an enemy destroyed and respawned under a new object gets a
        // fresh entry.
        var id = enemy.GetInstanceID();
        if (!States.TryGetValue(id, out var state))
        {
            state = new SabotageState { Enemy = enemy };
            States[id] = state;
        }

        return state;
    }

    private static SabotageState? GetState(EnemyAI enemy)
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
        return GetState(enemy) != null;
    }

    /// <summary>
    /// An enemy qualifies when it is alive and not stunned, and the configured attacker list
    /// matches either its display name or its runtime type name.
    /// </summary>
    private static bool IsAdditionalAttacker(EnemyAI? enemy)
    {
        return enemy != null && !enemy.isEnemyDead && enemy.stunNormalizedTimer <= 0f &&
               BatteryAttackerNames.Matches(ShipSystemsBootstrap.AdditionalBatteryAttackers?.Value,
                   GetEnemyName(enemy),
                   enemy.GetType().Name);
    }

    private static bool IsSaboteurType(EnemyAI enemy)
    {
        return enemy != null && !enemy.isEnemyDead && GetSaboteurKind(enemy) != BatterySaboteurKind.None;
    }

    /// <summary>
    /// The type walk stops at EnemyAI and at the first base type that classifies, and its result is
    /// cached per runtime type. Types that classify as None fall back to the enemy's display name
    /// on every call, and that result is not cached.
    /// </summary>
    internal static BatterySaboteurKind GetSaboteurKind(EnemyAI? enemy)
    {
        if (enemy == null)
        {
            return BatterySaboteurKind.None;
        }

        var type = enemy.GetType();
        if (!TypeKinds.TryGetValue(type, out var kind))
        {
            kind = BatterySaboteurKind.None;
            for (Type? walk = type; walk != null && walk != typeof(EnemyAI) && kind == BatterySaboteurKind.None; walk = walk.BaseType)
            {
                kind = BatteryAttackerEligibility.ClassifyTypeName(walk.Name);
            }

            TypeKinds[type] = kind;
        }

        return kind != BatterySaboteurKind.None
            ? kind
            : BatteryAttackerEligibility.ClassifyEnemyName(GetEnemyName(enemy));
    }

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

        // Uses the enemy type's display name when it is set, then the object name, with "enemy" as
        // the last fallback.
        return enemy.name ?? "enemy";
    }

    private static string PlayerLabel(PlayerControllerB? player)
    {
        if (player == null)
        {
            return "<null>";
        }

        return string.IsNullOrWhiteSpace(player.playerUsername)
            ? $"player {player.playerClientId}"
            : player.playerUsername;
    }

    private static void LogVerbose(string message)
    {
        if (IsVerbose)
        {
            ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] {message}");
        }
    }

    private static bool IsVerbose => ShipSystemsBootstrap.VerboseLogging?.Value ?? false;

    /// <summary>
    /// Returns false when no network manager exists or it is not listening, so those cases take the
    /// client paths.
    /// </summary>
    private static bool IsServer()
    {
        var manager = NetworkManager.Singleton;
        return manager != null && manager.IsListening && manager.IsServer;
    }

    /// <summary>
    /// Per-enemy bookkeeping shared by the host and client paths. The Logged and diagnostic flags
    /// are one-shot markers that are reset at the points noted above.
    /// </summary>
    private sealed class SabotageState
    {
        internal EnemyAI? Enemy;
        /// <summary>
        /// Set once the enemy has spent its roll for the round. RearmRolls clears it.
        /// </summary>
        internal bool Rolled;
        /// <summary>
        /// Changed only through SetTargetBattery so _targetVersion stays in step.
        /// </summary>
        internal bool TargetBattery;
        internal bool MaskedMovementHeld;
        internal bool AgentStoppedByDirector;
        /// <summary>
        /// Valid only while HasBatteryDestination is set.
        /// </summary>
        internal Vector3 BatteryDestination;
        internal bool HasBatteryDestination;
        internal bool LoggedUnavailable;
        /// <summary>
        /// The player currently pulling this enemy away from the battery, or null when none is.
        /// </summary>
        internal PlayerControllerB? InterruptTarget;
        internal bool HandBackPending;
        /// <summary>
        /// Real-time end of the window in which ship interest is kept at zero after a hand-back.
        /// </summary>
        internal float SuppressShipInterestUntil;
        internal bool LoggedHandBack;
        /// <summary>
        /// Real-time throttles for client requests to the host, one for force and one for clear.
        /// </summary>
        internal float NextForceRequestAt;
        internal float NextClearRequestAt;
        internal bool DiagnosticsWatched;
        internal bool BrokenWhenWatched;
        internal bool LoggedAfterRestore;
        internal bool LoggedEnteredShipRoom;
        internal bool LoggedSharesShipRoom;
    }
}
