/*
 * Decides on the server how a broken ship battery can be brought back: it counts battery breaks
 * per landing, picks a usable apparatus or a spawned spare battery as the restore item, and checks
 * restore and repair requests against the outage, the requester's state, the held item and the
 * distance to the battery socket before calling RestoreBatteryPower. Break counts, the free-repair
 * flag and the one-shot surge guard all reset when the landed state changes, so code that reads
 * them calls SyncBatteryBreakCountWithLanding first. The same class also holds the controller's
 * singleton lifecycle, its state properties, loading of audio clips, relaying of fuel-chute item
 * transfers from server to clients, and the per-frame Tick, which spreads first-time world
 * building over frames and logs slow frames.
 */
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Upgrades;
using TelviVia.ShipSystems.Upgrades.SurgeGuard;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        private static bool HasApparatusOnShip()
        {
            // Uses the cached candidate list and the strict on-ship check, so an apparatus counts
            // only if it is in the ship room or elevator, inside the inner room bounds, or held by
            // a living player who is in the hangar room.
            foreach (GrabbableObject item in GetRestoreItemCandidates(forceRefresh: false))
            {
                if (item != null && IsApparatusObject(item) && EvaluateRestoreApparatus(item, shipAwayFromMoon: true) == RestoreApparatusState.Usable)
                {
                    return true;
                }
            }

            return false;
        }

        private void ClearBatteryRecoveryOutageState()
        {
            // Clears the per-outage flags so the next outage allows one more technician repair and
            // logs each rejection again. The free-repair flag is set again by
            // NoteBatteryBreakForRepairRules on the next break.
            _technicianRepairUsedThisOutage = false;
            _batteryFreeRepairThisOutage = false;
            _loggedRecoveryRejections.Clear();
        }

        private void NoteBatteryBreakForRepairRules()
        {
            // Syncing first means the first break after a landing or takeoff sees a count of zero,
            // so that break earns a free repair.
            SyncBatteryBreakCountWithLanding();
            // The first break of a landing requires no Field Mechanic III; later breaks do.
            _batteryFreeRepairThisOutage = _batteryBreaksThisRound == 0;
            // The count stops at BatteryBreaksAllowedThisRound. With a limit of 2, the count goes
            // 0, 1, 2 and then stays at 2. The free repair depends only on whether the count was 0
            // before this break.
            if (_batteryBreaksThisRound < BatteryBreaksAllowedThisRound)
            {
                _batteryBreaksThisRound++;
            }
        }

        private void SyncBatteryBreakCountWithLanding()
        {
            // Nothing resets while the landed state is unchanged. Each landing and each takeoff
            // starts a new round with zero breaks and a re-armed surge guard.
            bool landed = IsLandedOnMoon();
            if (landed == _batteryBreakCountLanded)
            {
                return;
            }

            _batteryBreakCountLanded = landed;
            _batteryBreaksThisRound = 0;
            _batteryShockSpent = false;
        }

        private void ResetBatteryBreaksThisRound()
        {
            // Unlike the sync, this resets every time. It also stores the current landed state so
            // the next sync does not reset a second time, and it clears the client-side mirror of
            // the surge-guard flag as well.
            _batteryBreaksThisRound = 0;
            _batteryBreakCountLanded = IsLandedOnMoon();
            _batteryShockSpent = false;
            _batteryShockSpentMirror = false;
        }

        private void EnsureRestoreItemAvailabilityForEmergency()
        {
            // Only the server chooses the restore item. Clients read the result through state
            // broadcasts.
            if (!IsServer())
            {
                return;
            }

            if (!IsLandedOnMoon())
            {
                // While off the moon the candidate cache is only refreshed, and the apparatus path
                // stays selected.
                GetRestoreItemCandidates(forceRefresh: true);
                _restoreUsesSpareBattery = false;
                return;
            }

            // Without a usable apparatus, a spare battery is spawned instead.
            if (HasUsableApparatusInWorld(forceRefresh: true))
            {
                _restoreUsesSpareBattery = false;
                return;
            }

            // No apparatus anywhere passed the loose check, which ignores where the item is, so
            // the emergency uses a spawned spare battery.
            _restoreUsesSpareBattery = true;
            TrySpawnSpareBatteryFallback(forceRefresh: true);
        }

        private void ServerTickRestoreItemFallback()
        {
            // This runs only while a restore objective is open on a landed ship.
            if (!_restoreObjectiveActive || !IsLandedOnMoon())
            {
                return;
            }

            // A live spare battery that was already spawned needs no further checks.
            if (_restoreUsesSpareBattery && _spareBatterySpawnedForEmergency && IsSpawnedObjectAlive(_spawnedSpareBatteryNetworkObject))
            {
                return;
            }

            // Uses real time, so checks run at most once per RestoreItemFallbackIntervalSeconds no
            // matter the time scale.
            float now = Time.realtimeSinceStartup;
            if (now < _nextRestoreItemFallbackCheckAt)
            {
                return;
            }

            _nextRestoreItemFallbackCheckAt = now + RestoreItemFallbackIntervalSeconds;

            if (_restoreUsesSpareBattery)
            {
                // Already on the spare path but with no live spawned spare, so the spawn is tried
                // again.
                TrySpawnSpareBatteryFallback(forceRefresh: false);
                return;
            }

            RestoreApparatusState fixedItemState = FindRestoreApparatusState(forceRefresh: false);
            // Once no apparatus is usable, the restore item switches to the spare battery. Nothing
            // here switches it back to the apparatus during the objective.
            if (fixedItemState != RestoreApparatusState.Usable)
            {
                SwitchRestoreItemToSpareBattery(fixedItemState);
            }
        }

        private void SwitchRestoreItemToSpareBattery(RestoreApparatusState reason)
        {
            // The flag is set before the spawn attempt, so a failed spawn is retried by the
            // periodic check. Power state is broadcast after the attempt.
            _restoreUsesSpareBattery = true;
            ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Restore item switched to spare battery: {DescribeApparatusState(reason)}.");
            TrySpawnSpareBatteryFallback(forceRefresh: true);
            BroadcastPowerState();
        }

        private static bool HasUsableApparatusInWorld(bool forceRefresh)
        {
            // Here an apparatus counts wherever it is, as long as its scene is loaded, it is
            // active and it can be grabbed or is held by a living player.
            return FindRestoreApparatusState(forceRefresh) == RestoreApparatusState.Usable;
        }

        // The strongest state found among the apparatus objects wins.
        private static RestoreApparatusState FindRestoreApparatusState(bool forceRefresh)
        {
            // A null candidate list reads as Missing. With no apparatus objects at all, the result
            // also stays Missing.
            GrabbableObject[] candidates = GetRestoreItemCandidates(forceRefresh);
            if (candidates == null)
            {
                return RestoreApparatusState.Missing;
            }

            RestoreApparatusState strongest = RestoreApparatusState.Missing;
            for (int index = 0; index < candidates.Length; index++)
            {
                GrabbableObject item = candidates[index];
                if (item == null || !IsApparatusObject(item))
                {
                    continue;
                }

                // Location is ignored here, and the first usable apparatus ends the search.
                RestoreApparatusState state = EvaluateRestoreApparatus(item, shipAwayFromMoon: false);
                if (state == RestoreApparatusState.Usable)
                {
                    return state;
                }

                // States are compared by their enum values. When no apparatus is usable, the one
                // with the highest value is reported, starting from Missing.
                if (state > strongest)
                {
                    strongest = state;
                }
            }

            return strongest;
        }

        private static RestoreApparatusState EvaluateRestoreApparatus(GrabbableObject item, bool shipAwayFromMoon)
        {
            // Checks run in a fixed order and the first failure is returned: scene loaded, then
            // not deactivated, then grabbable or held, and only then location.
            if (!IsInLoadedScene(item))
            {
                return RestoreApparatusState.SceneUnloaded;
            }

            if (item.deactivated)
            {
                return RestoreApparatusState.Deactivated;
            }

            // The holder counts only while isHeld is true. An item that cannot be grabbed still
            // passes if a living player is holding it.
            PlayerControllerB holderForUsability = item.isHeld ? item.playerHeldBy : null;
            bool heldByLivingPlayer = IsLivingPlayer(holderForUsability);

            if (!item.grabbable && !heldByLivingPlayer)
            {
                return RestoreApparatusState.NotGrabbable;
            }

            if (!shipAwayFromMoon)
            {
                return RestoreApparatusState.Usable;
            }

            // Any one of the four tests places the item on the ship. An apparatus lying on the
            // ground outside the ship, held by no one, gives LeftOffShip.
            bool insideShipRoom = item.isInShipRoom
                || item.isInElevator
                || heldByLivingPlayer && holderForUsability.isInHangarShipRoom
                || IsInsideShipInnerRoom(item.transform.position);

            return insideShipRoom ? RestoreApparatusState.Usable : RestoreApparatusState.LeftOffShip;
        }

        private static bool IsInsideShipInnerRoom(Vector3 position)
        {
            // A missing StartOfRound or missing room bounds reads as outside. The test uses the
            // axis-aligned world bounds of the inner room object.
            StartOfRound startOfRound = StartOfRound.Instance;
            return startOfRound != null
                && startOfRound.shipInnerRoomBounds != null
                && startOfRound.shipInnerRoomBounds.bounds.Contains(position);
        }

        private static bool IsLivingPlayer(PlayerControllerB player)
        {
            // A living player is one that is player-controlled and not dead. Null counts as not
            // living.
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        private static string DescribeApparatusState(RestoreApparatusState state)
        {
            // LeftOffShip, Missing and Usable all fall through to the default text.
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

        internal bool TryGetHeldRestoreItem(PlayerControllerB player, out GrabbableObject restoreItem)
        {
            // Only the server-side held object and then the selected slot are checked. Restore
            // items in other slots are ignored here, unlike in IsCarryingRestoreItem.
            restoreItem = null;

            if (player == null)
            {
                return false;
            }

            GrabbableObject currentlyHeldObject = player.currentlyHeldObjectServer;
            if (IsRestoreItem(currentlyHeldObject))
            {
                restoreItem = currentlyHeldObject;
                return true;
            }

            GrabbableObject selectedSlotItem = GetSelectedSlotItem(player);
            if (IsRestoreItem(selectedSlotItem))
            {
                restoreItem = selectedSlotItem;
                return true;
            }

            return false;
        }

        internal BatterySocketHeldItem GetHeldSocketItem(PlayerControllerB player)
        {
            if (!TryGetHeldRestoreItem(player, out GrabbableObject item))
            {
                return BatterySocketHeldItem.None;
            }

            // The item already passed IsRestoreItem, so anything that is not a registered spare
            // battery is an apparatus.
            return SpareBatteryItemRegistry.IsSpareBatteryObject(item)
                ? BatterySocketHeldItem.Spare
                : BatterySocketHeldItem.Apparatus;
        }

        private bool IsCarryingRestoreItem(PlayerControllerB player)
        {
            // This is wider than the held check: a restore item in any inventory slot counts.
            if (TryGetHeldRestoreItem(player, out _))
            {
                return true;
            }

            GrabbableObject[] slots = player != null ? player.ItemSlots : null;
            if (slots == null)
            {
                return false;
            }

            for (int index = 0; index < slots.Length; index++)
            {
                if (IsRestoreItem(slots[index]))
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

            return SpareBatteryItemRegistry.IsSpareBatteryObject(item) || IsApparatusObject(item);
        }

        private static GrabbableObject GetSelectedSlotItem(PlayerControllerB player)
        {
            // Expects a non-null player, which TryGetHeldRestoreItem checks before calling this.
            GrabbableObject[] slots = player.ItemSlots;
            if (slots == null || slots.Length == 0)
            {
                return null;
            }

            // Clamping keeps a bad slot index in range. With 4 slots, a currentItemSlot of 7 reads
            // slot 3 and -1 reads slot 0.
            int index = Mathf.Clamp(player.currentItemSlot, 0, slots.Length - 1);
            return slots[index];
        }

        private void ServerHandleBatteryRestoreRequest(ulong senderClientId, PlayerControllerB player)
        {
            // Requests are handled only on the server and only while ship systems are enabled.
            // Otherwise they are dropped silently.
            if (!IsServer() || !SystemsEnabled)
            {
                return;
            }

            BatteryRecoveryRejection rejection = EvaluateBatteryRestoreRequest(player, out GrabbableObject restoreItem);
            if (rejection != BatteryRecoveryRejection.None)
            {
                LogRecoveryRejectionOnce(senderClientId, technician: false, rejection);
                return;
            }

            // The item's kind is read before the item is consumed and is then passed to
            // RestoreBatteryPower as the usedApparatus flag.
            bool apparatus = IsApparatusObject(restoreItem);
            ConsumeRestoreItem(player, restoreItem);
            RestoreBatteryPower(apparatus, player);
        }

        private BatteryRecoveryRejection EvaluateBatteryRestoreRequest(PlayerControllerB player, out GrabbableObject restoreItem)
        {
            restoreItem = null;

            // A restore is accepted if the battery is broken or ship power is offline. It is
            // rejected only when both are healthy.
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

            if (!TryGetHeldRestoreItem(player, out GrabbableObject item))
            {
                return BatteryRecoveryRejection.NoRestoreItemInHand;
            }

            if (!TryGetBatterySocketPosition(out Vector3 socket))
            {
                return BatteryRecoveryRejection.BatteryPositionUnavailable;
            }

            // The check is strictly greater than. With a reach of 3 meters, a player 3.2 meters
            // from the socket is rejected and one at exactly 3 meters is accepted.
            if (Vector3.Distance(player.transform.position, socket) > BatteryRecoveryReachMeters)
            {
                return BatteryRecoveryRejection.TooFarFromBattery;
            }

            // The item is returned only on success, so callers receive null whenever the request
            // is rejected.
            restoreItem = item;
            return BatteryRecoveryRejection.None;
        }

        private void ServerHandleTechnicianRepairRequest(ulong senderClientId, PlayerControllerB player)
        {
            if (!IsServer() || !SystemsEnabled)
            {
                return;
            }

            // No item is consumed on this path. Passing the checks is enough to restore power.
            BatteryRecoveryRejection rejection = EvaluateTechnicianRepairRequest(player);
            if (rejection != BatteryRecoveryRejection.None)
            {
                LogRecoveryRejectionOnce(senderClientId, technician: true, rejection);
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo(_batteryFreeRepairThisOutage
                ? $"[MITEZOShipSystems] First-break repair from client {senderClientId} restores ship power at the socket."
                : $"[MITEZOShipSystems] Field Mechanic repair from client {senderClientId} restores ship power at the socket.");
            // The repair restores power with usedApparatus false, the same path a spare
            // battery takes.
            RestoreBatteryPower(usedApparatus: false, player);
            // Set after the restore, so a second repair request in the same outage is rejected as
            // AlreadyRepairedThisOutage until ClearBatteryRecoveryOutageState runs.
            _technicianRepairUsedThisOutage = true;
        }

        private BatteryRecoveryRejection EvaluateTechnicianRepairRequest(PlayerControllerB player)
        {
            // Unlike an item restore, a repair needs an actual broken battery. Power that is only
            // offline is not enough.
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

            // The first break of a landing lets any living player repair. Later breaks need the
            // player's upgrade as reported by TechnicianUpgradeBridge.
            bool certified = _batteryFreeRepairThisOutage
                || TechnicianUpgradeBridge.CanRepairBatteries(player);
            if (!certified)
            {
                return BatteryRecoveryRejection.NoTechnicianUpgrade;
            }

            // Certification is checked first, so a player without the upgrade gets
            // NoTechnicianUpgrade even after someone else has already repaired this outage.
            if (_technicianRepairUsedThisOutage)
            {
                return BatteryRecoveryRejection.AlreadyRepairedThisOutage;
            }

            if (!TryGetBatterySocketPosition(out Vector3 socket))
            {
                return BatteryRecoveryRejection.BatteryPositionUnavailable;
            }

            if (Vector3.Distance(player.transform.position, socket) > BatteryRecoveryReachMeters)
            {
                return BatteryRecoveryRejection.TooFarFromBattery;
            }

            return BatteryRecoveryRejection.None;
        }

        private void LogRecoveryRejectionOnce(ulong senderClientId, bool technician, BatteryRecoveryRejection reason)
        {
            // Add returns false when this sender, request kind and reason were already logged, so
            // repeated requests log once per outage.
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
                    // Reasons without their own text, such as None, are logged by their enum name.
                    return reason.ToString();
            }
        }

        /// <summary>
        /// The server reads its own flag. Clients read the mirrored copy, which only
        /// ResetBatteryBreaksThisRound clears in this file.
        /// </summary>
        internal bool BatterySurgeGuardSpent => IsServerRuntime() ? _batteryShockSpent : _batteryShockSpentMirror;

        /// <summary>
        /// The order decides the outcome: null, then dead, then not spawned, then a missing type,
        /// then the name check. An enemy whose name classifies as Bundy is Exempt even if its type
        /// can die.
        /// </summary>
        internal static SurgeGuardOutcome ClassifySurgeGuardTarget(EnemyAI enemy)
        {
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
                return SurgeGuardOutcome.CannotDie;
            }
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

        internal bool TryDischargeSurgeGuard(EnemyAI attacker, Vector3 socket, int required)
        {
            // The discharge needs the server runtime, an installed surge guard and an attacker.
            // Otherwise it reports that nothing happened.
            if (!IsServerRuntime() || !SurgeGuardHost.Installed || attacker == null)
            {
                return false;
            }

            // Syncing first re-arms the guard after a landing or takeoff, giving one discharge per
            // round.
            SyncBatteryBreakCountWithLanding();
            if (_batteryShockSpent)
            {
                return false;
            }

            // The guard is spent before the target is classified, so a discharge into an exempt or
            // undying enemy still uses it up.
            _batteryShockSpent = true;
            SurgeGuardOutcome outcome = ClassifySurgeGuardTarget(attacker);
            if (outcome == SurgeGuardOutcome.Killed)
            {
                // Only the Killed outcome kills the enemy. The method still returns true for the
                // other outcomes because the discharge happened.
                attacker.KillEnemyClientRpc(false);
            }

            // The battery is logged as one short of full. With required 3 this reads 2/3, and
            // Mathf.Max keeps a required of 0 at 0/0.
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.BatteryShock] Surge Guard discharged into {SurgeGuardEnemyName(attacker)} ({outcome}); battery held at {Mathf.Max(0, required - 1)}/{required}.");

            BroadcastBatteryShock(attacker, socket, outcome);
            BroadcastPowerState();
            return true;
        }

        private static string SurgeGuardEnemyName(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return "enemy";
            }

            // The type's name is used if it is not blank. Otherwise the GameObject's name is used,
            // and then the literal "enemy".
            if (enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName))
            {
                return enemy.enemyType.enemyName!;
            }

            return enemy.name ?? "enemy";
        }

        /// <summary>
        /// Set by Awake on the surviving controller and cleared by Shutdown only when it still
        /// points at that controller.
        /// </summary>
        internal static ShipSystemsController Instance
        {
            get;
            private set;
        }

        internal float Power => _power;

        internal BatteryFailureStageBudget FailureStages => _failureStages;

        internal float Fuel
        {
            get
            {
                // Reading fuel initializes it first, so callers never see the value from before
                // initialization.
                EnsureFuelInitialized();
                return _fuel;
            }
        }

        internal float PowerCapacity => GetPowerCapacity();

        internal float FuelCapacity
        {
            get
            {
                // The server, and any client that has not received fuel state yet, report the
                // configured tank size.
                if (IsServer() || !HasReceivedFuelState)
                {
                    return ShipFuelConfig.TankSize;
                }

                // A client that has received fuel state reports the replicated capacity with a
                // floor of 1, so a replicated 0 reads as 1.
                return Mathf.Max(1f, _replicatedFuelCapacity);
            }
        }

        internal float ReservedRouteFuel => _reservedRouteFuel;

        internal bool FuelChuteOpen => _fuelChuteOpen;

        /// <summary>
        /// With systems disabled, these properties report healthy power, no broken battery, no
        /// emergency and no restore objective.
        /// </summary>
        internal bool ShipPowerOnline => !SystemsEnabled || _shipPowerOnline;

        internal bool BatteryBroken => SystemsEnabled && _batteryBroken;

        internal bool EmergencyProtocolActive => SystemsEnabled && (_batteryBroken || !_shipPowerOnline);

        internal bool RestoreObjectiveActive => SystemsEnabled && _restoreObjectiveActive;

        internal AudioClip FuelMonitorCountdownClip => _fuelMonitorCountdownClip;

        internal void PrewarmFuelMonitorAudio()
        {
            // The flag is set before the load starts, so repeated calls never start a second load.
            // The clip property stays null until the coroutine's callback stores the clip.
            if (_fuelMonitorAudioRequested)
            {
                return;
            }

            _fuelMonitorAudioRequested = true;
            StartCoroutine(LoadBatteryAudioClipFromDisk("FuelMonitorCountdown.wav", clip =>
            {
                _fuelMonitorCountdownClip = clip;
            }));
        }

        internal AudioClip FuelChuteRejectClip => _fuelChuteRejectClip;

        internal void PrewarmFuelChuteAudio()
        {
            if (_fuelChuteAudioRequested)
            {
                return;
            }

            // Same pattern as the monitor clip: one request per controller, and the clip stays
            // null until it has loaded.
            _fuelChuteAudioRequested = true;
            StartCoroutine(LoadBatteryAudioClipFromDisk("FuelChuteReject.mp3", clip =>
            {
                _fuelChuteRejectClip = clip;
            }));
        }

        internal void BroadcastChuteTransfer(GrabbableObject item, int serial, Vector3 destination, bool rejected, bool finish)
        {
            // Only the server broadcasts. It applies the transfer to its own chute before checking
            // whether the item can be sent over the network.
            if (!IsServerRuntime() || item == null)
            {
                return;
            }

            _fuelChute?.ApplyItemTransfer(item, serial, destination, rejected, finish);

            NetworkObject itemNetwork = item.GetComponent<NetworkObject>();
            // An item without a spawned NetworkObject has no id that clients can resolve, so it
            // moves only on the server.
            if (itemNetwork == null || !itemNetwork.IsSpawned)
            {
                return;
            }

            using FastBufferWriter writer = new FastBufferWriter(40, Allocator.Temp);
            // The payload is an 8-byte id, a 4-byte serial, a 12-byte position and two 1-byte
            // flags, 26 bytes in all, which fits the 40-byte buffer. The receiver must read in
            // this same order.
            ulong networkObjectId = itemNetwork.NetworkObjectId;
            writer.WriteValueSafe(ref networkObjectId);
            writer.WriteValueSafe(ref serial);
            writer.WriteValueSafe(ref destination);
            writer.WriteValueSafe(ref rejected);
            writer.WriteValueSafe(ref finish);
            SendToAll(MsgChuteTransfer, writer);
        }

        private void OnReceiveChuteTransfer(ulong sender, FastBufferReader reader)
        {
            // Clients accept only messages from the server, and only if at least the 26-byte
            // payload is readable. The server ignores its own broadcast.
            if (IsServer() || !IsServerMessage(sender) || !reader.TryBeginRead(
                FastBufferWriter.GetWriteSize<ulong>()
                + FastBufferWriter.GetWriteSize<int>()
                + FastBufferWriter.GetWriteSize<Vector3>()
                + FastBufferWriter.GetWriteSize<bool>()
                + FastBufferWriter.GetWriteSize<bool>()))
            {
                return;
            }

            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out int serial);
            reader.ReadValueSafe(out Vector3 destination);
            reader.ReadValueSafe(out bool rejected);
            reader.ReadValueSafe(out bool finish);

            NetworkManager networkManager = NetworkManager.Singleton;
            // An id that no longer maps to a spawned object, for example after a despawn, drops
            // the message.
            if (networkManager?.SpawnManager == null
                || !networkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject itemNetwork))
            {
                return;
            }

            // GetComponent may return null here and is passed as is. ApplyItemTransfer receives
            // whatever the lookup found.
            _fuelChute?.ApplyItemTransfer(itemNetwork.GetComponent<GrabbableObject>(), serial, destination, rejected, finish);
        }

        internal static void EnsureInstance()
        {
            if (Instance != null)
            {
                return;
            }

            // The host object survives scene loads. AddComponent runs Awake immediately, which
            // sets Instance.
            GameObject host = new GameObject("MITEZOShipSystems_Controller");
            DontDestroyOnLoad(host);
            host.AddComponent<ShipSystemsController>();
        }

        private void Awake()
        {
            // A second controller destroys its own GameObject and keeps the existing Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Starts with full power and without handing control back to vanilla behaviour. The
            // scope event handlers subscribed here are removed in Shutdown.
            ResetRunState(fullPower: true, handBackToVanilla: false);
            EnsureBatteryAudioClips();
            ShipPresentationScopes.ExternalTakeoverChanged += OnExternalTakeoverScopeChanged;
            ShipPresentationScopes.PrimaryTakeoverChanged += OnPrimaryTakeoverScopeChanged;
        }

        internal void Shutdown()
        {
            StopShipAudio();
            UnregisterNetworkHandlers();
            ShipPresentationScopes.ExternalTakeoverChanged -= OnExternalTakeoverScopeChanged;
            ShipPresentationScopes.PrimaryTakeoverChanged -= OnPrimaryTakeoverScopeChanged;
            // Clearing the nullable caches leaves no last-applied or last-received power value
            // remembered after shutdown.
            _appliedPowerVisualOnline = null;
            _appliedEmergencyProtocolActive = null;
            _lastReceivedPowerOnline = null;
            _lastReceivedBatteryBroken = null;
            StopBatteryFailureSequences();
            SetShipAlarmAnimation(false);
            AbortFuelChuteStaging("controller shutdown");
            AbortBatteryFurnitureStaging("controller shutdown");
            AbortTurretConsoleStaging("controller shutdown");

            // Staging is aborted first. Then the station, the chute object, the monitor and the
            // warnings are torn down, and Instance is cleared last.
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

        internal void Tick()
        {
            var stamps = _tickPerfStamps;
            // Slots 0 to 6 mark the edges of each timed section. The per-frame first-time-work
            // flag starts false and may be set by the station build below.
            stamps[0] = Stopwatch.GetTimestamp();
            _firstTimeWorldWorkThisFrame = false;

            _batteryWarnings.Tick(BatteryBroken);
            stamps[1] = Stopwatch.GetTimestamp();

            // Uses unscaled time, so the slow tick keeps its real-time interval even when the
            // game's time scale changes.
            if (Time.unscaledTime >= _nextSlowTickAt)
            {
                _nextSlowTickAt = Time.unscaledTime + SlowTickIntervalSeconds;
                RunSlowTick();
            }
            stamps[2] = Stopwatch.GetTimestamp();

            if (IsServer())
            {
                ServerTickFuelChute();
            }
            stamps[3] = Stopwatch.GetTimestamp();

            // Presetting slots 4 and 5 makes the staging sections measure zero on frames where the
            // world is not ready or systems are off.
            stamps[4] = stamps[3];
            stamps[5] = stamps[3];
            bool fuelMonitorFirstTick = false;
            if (_shipWorldReady && SystemsEnabled)
            {
                _batteryStation?.Tick();
                // A frame that advanced the station build spends its first-time-build burst on that work.
                if (_batteryStation != null && _batteryStation.BuildAdvancedThisFrame)
                {
                    _firstTimeWorldWorkThisFrame = true;
                }
                // Wall prewarm, census and furniture staging are all timed together under slot 4.
                TickMonitorWallPrewarm();
                TickMonitorWallCensus();
                TickBatteryFurnitureStaging();
                stamps[4] = Stopwatch.GetTimestamp();
                TickFuelChuteStaging();
                stamps[5] = Stopwatch.GetTimestamp();

                if (!_fuelMonitorStarted)
                {
                    if (CanStartFuelMonitor())
                    {
                        // The first monitor tick is flagged so the slow-frame report can show when
                        // the monitor's first build caused the cost.
                        _fuelMonitorStarted = true;
                        fuelMonitorFirstTick = true;
                        TickFuelMonitor();
                    }
                }
                else if (!_firstTimeWorldWorkThisFrame || (FuelMonitorDisplay.Instance?.FirstBuildComplete ?? false))
                {
                    // Until its first build completes, the monitor waits for a frame without other first-time world work.
                    TickFuelMonitor();
                }
            }

            // Turret console staging runs every frame, whether or not the world is ready.
            TickTurretConsoleStaging();
            stamps[6] = Stopwatch.GetTimestamp();
            ReportSlowControllerTick(fuelMonitorFirstTick);
        }

        // The monitor starts only on a frame without other first-time world work,
        // once the battery station exists and is not building.
        private bool CanStartFuelMonitor()
        {
            // Being built, being absent, or another first-time build this frame each hold the
            // start back a frame.
            return !_firstTimeWorldWorkThisFrame
                && _batteryStation != null
                && !_batteryStation.IsBuilding;
        }

        private void ReportSlowControllerTick(bool fuelMonitorFirstTick)
        {
            var stamps = _tickPerfStamps;
            // The total runs from the first stamp to the last. Reports need the total over
            // TickPerfReportMilliseconds and are limited to one per TickPerfReportIntervalSeconds.
            double totalMs = StopwatchTicksToMilliseconds(stamps[^1] - stamps[0]);
            if (totalMs <= TickPerfReportMilliseconds || Time.unscaledTime < _nextTickPerfReportAt)
            {
                return;
            }

            _nextTickPerfReportAt = Time.unscaledTime + TickPerfReportIntervalSeconds;
            int largest = 0;
            double largestMs = -1d;
            var breakdown = new StringBuilder(160);
            // Step n covers stamps n to n+1, so the stamp array must have one more entry than
            // there are step names. If step 2 takes 9.5 ms of a 12 ms tick, the log shows that
            // step's name as largest with 9.50 ms.
            for (int step = 0; step < TickPerfStepNames.Length; step++)
            {
                double stepMs = StopwatchTicksToMilliseconds(stamps[step + 1] - stamps[step]);
                if (stepMs > largestMs)
                {
                    largestMs = stepMs;
                    largest = step;
                }

                if (step > 0)
                {
                    breakdown.Append(' ');
                }
                breakdown.Append(TickPerfStepNames[step]).Append('=').Append(stepMs.ToString("0.00"));
            }

            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] Controller Tick {totalMs:0.00}ms: " +
                $"largest={TickPerfStepNames[largest]} {largestMs:0.00}ms ({breakdown}; " +
                $"firstTimeWorldWork={_firstTimeWorldWorkThisFrame}, fuelMonitorFirstTick={fuelMonitorFirstTick}).");
        }

        private static double StopwatchTicksToMilliseconds(long ticks)
        {
            // Converts raw Stopwatch ticks to milliseconds. At a frequency of 10,000,000, 25,000
            // ticks come to 2.5 ms.
            return ticks * 1000d / Stopwatch.Frequency;
        }

        private static void TickFuelMonitor()
        {
            // Creates the display on first use and then ticks it. The null check covers an
            // instance that does not exist after the create call.
            FuelMonitorDisplay.EnsureInstance();
            FuelMonitorDisplay.Instance?.Tick();
        }

        private void OnExternalTakeoverScopeChanged(bool active, object takeoverTexture)
        {
            // The start of a takeover is only logged. Power visuals record their deferred state
            // elsewhere while it lasts.
            if (active)
            {
                ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] External monitor takeover started; power visuals defer.");
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] External monitor takeover ended.");

            // Replay the power visual state deferred during the takeover.
            if (_powerVisualDeferred)
            {
                // The deferred flag is cleared before the state is applied, so the replay happens
                // once per takeover.
                bool deferred = _deferredPowerVisualOnline;
                _powerVisualDeferred = false;
                ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Replaying deferred ship power visual state (online={deferred}).");
                ApplyShipPowerVisualState(deferred);
            }
        }

        private void OnPrimaryTakeoverScopeChanged(bool active)
        {
            // Replay the deferred primary map-screen power state once the takeover ends.
            if (active || !_primaryMapScreenPowerDeferred)
            {
                return;
            }

            // Runs only when the takeover has ended and a primary map-screen power change was
            // deferred. The flag is cleared before the replay so it happens once.
            bool deferred = _deferredPrimaryMapScreenPowerOnline;
            _primaryMapScreenPowerDeferred = false;
            ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Replaying deferred primary map-screen power state (online={deferred}).");
            ApplyPrimaryMapScreenPower(StartOfRound.Instance, deferred);
        }
    }
}
