/*
 * Builds a turret console as ship furniture, registers it as a network prefab and a ship
 * unlockable, and runs its host-side spawn, placement, levelling and despawn. EnsureRegistered
 * must run first: it builds the prefab, defines the unlockable and stores the list index in
 * _unlockableId, which nearly every other method checks before doing anything. A host spawn runs
 * TryPrepareHostSpawn, then TrySpawnPreparedConsole, then ConfigureSpawned and
 * TryPlaceHostConsole, which picks either the saved pose or a freshly resolved default pose. Every
 * placement passes through PlaceRootEverywhere and PlaceEverywhere, which turn a ship-local root
 * pose into a world handle pose for the build-mode manager and its client RPC. Heights are fitted
 * by probing down onto the 'Room' layer, and the raycast buffers are shared static state reused by
 * every probe.
 */
using System.Collections.Generic;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using TelviVia.Bootstrap;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.ShipSystems.Turret;

internal static class TurretConsoleFurnitureRegistry
{
    /// <summary>
    /// Outcome of TrySpawnPreparedConsole. Spawned means the unlockable spawn call ran and the new
    /// console was then found by lookup.
    /// </summary>
    internal enum HostSpawnResult
    {
        Spawned,

        /// <summary>A console was already scene-resident.</summary>
        ConsoleAppeared,

        /// <summary>
        /// Returned when StartOfRound or the id is missing, when this is not the server runtime,
        /// when the stale entry cannot be cleared, when the spawn call fails, or when no console
        /// can be found after spawning.
        /// </summary>
        Failed
    }

    /// <summary>
    /// Hit buffer reused by TryNearestHit. RaycastNonAlloc writes at most 16 hits and silently
    /// drops the rest, and the contents are valid only until the next probe.
    /// </summary>
    private static readonly RaycastHit[] ProbeHits = new RaycastHit[16];
    /// <summary>
    /// Floor-probe hit buffer, separate from ProbeHits. Slot i pairs with FloorCandidates[i].
    /// </summary>
    private static readonly RaycastHit[] FloorProbeHits = new RaycastHit[16];
    /// <summary>
    /// Index-aligned with FloorProbeHits: only the first hitCount entries describe the current
    /// probe, and later slots may still hold entries from earlier probes.
    /// </summary>
    private static readonly TurretConsoleFloorCandidate[] FloorCandidates = new TurretConsoleFloorCandidate[16];

    internal const float GuardFloorProbeMetres = 6f;

    /// <summary>
    /// Layer index used for the floor mask when NameToLayer("Room") returns a negative value.
    /// </summary>
    private const int RoomLayerFallback = 8;

    /// <summary>
    /// Zero means the mask has not been computed yet, and TryProbeShipFloor fills it on first use.
    /// </summary>
    private static int _shipFloorMask;
    /// <summary>
    /// Keeps the missing-wall warning in ResolveDefaultPose to a single log while this static state
    /// lives.
    /// </summary>
    private static bool _wallMissLogged;
    /// <summary>
    /// The built prefab root, or null until EnsurePrefabBuilt runs. BeginVanillaSpawn and
    /// EndVanillaSpawn toggle its active state around a spawn.
    /// </summary>
    private static GameObject _prefab;
    private static UnlockableItem _unlockable;
    /// <summary>
    /// A value of -1 means not registered. Every lookup checks for a non-negative id before using
    /// it as an index or key.
    /// </summary>
    private static int _unlockableId = -1;
    private static bool _dawnUnlockableDefined;
    private static AudioClip _placeObjectSfx;
    /// <summary>
    /// The StartOfRound instance that FindVanillaPlaceObjectSfx last scanned, so a failed search is
    /// not repeated for the same instance.
    /// </summary>
    private static StartOfRound _placeObjectSfxSearchedIn;
    /// <summary>
    /// Non-null only while PlaceShipObject runs inside PlaceEverywhere.
    /// </summary>
    private static string _placementReason;
    private static Material _fallbackMaterial;

    internal static int UnlockableId => _unlockableId;

    /// <summary>
    /// The order matters. The prefab must exist before it is registered and before
    /// ConfigureUnlockable receives it, and the id is stamped only after registration assigns it.
    /// If StartOfRound or its list is not ready, registration returns early and the stamp uses the
    /// current id, which is -1 on the first call.
    /// </summary>
    internal static void EnsureRegistered()
    {
        EnsurePrefabBuilt();
        FuelRuntimeUtility.RegisterNetworkPrefab(_prefab);
        EnsureUnlockableDefined();
        EnsureUnlockableRegistered();
        ShipFurnitureUnlockable.StampUnlockableId(_prefab, _unlockableId);
    }

    /// <summary>
    /// Reference comparison against the built template, used to exclude the template from scene
    /// searches and height enforcement.
    /// </summary>
    internal static bool IsPrefab(GameObject gameObject) => gameObject != null && gameObject == _prefab;

    /// <summary>
    /// Matches by unlockable id alone, and is always false before registration.
    /// </summary>
    internal static bool IsConsolePlaceable(PlaceableShipObject placeable)
    {
        return placeable != null && _unlockableId >= 0 && placeable.unlockableID == _unlockableId;
    }

    /// <summary>
    /// Checks the SpawnedShipUnlockables entry for this id first, then falls back to the first
    /// enabled TurretConsole that is not the prefab and whose placeable carries this id.
    /// </summary>
    internal static bool TryFindSpawnedConsole(out TurretConsole console)
    {
        console = null;
        var start = StartOfRound.Instance;
        // A spawned entry without a TurretConsole component does not end the search; control falls
        // through to the scan.
        if (start != null && start.SpawnedShipUnlockables != null && _unlockableId >= 0
            && start.SpawnedShipUnlockables.TryGetValue(_unlockableId, out var spawned) && spawned != null)
        {
            console = spawned.GetComponent<TurretConsole>();
            if (console != null)
            {
                return true;
            }
        }

        // Fallback scan, for when the dictionary entry is missing, empty or not a console.
        var enabled = TurretConsole.Enabled;
        for (int i = 0; i < enabled.Count; i++)
        {
            var candidate = enabled[i];
            if (candidate == null || IsPrefab(candidate.gameObject) || !IsConsolePlaceable(candidate.Placeable))
            {
                continue;
            }

            console = candidate;
            return true;
        }

        console = null;
        return false;
    }

    /// <summary>
    /// Host pre-create step. Drops a stale SpawnedShipUnlockables entry and marks the list
    /// entry collected. Returns false when a prepared spawn is impossible.
    /// </summary>
    internal static bool TryPrepareHostSpawn()
    {
        var start = StartOfRound.Instance;
        // Host-only step, and it needs a registered id.
        if (start == null || _unlockableId < 0 || !ShipFurnitureUnlockable.IsServerRuntime())
        {
            return false;
        }

        // A stale dictionary entry that cannot be cleared blocks the whole spawn.
        if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(start, _unlockableId))
        {
            return false;
        }

        var entry = GetListEntry(start);
        if (entry == null)
        {
            return false;
        }

        // Sets all three flags together, so the list entry reads as owned, unlocked and out of
        // storage before the object exists.
        entry.hasBeenUnlockedByPlayer = true;
        entry.alreadyUnlocked = true;
        entry.inStorage = false;
        return true;
    }

    /// <summary>
    /// Runs its guards again instead of relying on TryPrepareHostSpawn. It returns the console
    /// through the out parameter for both Spawned and ConsoleAppeared.
    /// </summary>
    internal static HostSpawnResult TrySpawnPreparedConsole(out TurretConsole console)
    {
        console = null;
        var start = StartOfRound.Instance;
        if (start == null || _unlockableId < 0 || !ShipFurnitureUnlockable.IsServerRuntime())
        {
            return HostSpawnResult.Failed;
        }

        // An existing console is returned as ConsoleAppeared and no second one is spawned.
        if (TryFindSpawnedConsole(out console))
        {
            return HostSpawnResult.ConsoleAppeared;
        }

        // The stale-entry clear is repeated right before the spawn call; a failure here aborts
        // with Failed.
        if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(start, _unlockableId))
        {
            return HostSpawnResult.Failed;
        }

        if (!ShipFurnitureUnlockable.TryInvokeSpawnUnlockable(start, _unlockableId, _prefab, "turret console"))
        {
            return HostSpawnResult.Failed;
        }

        // Success is confirmed only by finding the console afterwards. A spawn call that reports
        // success but leaves nothing findable counts as Failed.
        if (!TryFindSpawnedConsole(out console))
        {
            return HostSpawnResult.Failed;
        }

        return HostSpawnResult.Spawned;
    }

    /// <summary>
    /// Acts only when list entry unlockableIndex uses this prefab. It stamps that index onto the
    /// prefab even when returning false, and returns true only when it activated an inactive
    /// prefab. The caller passes that result to EndVanillaSpawn.
    /// </summary>
    internal static bool BeginVanillaSpawn(int unlockableIndex)
    {
        var start = StartOfRound.Instance;
        var managed = start != null && start.unlockablesList != null
            ? start.unlockablesList.unlockables : null;
        if (_prefab == null || managed == null || unlockableIndex < 0 || unlockableIndex >= managed.Count
            || managed[unlockableIndex] == null || managed[unlockableIndex].prefabObject != _prefab)
        {
            return false;
        }

        ShipFurnitureUnlockable.StampUnlockableId(_prefab, unlockableIndex);
        if (_prefab.activeSelf)
        {
            return false;
        }

        _prefab.SetActive(true);
        return true;
    }

    internal static void EndVanillaSpawn(bool wokePrefab)
    {
        // Deactivates the prefab only if BeginVanillaSpawn reported activating it, so a prefab
        // that was already active is left as it was.
        if (wokePrefab && _prefab != null)
        {
            _prefab.SetActive(false);
        }
    }

    /// <summary>
    /// Prepares a spawned instance. It registers lazily when the id is still unknown, stamps the id
    /// on the instance, and borrows a placement sound from another unlockable only when none is
    /// set.
    /// </summary>
    internal static void ConfigureSpawned(TurretConsole console)
    {
        if (console == null)
        {
            return;
        }

        if (_unlockableId < 0)
        {
            EnsureRegistered();
        }

        ShipFurnitureUnlockable.StampUnlockableId(console.gameObject, _unlockableId);
        var placeable = console.Placeable;
        if (placeable != null && placeable.placeObjectSFX == null)
        {
            placeable.placeObjectSFX = FindVanillaPlaceObjectSfx();
        }
    }

    internal static bool TryPlaceHostConsole(
        TurretConsole console, out TurretConsoleDefaultPose resolvedDefault, out string detail)
    {
        resolvedDefault = default;
        detail = null;
        // An inactive console is activated before its Placeable and transform are used for
        // placement.
        if (console != null && !console.gameObject.activeSelf)
        {
            console.gameObject.SetActive(true);
        }

        var start = StartOfRound.Instance;
        var ship = start != null ? start.elevatorTransform : null;
        var manager = ShipBuildModeManager.Instance;
        var placeable = console != null ? console.Placeable : null;
        var listEntry = start != null ? GetListEntry(start) : null;
        // All four are needed; if any is missing, nothing is moved and detail explains why.
        if (ship == null || manager == null || placeable == null || listEntry == null)
        {
            detail = "no ship, build mode manager, handle or list entry";
            return false;
        }

        // The default pose is resolved on both branches, because it supplies the reset pose and
        // the fallback height even when a saved pose is used.
        resolvedDefault = ResolveDefaultPose(ship, console.transform);
        // The saved position counts as on the floor only when it lies inside the ship's room
        // bounds; ResolvePoseSource uses that test with the saved values to choose between saved
        // and default.
        var onFloor = IsInsideShipRoom(start, listEntry.placedPosition);
        if (TurretConsolePlacement.ResolvePoseSource(listEntry.placedPosition, listEntry.placedRotation, onFloor)
            == TurretConsolePoseSource.Saved)
        {
            // The saved world handle position becomes a ship-local offset, and the yaw comes from
            // the saved rotation's forward vector expressed in ship space.
            var offset = TurretConsolePlacement.ToAutoParentOffset(ElevatorFrame(ship), listEntry.placedPosition);
            var yaw = TurretConsolePlacement.YawOf(ship.InverseTransformDirection(
                Quaternion.Euler(listEntry.placedRotation) * Vector3.forward));
            var root = TurretConsolePlacement.RootFromHandle(offset, yaw);
            // A saved pose equal to the legacy default is replaced by the current default pose. If
            // PlaceAtDefault fails, execution continues with the saved-pose path below.
            if (TurretConsolePlacement.IsLegacyDefaultPose(root, yaw)
                && PlaceAtDefault(console, resolvedDefault))
            {
                console.LogTruth($"legacy-default: saved root {root:F3} yaw {yaw:0.#} -> {resolvedDefault}");
                detail = $"pre-F9 default save at {root:F3} yaw {yaw:0.#}, placed at the default pose ({resolvedDefault})";
                return true;
            }

            // Only the height is refitted. When no floor is found, the default frame's unsnapped Y
            // is passed as the fallback, which the detail reports as MonitorWall height.
            var rootLocal = LevelRoot(ship, root, yaw, resolvedDefault.Frame.UnsnappedLocal.y,
                console.transform, out var floorFound);
            // Reset targets the default pose.
            SetResetPose(console, resolvedDefault);
            PlaceRootEverywhere(manager, console, placeable, ship, rootLocal, yaw, "saved pose");
            detail = $"saved pose, handle {offset:F3} yaw {yaw:0.#}, root y {root.y:0.000} -> {rootLocal.y:0.000} " +
                     (floorFound ? "(ship floor)" : "(no ship floor: MonitorWall height)");
            return true;
        }

        // The return value is not checked; ship, manager and placeable were already checked above.
        PlaceAtDefault(console, resolvedDefault);
        detail = "default pose (" + resolvedDefault + ")";
        return true;
    }

    /// <summary>
    /// Records the pose as the reset target, then places it locally and on clients. It returns
    /// false without changing anything when the ship, manager or placeable is missing.
    /// </summary>
    internal static bool PlaceAtDefault(TurretConsole console, TurretConsoleDefaultPose pose)
    {
        var start = StartOfRound.Instance;
        var ship = start != null ? start.elevatorTransform : null;
        var manager = ShipBuildModeManager.Instance;
        var placeable = console != null ? console.Placeable : null;
        if (ship == null || manager == null || placeable == null)
        {
            return false;
        }

        SetResetPose(console, pose);
        PlaceRootEverywhere(manager, console, placeable, ship, pose.RootLocal, pose.RootYaw, "default");
        return true;
    }

    /// <summary>
    /// Re-runs the level fit and places at a new altitude.
    /// </summary>
    internal static bool TryRelevelHeldConsole(TurretConsole console, float fallbackRootY, out string detail)
    {
        detail = null;
        var start = StartOfRound.Instance;
        var ship = start != null ? start.elevatorTransform : null;
        var manager = ShipBuildModeManager.Instance;
        var placeable = console != null ? console.Placeable : null;
        var parent = console != null ? console.Parent : null;
        if (ship == null || manager == null || placeable == null || parent == null)
        {
            return false;
        }

        // Reads the live root offset and yaw from AutoParentToShip; the yaw is the heading of the
        // rotation offset's forward vector.
        var rootLocal = parent.positionOffset;
        var rootYaw = TurretConsolePlacement.YawOf(Quaternion.Euler(parent.rotationOffset) * Vector3.forward);
        var levelled = LevelRoot(ship, rootLocal, rootYaw, fallbackRootY, console.transform, out var floorFound);
        // Changes of 1 cm or less are ignored: a refit from 0.512 to 0.518 differs by 0.006, so
        // nothing moves and detail stays null.
        if (Mathf.Abs(levelled.y - rootLocal.y) <= 0.01f)
        {
            return false;
        }

        PlaceRootEverywhere(manager, console, placeable, ship, levelled, rootYaw, "relevel");
        detail = $"root {rootLocal:F3} yaw {rootYaw:0.#}, y {rootLocal.y:0.000} -> {levelled.y:0.000} " +
                 (floorFound ? "(ship floor)" : "(no ship floor: MonitorWall height)");
        return true;
    }

    /// <summary>
    /// Root-local altitude for a console standing at a ship-local pose, levelled against the
    /// ship floor probed under it, or the fallback height when no floor is found.
    /// </summary>
    internal static Vector3 LevelRoot(
        Transform ship, Vector3 rootLocal, float rootYaw, float fallbackRootY, Transform self,
        out bool floorFound)
    {
        // Only Y changes, and X and Z pass through unchanged. The probed floor height and the
        // fallback are combined by ScreenHeight.
        floorFound = TryProbeFloorUnderStand(
            ship, rootLocal, rootYaw, self, out var floorLocalY, out _);
        return new Vector3(
            rootLocal.x, TurretConsolePlacement.ScreenHeight(fallbackRootY, floorFound, floorLocalY),
            rootLocal.z);
    }

    /// <summary>
    /// Ship-local Y of the ship floor (the 'Room' layer collider) under a ship-local pose.
    /// </summary>
    internal static bool TryProbeFloorUnderStand(
        Transform ship, Vector3 rootLocal, float rootYaw, Transform self,
        out float floorLocalY, out Vector3 floorWorld)
    {
        // The probe origin is computed in ship-local space from the stand pose and converted to
        // world space. The cast runs 4.5 units down along the ship's down axis, and the hit is
        // converted back to a ship-local Y.
        var frame = ElevatorFrame(ship);
        var found = TryProbeShipFloor(
            TurretConsolePlacement.FromAutoParentOffset(frame,
                TurretConsolePlacement.LevelProbeOrigin(rootLocal, rootYaw)),
            ship, 4.5f, self, out floorWorld);
        // On a miss floorLocalY is 0, which is not a real height, so callers must check the return
        // value.
        floorLocalY = found ? TurretConsolePlacement.ToAutoParentOffset(frame, floorWorld).y : 0f;
        return found;
    }

    /// <summary>
    /// Built fresh on each call from the ship's current position, axes and lossy scale, so
    /// conversions follow a moved or scaled ship.
    /// </summary>
    internal static TurretConsoleElevatorFrame ElevatorFrame(Transform ship) => new(
        ship.position, ship.right, ship.up, ship.forward, ship.lossyScale);

    /// <summary>
    /// Server run-time enforcement of the console's screen height against the ship floor under it.
    /// Moves the parent offset and shifts the saved list position by the same amount.
    /// </summary>
    internal static bool TryEnforceScreenHeight(AutoParentToShip parent, out float fromY, out float toY)
    {
        fromY = 0f;
        toY = 0f;
        var start = StartOfRound.Instance;
        var ship = start != null ? start.elevatorTransform : null;
        // Skips the prefab, furniture being pulled out of the ship, and parents marked
        // disableObject. fromY and toY stay 0 in these cases.
        if (ship == null || parent == null || IsPrefab(parent.gameObject)
            || start.suckingFurnitureOutOfShip || parent.disableObject)
        {
            return false;
        }
        var current = parent.positionOffset;
        var probed = TryProbeFloorUnderStand(
            ship, current, TurretConsolePlacement.YawOf(Quaternion.Euler(parent.rotationOffset) * Vector3.forward),
            parent.transform, out var floorLocalY, out _);
        // Both start at the current height, so a false return after this point reports no change.
        fromY = current.y;
        toY = current.y;
        if (!TurretConsolePlacement.TryEnforceScreenHeight(current, probed, floorLocalY, out var corrected))
        {
            return false;
        }

        toY = corrected.y;
        var frame = ElevatorFrame(ship);
        var fromWorld = TurretConsolePlacement.FromAutoParentOffset(frame, current);
        var toWorld = TurretConsolePlacement.FromAutoParentOffset(frame, corrected);
        // Writes the corrected offset and applies it immediately through MoveToOffset.
        parent.positionOffset = corrected;
        parent.MoveToOffset();
        var listEntry = GetListEntry(start);
        // The saved world position moves by the same world delta, so a reload lands at the
        // corrected height. A zero placedPosition is treated as no saved pose and left alone. For
        // example, a correction of +0.2 ship-local units on an unscaled ship adds 0.2 along the
        // ship's up axis.
        if (listEntry != null && listEntry.placedPosition != Vector3.zero)
        {
            listEntry.placedPosition += toWorld - fromWorld;
        }
        return true;
    }

    internal static bool IsStored()
    {
        // False when StartOfRound or the list entry is missing.
        var start = StartOfRound.Instance;
        var listEntry = start != null ? GetListEntry(start) : null;
        return listEntry != null && listEntry.inStorage;
    }

    internal static string CurrentPlacementReason => _placementReason;

    private static void SetResetPose(TurretConsole console, TurretConsoleDefaultPose pose)
    {
        // Without an AutoParentToShip there is nowhere to store a reset pose, so nothing happens.
        var parent = console.Parent;
        if (parent == null)
        {
            return;
        }
        // The reset pose is stored as the parent's starting offset, with rotation as a yaw-only
        // Euler angle.
        parent.overrideOffset = true;
        parent.startingPosition = pose.RootLocal;
        parent.startingRotation = new Vector3(0f, pose.RootYaw, 0f);
    }

    private static void PlaceRootEverywhere(
        ShipBuildModeManager manager, TurretConsole console, PlaceableShipObject placeable,
        Transform ship, Vector3 rootLocal, float rootYaw, string reason)
    {
        // PlaceShipObject takes a world handle pose, so the root pose is turned into the handle
        // position and then into world space. The world rotation is the ship's rotation followed
        // by the root yaw.
        var frame = ElevatorFrame(ship);
        var handleOffset = TurretConsolePlacement.HandlePosition(rootLocal, rootYaw);
        var placedPosition = TurretConsolePlacement.FromAutoParentOffset(frame, handleOffset);
        var placedEuler = (ship.rotation * Quaternion.Euler(0f, rootYaw, 0f)).eulerAngles;
        PlaceEverywhere(manager, console, placeable, placedPosition, placedEuler, reason);
    }

    /// <summary>
    /// Local placement inside a reason-tagged window, then a broadcast to the clients. The reason
    /// is exposed through CurrentPlacementReason while PlaceShipObject runs.
    /// </summary>
    private static void PlaceEverywhere(
        ShipBuildModeManager manager, TurretConsole console, PlaceableShipObject placeable,
        Vector3 placedPosition, Vector3 placedEuler, string reason)
    {
        // The finally block clears the reason even if PlaceShipObject throws, so no later
        // placement inherits it.
        _placementReason = reason;
        try
        {
            manager.PlaceShipObject(placedPosition, placedEuler, placeable, false);
        }
        finally
        {
            _placementReason = null;
        }

        var netObject = console.NetObject;
        var gameManager = GameNetworkManager.Instance;
        // The broadcast needs a spawned network object and a local player, whose client id is
        // sent. Without them the placement stays local.
        if (netObject != null && netObject.IsSpawned && gameManager != null && gameManager.localPlayerController != null)
        {
            manager.PlaceShipObjectClientRpc(
                placedPosition, placedEuler, new NetworkObjectReference(netObject),
                (int)gameManager.localPlayerController.playerClientId);
        }
    }

    /// <summary>
    /// Cancels build mode when the local player is moving this console, then despawns the network
    /// object or destroys an unspawned one. The dictionary entry is removed even when console is
    /// null.
    /// </summary>
    internal static void DespawnHostConsole(TurretConsole console)
    {
        if (console != null)
        {
            var manager = ShipBuildModeManager.Instance;
            if (manager != null && console.IsLocallyPlacing())
            {
                manager.CancelBuildMode(true);
            }

            var netObject = console.GetComponent<NetworkObject>();
            if (netObject != null && netObject.IsSpawned)
            {
                netObject.Despawn(true);
            }
            else
            {
                Object.Destroy(console.gameObject);
            }
        }

        var start = StartOfRound.Instance;
        if (start != null && start.SpawnedShipUnlockables != null && _unlockableId >= 0)
        {
            start.SpawnedShipUnlockables.Remove(_unlockableId);
        }
    }

    /// <summary>
    /// The default frame, taken from the ship's MonitorWall when it exists, otherwise from the
    /// vanilla monitor wall values.
    /// </summary>
    internal static TurretConsoleDefaultFrame ResolveDefaultFrame(Transform ship, out bool onMonitorWall)
    {
        // Starts from the vanilla wall values. When the MonitorWall exists, its measured position,
        // yaw and X scale replace them.
        var monitorWall = ship != null ? ship.Find(TurretConsoleSpec.MonitorWallPath) : null;
        var wallPosition = TurretConsoleSpec.VanillaMonitorWallPosition;
        var wallYaw = TurretConsoleSpec.VanillaMonitorWallYawDeg;
        var wallScale = TurretConsoleSpec.VanillaMonitorWallScale;
        onMonitorWall = monitorWall != null && ship != null;
        if (onMonitorWall)
        {
            wallPosition = TurretConsolePlacement.ToAutoParentOffset(ElevatorFrame(ship), monitorWall.position);
            wallYaw = TurretConsolePlacement.YawOf(ship.InverseTransformDirection(monitorWall.forward));
            wallScale = monitorWall.lossyScale.x;
        }

        // The current ship layout decides how these wall values become the default frame.
        return TurretConsolePlacement.ComputeDefaultFrame(
            ShipLayoutManager.CurrentLayout, wallPosition, wallYaw, wallScale);
    }

    internal static TurretConsoleDefaultPose ResolveDefaultPose(Transform ship, Transform self)
    {
        var frame = ResolveDefaultFrame(ship, out var onMonitorWall);
        var layout = frame.Layout;
        var unsnappedLocal = frame.UnsnappedLocal;
        var unsnappedYaw = frame.UnsnappedYaw;
        // Without a ship, the unsnapped frame is returned with the on-wall, snapped and floor
        // flags all false.
        if (ship == null)
        {
            return new TurretConsoleDefaultPose(frame, unsnappedLocal, unsnappedYaw, false, false, false);
        }

        var mask = ShipFurnitureUnlockable.GetPlacementMask(ShipBuildModeManager.Instance);
        var frameLocal = ElevatorFrame(ship);
        // Outward is ship-local +Z turned by the unsnapped yaw. The probe starts WallProbeStandOff
        // in front of the panel and casts back toward it, ignoring the console's own colliders.
        var outward = TurretConsolePlacement.RotateYaw(new Vector3(0f, 0f, 1f), unsnappedYaw);
        var wallHit = TryNearestHit(
            TurretConsolePlacement.FromAutoParentOffset(
                frameLocal, unsnappedLocal + outward * TurretConsolePlacement.WallProbeStandOff),
            ship.TransformDirection(-outward),
            TurretConsolePlacement.WallProbeLength, mask, self, out var hit);
        // On a miss, the unsnapped position and an upward normal are passed as placeholders;
        // SnapToWall also receives wallHit false.
        var wallLocal = wallHit ? TurretConsolePlacement.ToAutoParentOffset(frameLocal, hit.point) : unsnappedLocal;
        var wallNormal = wallHit ? ship.InverseTransformDirection(hit.normal) : new Vector3(0f, 1f, 0f);

        var snapped = TurretConsolePlacement.SnapToWall(
            unsnappedLocal, unsnappedYaw, wallHit, wallLocal, wallNormal,
            out var resolvedLocal, out var resolvedYaw);
        // Logs only the first miss while this static state lives.
        if (!snapped && !_wallMissLogged)
        {
            _wallMissLogged = true;
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[MITEZOShipSystems.TurretConsole] No wall behind the {layout} default console panel at {unsnappedLocal}; using the unsnapped pose.");
        }

        // The resolved pose's own height is the fallback given to LevelRoot.
        var rootLocal = LevelRoot(ship, resolvedLocal, resolvedYaw, resolvedLocal.y, self, out var floorFound);
        return new TurretConsoleDefaultPose(frame, rootLocal, resolvedYaw, onMonitorWall, snapped, floorFound);
    }

    /// <summary>
    /// The ship floor under a world origin: a downward probe against the 'Room' layer whose hits
    /// are classified and handed to TurretConsolePlacement.SelectShipFloor.
    /// </summary>
    internal static bool TryProbeShipFloor(Vector3 originWorld, Transform ship, float distance, Transform self, out Vector3 floorWorld)
    {
        // On failure floorWorld holds the origin, not a floor point.
        floorWorld = originWorld;
        if (ship == null)
        {
            return false;
        }
        if (_shipFloorMask == 0)
        {
            // The mask has a single bit: if "Room" resolves to layer 8, the mask is 1 << 8 = 256.
            var roomLayer = LayerMask.NameToLayer("Room");
            _shipFloorMask = 1 << (roomLayer >= 0 ? roomLayer : RoomLayerFallback);
        }

        var up = ship.up;
        var hitCount = Physics.RaycastNonAlloc(
            originWorld, -up, FloorProbeHits, distance, _shipFloorMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            var hitCollider = FloorProbeHits[i].collider;
            if (hitCollider == null)
            {
                // Slots whose hit has no collider get a default candidate, so the index alignment
                // with FloorProbeHits holds.
                FloorCandidates[i] = default;
                continue;
            }

            // Colliders under an AutoParentToShip or on the placeable layer are flagged to skip.
            // Self colliders, ship ownership and how upward-facing the hit normal is (1 means
            // facing straight up) are recorded for SelectShipFloor.
            var owner = hitCollider.GetComponentInParent<AutoParentToShip>();
            var skipAsDamper = owner != null || hitCollider.gameObject.layer == TurretConsoleSpec.PlaceableLayer;
            FloorCandidates[i] = new TurretConsoleFloorCandidate(
                FloorProbeHits[i].distance,
                ShipOwnedColliders.IsShipOwned(hitCollider, ship),
                skipAsDamper,
                self != null && hitCollider.transform.IsChildOf(self),
                Vector3.Dot(FloorProbeHits[i].normal, up));
        }

        // SelectShipFloor applies the choice rules and returns a hit index, or a negative value
        // when no candidate qualifies.
        var selected = TurretConsolePlacement.SelectShipFloor(FloorCandidates, hitCount);
        if (selected < 0)
        {
            return false;
        }

        floorWorld = FloorProbeHits[selected].point;
        return true;
    }

    /// <summary>
    /// RaycastNonAlloc does not sort its hits, so the nearest one is found by a linear scan.
    /// Colliders under self are ignored, and on equal distances the earlier hit wins because of the
    /// &gt;= test. Returns false when every hit is filtered out.
    /// </summary>
    internal static bool TryNearestHit(Vector3 origin, Vector3 direction, float distance, int mask, Transform self, out RaycastHit nearest)
    {
        nearest = default;
        var hitCount = Physics.RaycastNonAlloc(origin, direction, ProbeHits, distance, mask, QueryTriggerInteraction.Ignore);
        var nearestDistance = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            var hitCollider = ProbeHits[i].collider;
            if (hitCollider == null || (self != null && hitCollider.transform.IsChildOf(self)) || ProbeHits[i].distance >= nearestDistance)
            {
                continue;
            }

            nearestDistance = ProbeHits[i].distance;
            nearest = ProbeHits[i];
        }

        return nearestDistance < float.MaxValue;
    }

    private static bool IsInsideShipRoom(StartOfRound start, Vector3 worldPosition)
    {
        // The inner room bounds are preferred, then the whole ship bounds; with neither, the
        // position counts as outside.
        if (start.shipInnerRoomBounds != null)
        {
            return start.shipInnerRoomBounds.bounds.Contains(worldPosition);
        }

        if (start.shipBounds != null)
        {
            return start.shipBounds.bounds.Contains(worldPosition);
        }

        return false;
    }

    /// <summary>
    /// Returns null when the list is missing or the id is outside it, including -1.
    /// </summary>
    private static UnlockableItem GetListEntry(StartOfRound start)
    {
        var list = start.unlockablesList != null ? start.unlockablesList.unlockables : null;
        if (list == null || _unlockableId < 0 || _unlockableId >= list.Count)
        {
            return null;
        }

        return list[_unlockableId];
    }

    /// <summary>
    /// Returns the cached clip when there is one. Otherwise it scans, once per StartOfRound
    /// instance, for the first other unlockable prefab whose PlaceableShipObject has a sound. A
    /// failed scan returns null and is not retried until the instance changes.
    /// </summary>
    private static AudioClip FindVanillaPlaceObjectSfx()
    {
        if (_placeObjectSfx != null)
        {
            return _placeObjectSfx;
        }

        var start = StartOfRound.Instance;
        var list = start != null && start.unlockablesList != null ? start.unlockablesList.unlockables : null;
        if (list == null || start == _placeObjectSfxSearchedIn)
        {
            return null;
        }

        // The search runs once per StartOfRound rather than on every attempt.
        _placeObjectSfxSearchedIn = start;
        for (int i = 0; i < list.Count; i++)
        {
            // The console's own entry is skipped.
            var prefab = i != _unlockableId && list[i] != null ? list[i].prefabObject : null;
            var placeable = prefab != null ? prefab.GetComponentInChildren<PlaceableShipObject>(true) : null;
            if (placeable != null && placeable.placeObjectSFX != null)
            {
                _placeObjectSfx = placeable.placeObjectSFX;
                break;
            }
        }

        return _placeObjectSfx;
    }

    /// <summary>
    /// Builds the prefab once. The root pose is computed from the vanilla wall values and the
    /// vanilla layout's wall mount. The stand is created before the interact trigger because the
    /// trigger locks the player to it, and the behaviour components are added after all children
    /// exist.
    /// </summary>
    private static void EnsurePrefabBuilt()
    {
        if (_prefab != null)
        {
            return;
        }

        TurretConsolePlacement.ComputeDefaultPose(
            TurretConsoleSpec.VanillaMonitorWallPosition, TurretConsoleSpec.VanillaMonitorWallYawDeg, TurretConsoleSpec.VanillaMonitorWallScale,
            TurretConsolePlacement.DefaultWallMount(ShipLayoutType.Vanilla), out var rootLocal, out var rootYaw);
        var root = new GameObject("MITEZOShipSystems_TurretConsoleFurniture");
        var parent = ShipFurnitureUnlockable.ConfigurePrefabRoot(
            root, "MITEZOShipSystems_TurretConsoleFurniture", rootLocal, new Vector3(0f, rootYaw, 0f));

        // A null result means the visual falls back to a plain housing.
        var bundlePrefab = TryLoadBundlePrefab();
        var boxCentre = TurretConsoleSpec.InteractCentre;
        var boxSize = TurretConsoleSpec.InteractSize;
        var stand = CreateOperatorStand(root.transform);
        ConfigurePlaceableHandle(root, parent, boxCentre, boxSize);
        CreateInteractTrigger(root.transform, boxCentre, boxSize, stand);
        CreateVisual(root.transform, bundlePrefab);
        root.AddComponent<TurretConsolePlacementGuard>();
        root.AddComponent<TurretConsole>();
        _prefab = root;
    }

    private static GameObject TryLoadBundlePrefab()
    {
        GameObject bundlePrefab = null;
        if (SidecarBundle.TryLoad("zenririx-turret-console.bundle", out var bundle))
        {
            bundlePrefab = bundle.LoadAsset<GameObject>("assets/zenririx/shipsystems/turretconsole/zenririx_turretconsole.prefab");
        }

        if (bundlePrefab == null)
        {
            ShipSystemsBootstrap.Log?.LogError(
                "[MITEZOShipSystems.TurretConsole] zenririx-turret-console.bundle or its prefab assets/zenririx/shipsystems/turretconsole/zenririx_turretconsole.prefab is missing; the console uses a plain stand-in box with the contract anchors.");
            return null;
        }

        // HideAndDontSave on the asset and its meshes and materials keeps them hidden, unsaved and
        // out of unused-asset unloading.
        bundlePrefab.hideFlags = HideFlags.HideAndDontSave;
        var meshFilters = bundlePrefab.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            if (meshFilters[i].sharedMesh != null)
            {
                meshFilters[i].sharedMesh.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        var renderers = bundlePrefab.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var materials = renderers[i].sharedMaterials;
            for (int j = 0; j < materials.Length; j++)
            {
                if (materials[j] != null)
                {
                    materials[j].hideFlags = HideFlags.HideAndDontSave;
                }
            }
        }

        return bundlePrefab;
    }

    private static Transform CreateOperatorStand(Transform root)
    {
        // Projects the operator anchor into a stand position and yaw under the root.
        TurretConsolePlacement.ProjectStand(
            TurretConsoleSpec.OperatorAnchorLocal, TurretConsoleSpec.OperatorAnchorYawDeg, false, 0f, out var standLocal, out var standYaw);

        var stand = new GameObject(TurretConsoleSpec.OperatorStandChild);
        stand.transform.SetParent(root, false);
        stand.transform.localPosition = standLocal;
        stand.transform.localRotation = Quaternion.Euler(0f, standYaw, 0f);
        return stand.transform;
    }

    private static void ConfigurePlaceableHandle(
        GameObject root, AutoParentToShip parent, Vector3 boxCentre, Vector3 boxSize)
    {
        // The handle sits at the centre of the box on the placeable layer. It holds a trigger box
        // and a solid box of the same size, and the trigger serves as placeObjectCollider.
        var handle = new GameObject(TurretConsoleSpec.PlaceableHandleChild);
        handle.transform.SetParent(root.transform, false);
        handle.transform.localPosition = boxCentre;
        handle.transform.localRotation = Quaternion.identity;
        handle.transform.localScale = Vector3.one;
        handle.layer = TurretConsoleSpec.PlaceableLayer;
        FuelRuntimeUtility.SetTagSafe(handle, "PlaceableObject");

        var triggerCollider = handle.AddComponent<BoxCollider>();
        triggerCollider.isTrigger = true;
        triggerCollider.center = Vector3.zero;
        triggerCollider.size = boxSize;

        var blockingCollider = handle.AddComponent<BoxCollider>();
        blockingCollider.isTrigger = false;
        blockingCollider.center = Vector3.zero;
        blockingCollider.size = boxSize;

        // Fully 3D sound with no Doppler, attenuating between 1 and 12 metres.
        var audio = handle.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.dopplerLevel = 0f;
        audio.minDistance = 1f;
        audio.maxDistance = 12f;

        var meshFilter = CreatePlacementMeshProxy(root.transform, boxCentre, boxSize);
        var placeable = handle.AddComponent<PlaceableShipObject>();
        // On the first build this is still -1, because registration runs after the prefab exists;
        // EnsureRegistered then calls StampUnlockableId with the registered id.
        placeable.unlockableID = _unlockableId;
        placeable.parentObject = parent;
        placeable.mainMesh = meshFilter;
        placeable.mainTransform = meshFilter.transform;
        placeable.placeObjectCollider = triggerCollider;
        placeable.yOffset = TurretConsolePlacement.HandleYOffset;
        // Wall placement is allowed with the wall offset set to the box centre's Z; counters are
        // not allowed.
        placeable.AllowPlacementOnWalls = true;
        placeable.overrideWallOffset = true;
        placeable.wallOffset = boxCentre.z;
        placeable.AllowPlacementOnCounters = false;
        placeable.doCollisionPointCheck = false;
    }

    /// <summary>
    /// Returns the MeshFilter used as the placeable's main mesh, a unit cube scaled to the same box
    /// as the handle colliders.
    /// </summary>
    private static MeshFilter CreatePlacementMeshProxy(Transform root, Vector3 boxCentre, Vector3 boxSize)
    {
        // A generated mesh proxy for placement; its collider is removed and its renderer disabled.
        var proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
        proxy.name = "TurretConsole_PlacementMeshProxy";
        proxy.transform.SetParent(root, false);
        proxy.transform.localPosition = boxCentre;
        proxy.transform.localRotation = Quaternion.identity;
        proxy.transform.localScale = boxSize;
        var collider = proxy.GetComponent<Collider>();
        if (collider != null)
        {
            // Object.Destroy takes effect at the end of the frame, not at once.
            Object.Destroy(collider);
        }

        var renderer = proxy.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.enabled = false;
        }

        return proxy.GetComponent<MeshFilter>();
    }

    /// <summary>
    /// Creates the operate trigger on the interact layer. It starts non-interactable with the
    /// offline hover text, locks the player to the stand node and plays the typing animation. Every
    /// event field gets a fresh empty event, so none is null.
    /// </summary>
    private static void CreateInteractTrigger(Transform root, Vector3 boxCentre, Vector3 boxSize, Transform stand)
    {
        var snapper = new GameObject("TurretConsole_InteractTrigger");
        snapper.transform.SetParent(root, false);
        snapper.layer = FuelRuntimeUtility.InteractLayer;
        FuelRuntimeUtility.SetTagSafe(snapper, "InteractTrigger");

        var trigger = snapper.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = boxCentre;
        trigger.size = boxSize;

        var interact = snapper.AddComponent<InteractTrigger>();
        interact.interactable = false;
        interact.hoverTip = "Operate turret : [LMB]";
        interact.disabledHoverTip = TurretConsoleRules.HoverText(TurretConsoleBlock.Offline);
        interact.holdTip = string.Empty;
        interact.oneHandedItemAllowed = true;
        interact.twoHandedItemAllowed = false;
        interact.holdInteraction = false;
        interact.timeToHold = 0.5f;
        interact.timeToHoldSpeedMultiplier = 1f;
        interact.interactCooldown = true;
        interact.cooldownTime = 1f;
        interact.disableTriggerMesh = true;
        interact.onInteract = new InteractEvent();
        interact.onInteractEarly = new InteractEvent();
        interact.onInteractEarlyOtherClients = new InteractEvent();
        interact.onStopInteract = new InteractEvent();
        interact.onCancelAnimation = new InteractEvent();
        interact.holdingInteractEvent = new InteractEventFloat();
        interact.specialCharacterAnimation = true;
        interact.stopAnimationManually = true;
        interact.stopAnimationString = "SA_stopAnimation";
        interact.hidePlayerItem = true;
        interact.animationWaitTime = 2f;
        interact.animationString = "SA_Typing";
        interact.lockPlayerPosition = true;
        interact.playerPositionNode = stand;
        interact.clampLooking = false;
        interact.setVehicleAnimation = false;
        interact.allowUseWhileInAnimation = false;
        interact.isLadder = false;
    }

    private static void CreateVisual(Transform root, GameObject bundlePrefab)
    {
        GameObject visual;
        if (bundlePrefab != null)
        {
            // The copy gets normal hideFlags back, since the bundle asset was set to
            // HideAndDontSave. Its colliders are removed so only the handle colliders take part in
            // physics.
            visual = Object.Instantiate(bundlePrefab, root, false);
            visual.hideFlags = HideFlags.None;
            var bundleColliders = visual.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < bundleColliders.Length; i++)
            {
                Object.Destroy(bundleColliders[i]);
            }
        }
        else
        {
            visual = new GameObject();
            visual.transform.SetParent(root, false);
            CreateFallbackHousing(visual.transform);
        }

        // Renamed and reset to identity under the root, whichever source the visual came from.
        visual.name = TurretConsoleSpec.VisualChild;
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;
        // Each anchor is added only when the visual lacks it, so anchors authored in the bundle
        // are kept.
        EnsureAnchor(
            visual.transform, TurretConsoleSpec.OperatorAnchorPath,
            TurretConsoleSpec.OperatorAnchorLocal, Quaternion.Euler(0f, TurretConsoleSpec.OperatorAnchorYawDeg, 0f));
        EnsureAnchor(
            visual.transform, TurretConsoleSpec.WallSnapPath,
            TurretConsoleSpec.WallSnapLocal, Quaternion.identity);
    }

    private static void EnsureAnchor(Transform visual, string name, Vector3 localPosition, Quaternion localRotation)
    {
        // An existing child found at that path is left untouched.
        if (visual.Find(name) != null)
        {
            return;
        }

        var anchor = new GameObject(name);
        anchor.transform.SetParent(visual, false);
        anchor.transform.localPosition = localPosition;
        anchor.transform.localRotation = localRotation;
    }

    private static void CreateFallbackHousing(Transform visual)
    {
        // The fallback housing fills the same box as the interact volume, without a collider.
        var housing = GameObject.CreatePrimitive(PrimitiveType.Cube);
        housing.name = "TurretConsole_FallbackHousing";
        housing.transform.SetParent(visual, false);
        housing.transform.localPosition = TurretConsoleSpec.InteractCentre;
        housing.transform.localRotation = Quaternion.identity;
        housing.transform.localScale = TurretConsoleSpec.InteractSize;
        var collider = housing.GetComponent<Collider>();
        if (collider != null)
        {
            Object.Destroy(collider);
        }

        var renderer = housing.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = GetFallbackMaterial();
        }
    }

    private static Material GetFallbackMaterial()
    {
        if (_fallbackMaterial != null)
        {
            return _fallbackMaterial;
        }

        // Tries HDRP unlit, then the built-in unlit colour shader, then Standard. The colour is
        // also written to the _UnlitColor and _BaseColor properties where the chosen shader has
        // them.
        _fallbackMaterial = new Material(
            Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"))
        {
            color = new Color(0.16f, 0.18f, 0.17f, 1f),
            hideFlags = HideFlags.HideAndDontSave
        };
        if (_fallbackMaterial.HasProperty("_UnlitColor"))
        {
            _fallbackMaterial.SetColor("_UnlitColor", _fallbackMaterial.color);
        }

        if (_fallbackMaterial.HasProperty("_BaseColor"))
        {
            _fallbackMaterial.SetColor("_BaseColor", _fallbackMaterial.color);
        }

        return _fallbackMaterial;
    }

    private static void EnsureUnlockableDefined()
    {
        // Creates the item only once. The Dawn definition is attempted only in the call that
        // creates it.
        if (_unlockable != null)
        {
            return;
        }

        _unlockable = new UnlockableItem();
        ShipFurnitureUnlockable.ConfigureUnlockable(_unlockable, "Turret Console", _prefab);

        if (!_dawnUnlockableDefined)
        {
            _dawnUnlockableDefined = ShipFurnitureUnlockable.TryDefineDawnUnlockable(
                _unlockable, "mitezo_ship_systems", "turret_console", "turret console");
        }
    }

    /// <summary>
    /// Needs StartOfRound and its unlockable list, and returns without changes otherwise.
    /// RegisterInList returns the list index and may replace _unlockable through the ref argument.
    /// </summary>
    private static void EnsureUnlockableRegistered()
    {
        var start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null || start.unlockablesList.unlockables == null)
        {
            return;
        }

        EnsureUnlockableDefined();
        _unlockableId = ShipFurnitureUnlockable.RegisterInList(
            start.unlockablesList.unlockables, "Turret Console", _prefab, "turret console", ref _unlockable);
    }
}
