/*
 * Decides how a broken ship battery can be brought back and guards each route to restoring power.
 * During an emergency the server picks the restore item, either a usable apparatus or a spawned
 * spare battery, and rechecks that choice every two seconds. It checks player restore and
 * technician repair requests against outage flags, a per-landing break count and a 7-unit reach of
 * the battery socket, logging each distinct rejection once per outage. The same landing-state
 * tracking gives the Surge Guard one discharge into an attacking enemy. Chute item transfers are
 * applied on the server and relayed to clients as a fixed-size named message. The per-frame Tick
 * runs world work in stages and logs a timing breakdown when a frame runs slow.
 */
using System;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.ShipSystems;
using Unity.Collections;
using Unity.Netcode;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Upgrades.SurgeGuard;
using Random = System.Random;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// True when a restore candidate that is an apparatus is usable from
        /// the ship, i.e. it is aboard or carried by a living crew member.
        /// </summary>
        private static bool HasApparatusOnShip()
        {
            // Candidates are fetched with forceRefresh false. Null entries and anything that is
            // not an apparatus are skipped, so a spare battery never satisfies this check.
            foreach (GrabbableObject candidate in GetRestoreItemCandidates(false))
            {
                if (candidate == null || !IsApparatusObject(candidate))
                {
                    continue;
                }

                // Passing shipAwayFromMoon true makes location count, so an apparatus left on the
                // moon is ignored. The first usable apparatus ends the scan.
                if (EvaluateRestoreApparatus(candidate, shipAwayFromMoon: true) == RestoreApparatusState.Usable)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resets the per-outage allowances. Emptying the logged-rejection set lets every rejection
        /// reason be logged again in the next outage.
        /// </summary>
        private void ClearBatteryRecoveryOutageState()
        {
            _technicianRepairUsedThisOutage = false;
            _batteryFreeRepairThisOutage = false;
            _loggedRecoveryRejections.Clear();
        }

        /// <summary>
        /// Runs when the battery breaks. It syncs first so a landing or takeoff clears the count
        /// before it is read. Only the first break of a round grants a free repair: with count 0
        /// the free flag is set and the count becomes 1, and a second break sees 1 and clears the
        /// flag. The count stops rising at BatteryBreaksAllowedThisRound.
        /// </summary>
        private void NoteBatteryBreakForRepairRules()
        {
            SyncBatteryBreakCountWithLanding();
            _batteryFreeRepairThisOutage = _batteryBreaksThisRound == 0;
            if (_batteryBreaksThisRound < BatteryBreaksAllowedThisRound)
            {
                _batteryBreaksThisRound++;
            }
        }

        /// <summary>
        /// Lazily detects a change between landed and not landed. Any change, whether landing or
        /// takeoff, restarts the break count and re-arms the Surge Guard, giving each landing state
        /// a fresh budget. Calling it twice in the same state does nothing.
        /// </summary>
        private void SyncBatteryBreakCountWithLanding()
        {
            bool landed = IsLandedOnMoon();
            if (landed == _batteryBreakCountLanded)
            {
                return;
            }

            _batteryBreakCountLanded = landed;
            _batteryBreaksThisRound = 0;
            _batteryShockSpent = false;
        }

        /// <summary>
        /// Unlike the sync above, this always resets. It also records the current landed state so
        /// the next sync does not see a change and reset again, and it clears the client-side
        /// mirror flag too.
        /// </summary>
        private void ResetBatteryBreaksThisRound()
        {
            _batteryBreaksThisRound = 0;
            _batteryBreakCountLanded = IsLandedOnMoon();
            _batteryShockSpent = false;
            _batteryShockSpentMirror = false;
        }

        /// <summary>
        /// Server-only selection of the restore item when an emergency begins.
        /// </summary>
        private void EnsureRestoreItemAvailabilityForEmergency()
        {
            if (!NetworkRole.IsListeningServer())
            {
                return;
            }

            // Away from a ship landing, nothing needs to spawn.
            if (!IsLandedOnMoon())
            {
                // The result is discarded; the call is made only for its forced refresh of the
                // candidates.
                GetRestoreItemCandidates(forceRefresh: true);
                _restoreUsesSpareBattery = false;
                return;
            }

            // A forced rescan of the world ignores location (shipAwayFromMoon false), so any
            // usable apparatus anywhere on the map keeps the apparatus as the restore item.
            if (HasUsableApparatusInWorld(forceRefresh: true))
            {
                _restoreUsesSpareBattery = false;
                return;
            }

            // No usable apparatus: the spare battery stands in for it.
            _restoreUsesSpareBattery = true;
            TrySpawnSpareBatteryFallback(forceRefresh: true);
        }

        /// <summary>
        /// Server-side check that the chosen restore item is still obtainable, active only while a
        /// restore objective runs on a landed ship.
        /// </summary>
        private void ServerTickRestoreItemFallback()
        {
            if (!_restoreObjectiveActive || !IsLandedOnMoon())
            {
                return;
            }

            // A spare battery already spawned for this emergency needs no
            // further checks while it is still alive.
            if (_restoreUsesSpareBattery && _spareBatterySpawnedForEmergency
                && IsSpawnedObjectAlive(_spawnedSpareBatteryNetworkObject))
            {
                return;
            }

            // realtimeSinceStartup is not affected by time scale, so the 2-second throttle holds
            // even when game time is paused or scaled.
            float now = Time.realtimeSinceStartup;
            if (now < _nextRestoreItemFallbackCheckAt)
            {
                return;
            }
            _nextRestoreItemFallbackCheckAt = now + 2f;

            // Once on the spare battery, this path only retries the spawn and never switches back
            // to the apparatus; only EnsureRestoreItemAvailabilityForEmergency clears the flag.
            if (_restoreUsesSpareBattery)
            {
                TrySpawnSpareBatteryFallback(forceRefresh: false);
                return;
            }

            // In apparatus mode a non-forced rescan runs. Any state other than Usable, such as the
            // apparatus being deactivated, moves the objective to the spare battery for good.
            RestoreApparatusState state = FindRestoreApparatusState(forceRefresh: false);
            if (state != RestoreApparatusState.Usable)
            {
                SwitchRestoreItemToSpareBattery(state);
            }
        }

        /// <summary>
        /// The flag is set before the spawn attempt so the later throttled ticks follow the
        /// spare-battery branch. The log names the reason, and power state is broadcast after the
        /// switch.
        /// </summary>
        private void SwitchRestoreItemToSpareBattery(RestoreApparatusState reason)
        {
            _restoreUsesSpareBattery = true;
            ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Restore item switched to spare battery: {DescribeApparatusState(reason)}.");
            TrySpawnSpareBatteryFallback(forceRefresh: true);
            BroadcastPowerState();
        }

        private static bool HasUsableApparatusInWorld(bool forceRefresh)
        {
            return FindRestoreApparatusState(forceRefresh) == RestoreApparatusState.Usable;
        }

        /// <summary>
        /// Returns Usable as soon as any apparatus passes; otherwise it returns the reason with the
        /// highest enum value seen, or Missing when there are no candidates or none is an
        /// apparatus.
        /// </summary>
        private static RestoreApparatusState FindRestoreApparatusState(bool forceRefresh)
        {
            GrabbableObject[] candidates = GetRestoreItemCandidates(forceRefresh);
            if (candidates == null)
            {
                return RestoreApparatusState.Missing;
            }

            // A broken apparatus does not block a working one elsewhere on
            // the map, so keep the most self-explanatory result: anything
            // usable wins, and otherwise the message names the most specific
            // reason that was seen.
            RestoreApparatusState worst = RestoreApparatusState.Missing;
            // The comparison state > worst relies on the declaration order of
            // RestoreApparatusState, so reordering that enum changes which reason is reported when
            // several apparatuses fail differently.
            for (int i = 0; i < candidates.Length; i++)
            {
                GrabbableObject item = candidates[i];
                if (item == null || !IsApparatusObject(item))
                {
                    continue;
                }

                // On the moon location is ignored; only scene, deactivation and grabbability
                // decide.
                RestoreApparatusState state = EvaluateRestoreApparatus(item, shipAwayFromMoon: false);
                if (state == RestoreApparatusState.Usable)
                {
                    return state;
                }

                if (state > worst)
                {
                    worst = state;
                }
            }

            return worst;
        }

        /// <summary>
        /// Works out whether one apparatus could actually be used right now.
        /// </summary>
        private static RestoreApparatusState EvaluateRestoreApparatus(GrabbableObject item, bool shipAwayFromMoon)
        {
            // Checks run in a fixed order and the first failure decides the result: unloaded
            // scene, then deactivated, then not grabbable and not carried, then (only when away
            // from the moon) position.
            if (!IsInLoadedScene(item))
            {
                return RestoreApparatusState.SceneUnloaded;
            }

            if (item.deactivated)
            {
                return RestoreApparatusState.Deactivated;
            }

            // A living carrier keeps the apparatus usable even when it is not
            // grabbable.
            PlayerControllerB carrier = item.isHeld ? item.playerHeldBy : null;
            // The holder must be controlled and alive, so an apparatus still attached to a dead
            // player is treated like a loose item and must be grabbable.
            bool carried = IsLivingPlayer(carrier);

            if (!item.grabbable && !carried)
            {
                return RestoreApparatusState.NotGrabbable;
            }

            // With shipAwayFromMoon false the position checks below are skipped entirely.
            if (!shipAwayFromMoon)
            {
                return RestoreApparatusState.Usable;
            }

            // Away from the moon only an apparatus aboard the ship, or held by
            // someone inside it, counts.
            if (item.isInShipRoom
                || item.isInElevator
                || (carried && carrier.isInHangarShipRoom)
                || IsInsideShipInnerRoom(item.transform.position))
            {
                return RestoreApparatusState.Usable;
            }

            // Reached only in the away-from-moon mode, when the apparatus is not in the ship room,
            // not in the elevator, not held by someone in the hangar room and outside the inner
            // room bounds.
            return RestoreApparatusState.LeftOffShip;
        }

        private static bool IsInsideShipInnerRoom(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            // A missing round instance or bounds makes the position count as outside.
            return round != null
                && round.shipInnerRoomBounds != null
                && round.shipInnerRoomBounds.bounds.Contains(position);
        }

        private static bool IsLivingPlayer(PlayerControllerB player)
        {
            return player != null
                && player.isPlayerControlled
                && !player.isPlayerDead;
        }

        /// <summary>
        /// Usable, LeftOffShip and Missing all fall to the default text, so a LeftOffShip switch is
        /// logged as no apparatus being left.
        /// </summary>
        private static string DescribeApparatusState(RestoreApparatusState state)
        {
            switch (state)
            {
                case RestoreApparatusState.SceneUnloaded:
                    return "the apparatus's level is no longer loaded";
                case RestoreApparatusState.Deactivated:
                    return "the apparatus is deactivated";
                case RestoreApparatusState.NotGrabbable:
                    return "the apparatus can no longer be picked up";
                default:
                    return "no apparatus is left";
            }
        }

        /// <summary>
        /// Looks only at what the player has in hand: first the server's view of the held object,
        /// then the item in the selected slot. Restore items in other slots are not returned here.
        /// </summary>
        internal bool TryGetHeldRestoreItem(PlayerControllerB player, out GrabbableObject restoreItem)
        {
            restoreItem = null;
            if (player == null)
            {
                return false;
            }

            GrabbableObject currentObject = player.currentlyHeldObjectServer;
            if (IsRestoreItem(currentObject))
            {
                restoreItem = currentObject;
                return true;
            }

            // The fallback covers the case where the selected slot holds a restore item that the
            // server does not record as held.
            GrabbableObject selectedSlotObject = GetSelectedSlotItem(player);
            if (IsRestoreItem(selectedSlotObject))
            {
                restoreItem = selectedSlotObject;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The restore item in a player's hands with its socket pose, or
        /// <see cref="BatterySocketHeldItem.None"/> when they hold something
        /// else (or nothing at all).
        /// </summary>
        internal BatterySocketHeldItem GetHeldSocketItem(PlayerControllerB player)
        {
            if (!TryGetHeldRestoreItem(player, out GrabbableObject restoreItem))
            {
                return BatterySocketHeldItem.None;
            }

            // Anything IsRestoreItem accepted that is not a spare battery must be an apparatus.
            return SpareBatteryItemRegistry.IsSpareBatteryObject(restoreItem)
                ? BatterySocketHeldItem.Spare
                : BatterySocketHeldItem.Apparatus;
        }

        /// <summary>
        /// Broader than the hand check: true if a restore item is in hand or in any inventory slot.
        /// </summary>
        private bool IsCarryingRestoreItem(PlayerControllerB player)
        {
            if (TryGetHeldRestoreItem(player, out _))
            {
                return true;
            }

            // A null player or missing slot array counts as carrying nothing.
            GrabbableObject[] slots = player != null ? player.ItemSlots : null;
            if (slots == null)
            {
                return false;
            }

            for (int i = 0; i < slots.Length; i++)
            {
                if (IsRestoreItem(slots[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsRestoreItem(GrabbableObject item)
        {
            if (item == null)
            {
                return false;
            }

            return SpareBatteryItemRegistry.IsSpareBatteryObject(item)
                   || IsApparatusObject(item);
        }

        private static GrabbableObject GetSelectedSlotItem(PlayerControllerB player)
        {
            GrabbableObject[] slots = player.ItemSlots;
            if (slots == null || slots.Length == 0)
            {
                return null;
            }

            // Clamping keeps an out-of-range slot index valid: with 4 slots, index 7 reads slot 3
            // and index -1 reads slot 0.
            return slots[Mathf.Clamp(player.currentItemSlot, 0, slots.Length - 1)];
        }

        /// <summary>
        /// Server-only handler: validate, then consume the item, then restore power. Requests are
        /// dropped while systems are disabled.
        /// </summary>
        private void ServerHandleBatteryRestoreRequest(ulong senderClientId, PlayerControllerB player)
        {
            if (!NetworkRole.IsListeningServer() || !SystemsEnabled)
            {
                return;
            }

            BatteryRecoveryRejection rejection = EvaluateBatteryRestoreRequest(player, out GrabbableObject restoreItem);
            if (rejection != BatteryRecoveryRejection.None)
            {
                // Report each distinct reason once.
                LogRecoveryRejectionOnce(senderClientId, technician: false, rejection);
                return;
            }

            // The item type is read before ConsumeRestoreItem, so the apparatus flag does not
            // depend on what consumption does to the object.
            bool apparatus = IsApparatusObject(restoreItem);
            ConsumeRestoreItem(player, restoreItem);
            RestoreBatteryPower(apparatus, player);
        }

        private BatteryRecoveryRejection EvaluateBatteryRestoreRequest(PlayerControllerB player, out GrabbableObject restoreItem)
        {
            restoreItem = null;
            // A restore is refused only when the battery is intact and power is online; a broken
            // battery or offline power alone is enough to accept it.
            if (!_batteryBroken && _shipPowerOnline)
            {
                return BatteryRecoveryRejection.NoOutage;
            }

            if (player == null)
            {
                return BatteryRecoveryRejection.UnknownSender;
            }

            if (!IsLivingPlayer(player))
            {
                return BatteryRecoveryRejection.SenderNotAlive;
            }

            if (!TryGetHeldRestoreItem(player, out GrabbableObject heldItem))
            {
                return BatteryRecoveryRejection.NoRestoreItemInHand;
            }

            if (!TryGetBatterySocketPosition(out Vector3 socketPosition))
            {
                return BatteryRecoveryRejection.BatteryPositionUnavailable;
            }

            // Reach is measured from the player's transform to the socket; exactly 7 units is
            // still in reach.
            if (Vector3.Distance(player.transform.position, socketPosition) > 7f)
            {
                return BatteryRecoveryRejection.TooFarFromBattery;
            }

            restoreItem = heldItem;
            return BatteryRecoveryRejection.None;
        }

        /// <summary>
        /// The technician path restores power without consuming any item, passing false for the
        /// apparatus flag.
        /// </summary>
        private void ServerHandleTechnicianRepairRequest(ulong senderClientId, PlayerControllerB player)
        {
            if (!NetworkRole.IsListeningServer() || !SystemsEnabled)
            {
                return;
            }

            BatteryRecoveryRejection rejection = EvaluateTechnicianRepairRequest(player);
            if (rejection != BatteryRecoveryRejection.None)
            {
                LogRecoveryRejectionOnce(senderClientId, technician: true, rejection);
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo(_batteryFreeRepairThisOutage
                ? $"[MITEZOShipSystems] First-break repair from client {senderClientId} restores ship power at the socket."
                : $"[MITEZOShipSystems] Field Mechanic repair from client {senderClientId} restores ship power at the socket.");
            RestoreBatteryPower(false, player);

            // Marked after the restore, so a second request in the same outage is rejected until
            // ClearBatteryRecoveryOutageState runs.
            _technicianRepairUsedThisOutage = true;
        }

        private BatteryRecoveryRejection EvaluateTechnicianRepairRequest(PlayerControllerB player)
        {
            // Unlike item restores, a technician repair needs the battery itself broken; offline
            // power with an intact battery is refused.
            if (!_batteryBroken)
            {
                return BatteryRecoveryRejection.BatteryNotBroken;
            }

            if (player == null)
            {
                return BatteryRecoveryRejection.UnknownSender;
            }

            if (!IsLivingPlayer(player))
            {
                return BatteryRecoveryRejection.SenderNotAlive;
            }

            // During the free first-break repair any living player may repair; otherwise the
            // sender must pass the technician upgrade check.
            if (!_batteryFreeRepairThisOutage
                && !TechnicianUpgradeBridge.CanRepairBatteries(player))
            {
                return BatteryRecoveryRejection.NoTechnicianUpgrade;
            }

            // Applies to free and upgrade repairs alike: one technician repair per outage.
            if (_technicianRepairUsedThisOutage)
            {
                return BatteryRecoveryRejection.AlreadyRepairedThisOutage;
            }

            if (!TryGetBatterySocketPosition(out Vector3 socketPosition))
            {
                return BatteryRecoveryRejection.BatteryPositionUnavailable;
            }

            if (Vector3.Distance(player.transform.position, socketPosition) > 7f)
            {
                return BatteryRecoveryRejection.TooFarFromBattery;
            }

            return BatteryRecoveryRejection.None;
        }

        /// <summary>
        /// The key is (client, path, reason), so the same client can log once for restores and once
        /// for repairs, and a new reason logs again. HashSet.Add returns false for a duplicate key.
        /// </summary>
        private void LogRecoveryRejectionOnce(ulong senderClientId, bool technician, BatteryRecoveryRejection reason)
        {
            if (!_loggedRecoveryRejections.Add((senderClientId, technician, reason)))
            {
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo(technician
                ? $"[MITEZOShipSystems] Rejected technician repair from client {senderClientId}: {DescribeRejection(reason)}."
                : $"[MITEZOShipSystems] Rejected battery restore from client {senderClientId}: {DescribeRejection(reason)}.");
        }

        private static string DescribeRejection(BatteryRecoveryRejection reason)
        {
            switch (reason)
            {
                case BatteryRecoveryRejection.NoOutage:
                    return "no power outage is active";
                case BatteryRecoveryRejection.BatteryNotBroken:
                    return "the battery is not broken";
                case BatteryRecoveryRejection.UnknownSender:
                    return "no player matches the sender";
                case BatteryRecoveryRejection.SenderNotAlive:
                    return "the sender is dead or not controlling a player";
                case BatteryRecoveryRejection.NoRestoreItemInHand:
                    return "no restore item in the held slot";
                case BatteryRecoveryRejection.NoTechnicianUpgrade:
                    return "the sender does not hold Field Mechanic III";
                case BatteryRecoveryRejection.AlreadyRepairedThisOutage:
                    return "the battery was already repaired this outage";
                case BatteryRecoveryRejection.BatteryPositionUnavailable:
                    return "the battery station is not built on the server";
                case BatteryRecoveryRejection.TooFarFromBattery:
                    return "the sender is out of reach of the battery";
                default:
                    // Any reason without its own text is logged by its enum name.
                    return reason.ToString();
            }
        }

        // -----------------------------------------------------------------
        // Surge Guard: when installed, it discharges once per landing state
        // into an enemy attacking the battery.
        // -----------------------------------------------------------------

        // True once the guard has spent its discharge; clients read the
        // mirrored flag.
        internal bool BatterySurgeGuardSpent =>
            NetworkRole.IsServerOrNotListening() ? _batteryShockSpent : _batteryShockSpentMirror;

        /// <summary>
        /// What a discharge does to the given enemy.
        /// </summary>
        internal static SurgeGuardOutcome ClassifySurgeGuardTarget(EnemyAI enemy)
        {
            // Order matters: a null enemy reports NotSpawned, and a dead enemy reports AlreadyDead
            // before the spawn check is made.
            if (enemy == null)
            {
                return SurgeGuardOutcome.NotSpawned;
            }

            if (enemy.isEnemyDead)
            {
                return SurgeGuardOutcome.AlreadyDead;
            }

            if (!enemy.IsSpawned)
            {
                return SurgeGuardOutcome.NotSpawned;
            }

            if (enemy.enemyType == null)
            {
                // With no enemy type neither the name nor canDie can be checked, so the enemy is
                // treated as unkillable.
                return SurgeGuardOutcome.CannotDie;
            }

            // An enemy whose name classifies as Bundy is exempt even if its type could die.
            if (BatteryAttackerEligibility.ClassifyEnemyName(SurgeGuardEnemyName(enemy)) == BatterySaboteurKind.Bundy)
            {
                return SurgeGuardOutcome.Exempt;
            }

            if (!enemy.enemyType.canDie)
            {
                return SurgeGuardOutcome.CannotDie;
            }

            return SurgeGuardOutcome.Killed;
        }

        /// <summary>
        /// Runs only on the server or offline, with the upgrade installed and an attacker given.
        /// The sync comes first so a landing change re-arms the guard before the spent flag is
        /// read.
        /// </summary>
        internal bool TryDischargeSurgeGuard(EnemyAI attacker, Vector3 socket, int required)
        {
            if (!NetworkRole.IsServerOrNotListening()
                || !SurgeGuardHost.Installed
                || attacker == null)
            {
                return false;
            }

            SyncBatteryBreakCountWithLanding();
            if (_batteryShockSpent)
            {
                return false;
            }

            // The charge is spent before classification, so an exempt, dead or unkillable target
            // still uses up this landing's discharge and the method still returns true.
            _batteryShockSpent = true;
            SurgeGuardOutcome outcome = ClassifySurgeGuardTarget(attacker);
            if (outcome == SurgeGuardOutcome.Killed)
            {
                // Only a Killed outcome kills the enemy; the other outcomes only shape the log and
                // broadcast.
                attacker.KillEnemyClientRpc(false);
            }

            // The log shows the battery one short of its requirement: required 3 prints 2/3, and
            // required 0 prints 0/0 because of the Max.
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.BatteryShock] Surge Guard discharged into {SurgeGuardEnemyName(attacker)} " +
                $"({outcome}); battery held at {Mathf.Max(0, required - 1)}/{required}.");

            BroadcastBatteryShock(attacker, socket, outcome);

            BroadcastPowerState();
            return true;
        }

        /// <summary>
        /// Name fallback: the type's name if it is not blank, then the object's name, then the word
        /// enemy.
        /// </summary>
        private static string SurgeGuardEnemyName(EnemyAI enemy)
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

        // -----------------------------------------------------------------
        // Fuel-monitor countdown cue, loaded once on first request.
        // -----------------------------------------------------------------
        internal AudioClip FuelMonitorCountdownClip => _fuelMonitorCountdownClip;

        /// <summary>
        /// The flag is set before the coroutine starts, so repeated calls start one load.
        /// FuelMonitorCountdownClip stays null until the load callback assigns it.
        /// </summary>
        internal void PrewarmFuelMonitorAudio()
        {
            if (_fuelMonitorAudioRequested)
            {
                return;
            }

            _fuelMonitorAudioRequested = true;
            StartCoroutine(LoadBatteryAudioClipFromDisk("FuelMonitorCountdown.wav",
                clip => { _fuelMonitorCountdownClip = clip; }));
        }

        // -----------------------------------------------------------------
        // The chute's reject cue, loaded once on first request.
        // -----------------------------------------------------------------
        internal AudioClip FuelChuteRejectClip => _fuelChuteRejectClip;

        internal void PrewarmFuelChuteAudio()
        {
            if (_fuelChuteAudioRequested)
            {
                return;
            }

            // Same once-only pattern as the fuel monitor cue; FuelChuteRejectClip reads null until
            // the load finishes.
            _fuelChuteAudioRequested = true;
            StartCoroutine(LoadBatteryAudioClipFromDisk("FuelChuteReject.mp3",
                clip => { _fuelChuteRejectClip = clip; }));
        }

        // -----------------------------------------------------------------
        // Item-ordered chute transfers.
        // -----------------------------------------------------------------

        internal void BroadcastChuteTransfer(GrabbableObject item, int serial,
            Vector3 destination, bool rejected, bool finish)
        {
            // The server applies the transfer locally even when the item has no spawned
            // NetworkObject; only spawned items are then sent to clients.
            if (!NetworkRole.IsServerOrNotListening() || item == null)
            {
                return;
            }

            // The server applies the transfer locally with the same values it
            // broadcasts to clients.
            _fuelChute?.ApplyItemTransfer(item, serial, destination, rejected, finish);

            NetworkObject networkObject = item.GetComponent<NetworkObject>();
            if (networkObject == null || !networkObject.IsSpawned)
            {
                return;
            }

            using FastBufferWriter writer = new FastBufferWriter(40, Allocator.Temp, -1);
            // The payload is 8 + 4 + 12 + 1 + 1 = 26 bytes, within the 40-byte buffer. The write
            // order must match the read order in OnReceiveChuteTransfer.
            ulong networkObjectId = networkObject.NetworkObjectId;
            writer.WriteValueSafe(in networkObjectId);
            writer.WriteValueSafe(in serial);
            writer.WriteValueSafe(in destination);
            writer.WriteValueSafe(in rejected);
            writer.WriteValueSafe(in finish);
            NamedMessages.SendToAll(MsgChuteTransfer, writer);
        }

        private void OnReceiveChuteTransfer(ulong sender, FastBufferReader reader)
        {
            // Ignored on the listening server, which has already applied the transfer, for
            // messages not from the server, and when fewer than the 26 payload bytes are
            // available.
            if (NetworkRole.IsListeningServer() || !NamedMessages.IsServerMessage(sender)
                || !reader.TryBeginRead(8 + 4 + 12 + 1 + 1))
            {
                return;
            }

            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out int serial);
            reader.ReadValueSafe(out Vector3 destination);
            reader.ReadValueSafe(out bool rejected);
            reader.ReadValueSafe(out bool finish);

            var manager = NetworkManager.Singleton;
            // A transfer for an object this client has not spawned is dropped silently.
            if (manager?.SpawnManager == null
                || !manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject spawned))
            {
                return;
            }

            // GetComponent can return null if the spawned object has no GrabbableObject; that
            // value is passed on as is.
            _fuelChute?.ApplyItemTransfer(spawned.GetComponent<GrabbableObject>(),
                serial, destination, rejected, finish);
        }

        internal static ShipSystemsController Instance { get; private set; }

        internal float Power => _power;

        internal BatteryFailureStageBudget FailureStages => _failureStages;

        internal float Fuel
        {
            get
            {
                // Reading Fuel first makes sure the fuel value has been set up.
                EnsureFuelInitialized();
                return _fuel;
            }
        }

        /// <summary>
        /// The server, or a client still waiting for its first fuel state, uses the configured tank
        /// size. After that a client uses the replicated capacity, raised to at least 1: a
        /// replicated 0 reads as 1.
        /// </summary>
        internal float FuelCapacity =>
            NetworkRole.IsListeningServer() || !HasReceivedFuelState
                ? ShipFuelConfig.TankSize
                : Mathf.Max(1f, _replicatedFuelCapacity);

        internal float ReservedRouteFuel => _reservedRouteFuel;

        internal bool FuelChuteOpen => _fuelChuteOpen;

        /// <summary>
        /// With systems disabled, power reads online and the outage flags below read false,
        /// whatever the internal fields hold.
        /// </summary>
        internal bool ShipPowerOnline => !SystemsEnabled || _shipPowerOnline;

        internal bool BatteryBroken => SystemsEnabled && _batteryBroken;

        internal bool EmergencyProtocolActive => SystemsEnabled && (_batteryBroken || !_shipPowerOnline);

        internal bool RestoreObjectiveActive => SystemsEnabled && _restoreObjectiveActive;

        /// <summary>
        /// Creates the controller on a persistent object kept across scene loads; Awake on the new
        /// component sets Instance.
        /// </summary>
        internal static void EnsureInstance()
        {
            if (Instance != null)
            {
                return;
            }

            GameObject host = new GameObject("MITEZOShipSystems_Controller");
            DontDestroyOnLoad(host);
            host.AddComponent<ShipSystemsController>();
        }

        private void Awake()
        {
            // A second controller destroys its own object and leaves the existing one in place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            ResetRunState(true, false);
            EnsureBatteryAudioClips();
            // These subscriptions are removed in Shutdown; leaving out either side would leave the
            // handlers attached.
            ShipPresentationScopes.ExternalTakeoverChanged += OnExternalTakeoverScopeChanged;
            ShipPresentationScopes.PrimaryTakeoverChanged += OnPrimaryTakeoverScopeChanged;
        }

        /// <summary>
        /// Tears down audio, network handlers, event subscriptions, staging and built objects, and
        /// clears the cached applied and last-received power states. Instance is cleared only if it
        /// still points to this controller.
        /// </summary>
        internal void Shutdown()
        {
            StopShipAudio();
            UnregisterNetworkHandlers();
            ShipPresentationScopes.ExternalTakeoverChanged -= OnExternalTakeoverScopeChanged;
            ShipPresentationScopes.PrimaryTakeoverChanged -= OnPrimaryTakeoverScopeChanged;
            _appliedPowerVisualOnline = null;
            _appliedEmergencyProtocolActive = null;
            _lastReceivedPowerOnline = null;
            _lastReceivedBatteryBroken = null;
            StopBatteryFailureSequences();
            SetShipAlarmAnimation(false);
            AbortFuelChuteStaging("controller shutdown");
            AbortBatteryFurnitureStaging("controller shutdown");
            AbortTurretConsoleStaging("controller shutdown");
            _batteryStation?.Destroy();
            if (_fuelChute != null)
            {
                Destroy(_fuelChute.gameObject);
            }
            _fuelChute = null;
            FuelMonitorDisplay.Shutdown();
            _batteryWarnings.Destroy();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Seven timestamps bound six steps, and the report takes the last minus the first as the
        /// total.
        /// </summary>
        internal void Tick()
        {
            long[] stamps = _tickPerfStamps;
            stamps[0] = Stopwatch.GetTimestamp();
            _firstTimeWorldWorkThisFrame = false;
            _batteryWarnings.Tick(BatteryBroken);
            stamps[1] = Stopwatch.GetTimestamp();

            // The next slow tick is scheduled from the current time, so a late frame shifts the
            // schedule rather than running catch-up ticks.
            if (Time.unscaledTime >= _nextSlowTickAt)
            {
                _nextSlowTickAt = Time.unscaledTime + SlowTickIntervalSeconds;
                RunSlowTick();
            }
            stamps[2] = Stopwatch.GetTimestamp();

            if (NetworkRole.IsListeningServer())
            {
                ServerTickFuelChute();
            }
            stamps[3] = Stopwatch.GetTimestamp();
            // Stamps 4 and 5 are preset, so when the world block below is skipped those steps
            // measure zero instead of keeping stale values.
            stamps[4] = stamps[3];
            stamps[5] = stamps[3];

            bool fuelMonitorFirstTick = false;
            // World work runs only when the ship world is ready and systems are enabled; turret
            // console staging below runs either way.
            if (_shipWorldReady && SystemsEnabled)
            {
                _batteryStation?.Tick();
                // A battery-station build step this frame counts as first-time world work, which
                // holds back the fuel monitor.
                if (_batteryStation != null && _batteryStation.BuildAdvancedThisFrame)
                {
                    _firstTimeWorldWorkThisFrame = true;
                }

                TickMonitorWallPrewarm();
                TickMonitorWallCensus();
                TickBatteryFurnitureStaging();
                stamps[4] = Stopwatch.GetTimestamp();

                TickFuelChuteStaging();
                TickFuelChutePlacement();
                stamps[5] = Stopwatch.GetTimestamp();

                // The fuel monitor starts once, in a frame with no other first-time work and with
                // a battery station that exists and is not building. The flag is passed to the
                // timing report.
                if (!_fuelMonitorStarted && CanStartFuelMonitor())
                {
                    _fuelMonitorStarted = true;
                    fuelMonitorFirstTick = true;
                }

                // Other first-time world work this frame holds the monitor
                // back until its own first build is complete.
                if (_fuelMonitorStarted
                    && (!_firstTimeWorldWorkThisFrame
                        || (FuelMonitorDisplay.Instance?.FirstBuildComplete ?? false)))
                {
                    TickFuelMonitor();
                }
            }

            TickTurretConsoleStaging();
            stamps[6] = Stopwatch.GetTimestamp();
            ReportSlowControllerTick(fuelMonitorFirstTick);
        }

        private bool CanStartFuelMonitor()
        {
            return !_firstTimeWorldWorkThisFrame
                && _batteryStation != null
                && !_batteryStation.IsBuilding;
        }

        /// <summary>
        /// Logs only when the whole tick took more than 20 ms, and at most once every 30 unscaled
        /// seconds; the throttle moves only when a report is written.
        /// </summary>
        private void ReportSlowControllerTick(bool fuelMonitorFirstTick)
        {
            long[] stamps = _tickPerfStamps;
            double totalMs = StopwatchTicksToMilliseconds(stamps[stamps.Length - 1] - stamps[0]);
            if (totalMs <= 20d || Time.unscaledTime < _nextTickPerfReportAt)
            {
                return;
            }

            _nextTickPerfReportAt = Time.unscaledTime + 30f;

            int largestStep = 0;
            double largestMs = -1d;
            StringBuilder steps = new StringBuilder(160);
            // Step i spans stamps i to i+1, so TickPerfStepNames must have one entry fewer than
            // the stamp array. The largest step is tracked while the breakdown text is built.
            for (int i = 0; i < TickPerfStepNames.Length; i++)
            {
                double stepMs = StopwatchTicksToMilliseconds(stamps[i + 1] - stamps[i]);
                if (stepMs > largestMs)
                {
                    largestMs = stepMs;
                    largestStep = i;
                }

                if (i > 0)
                {
                    steps.Append(' ');
                }

                steps.Append(TickPerfStepNames[i]).Append('=').Append(stepMs.ToString("0.00"));
            }

            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] Controller Tick {totalMs:0.00}ms: " +
                $"largest={TickPerfStepNames[largestStep]} {largestMs:0.00}ms ({steps}; " +
                $"firstTimeWorldWork={_firstTimeWorldWorkThisFrame}, fuelMonitorFirstTick={fuelMonitorFirstTick}).");
        }

        /// <summary>
        /// Converts a raw stopwatch interval to milliseconds: with a frequency of 10,000,000 ticks
        /// per second, 50,000 ticks give 5 ms.
        /// </summary>
        private static double StopwatchTicksToMilliseconds(long ticks)
        {
            return ticks * 1000d / Stopwatch.Frequency;
        }

        private static void TickFuelMonitor()
        {
            // The display is created on first use, so the first tick after start also builds it.
            FuelMonitorDisplay.EnsureInstance();
            FuelMonitorDisplay.Instance?.Tick();
        }

        /// <summary>
        /// When a takeover starts, nothing is applied here apart from the log. When it ends, a
        /// power visual deferred during the takeover is applied once.
        /// </summary>
        private void OnExternalTakeoverScopeChanged(bool active, object takeoverTexture)
        {
            if (active)
            {
                ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] External monitor takeover started; power visuals defer.");
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] External monitor takeover ended.");
            if (_powerVisualDeferred)
            {
                bool online = _deferredPowerVisualOnline;
                // The deferred flag is cleared before the visual is applied, so the stored state
                // is applied once.
                _powerVisualDeferred = false;
                ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Replaying deferred ship power visual state (online={online}).");
                ApplyShipPowerVisualState(online);
            }
        }
    }
}
