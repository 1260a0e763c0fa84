/*
 * Builds, registers, spawns and places a turret console as ship furniture. A hidden prefab is
 * built once, with a placement handle, an interaction trigger, an operator stand and a visual. It
 * is registered as a Netcode network prefab and appended to the round's unlockable list, and the
 * index it gets there is the id that every lookup, spawn and placement step keys on. On the host,
 * TryPrepareHostSpawn marks the list entry unlocked, TrySpawnPreparedConsole spawns through the
 * unlockable spawn path, and ConfigureSpawned and TryPlaceHostConsole then put the console at its
 * saved pose or at a default pose snapped to the monitor wall and levelled on the ship floor.
 * Every floor and wall probe shares the static hit buffers.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems.Turret
{
    internal static class TurretConsoleFurnitureRegistry
    {
        /// <summary>
        /// ShouldWarn takes two flags: whether the prefab has a non-zero network hash, and whether
        /// it is in the Netcode prefab list. It decides whether a warning is logged. ResetSession
        /// clears it between sessions.
        /// </summary>
        private static readonly TurretConsolePrefabWarning PrefabWarning = new TurretConsolePrefabWarning();
        /// <summary>
        /// Set the first time the default panel finds no wall behind it, so that warning is logged
        /// at most once per process. ResetSession does not clear it.
        /// </summary>
        private static bool _wallMissLogged;
        /// <summary>
        /// Shared by TryNearestHit. RaycastNonAlloc fills at most 16 entries, so any hits past the
        /// sixteenth are dropped.
        /// </summary>
        private static readonly RaycastHit[] ProbeHits = new RaycastHit[16];
        /// <summary>
        /// FloorProbeHits and FloorCandidates are parallel arrays. Candidate i describes hit i of
        /// the current floor probe, and only the first count entries are valid after a probe.
        /// </summary>
        private static readonly RaycastHit[] FloorProbeHits = new RaycastHit[16];
        private static readonly TurretConsoleFloorCandidate[] FloorCandidates = new TurretConsoleFloorCandidate[16];
        private const int RoomLayerFallback = 8; // vanilla "Room": hull navmesh, floor mesh, doors

        /// <summary>
        /// Zero means the mask has not been built yet. TryProbeShipFloor fills it on first use from
        /// the "Room" layer.
        /// </summary>
        private static int _shipFloorMask;
        internal const float GuardFloorProbeMetres = 6f;

        private static GameObject _prefab;
        /// <summary>
        /// Stays -1 until EnsureUnlockableRegistered finds a live unlockable list. Every lookup
        /// below treats a negative id as "not registered" and returns false, null or Failed.
        /// </summary>
        private static int _unlockableId = -1;
        private static UnlockableItem _unlockable;
        /// <summary>
        /// Becomes true only once TryDefineDawnUnlockable succeeds, so a failed definition is
        /// retried on the next EnsureUnlockableDefined call that builds an item.
        /// </summary>
        private static bool _dawnUnlockableDefined;
        private static AudioClip _placeObjectSfx;
        /// <summary>
        /// The StartOfRound instance already searched for a place sound. A search that found
        /// nothing is not repeated for the same instance, but a new instance is searched again.
        /// </summary>
        private static StartOfRound _placeObjectSfxSearchedIn;
        /// <summary>
        /// Non-null only while PlaceEverywhere is inside its PlaceShipObject call. Code reached
        /// synchronously from that call can read it through CurrentPlacementReason.
        /// </summary>
        private static string _placementReason;
        private static Material _fallbackMaterial;

        internal static int UnlockableId
        {
            get { return _unlockableId; }
        }

        // --- Lifecycle -------------------------------------------------------

        internal static void EnsureRegistered()
        {
            // Order matters. The prefab must exist before it is registered with Netcode and before
            // the unlockable item refers to it, and the id is stamped last because RegisterInList
            // only assigns it then. Without a StartOfRound the id stays -1 and -1 is stamped.
            EnsurePrefabBuilt();
            FuelRuntimeUtility.RegisterNetworkPrefab(_prefab);
            WarnIfNetworkPrefabUnregistered();
            EnsureUnlockableDefined();
            EnsureUnlockableRegistered();
            Layout.ShipFurnitureUnlockable.StampUnlockableId(_prefab, _unlockableId);
        }

        // RegisterNetworkPrefab hides host-config failures; the per-client console-sync probe would too.
        private static void WarnIfNetworkPrefabUnregistered()
        {
            // Skipped until a round and the prefab both exist, because the Netcode config is only
            // meaningful then.
            if (_prefab == null || StartOfRound.Instance == null)
            {
                return;
            }

            NetworkManager net = NetworkManager.Singleton;
            NetworkConfig cfg = net != null ? net.NetworkConfig : null;
            if (cfg == null)
            {
                return;
            }

            NetworkObject netObject = _prefab.GetComponent<NetworkObject>();
            // A prefab with no NetworkObject reports hash 0. ShouldWarn sees this as "no hash"
            // rather than as a real id.
            uint hash = netObject != null ? netObject.PrefabIdHash : 0u;
            bool listed = cfg.Prefabs.Contains(_prefab);

            if (!PrefabWarning.ShouldWarn(hash != 0u, listed))
            {
                return;
            }

            // Logs the prefab name, the hash and whether the list contains the prefab, so a
            // host-config failure is visible even though registration reported nothing.
            ShipSystemsBootstrap.Log?.LogWarning(
                string.Format("[MITEZOShipSystems.TurretConsole] Network prefab {0} is not registered with Netcode (hash {1}, ",
                    "MITEZOShipSystems_TurretConsoleFurniture", hash) +
                string.Format("in the prefab list: {0}); other players will not see the turret console.", listed));
        }

        internal static void ResetSession()
        {
            PrefabWarning.Reset();
        }

        // --- Lookups ---------------------------------------------------------

        internal static bool IsConsolePlaceable(PlaceableShipObject placeable)
        {
            // While the id is still -1, no placeable can match, because this requires both a
            // registered id and an equal unlockableID.
            return placeable != null && _unlockableId >= 0 && placeable.unlockableID == _unlockableId;
        }

        internal static bool TryFindSpawnedConsole(out TurretConsole console)
        {
            console = null;

            GameObject spawned;
            // The spawned-unlockable record is tried first. It is used only if the recorded object
            // actually carries a TurretConsole.
            if (Layout.ShipFurnitureUnlockable.TryGetSpawnedInstance(_unlockableId, out spawned))
            {
                console = spawned.GetComponent<TurretConsole>();
                if (console != null)
                {
                    return true;
                }
            }

            // Fallback scan over enabled consoles. This finds one whose placeable carries the
            // registered id even when the spawned record is missing or points elsewhere.
            List<TurretConsole> consoles = TurretConsole.Enabled;
            for (int i = 0; i < consoles.Count; i++)
            {
                TurretConsole candidate = consoles[i];
                if (candidate == null)
                {
                    continue;
                }

                if (IsConsolePlaceable(candidate.Placeable))
                {
                    console = candidate;
                    return true;
                }
            }

            console = null;
            return false;
        }

        /// <summary>
        /// Host-side first step of a spawn. It returns false off the server, before registration,
        /// when a stale spawned entry cannot be cleared, or when there is no list entry. On success
        /// the entry is marked unlocked and already unlocked, and TrySpawnPreparedConsole is the
        /// call that follows.
        /// </summary>
        internal static bool TryPrepareHostSpawn()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || _unlockableId < 0 || !NetworkRole.IsServerOrNoManager())
            {
                return false;
            }

            if (!Layout.ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(start, _unlockableId))
            {
                return false;
            }

            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(start, _unlockableId);
            if (listEntry == null)
            {
                return false;
            }

            listEntry.hasBeenUnlockedByPlayer = true;
            listEntry.alreadyUnlocked = true;
            return true;
        }

        internal static HostSpawnResult TrySpawnPreparedConsole(out TurretConsole console)
        {
            console = null;

            StartOfRound start = StartOfRound.Instance;
            if (start == null || _unlockableId < 0 || !NetworkRole.IsServerOrNoManager())
            {
                return HostSpawnResult.Failed;
            }

            // A console that already exists, for example one spawned by the regular unlockable
            // path, is reported as ConsoleAppeared and no second one is spawned.
            if (TryFindSpawnedConsole(out console))
            {
                return HostSpawnResult.ConsoleAppeared;
            }

            if (!Layout.ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(start, _unlockableId))
            {
                return HostSpawnResult.Failed;
            }

            // The spawn is requested through the unlockable system with the registered id and
            // prefab, so the new object is recorded like any other ship unlockable.
            if (!Layout.ShipFurnitureUnlockable.TryInvokeSpawnUnlockable(start, _unlockableId, _prefab, "turret console"))
            {
                return HostSpawnResult.Failed;
            }

            // The spawn only counts as Spawned if a console can then be found. If the request
            // succeeded but no TurretConsole turns up, the result is Failed.
            if (!TryFindSpawnedConsole(out console))
            {
                return HostSpawnResult.Failed;
            }

            return HostSpawnResult.Spawned;
        }

        /// <summary>
        /// Rebinds the prefab's stamped id to another list index, but only when the entry at that
        /// index refers to this exact prefab object. Any other entry is left alone.
        /// </summary>
        internal static void StampVanillaSpawnIndex(int unlockableIndex)
        {
            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(StartOfRound.Instance, unlockableIndex);
            if (_prefab != null && listEntry != null && ReferenceEquals(listEntry.prefabObject, _prefab))
            {
                Layout.ShipFurnitureUnlockable.StampUnlockableId(_prefab, unlockableIndex);
            }
        }

        // --- Spawn / despawn -------------------------------------------------

        internal static void ConfigureSpawned(TurretConsole console)
        {
            if (console == null)
            {
                return;
            }

            // A console can spawn before this side registered the unlockable, for example when
            // registration ran with no StartOfRound. This tries to fill the id before it is
            // stamped onto the instance.
            if (_unlockableId < 0)
            {
                Layout.ShipFurnitureUnlockable.EnsureConsoleRegisteredIfInserted();
            }

            // The instance gets no hide flags, so it shows in the hierarchy and is saved and
            // unloaded like normal scene objects, whatever flags the prefab side uses.
            console.gameObject.hideFlags = HideFlags.None;
            Layout.ShipFurnitureUnlockable.StampUnlockableId(console.gameObject, _unlockableId);

            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(StartOfRound.Instance, _unlockableId);
            if (listEntry != null)
            {
                // A spawned console is out of storage. IsStored reads this same flag.
                listEntry.inStorage = false;
            }

            PlaceableShipObject placeable = console.Placeable;
            if (placeable != null && placeable.placeObjectSFX == null)
            {
                // Only fills a missing sound. The clip is borrowed from another unlockable's
                // placeable and cached.
                placeable.placeObjectSFX = FindVanillaPlaceObjectSfx();
            }
        }

        /// <summary>
        /// Returns false with a detail string when the ship, build manager, handle or list entry is
        /// missing. Otherwise it always returns true and places the console: at the saved pose when
        /// ResolvePoseSource chooses it, otherwise at the default pose. resolvedDefault is filled
        /// in both cases.
        /// </summary>
        internal static bool TryPlaceHostConsole(TurretConsole console, out TurretConsoleDefaultPose resolvedDefault, out string detail)
        {
            resolvedDefault = default(TurretConsoleDefaultPose);
            detail = null;

            StartOfRound start = StartOfRound.Instance;
            Transform ship = start != null ? start.elevatorTransform : null;
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            PlaceableShipObject placeable = console != null ? console.Placeable : null;
            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(start, _unlockableId);
            if (ship == null || manager == null || placeable == null || listEntry == null)
            {
                detail = "no ship, build mode manager, handle or list entry";
                return false;
            }

            resolvedDefault = ResolveDefaultPose(ship, console.transform);

            // The saved position is tested against the ship room bounds, so a save lying outside
            // the room can be rejected in favour of the default.
            TurretConsolePoseSource source = TurretConsolePlacement.ResolvePoseSource(
                listEntry.placedPosition,
                listEntry.placedRotation,
                IsInsideShipRoom(start, listEntry.placedPosition));
            if (source == TurretConsolePoseSource.Saved)
            {
                // The saved world position and rotation become a ship-local handle offset and a
                // yaw about ship up. RootFromHandle then turns the handle into the root position
                // the parent offset uses.
                Vector3 offset = TurretConsolePlacement.ToAutoParentOffset(ElevatorFrame(ship), listEntry.placedPosition);
                Vector3 localDirection = ship.InverseTransformDirection(
                    Quaternion.Euler(listEntry.placedRotation) * Vector3.forward);
                float yaw = TurretConsolePlacement.YawOf(localDirection);
                Vector3 rootLocal = TurretConsolePlacement.RootFromHandle(offset, yaw);

                // A save at the old default pose is moved to the current default pose.
                if (TurretConsolePlacement.IsLegacyDefaultPose(rootLocal, yaw))
                {
                    // If placing at the default fails, the legacy save is not dropped: control
                    // falls through and places it as an ordinary saved pose.
                    if (PlaceAtDefault(console, resolvedDefault))
                    {
                        console.LogTruth(string.Format(
                            "legacy-default: saved root {0:F3} yaw {1:0.#} -> {2}", rootLocal, yaw, resolvedDefault));
                        detail = string.Format(
                            "pre-F9 default save at {0:F3} yaw {1:0.#}, placed at the default pose ({2})",
                            rootLocal, yaw, resolvedDefault);
                        return true;
                    }
                }

                bool floorConfirmed;
                // Only the root's height is recomputed, from the floor under the stand. If no
                // floor is found, the default frame's unsnapped height is the fallback, which the
                // detail string reports as MonitorWall height.
                Vector3 rootOnFloor = LevelRoot(
                    ship, rootLocal, yaw, resolvedDefault.Frame.UnsnappedLocal.y, console.transform, out floorConfirmed);

                // The stamped root y can belong to retired geometry, which would slide the console off the wall later.
                SetResetPose(console, resolvedDefault);
                PlaceRootEverywhere(manager, console, placeable, ship, rootOnFloor, yaw, "saved pose");
                detail = string.Format("saved pose, handle {0:F3} yaw {1:0.#}, root y {2:0.000} -> {3:0.000} ",
                    offset, yaw, rootLocal.y, rootOnFloor.y) + (floorConfirmed ? "(ship floor)" : "(no ship floor: MonitorWall height)");
                return true;
            }

            // Reached when the pose source is not Saved. The return value of PlaceAtDefault is not
            // checked here.
            PlaceAtDefault(console, resolvedDefault);
            detail = "default pose (" + resolvedDefault + ")";
            return true;
        }

        // Keeps the console's reset point in step with where it now stands (F9 is building, not decorating).
        internal static bool PlaceAtDefault(TurretConsole console, TurretConsoleDefaultPose pose)
        {
            StartOfRound start = StartOfRound.Instance;
            Transform ship = start != null ? start.elevatorTransform : null;
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            PlaceableShipObject placeable = console != null ? console.Placeable : null;
            if (ship == null || manager == null || placeable == null)
            {
                return false;
            }

            SetResetPose(console, pose);
            PlaceRootEverywhere(manager, console, placeable, ship, pose.RootLocal, pose.RootYaw, "default");
            return true;
        }

        // True only when the parent actually moved.
        internal static bool TryRelevelHeldConsole(TurretConsole console, float fallbackRootY, out string detail)
        {
            detail = null;

            StartOfRound start = StartOfRound.Instance;
            Transform ship = start != null ? start.elevatorTransform : null;
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            PlaceableShipObject placeable = console != null ? console.Placeable : null;
            AutoParentToShip parent = console != null ? console.Parent : null;
            if (ship == null || manager == null || placeable == null || parent == null)
            {
                return false;
            }

            Vector3 stored = parent.positionOffset;
            // The yaw is read from the forward vector of the stored offset rotation, so any pitch
            // or roll in rotationOffset is dropped.
            float yaw = TurretConsolePlacement.YawOf(Quaternion.Euler(parent.rotationOffset) * Vector3.forward);
            bool floorConfirmed;
            Vector3 levelled = LevelRoot(ship, stored, yaw, fallbackRootY, console.transform, out floorConfirmed);
            if (Mathf.Abs(levelled.y - stored.y) <= 0.01f)
            {
                return false;
            }

            PlaceRootEverywhere(manager, console, placeable, ship, levelled, yaw, "relevel");
            detail = string.Format("root {0:F3} yaw {1:0.#}, y {2:0.000} -> {3:0.000} ",
                stored, yaw, stored.y, levelled.y) + (floorConfirmed ? "(ship floor)" : "(no ship floor: MonitorWall height)");
            return true;
        }

        // Reads physics, changes no state.
        internal static Vector3 LevelRoot(
            Transform ship,
            Vector3 rootLocal,
            float rootYaw,
            float fallbackRootY,
            Transform self,
            out bool floorFound)
        {
            float floorY;
            Vector3 floorWorld;
            floorFound = TryProbeFloorUnderStand(ship, rootLocal, rootYaw, self, out floorY, out floorWorld);
            return new Vector3(rootLocal.x, TurretConsolePlacement.ScreenHeight(fallbackRootY, floorFound, floorY), rootLocal.z);
        }

        // The stand stands on the floor the operator walks, so the nearest ship surface straight down there is that floor.
        internal static bool TryProbeFloorUnderStand(
            Transform ship,
            Vector3 rootLocal,
            float rootYaw,
            Transform self,
            out float floorLocalY,
            out Vector3 floorWorld)
        {
            TurretConsoleElevatorFrame frame = ElevatorFrame(ship);
            Vector3 standOffset = TurretConsolePlacement.FromAutoParentOffset(
                frame, TurretConsolePlacement.LevelProbeOrigin(rootLocal, rootYaw));

            bool found = TryProbeShipFloor(standOffset, ship, 4.5f, self, out floorWorld);
            floorLocalY = found ? TurretConsolePlacement.ToAutoParentOffset(frame, floorWorld).y : 0f;
            return found;
        }

        /// <summary>
        /// Snapshot of the ship transform's position, axes and lossy scale. The
        /// To/FromAutoParentOffset conversions in this class all go through it.
        /// </summary>
        internal static TurretConsoleElevatorFrame ElevatorFrame(Transform ship)
        {
            return new TurretConsoleElevatorFrame(ship.position, ship.right, ship.up, ship.forward, ship.lossyScale);
        }

        /// <summary>
        /// Corrects the parent's height against the floor. It is skipped while furniture is being
        /// sucked out of the ship or the parent object is disabled. It returns false when
        /// TryEnforceScreenHeight sees nothing to change, with fromY and toY both equal to the
        /// stored y.
        /// </summary>
        internal static bool TryEnforceScreenHeight(AutoParentToShip parent, out float fromY, out float toY)
        {
            fromY = 0f;
            toY = 0f;

            StartOfRound start = StartOfRound.Instance;
            Transform ship = start != null ? start.elevatorTransform : null;
            if (ship == null || parent == null || start.suckingFurnitureOutOfShip || parent.disableObject)
            {
                return false;
            }

            Vector3 stored = parent.positionOffset;
            float yaw = TurretConsolePlacement.YawOf(Quaternion.Euler(parent.rotationOffset) * Vector3.forward);
            float floorLocalY;
            Vector3 floorWorld;
            bool floorConfirmed = TryProbeFloorUnderStand(ship, stored, yaw, parent.transform, out floorLocalY, out floorWorld);

            fromY = stored.y;
            toY = stored.y;
            Vector3 levelled;
            if (!TurretConsolePlacement.TryEnforceScreenHeight(stored, floorConfirmed, floorLocalY, out levelled))
            {
                return false;
            }

            toY = levelled.y;

            TurretConsoleElevatorFrame frame = ElevatorFrame(ship);
            // Both offsets are converted to world space before the parent moves, so their
            // difference is the exact world shift the console undergoes.
            Vector3 oldWorld = TurretConsolePlacement.FromAutoParentOffset(frame, stored);
            Vector3 newWorld = TurretConsolePlacement.FromAutoParentOffset(frame, levelled);

            parent.positionOffset = levelled;
            parent.MoveToOffset();

            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(start, _unlockableId);
            // A zero placedPosition means no saved pose, as IsSavedPoseCleared reads it. It stays
            // zero. Any other saved position is shifted by the same world delta, so the next
            // saved-pose placement lands at the corrected height.
            if (listEntry != null && listEntry.placedPosition != Vector3.zero)
            {
                listEntry.placedPosition += newWorld - oldWorld;
            }

            return true;
        }

        internal static bool IsStored()
        {
            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(StartOfRound.Instance, _unlockableId);
            return listEntry != null && listEntry.inStorage;
        }

        internal static bool IsSavedPoseCleared()
        {
            UnlockableItem listEntry = Layout.ShipFurnitureUnlockable.GetListEntry(StartOfRound.Instance, _unlockableId);
            // A list entry whose placed position is exactly zero counts as having no saved pose. A
            // missing entry reports false.
            return listEntry != null && listEntry.placedPosition == Vector3.zero;
        }

        internal static string CurrentPlacementReason
        {
            get { return _placementReason; }
        }

        /// <summary>
        /// With overrideOffset set, the parent's starting position and rotation become this pose's
        /// root and yaw. This is the point the console goes back to on a reset. It does nothing
        /// when the console has no AutoParentToShip.
        /// </summary>
        private static void SetResetPose(TurretConsole console, TurretConsoleDefaultPose pose)
        {
            AutoParentToShip parent = console.Parent;
            if (parent == null)
            {
                return;
            }

            parent.overrideOffset = true;
            parent.startingPosition = pose.RootLocal;
            parent.startingRotation = new Vector3(0f, pose.RootYaw, 0f);
        }

        /// <summary>
        /// Placement works on the handle, not the root. The root pose becomes a handle world
        /// position, and the world rotation is the ship rotation composed with the yaw about local
        /// up.
        /// </summary>
        private static void PlaceRootEverywhere(
            ShipBuildModeManager manager,
            TurretConsole console,
            PlaceableShipObject placeable,
            Transform ship,
            Vector3 rootLocal,
            float rootYaw,
            string reason)
        {
            Vector3 placedPosition = TurretConsolePlacement.FromAutoParentOffset(
                ElevatorFrame(ship), TurretConsolePlacement.HandlePosition(rootLocal, rootYaw));
            Vector3 placedEuler = (ship.rotation * Quaternion.Euler(0f, rootYaw, 0f)).eulerAngles;

            PlaceEverywhere(manager, console, placeable, placedPosition, placedEuler, reason);
        }

        private static void PlaceEverywhere(
            ShipBuildModeManager manager,
            TurretConsole console,
            PlaceableShipObject placeable,
            Vector3 placedPosition,
            Vector3 placedEuler,
            string reason)
        {
            // The reason is visible only during the synchronous PlaceShipObject call. The finally
            // block clears it even if that call throws.
            _placementReason = reason;
            try
            {
                manager.PlaceShipObject(placedPosition, placedEuler, placeable, false);
            }
            finally
            {
                _placementReason = null;
            }

            NetworkObject netObject = console.NetObject;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // The RPC is sent only for a spawned network object and when a local player exists,
            // and it passes that player's client id. Otherwise placement stays local.
            if (netObject != null && netObject.IsSpawned && gnm != null && gnm.localPlayerController != null)
            {
                manager.PlaceShipObjectClientRpc(
                    placedPosition,
                    placedEuler,
                    new NetworkObjectReference(netObject),
                    (int)gnm.localPlayerController.playerClientId);
            }
        }

        /// <summary>
        /// Build mode is cancelled first if the local player is placing this console, so the
        /// manager never holds a despawned object. Spawned network objects are despawned with
        /// destroy, and others are destroyed directly.
        /// </summary>
        internal static void DespawnHostConsole(TurretConsole console)
        {
            if (console != null)
            {
                ShipBuildModeManager manager = ShipBuildModeManager.Instance;
                if (manager != null && console.IsLocallyPlacing())
                {
                    manager.CancelBuildMode(true);
                }

                NetworkObject netObject = console.NetObject;
                if (netObject != null && netObject.IsSpawned)
                {
                    netObject.Despawn(true);
                }
                else
                {
                    Object.Destroy(console.gameObject);
                }
            }

            StartOfRound start = StartOfRound.Instance;
            // The spawned-unlockable record is removed even when console is null, so a later spawn
            // does not see a stale entry for this id.
            if (start != null && start.SpawnedShipUnlockables != null && _unlockableId >= 0)
            {
                start.SpawnedShipUnlockables.Remove(_unlockableId);
            }
        }

        // --- Default pose and floor probe ------------------------------------

        internal static TurretConsoleDefaultFrame ResolveDefaultFrame(Transform ship, out bool onMonitorWall)
        {
            Transform monitorWall = ship != null ? ship.Find("ShipModels2b/MonitorWall") : null;
            Vector3 wallPosition;
            float wallYaw = 9.192f;
            float wallWidth = 1.1554868f;
            onMonitorWall = monitorWall != null && ship != null;
            if (onMonitorWall)
            {
                wallPosition = TurretConsolePlacement.ToAutoParentOffset(ElevatorFrame(ship), monitorWall.position);
                wallYaw = TurretConsolePlacement.YawOf(ship.InverseTransformDirection(monitorWall.forward));
                wallWidth = monitorWall.lossyScale.x;
            }
            else
            {
                wallPosition = TurretConsoleSpec.VanillaMonitorWallPosition;
            }

            return TurretConsolePlacement.ComputeDefaultFrame(Layout.ShipLayoutManager.FixtureLayout(Layout.HullFace.Left), wallPosition, wallYaw, wallWidth);
        }

        internal static TurretConsoleDefaultPose ResolveDefaultPose(Transform ship, Transform self)
        {
            bool onMonitorWall;
            TurretConsoleDefaultFrame frame = ResolveDefaultFrame(ship, out onMonitorWall);
            Layout.ShipLayoutType layoutType = frame.Layout;
            Vector3 unsnappedLocal = frame.UnsnappedLocal;
            float unsnappedYaw = frame.UnsnappedYaw;

            if (ship == null)
            {
                // Without a ship nothing can be probed. The unsnapped frame pose is returned with
                // the snapped and floor flags false.
                return new TurretConsoleDefaultPose(frame, unsnappedLocal, unsnappedYaw, false, false, false);
            }

            int mask = Layout.ShipFurnitureUnlockable.GetPlacementMask(ShipBuildModeManager.Instance);
            TurretConsoleElevatorFrame elevatorFrame = ElevatorFrame(ship);
            Vector3 inward = TurretConsolePlacement.RotateYaw(new Vector3(0f, 0f, 1f), unsnappedYaw);

            RaycastHit wallHit;
            // The ray starts 1 in front of the unsnapped panel point and runs 2.5 back along
            // -inward. A wall anywhere from 1 in front of that point to 1.5 behind it can
            // therefore be hit. The console's own colliders are skipped.
            bool wallFound = TryNearestHit(
                TurretConsolePlacement.FromAutoParentOffset(elevatorFrame, unsnappedLocal + inward * 1f),
                ship.TransformDirection(-inward),
                2.5f,
                mask,
                self,
                out wallHit);

            Vector3 wallWorld = wallFound
                ? TurretConsolePlacement.ToAutoParentOffset(elevatorFrame, wallHit.point)
                : unsnappedLocal;
            // With no hit, an up normal and the unsnapped point are passed on. SnapToWall also
            // receives wallFound false and chooses from that.
            Vector3 wallNormal = wallFound ? ship.InverseTransformDirection(wallHit.normal) : Vector3.up;

            // The floor snap waits for the root raycast: down there the only wall may be the shaft's cap.
            Vector3 snappedLocal;
            float snappedYaw;
            bool snapped = TurretConsolePlacement.SnapToWall(
                unsnappedLocal, unsnappedYaw, wallFound, wallWorld, wallNormal, out snappedLocal, out snappedYaw);
            // Only the first miss per process is logged. Each later miss still falls back to the
            // unsnapped pose without logging.
            if (!snapped && !_wallMissLogged)
            {
                _wallMissLogged = true;
                ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems.TurretConsole] No wall behind the " +
                    string.Format("{0} default console panel at {1}; ", layoutType, unsnappedLocal) +
                    "using the unsnapped pose.");
            }

            Vector3 rootLocal;
            bool floorConfirmed;
            // The snapped height is the fallback, so when no floor is found the root keeps the
            // snapped y.
            rootLocal = LevelRoot(ship, snappedLocal, snappedYaw, snappedLocal.y, self, out floorConfirmed);

            return new TurretConsoleDefaultPose(frame, rootLocal, snappedYaw, onMonitorWall, snapped, floorConfirmed);
        }

        // A degenerate hit must not block the pose, and the shaft's own cap must not pass for the deck.
        internal static bool TryProbeShipFloor(
            Vector3 originWorld,
            Transform ship,
            float distance,
            Transform self,
            out Vector3 floorWorld)
        {
            floorWorld = originWorld;
            if (ship == null)
            {
                return false;
            }

            // NameToLayer returns -1 for an unknown name, and then RoomLayerFallback is used. The
            // mask is cached from then on.
            if (_shipFloorMask == 0)
            {
                int room = LayerMask.NameToLayer("Room");
                _shipFloorMask = 1 << (room >= 0 ? room : RoomLayerFallback);
            }

            Vector3 shipUp = ship.up;
            int count = Physics.RaycastNonAlloc(
                originWorld, -shipUp, FloorProbeHits, distance, _shipFloorMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = FloorProbeHits[i].collider;
                if (collider == null)
                {
                    // A hit with no collider still gets a slot, holding a default candidate, so
                    // candidate i keeps matching hit i.
                    FloorCandidates[i] = default(TurretConsoleFloorCandidate);
                    continue;
                }

                bool elevatorRelated = collider.GetComponentInParent<AutoParentToShip>() != null ||
                    collider.gameObject.layer == 26;
                FloorCandidates[i] = new TurretConsoleFloorCandidate(
                    FloorProbeHits[i].distance,
                    ShipOwnedColliders.IsShipOwned(collider, ship),
                    elevatorRelated,
                    self != null && collider.transform.IsChildOf(self),
                    Vector3.Dot(FloorProbeHits[i].normal, shipUp));
            }

            // Only the first count candidates are handed over. Entries past count belong to
            // earlier probes. A negative pick means no hit qualifies as the floor.
            int pick = TurretConsolePlacement.SelectShipFloor(FloorCandidates, count);
            if (pick < 0)
            {
                return false;
            }

            floorWorld = FloorProbeHits[pick].point;
            return true;
        }

        /// <summary>
        /// RaycastNonAlloc does not return hits in a guaranteed order, so the loop keeps the
        /// smallest distance seen. Null colliders and colliders under self are skipped. Returns
        /// false, with a default hit, when nothing is left.
        /// </summary>
        internal static bool TryNearestHit(Vector3 origin, Vector3 direction, float distance, int mask, Transform self, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);

            int count = Physics.RaycastNonAlloc(origin, direction, ProbeHits, distance, mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider collider = ProbeHits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                if (self != null && collider.transform.IsChildOf(self))
                {
                    continue;
                }

                if (ProbeHits[i].distance >= best)
                {
                    continue;
                }

                best = ProbeHits[i].distance;
                nearest = ProbeHits[i];
            }

            return best < float.MaxValue;
        }

        private static bool IsInsideShipRoom(StartOfRound start, Vector3 worldPosition)
        {
            // The inner room bounds are preferred. The whole-ship bounds are used only when the
            // inner room has none, and the result is false when neither exists.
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

        private static AudioClip FindVanillaPlaceObjectSfx()
        {
            // A found clip is cached for the rest of the process. A failed search is remembered
            // only per StartOfRound instance.
            if (_placeObjectSfx != null)
            {
                return _placeObjectSfx;
            }

            StartOfRound start = StartOfRound.Instance;
            List<UnlockableItem> unlockables = start != null && start.unlockablesList != null
                ? start.unlockablesList.unlockables
                : null;
            if (unlockables == null || ReferenceEquals(start, _placeObjectSfxSearchedIn))
            {
                return null;
            }

            _placeObjectSfxSearchedIn = start;
            for (int i = 0; i < unlockables.Count; i++)
            {
                // This console's own entry is skipped, since its placeable is the one that lacks
                // the sound.
                GameObject prefab = i != _unlockableId && unlockables[i] != null
                    ? unlockables[i].prefabObject
                    : null;
                PlaceableShipObject vanillaPlaceable = prefab != null
                    ? prefab.GetComponentInChildren<PlaceableShipObject>(true)
                    : null;
                if (vanillaPlaceable != null && vanillaPlaceable.placeObjectSFX != null)
                {
                    _placeObjectSfx = vanillaPlaceable.placeObjectSFX;
                    break;
                }
            }

            return _placeObjectSfx;
        }

        // --- Prefab construction ---------------------------------------------

        private static void EnsurePrefabBuilt()
        {
            // Built once per process. The default pose computed from the fixed wall values and the
            // Vanilla mount only seeds the prefab root's offsets, and host placement replaces them
            // per round.
            if (_prefab != null)
            {
                return;
            }

            Vector3 rootLocal;
            float rootYaw;
            TurretConsolePlacement.ComputeDefaultPose(
                TurretConsoleSpec.VanillaMonitorWallPosition,
                9.192f,
                1.1554868f,
                TurretConsolePlacement.DefaultWallMount(Layout.ShipLayoutType.Vanilla),
                out rootLocal,
                out rootYaw);

            GameObject root = new GameObject("MITEZOShipSystems_TurretConsoleFurniture");
            AutoParentToShip parent = Layout.ShipFurnitureUnlockable.ConfigurePrefabRoot(
                root,
                "MITEZOShipSystems_TurretConsoleFurniture",
                rootLocal,
                new Vector3(0f, rootYaw, 0f));

            GameObject holder = new GameObject("MITEZOShipSystems_TurretConsoleFurnitureHolder");
            // The holder is inactive and kept across scene loads. The root under it is inactive in
            // the hierarchy, so its components do not wake on the prefab itself, while instances
            // made from it start active.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);

            NetworkObject netObject = root.GetComponent<NetworkObject>();
            // Parent sync is turned off while the unspawned root is reparented under the holder,
            // so the move is not taken as a network parent change. It is turned back on for
            // spawned instances.
            netObject.AutoObjectParentSync = false;
            root.transform.SetParent(holder.transform, false);
            netObject.AutoObjectParentSync = true;

            root.SetActive(true);

            GameObject bundlePrefab = TryLoadBundlePrefab();

            Vector3 boxCentre = TurretConsoleSpec.InteractCentre;
            Vector3 boxSize = TurretConsoleSpec.InteractSize;

            // The stand is created first because the interaction trigger uses it as its player
            // position node. The handle and trigger both use the same interaction box.
            Transform stand = CreateOperatorStand(root.transform);
            ConfigurePlaceableHandle(root, parent, boxCentre, boxSize);
            CreateInteractTrigger(root.transform, boxCentre, boxSize, stand);
            CreateVisual(root.transform, bundlePrefab);

            // Added after every child exists. The TurretConsole component is what
            // TryFindSpawnedConsole looks for on spawned instances.
            root.AddComponent<TurretConsolePlacementGuard>();
            root.AddComponent<TurretConsole>();

            _prefab = root;
        }

        private static GameObject TryLoadBundlePrefab()
        {
            GameObject loaded = null;

            AssetBundle bundle;
            if (SidecarBundle.TryLoad("zenririx-turret-console.bundle", out bundle))
            {
                // Returns null, and logs an error, when the bundle or the prefab asset cannot be
                // loaded. CreateVisual then builds the plain fallback box.
                loaded = bundle.LoadAsset<GameObject>("assets/zenririx/shipsystems/turretconsole/zenririx_turretconsole.prefab");
            }

            if (loaded == null)
            {
                ShipSystemsBootstrap.Log?.LogError("[MITEZOShipSystems.TurretConsole] " +
                    "zenririx-turret-console.bundle or its prefab assets/zenririx/shipsystems/turretconsole/zenririx_turretconsole.prefab" +
                    " is missing; the console uses a plain stand-in box with the contract anchors.");
                return null;
            }

            // HideAndDontSave includes DontUnloadUnusedAsset. The loaded prefab, its meshes and
            // its materials therefore survive unused-asset unloads while instances still refer to
            // them.
            loaded.hideFlags = HideFlags.HideAndDontSave;
            MeshFilter[] meshFilters = loaded.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                if (meshFilters[i].sharedMesh != null)
                {
                    meshFilters[i].sharedMesh.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            Renderer[] renderers = loaded.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                for (int j = 0; j < materials.Length; j++)
                {
                    if (materials[j] != null)
                    {
                        materials[j].hideFlags = HideFlags.HideAndDontSave;
                    }
                }
            }

            return loaded;
        }

        private static Transform CreateOperatorStand(Transform root)
        {
            Vector3 localPosition;
            float localYaw;
            // The operator stand comes from the operator anchor turned 180 degrees, matching the
            // OperatorAnchor that CreateVisual ensures.
            TurretConsolePlacement.ProjectStand(
                TurretConsoleSpec.OperatorAnchorLocal, 180f, false, 0f, out localPosition, out localYaw);

            GameObject stand = new GameObject("OperatorStand");
            stand.transform.SetParent(root, false);
            stand.transform.localPosition = localPosition;
            stand.transform.localRotation = Quaternion.Euler(0f, localYaw, 0f);
            return stand.transform;
        }

        /// <summary>
        /// Both box colliders share the handle's centre and size. The trigger one is the collider
        /// that build mode checks, and the solid one gives the handle a physical body. wallOffset
        /// is the box centre's z, so wall placement keeps that depth from the wall.
        /// </summary>
        private static void ConfigurePlaceableHandle(GameObject root, AutoParentToShip parent, Vector3 boxCentre, Vector3 boxSize)
        {
            GameObject handle = new GameObject("TurretConsole_PlaceableHandle");
            handle.transform.SetParent(root.transform, false);
            handle.transform.localPosition = boxCentre;
            handle.transform.localRotation = Quaternion.identity;
            handle.transform.localScale = Vector3.one;
            // The handle uses layer 26, and TryProbeShipFloor counts layer-26 colliders as
            // elevator-related.
            handle.layer = 26;
            FuelRuntimeUtility.SetTagSafe(handle, "PlaceableObject");

            BoxCollider interactCollider = handle.AddComponent<BoxCollider>();
            interactCollider.isTrigger = true;
            interactCollider.center = Vector3.zero;
            interactCollider.size = boxSize;

            BoxCollider placeCollider = handle.AddComponent<BoxCollider>();
            placeCollider.isTrigger = false;
            placeCollider.center = Vector3.zero;
            placeCollider.size = boxSize;

            // TVScript.playerGrabSpeakerSFX receives background speaker samples; the game sets the same shared fields.
            AudioSource grabSpeaker = handle.AddComponent<AudioSource>();
            grabSpeaker.playOnAwake = false;
            grabSpeaker.spatialBlend = 1f;
            grabSpeaker.dopplerLevel = 0f;
            grabSpeaker.minDistance = 1f;
            grabSpeaker.maxDistance = 12f;

            // Build mode reads its mesh and transform from a hidden cube of the same box size, not
            // from the visual.
            MeshFilter proxyMesh = CreatePlacementMeshProxy(root.transform, boxCentre, boxSize);

            PlaceableShipObject placeable = handle.AddComponent<PlaceableShipObject>();
            placeable.unlockableID = _unlockableId;
            placeable.parentObject = parent;
            placeable.mainMesh = proxyMesh;
            placeable.mainTransform = proxyMesh.transform;
            placeable.placeObjectCollider = interactCollider;
            placeable.yOffset = TurretConsolePlacement.HandleYOffset;
            placeable.AllowPlacementOnWalls = true;
            placeable.overrideWallOffset = true;
            placeable.wallOffset = boxCentre.z;
            placeable.AllowPlacementOnCounters = false;
            placeable.doCollisionPointCheck = false;
        }

        /// <summary>
        /// The cube's collider is destroyed and its renderer turned off, so it supplies only a mesh
        /// shape, with no physics and nothing drawn.
        /// </summary>
        private static MeshFilter CreatePlacementMeshProxy(Transform root, Vector3 boxCentre, Vector3 boxSize)
        {
            GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            proxy.name = "TurretConsole_PlacementMeshProxy";
            proxy.transform.SetParent(root, false);
            proxy.transform.localPosition = boxCentre;
            proxy.transform.localRotation = Quaternion.identity;
            proxy.transform.localScale = boxSize;

            Collider collider = proxy.GetComponent<Collider>();
            if (collider != null)
            {
                Object.Destroy(collider);
            }

            Renderer renderer = proxy.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }

            return proxy.GetComponent<MeshFilter>();
        }

        /// <summary>
        /// The trigger's box repeats the handle's box, but in root space. Players are locked to the
        /// stand node and run the typing animation until it is stopped manually.
        /// </summary>
        private static void CreateInteractTrigger(Transform root, Vector3 boxCentre, Vector3 boxSize, Transform stand)
        {
            GameObject triggerObject = new GameObject("TurretConsole_InteractTrigger");
            triggerObject.transform.SetParent(root, false);
            triggerObject.layer = FuelRuntimeUtility.InteractLayer;
            FuelRuntimeUtility.SetTagSafe(triggerObject, "InteractTrigger");

            BoxCollider boxCollider = triggerObject.AddComponent<BoxCollider>();
            boxCollider.isTrigger = true;
            boxCollider.center = boxCentre;
            boxCollider.size = boxSize;

            InteractTrigger trigger = triggerObject.AddComponent<InteractTrigger>();
            // The trigger starts non-interactable, so the hover text is the Offline tip until
            // something sets interactable.
            trigger.interactable = false;
            trigger.hoverTip = TurretConsole.OperateHintText();
            trigger.disabledHoverTip = TurretConsoleRules.HoverText(TurretConsoleBlock.Offline);
            trigger.holdTip = string.Empty;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = false;
            trigger.holdInteraction = false;
            trigger.timeToHold = 0.5f;
            trigger.timeToHoldSpeedMultiplier = 1f;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 1f;
            trigger.disableTriggerMesh = true;
            // Each event gets its own new instance instead of being left unset.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();
            trigger.specialCharacterAnimation = true;
            trigger.stopAnimationManually = true;
            trigger.stopAnimationString = "SA_stopAnimation";
            trigger.hidePlayerItem = true;
            trigger.animationWaitTime = 2f;
            trigger.animationString = "SA_Typing";
            trigger.lockPlayerPosition = true;
            trigger.playerPositionNode = stand;
            trigger.clampLooking = false;
            trigger.setVehicleAnimation = false;
            trigger.allowUseWhileInAnimation = false;
            trigger.isLadder = false;
        }

        private static void CreateVisual(Transform root, GameObject bundlePrefab)
        {
            GameObject visual;
            if (bundlePrefab != null)
            {
                visual = Object.Instantiate(bundlePrefab, root, false);
                visual.hideFlags = HideFlags.None;
                // Colliders that come with the bundle are destroyed, so that only the handle,
                // proxy and trigger define the console's physical and interaction shape.
                Collider[] ownColliders = visual.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < ownColliders.Length; i++)
                {
                    Object.Destroy(ownColliders[i]);
                }
            }
            else
            {
                visual = new GameObject();
                visual.transform.SetParent(root, false);
                CreateFallbackHousing(visual.transform);
            }

            visual.name = "Visual";
            // The visual is reset to the root's origin with unit scale, whatever transform the
            // bundle prefab carried.
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            // Assigned seats, not markers: add-only under the client-side visual, only when the bundle left them out.
            EnsureAnchor(visual.transform, "OperatorAnchor",
                TurretConsoleSpec.OperatorAnchorLocal, Quaternion.Euler(0f, 180f, 0f));
            EnsureAnchor(visual.transform, "WallSnap",
                TurretConsoleSpec.WallSnapLocal, Quaternion.identity);
        }

        /// <summary>
        /// Does nothing if a child with this name already exists. An existing anchor is never
        /// moved, and one is created only when missing.
        /// </summary>
        private static void EnsureAnchor(Transform visual, string name, Vector3 localPosition, Quaternion localRotation)
        {
            if (visual.Find(name) != null)
            {
                return;
            }

            GameObject anchor = new GameObject(name);
            anchor.transform.SetParent(visual, false);
            anchor.transform.localPosition = localPosition;
            anchor.transform.localRotation = localRotation;
        }

        private static void CreateFallbackHousing(Transform visual)
        {
            GameObject housing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            housing.name = "TurretConsole_FallbackHousing";
            housing.transform.SetParent(visual, false);
            // The fallback box fills the interaction box exactly, so what is drawn matches what
            // can be interacted with.
            housing.transform.localPosition = TurretConsoleSpec.InteractCentre;
            housing.transform.localRotation = Quaternion.identity;
            housing.transform.localScale = TurretConsoleSpec.InteractSize;

            Collider collider = housing.GetComponent<Collider>();
            if (collider != null)
            {
                Object.Destroy(collider);
            }

            Renderer renderer = housing.GetComponent<Renderer>();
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

            // The shader lookup goes through HDRP unlit, then built-in unlit colour, then
            // Standard. The material is created once and shared by every fallback housing.
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            _fallbackMaterial = new Material(shader)
            {
                color = new Color(0.16f, 0.18f, 0.17f, 1f),
                hideFlags = HideFlags.HideAndDontSave
            };
            // The colour is also written to _UnlitColor and _BaseColor when they exist, because
            // different shaders read the tint from different properties.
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

        // --- UnlockableItem registration -------------------------------------

        private static void EnsureUnlockableDefined()
        {
            if (_unlockable != null)
            {
                return;
            }

            _unlockable = new UnlockableItem();
            Layout.ShipFurnitureUnlockable.ConfigureUnlockable(_unlockable, "Turret Console", _prefab);
            if (!_dawnUnlockableDefined)
            {
                _dawnUnlockableDefined = Layout.ShipFurnitureUnlockable.TryDefineDawnUnlockable(
                    _unlockable,
                    "mitezo_ship_systems",
                    "turret_console",
                    "turret console");
            }
        }

        /// <summary>
        /// Returns without changes, leaving the id as it was, when there is no StartOfRound or
        /// unlockable list. Otherwise RegisterInList returns the list index, which becomes the id.
        /// It may also replace _unlockable through the ref argument.
        /// </summary>
        private static void EnsureUnlockableRegistered()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.unlockablesList == null || start.unlockablesList.unlockables == null)
            {
                return;
            }

            EnsureUnlockableDefined();
            _unlockableId = Layout.ShipFurnitureUnlockable.RegisterInList(
                start.unlockablesList.unlockables, "Turret Console", _prefab, "turret console", ref _unlockable);
        }

        /// <summary>
        /// Spawned means this call created the console, ConsoleAppeared means one already existed,
        /// and Failed covers every precondition or spawn failure.
        /// </summary>
        internal enum HostSpawnResult
        {
            Spawned,
            ConsoleAppeared,
            Failed
        }
    }
}
