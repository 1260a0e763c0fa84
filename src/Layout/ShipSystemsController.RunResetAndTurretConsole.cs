/*
 * Handles three jobs for the ship systems controller: taking a docked restore item out of a
 * player's hotbar, putting ship power back to healthy when a run ends, and spawning and placing
 * the turret console on the host. The host consumes restore items through ConsumeRestoreItem,
 * which either destroys the slot itself or tells the holding client, and that client applies the
 * change in ApplyRestoreItemConsumedLocal. OnShipHasLeft, OnEndOfGame and OnCrewFired all lead
 * into ClearBatteryOutage, and the host then broadcasts the new power state. The turret console is
 * set up by a staged sequence that TickTurretConsoleStaging either probes for on a timer or
 * advances by one stage per frame, using the shared _turretConsole* fields.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using TelviVia.ShipSystems.Upgrades.FuelEfficiency;
using ZENRIRIXCore.Modules;

namespace TelviVia.ShipSystems.Layout;

internal sealed partial class ShipSystemsController : MonoBehaviour
{
	/// <summary>
	/// The totals and maxima arrays below are sized from this list, so an index here matches the
	/// same index there.
	/// </summary>
	private static readonly string[] SlowTickPerfStepNames = { "EnsureNetworkHandlers", "TrackShipPhaseReset", "ServerMaintenance", "IsShipWorldReady", "EnsureWorldSystems" };
	private static readonly string[] TickPerfStepNames = { "BatteryWarnings", "RunSlowTick", "ServerTickFuelChute", "BatteryStation", "FuelChuteStage", "FuelMonitor" };
	/// <summary>
	/// Shared by every controller instance; with an expiry of negative infinity, any time
	/// comparison sees the cached scan as expired from the start.
	/// </summary>
	private static GrabbableObject[] _outageItemScan = Array.Empty<GrabbableObject>();
	private static float _outageItemScanExpiresAt = float.NegativeInfinity;

	/// <summary>
	/// One receipt per FuelChuteStage member, in the same order; _fuelStageMilliseconds is sized
	/// from this array.
	/// </summary>
	private static readonly string[] FuelChuteStageReceipts = {
		"MITEZOShipSystems.FuelStage.PrefabReady",
		"MITEZOShipSystems.FuelStage.FindAndPrepare",
		"MITEZOShipSystems.FuelStage.VanillaSpawnUnlockable",
		"MITEZOShipSystems.FuelStage.Instantiate",
		"MITEZOShipSystems.FuelStage.ConfigurePlacement",
	};

	/// <summary>
	/// Keyed by player id; ResetRunState clears it.
	/// </summary>
	private readonly Dictionary<ulong, float> _lastPlayerBatteryHit = new Dictionary<ulong, float>();
	private int _batteryFurnitureStageLastFrame = -1;
	private readonly BatteryNoiseCooldown _batteryNoiseCooldown = new BatteryNoiseCooldown();
	private readonly BatteryNoiseCooldown _batteryVoiceSendCooldown = new BatteryNoiseCooldown();
	private readonly BatteryDoorNoiseWatch _batteryDoorNoiseWatch = new BatteryDoorNoiseWatch();
	private readonly BatteryNoiseSenderThrottle _batteryNoiseSenderThrottle = new BatteryNoiseSenderThrottle();
	private readonly List<BatteryNoiseListener> _batteryNoiseListeners = new List<BatteryNoiseListener>(64);
	private readonly List<EnemyAI> _batteryNoiseEnemies = new List<EnemyAI>(64);
	private readonly HashSet<(ulong SenderId, bool Technician, BatteryRecoveryRejection Reason)> _loggedRecoveryRejections = new HashSet<(ulong, bool, BatteryRecoveryRejection)>();
	private bool _lastInShipPhase = true;

	private readonly double[] _slowTickPerfStepTotals = new double[SlowTickPerfStepNames.Length];
	private readonly double[] _slowTickPerfStepMaxima = new double[SlowTickPerfStepNames.Length];
	private float _slowTickPerfWindowStartedAt = -1f;
	private readonly long[] _tickPerfStamps = new long[TickPerfStepNames.Length + 1];

	private string _reservedFuelRouteKey = "";
	private string _currentFuelConstellationKey = "";
	private int _pendingRouteFuelRouteIndex = -1;
	private int _pendingRouteFuelPreviousLevelIndex = -1;
	private string _pendingRouteFuelRouteKey = "";

	private bool _shipPowerOnline = true;

	private readonly List<MeshRenderer> _shipScreenRenderers = new List<MeshRenderer>();
	private readonly List<Material[]> _shipScreenOriginalMaterials = new List<Material[]>();
	private readonly List<Material[]> _shipScreenBlackMaterials = new List<Material[]>();
	private MeshRenderer[] _monitorWallRenderers = Array.Empty<MeshRenderer>();
	private readonly BatteryFailureStageBudget _failureStages = new BatteryFailureStageBudget();
	private readonly BatteryWarningDisplay _batteryWarnings = new BatteryWarningDisplay();

	private int _fuelStageLastFrame = -1;
	private readonly double[] _fuelStageMilliseconds = new double[FuelChuteStageReceipts.Length];
	private readonly List<ulong> _batteryTargetIds = new List<ulong>(64);
	/// <summary>
	/// RunTurretConsoleStage stores Time.frameCount here, and TickTurretConsoleStaging compares
	/// against it to run at most one stage per frame; -1 never equals a real frame count.
	/// </summary>
	private int _turretConsoleStageLastFrame = -1;

	private enum BatteryFurnitureStage
	{
		FindAndPrepare,
		VanillaSpawnUnlockable,
		Configure
	}

	internal enum BatteryRecoveryRejection { None = 0, NoOutage = 1, BatteryNotBroken = 2, UnknownSender = 3, SenderNotAlive = 4, NoRestoreItemInHand = 5, NoTechnicianUpgrade = 6, AlreadyRepairedThisOutage = 7, BatteryPositionUnavailable = 8, TooFarFromBattery = 9 }

	private enum CrewLossReason
	{
		AllPlayersDead,
		CrewFired
	}

	private enum FuelChuteStage
	{
		PrefabReady,
		FindAndPrepare,
		VanillaSpawnUnlockable,
		Instantiate,
		ConfigurePlacement
	}

	internal enum RestoreApparatusState { Missing, SceneUnloaded, Deactivated, NotGrabbable, LeftOffShip, Usable }

	internal enum SurgeGuardOutcome : byte
	{
		Killed,
		CannotDie,
		AlreadyDead,
		NotSpawned,
		Exempt
	}

	private enum TurretConsoleStage
	{
		FindAndPrepare,
		VanillaSpawnUnlockable,
		Configure
	}

	/// <summary>
	/// Returns true once the item has been removed by any path, and false on null input or a thrown
	/// exception, which DespawnEverySpareBattery uses to leave the item out of its count.
	/// </summary>
	private bool ConsumeRestoreItem(PlayerControllerB player, GrabbableObject item)
	{
		if (player == null || item == null)
		{
			return false;
		}

		try
		{
			// An item held outside every hotbar slot has no slot to clear, so it is despawned
			// directly and still counts as consumed.
			int slot = FindItemSlot(player, item);
			if (slot < 0)
			{
				DespawnUnslottedRestoreItem(item);
				return true;
			}

			GameNetworkManager networkManager = GameNetworkManager.Instance;
			// The host's own player can destroy the slot and sync it in one call, then refresh its
			// HUD tips.
			if (networkManager != null && player == networkManager.localPlayerController)
			{
				player.DestroyItemInSlotAndSync(slot);
				RefreshControlTips(player);
				return true;
			}

			// For a remote holder, the slot and network id go to that client, which only clears
			// the slot if it still holds the same item; the client RPC clears the slot on the
			// other peers.
			SendRestoreItemConsumed(player.actualClientId, slot, item.NetworkObjectId);
			player.DestroyItemInSlotClientRpc(slot);
			return true;
		}
		catch (Exception exception)
		{
			ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] Could not consume the docked restore item: " + exception.Message);
			return false;
		}
	}

	/// <summary>
	/// Client side of ConsumeRestoreItem; the HUD tips are refreshed even when the slot no longer
	/// matches.
	/// </summary>
	private void ApplyRestoreItemConsumedLocal(int slot, ulong networkObjectId)
	{
		GameNetworkManager networkManager = GameNetworkManager.Instance;
		PlayerControllerB player = networkManager != null ? networkManager.localPlayerController : null;
		if (player == null)
		{
			return;
		}

		GrabbableObject[] itemSlots = player.ItemSlots;
		// Guards against a slot index that is out of range, or a slot that now holds a different
		// item.
		if (itemSlots != null && slot >= 0 && slot < itemSlots.Length && IsConsumedRestoreItem(itemSlots[slot], networkObjectId))
		{
			try
			{
				player.DestroyItemInSlot(slot);
			}
			catch (Exception exception)
			{
				ShipSystemsBootstrap.Log.LogWarning(string.Format("[MITEZOShipSystems] Could not clear the docked restore item from slot {0}: {1}", slot, exception.Message));
			}
		}

		RefreshControlTips(player);
	}

	private static bool IsConsumedRestoreItem(GrabbableObject item, ulong networkObjectId)
	{
		// A true reference null means an empty slot, which is not the consumed item.
		if (item is null)
		{
			return false;
		}

		// Unity overloads the null check for destroyed objects, so a destroyed item counts as consumed.
		return item == null || item.NetworkObjectId == networkObjectId;
	}

	/// <summary>
	/// Checks the selected slot first, then scans every slot; returns -1 when the player has no
	/// slot array or no slot holds the item.
	/// </summary>
	private static int FindItemSlot(PlayerControllerB player, GrabbableObject item)
	{
		GrabbableObject[] itemSlots = player.ItemSlots;
		if (itemSlots == null)
		{
			return -1;
		}

		int currentItemSlot = player.currentItemSlot;
		if (currentItemSlot >= 0 && currentItemSlot < itemSlots.Length && itemSlots[currentItemSlot] == item)
		{
			return currentItemSlot;
		}

		for (int index = 0; index < itemSlots.Length; index++)
		{
			if (itemSlots[index] == item)
			{
				return index;
			}
		}

		return -1;
	}

	/// <summary>
	/// A spawned network object is despawned and destroyed on all peers; any other object is only
	/// destroyed locally.
	/// </summary>
	private static void DespawnUnslottedRestoreItem(GrabbableObject item)
	{
		ModuleDiagnostics.WarnOnce("shipsystems.battery.restoreItemNotSlotted", "[MITEZOShipSystems] A docked restore item was in no hotbar slot of its holder; the host despawned it directly.");
		NetworkObject networkObject = item.NetworkObject;
		if (networkObject != null && networkObject.IsSpawned)
		{
			networkObject.Despawn(destroy: true);
		}
		else if (item.gameObject != null)
		{
			UnityEngine.Object.Destroy(item.gameObject);
		}
	}

	/// <summary>
	/// Called after a slot changes: shows the held item's control tips, or clears the tips when the
	/// hands are empty.
	/// </summary>
	private static void RefreshControlTips(PlayerControllerB player)
	{
		HUDManager hud = HUDManager.Instance;
		if (hud == null)
		{
			return;
		}

		GrabbableObject heldItem = player.currentlyHeldObjectServer;
		if (player.isHoldingObject && heldItem != null)
		{
			heldItem.SetControlTipsForItem();
		}
		else
		{
			hud.ClearControlTips();
		}
	}

	/// <summary>
	/// Resets the sabotage director only when landed goes from true to false; for example, true
	/// last tick and false now triggers one reset, and the next tick sees false to false and does
	/// nothing.
	/// </summary>
	private void ServerTickBatteryTargetLifecycle()
	{
		bool landed = IsLandedOnMoon();
		SyncBatteryBreakCountWithLanding();
		if (_batteryTargetsLandedLastTick && !landed)
		{
			BatterySabotageDirector.OnRoundReset(true);
		}

		_batteryTargetsLandedLastTick = landed;
	}

	/// <summary>
	/// Runs on every peer: belt bag cleanup and the local outage reset happen everywhere, while
	/// despawning and broadcasting are host-only.
	/// </summary>
	internal void OnShipHasLeft()
	{
		bool isServer = IsServer();
		GrabbableObject[] itemScan = GetRestoreItemCandidates(true);
		RemoveSpareBatteriesFromBeltBags(itemScan);
		int spareDespawned = isServer ? DespawnEverySpareBattery(itemScan) : 0;
		// The flags are snapshotted before ClearBatteryOutage wipes them, so the log line reports
		// the state the ship left with.
		bool activeOutage = _batteryBroken;
		bool shipOnline = _shipPowerOnline;
		bool activeObjective = _restoreObjectiveActive;
		bool activeSpare = _restoreUsesSpareBattery;
		bool needsReset = activeOutage || !shipOnline || activeObjective || activeSpare;
		if (needsReset || _outageEmergencyApplied)
		{
			// Power is refilled to capacity before the outage flags are cleared.
			_power = GetPowerCapacity();
			ClearBatteryOutage();
			_batteryStation?.ResetStation();
		}

		if (!isServer)
		{
			return;
		}

		if (spareDespawned > 0)
		{
			ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.SpareBattery] Ship left the moon: despawned " + spareDespawned + (spareDespawned == 1 ? " spare battery." : " spare batteries."));
		}

		// When only _outageEmergencyApplied was set, the state is reset locally but nothing is
		// broadcast.
		if (!needsReset)
		{
			return;
		}

		BroadcastPowerState();
		ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.Battery] Ship left the moon: outage cleared, power restored to full " + string.Format("(broken={0} online={1} objective={2} spare={3})", activeOutage, shipOnline, activeObjective, activeSpare));
	}

	/// <summary>
	/// Skips items that are not spare batteries, items an enemy carries and objects that are not
	/// spawned; counts only removals that succeeded.
	/// </summary>
	private int DespawnEverySpareBattery(GrabbableObject[] items)
	{
		int despawned = 0;
		for (int index = 0; index < items.Length; index++)
		{
			GrabbableObject item = items[index];
			if (!IsShipSystemsSpareBattery(item) || IsCarriedByEnemy(item))
			{
				continue;
			}

			NetworkObject networkObject = item.NetworkObject;
			if (!IsSpawnedObjectAlive(networkObject))
			{
				continue;
			}

			try
			{
				// A held battery goes through ConsumeRestoreItem so the holder's hotbar slot is
				// cleared too, while a loose one is simply despawned.
				PlayerControllerB heldPlayer = item.isHeld ? item.playerHeldBy : null;
				if (heldPlayer == null)
				{
					networkObject.Despawn();
				}
				else if (!ConsumeRestoreItem(heldPlayer, item))
				{
					continue;
				}

				despawned++;
			}
			catch (Exception exception)
			{
				LogVerbose("Could not despawn a spare battery as the ship left the moon: " + exception.Message);
			}
		}

		// The tracked spare is forgotten even when some despawns failed, since every spare was
		// just swept.
		_spawnedSpareBatteryNetworkObject = null;
		_spareBatterySpawnedForEmergency = false;
		return despawned;
	}

	private static bool IsShipSystemsSpareBattery(GrabbableObject item)
	{
		Item registeredItem = SpareBatteryItemRegistry.ItemProperties;
		// Compares against the registered Item by identity; returns false while no spare item is
		// registered.
		return item != null && registeredItem != null && item.itemProperties == registeredItem;
	}

	private static bool IsCarriedByEnemy(GrabbableObject item)
	{
		// Counts as enemy-carried when flagged as such or when the parent object sits under an
		// EnemyAI.
		return item.isHeldByEnemy || (item.parentObject != null && item.parentObject.GetComponentInParent<EnemyAI>() != null);
	}

	/// <summary>
	/// Runs before the despawn sweep, so no belt bag list still holds an entry for a despawned
	/// battery; null entries are dropped as well.
	/// </summary>
	private static void RemoveSpareBatteriesFromBeltBags(GrabbableObject[] items)
	{
		for (int index = 0; index < items.Length; index++)
		{
			// The bag == null test catches destroyed bags, which the type pattern alone lets
			// through because it only checks the reference.
			if (!(items[index] is BeltBagItem bag) || bag == null || bag.objectsInBag == null)
			{
				continue;
			}

			List<GrabbableObject> contents = bag.objectsInBag;
			// Walks backward so RemoveAt never shifts an entry that is still to be visited; for
			// [A, spare, B], B is kept, the spare is removed, then A is kept.
			for (int contentIndex = contents.Count - 1; contentIndex >= 0; contentIndex--)
			{
				GrabbableObject contained = contents[contentIndex];
				if (contained == null || IsShipSystemsSpareBattery(contained))
				{
					contents.RemoveAt(contentIndex);
				}
			}
		}
	}

	internal void OnEndOfGame(bool allPlayersDead)
	{
		// Ending the game in any other way leaves the run state as it is.
		if (!allPlayersDead)
		{
			return;
		}

		ResetAfterCrewLoss(CrewLossReason.AllPlayersDead);
	}

	internal void OnCrewFired()
	{
		// The fuel refill is host-only; the crew-loss reset below runs on every peer.
		if (IsServer())
		{
			ResetFuelForQuota();
		}
		ResetAfterCrewLoss(CrewLossReason.CrewFired);
	}

	/// <summary>
	/// The break count and sabotage alarm are reset whenever systems are enabled; the full reset is
	/// skipped when the ship is already healthy.
	/// </summary>
	private void ResetAfterCrewLoss(CrewLossReason reason)
	{
		if (!SystemsEnabled)
		{
			return;
		}

		ResetBatteryBreaksThisRound();
		_batteryStation?.EndSabotageAlarm("crew-loss");
		bool activeOutage = _batteryBroken;
		bool shipOnline = _shipPowerOnline;
		bool activeObjective = _restoreObjectiveActive;
		bool activeSpare = _restoreUsesSpareBattery;
		if (!activeOutage && shipOnline && !activeObjective && !activeSpare)
		{
			return;
		}

		bool isServer = IsServer();
		// Only the host despawns the tracked spare battery, and it does so before ResetRunState
		// forgets the reference.
		if (isServer && _spawnedSpareBatteryNetworkObject != null)
		{
			DespawnTrackedSpareBattery();
		}

		ResetRunState(fullPower: true);
		if (!isServer)
		{
			return;
		}

		BroadcastPowerState();
		ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.Battery] " + ((reason == CrewLossReason.CrewFired) ? "Crew fired" : "Crew lost") + ": " + string.Format("outage cleared (broken={0} online={1} objective={2} spare={3}) -> healthy", activeOutage, shipOnline, activeObjective, activeSpare));
	}

	/// <summary>
	/// Stops audio and warnings, drops cached feedback, then clears the outage and resets the
	/// sabotage director and the station.
	/// </summary>
	private void ResetRunState(bool fullPower, bool handBackToVanilla = false)
	{
		StopShipAudio();
		_batteryWarnings.Stop();
		_lastPlayerBatteryHit.Clear();
		ResetBatteryNoiseState();
		// Nulling the applied and last-received markers leaves no remembered power state for the
		// next update to compare against.
		_appliedPowerVisualOnline = null;
		_appliedEmergencyProtocolActive = null;
		_lastReceivedPowerOnline = null;
		_lastReceivedBatteryBroken = null;
		_nextPowerDeltaBroadcastAt = 0f;
		ResetBatteryBreaksThisRound();
		InvalidateRestoreItemCandidates();
		_lastBatteryFeedbackAt = 0f;
		// Power is refilled when fullPower is set or when it is drained: with fullPower false, a
		// value of 0 becomes capacity, while 30 stays at 30.
		if (fullPower || _power <= 0f)
		{
			_power = GetPowerCapacity();
		}

		ClearBatteryOutage();
		BatterySabotageDirector.OnRoundReset(handBackToVanilla);
		_batteryStation?.ResetStation();
	}

	/// <summary>
	/// Puts every outage flag back to the healthy default, then stops the failure sequences and the
	/// alarm and turns the emergency protocol off.
	/// </summary>
	private void ClearBatteryOutage()
	{
		_batteryBroken = false;
		_shipPowerOnline = true;
		_restoreObjectiveActive = false;
		_restoreUsesSpareBattery = false;
		_restoreRecoveryActionableInOrbit = false;
		_spareBatterySpawnedForEmergency = false;
		_spawnedSpareBatteryNetworkObject = null;
		_nextRestoreItemFallbackCheckAt = 0f;
		_outageEmergencyApplied = false;
		ClearBatteryRecoveryOutageState();
		StopBatteryFailureSequences();
		SetShipAlarmAnimation(false);
		MarkPowerDisplayDirty();
		ApplyEmergencyProtocol(false);
	}

	/// <summary>
	/// While staging, it waits when other first-time world work already ran this frame or when a
	/// stage already ran this frame; while idle, it probes every TurretConsoleProbeSeconds of
	/// unscaled time.
	/// </summary>
	private void TickTurretConsoleStaging()
	{
		if (_turretConsoleStageActive)
		{
			if (_firstTimeWorldWorkThisFrame || _turretConsoleStageLastFrame == Time.frameCount)
			{
				return;
			}

			// A true result means a stage step ran, even if that step then aborted, so it uses up
			// this frame's world-work slot.
			if (RunTurretConsoleStage())
			{
				_firstTimeWorldWorkThisFrame = true;
			}

			return;
		}

		if (Time.unscaledTime < _turretConsoleNextProbeAt)
		{
			return;
		}

		// The next probe is scheduled before probing, so the interval holds even if the probe
		// exits early.
		_turretConsoleNextProbeAt = Time.unscaledTime + TurretConsoleProbeSeconds;
		ProbeTurretConsole();
	}

	// Spawn only when missing, despawn only when TURRET is absent, and otherwise follow the default placement.
	private void ProbeTurretConsole()
	{
		bool isServer = IsServer();
		bool worldReady = IsShipWorldReady();
		bool turretUnlocked = ShipTurretApi.IsUnlocked;
		TurretConsole spawned = null;
		// The console is only looked up on a host with a ready world; in every other case
		// hasConsole is false.
		bool hasConsole = isServer && worldReady && TurretConsoleFurnitureRegistry.TryFindSpawnedConsole(out spawned);
		switch (TurretConsolePlacement.ResolveSpawnAction(isServer, worldReady, turretUnlocked, hasConsole))
		{
			case TurretConsoleSpawnAction.Spawn:
				BeginTurretConsoleStaging();
				return;
			case TurretConsoleSpawnAction.Despawn:
				TurretConsoleFurnitureRegistry.DespawnHostConsole(spawned);
				_turretConsoleConfigured = null;
				ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.TurretConsole] Turret console despawned: TURRET is not installed.");
				return;
		}

		if (!isServer || !worldReady || !turretUnlocked || !hasConsole)
		{
			return;
		}

		// Compared by reference identity: a console other than the configured one, such as a new
		// instance, is staged again so it gets placed.
		if (!ReferenceEquals(spawned, _turretConsoleConfigured))
		{
			BeginTurretConsoleStaging();
			return;
		}

		FollowTurretConsoleDefault(spawned);
	}

	private void FollowTurretConsoleDefault(TurretConsole console)
	{
		StartOfRound round = StartOfRound.Instance;
		Transform ship = round != null ? round.elevatorTransform : null;
		AutoParentToShip parent = console.Parent;
		// Following is skipped unless the default was recorded for the current ship, the ship is
		// at rest and not leaving or losing furniture, and no one is placing the console locally.
		if (ship == null || parent == null || _turretConsoleDefaultShip != ship || round.shipIsLeaving || round.suckingFurnitureOutOfShip || !ExternalBatteryStation.IsShipAtRest() || console.IsLocallyPlacing())
		{
			return;
		}

		if (!TurretConsolePlacement.ShouldResolveDefault(TurretConsoleFurnitureRegistry.ResolveDefaultFrame(ship, out _), ref _turretConsoleSeenFrame, _turretConsoleDefault.Frame))
		{
			return;
		}

		TurretConsoleDefaultPose pose = TurretConsoleFurnitureRegistry.ResolveDefaultPose(ship, console.transform);
		// The parent's yaw comes from its rotation offset applied to the forward vector.
		float parentYaw = TurretConsolePlacement.YawOf(Quaternion.Euler(parent.rotationOffset) * Vector3.forward);
		TurretConsoleDefaultFollow follow = TurretConsolePlacement.ResolveDefaultFollow(
			parent.positionOffset, parentYaw, _turretConsoleDefault.RootLocal, _turretConsoleDefault.RootYaw, pose.RootLocal, pose.RootYaw);
		// The new pose becomes the stored default before anything is acted on, so the next
		// comparison uses it even if placement fails.
		_turretConsoleDefault = pose;
		if (follow == TurretConsoleDefaultFollow.Follow && TurretConsoleFurnitureRegistry.PlaceAtDefault(console, pose))
		{
			ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.TurretConsole] Turret console at the previous default follows the new one ({pose}).");
		}
		else if (follow == TurretConsoleDefaultFollow.Adopt && TurretConsoleFurnitureRegistry.TryRelevelHeldConsole(console, pose.Frame.UnsnappedLocal.y, out string relevelled))
		{
			ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.TurretConsole] Turret console a player placed is re-levelled for {pose.Frame.Layout} ({relevelled}).");
		}
	}

	private void BeginTurretConsoleStaging()
	{
		StartOfRound round = StartOfRound.Instance;
		// Waits out _turretConsoleRetryAt after an abort; the ship transform captured here lets
		// later stages detect that the ship changed.
		if (Time.unscaledTime < _turretConsoleRetryAt || round == null || round.elevatorTransform == null || round.shipIsLeaving || !ExternalBatteryStation.IsShipAtRest())
		{
			return;
		}

		_turretConsoleStageActive = true;
		_turretConsoleStageNext = TurretConsoleStage.FindAndPrepare;
		_turretConsoleStageShip = round.elevatorTransform;
		_turretConsoleStageConsole = null;
	}

	private bool RunTurretConsoleStage()
	{
		// The frame is stamped first, so even an abort counts as this frame's stage.
		_turretConsoleStageLastFrame = Time.frameCount;
		if (TurretConsoleStagingAbortReason() is string staleReason)
		{
			AbortTurretConsoleStaging(staleReason);
			return false;
		}

		// While the ship is moving, the step is only postponed and does not use up world work.
		if (!ExternalBatteryStation.IsShipAtRest())
		{
			return false;
		}

		TurretConsoleStage stage = _turretConsoleStageNext;
		long began = Stopwatch.GetTimestamp();
		string detail;
		bool finished;
		string abortReason;
		try
		{
			detail = RunTurretConsoleStageStep(stage, out finished, out abortReason);
		}
		catch
		{
			// Aborts before rethrowing, so staging does not stay active with a stage that keeps
			// throwing.
			AbortTurretConsoleStaging("stage " + stage + " threw");
			throw;
		}

		double elapsed = SlowTickElapsedMilliseconds(began);
		// Steps taking 8 ms or more are logged as slow, together with their detail string.
		if (elapsed >= 8d)
		{
			ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems.Perf] TurretConsole.Stage.{stage} frame={Time.frameCount} took {elapsed:0.00}ms ({detail}).");
		}

		if (abortReason != null)
		{
			AbortTurretConsoleStaging(abortReason);
		}
		else if (finished)
		{
			// Forgets the last stop reason, so a later abort with the same reason is logged again.
			_turretConsoleLastStopReason = null;
			FinishTurretConsoleStaging();
			ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.TurretConsole] Turret console ready ({detail}, unlockableId={TurretConsoleFurnitureRegistry.UnlockableId}).");
		}

		return true;
	}

	/// <summary>
	/// Checks run in order and the first match is the reason reported; null means staging may
	/// continue.
	/// </summary>
	private string TurretConsoleStagingAbortReason()
	{
		if (!IsServer())
		{
			return "no longer the host";
		}

		StartOfRound round = StartOfRound.Instance;
		// The elevator transform is compared with the one captured by BeginTurretConsoleStaging.
		if (round == null || round.elevatorTransform != _turretConsoleStageShip || !IsShipWorldReady())
		{
			return "ship world gone";
		}

		if (round.shipIsLeaving)
		{
			return "ship leaving";
		}

		if (!ShipTurretApi.IsUnlocked)
		{
			return "TURRET no longer installed";
		}

		if (round.suckingFurnitureOutOfShip)
		{
			return "furniture being sucked out of the ship";
		}

		return null;
	}

	/// <summary>
	/// FindAndPrepare leads to Configure when a console exists, or to VanillaSpawnUnlockable when a
	/// spawn could be prepared; Configure has no case and falls through to the placement code below
	/// the switch. The returned string is log detail.
	/// </summary>
	private string RunTurretConsoleStageStep(TurretConsoleStage stage, out bool finished, out string abortReason)
	{
		finished = false;
		abortReason = null;
		switch (stage)
		{
			case TurretConsoleStage.FindAndPrepare:
				TurretConsoleFurnitureRegistry.EnsureRegistered();
				if (TurretConsoleFurnitureRegistry.TryFindSpawnedConsole(out TurretConsole existing))
				{
					_turretConsoleStageConsole = existing;
					_turretConsoleStageNext = TurretConsoleStage.Configure;
					return "existing console";
				}

				if (TurretConsoleFurnitureRegistry.TryPrepareHostSpawn())
				{
					_turretConsoleStageNext = TurretConsoleStage.VanillaSpawnUnlockable;
					return "no console, vanilla spawn prepared";
				}

				abortReason = "vanilla spawn unavailable";
				return "no console";
			case TurretConsoleStage.VanillaSpawnUnlockable:
				switch (TurretConsoleFurnitureRegistry.TrySpawnPreparedConsole(out TurretConsole spawned))
				{
					case TurretConsoleFurnitureRegistry.HostSpawnResult.Spawned:
						_turretConsoleStageConsole = spawned;
						_turretConsoleStageNext = TurretConsoleStage.Configure;
						return "spawned";
					case TurretConsoleFurnitureRegistry.HostSpawnResult.ConsoleAppeared:
						_turretConsoleStageConsole = spawned;
						_turretConsoleStageNext = TurretConsoleStage.Configure;
						return "console appeared, not spawned";
					default:
						abortReason = "vanilla spawn failed";
						return "spawn failed";
				}
		}

		// The Unity null check also catches a console destroyed between frames.
		if (_turretConsoleStageConsole == null)
		{
			abortReason = "the staged console was destroyed";
			return "console gone";
		}

		if (!TurretConsoleFurnitureRegistry.TryPlaceHostConsole(_turretConsoleStageConsole, out TurretConsoleDefaultPose pose, out string placed))
		{
			abortReason = "placement unavailable: " + placed;
			return "not placed";
		}

		_turretConsoleConfigured = _turretConsoleStageConsole;
		// The default pose is recorded only the first time for a given ship; later placements on
		// that ship keep the first recorded default.
		if (_turretConsoleDefaultShip != _turretConsoleStageShip)
		{
			_turretConsoleDefaultShip = _turretConsoleStageShip;
			_turretConsoleDefault = pose;
		}

		finished = true;
		return placed;
	}

	private void AbortTurretConsoleStaging(string reason)
	{
		// Returns early when staging is not active, so repeated abort calls do nothing.
		if (!_turretConsoleStageActive)
		{
			return;
		}

		TurretConsoleStage abortedAt = _turretConsoleStageNext;
		FinishTurretConsoleStaging();
		_turretConsoleRetryAt = Time.unscaledTime + TurretConsoleRetrySeconds;
		// Each abort sets the retry delay, but the log line is written only when the reason
		// changes; two "ship leaving" aborts in a row give one line.
		if (string.Equals(_turretConsoleLastStopReason, reason, StringComparison.Ordinal))
		{
			return;
		}

		_turretConsoleLastStopReason = reason;
		ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.TurretConsole] Staged turret console ensure stopped at {abortedAt}: {reason}.");
	}

	/// <summary>
	/// Leaves _turretConsoleConfigured untouched, so a finished console keeps its identity for
	/// ProbeTurretConsole.
	/// </summary>
	private void FinishTurretConsoleStaging()
	{
		_turretConsoleStageActive = false;
		_turretConsoleStageShip = null;
		_turretConsoleStageConsole = null;
	}

	internal static bool IsTurretConsoleShipReady() => IsShipWorldReady() && ExternalBatteryStation.IsShipAtRest();

	/// <summary>
	/// Gives a console its recorded default only when it is the configured one and the default
	/// belongs to the current ship; otherwise the outputs are zero and the result is false.
	/// </summary>
	internal static bool TryGetTurretConsoleFollowDefault(TurretConsole console, out Vector3 root, out float yaw)
	{
		ShipSystemsController controller = Instance;
		StartOfRound round = StartOfRound.Instance;
		bool live = controller != null
			&& round != null
			&& console != null
			&& ReferenceEquals(console, controller._turretConsoleConfigured)
			&& controller._turretConsoleDefaultShip != null
			&& controller._turretConsoleDefaultShip == round.elevatorTransform;
		root = live ? controller._turretConsoleDefault.RootLocal : default;
		yaw = live ? controller._turretConsoleDefault.RootYaw : 0f;
		return live;
	}

	private void PrepareFuelCostModifier()
	{
		bool isServer = IsServer();
		// Clients drop the cached refit controller, so a peer that later becomes host refreshes it
		// again.
		if (!isServer)
		{
			_preparedFuelRefits = null;
		}

		ShipCommandController refits = ShipCommandController.Instance;
		// The host refreshes the terminal upgrade state once per ShipCommandController instance;
		// the quote preparation below runs on every peer.
		if (isServer && refits != null && _preparedFuelRefits != refits)
		{
			_preparedFuelRefits = refits;
			refits.RefreshUpgradeStateForTerminal();
		}

		FuelEfficiencyEffect.PrepareForQuote(this);
	}
}
