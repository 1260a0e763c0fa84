/*
 * Builds the fuel chute furniture prefab once at runtime, registers it as a network prefab and as
 * an entry in the round's unlockables list, and keeps the resulting list index in a static id.
 * Host spawning has two steps: TryPrepareHostSpawn marks the entry unlocked and gives it an
 * in-ship pose, then TrySpawnPreparedChute asks the furniture helper to spawn it and finds the
 * result. ConfigureSpawnedChute then restamps the id, adds the placement guard, pulls a chute that
 * landed outside the ship back to the default pose, and fixes its placement options. The default
 * pose depends on whether the ship layout looks vanilla. Until EnsureRegistered assigns the id, it
 * stays -1, and every spawn or id check fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class FuelChuteFurnitureRegistry
    {
        /// <summary>
        /// ChuteAppeared means no new spawn happened because a chute was already found, or because
        /// the stale spawned entry could not be cleared; it is distinct from Failed.
        /// </summary>
        internal enum HostSpawnResult
        {
            Spawned,
            ChuteAppeared,
            Failed
        }

        internal const string UnlockableName = "Fuel Chute";
        private const string PrefabName = "MITEZOShipSystems_FuelChuteFurniture";
        private const float LowerFloorMinLocalY = -0.35f;
        internal const float LowerFloorMaxLocalY = 1.25f;
        /// <summary>
        /// Ship-local default pose for layouts judged non-vanilla. ResolveDefaultLocalPosition
        /// chooses between this value and the vanilla one below.
        /// </summary>
        private static readonly Vector3 DefaultLocalPosition =
            new Vector3(-2.65f, 0.025f, -4.10f);
        private static readonly Vector3 VanillaDefaultLocalPosition =
            new Vector3(4.1669f, -0.0083f, -8.63f);
        private static readonly Vector3 DefaultEuler = new Vector3(0f, 180f, 0f);
        /// <summary>
        /// Thin trigger footprint used as the placement bounds of the handle; its 0.02 height keeps
        /// it a flat pad.
        /// </summary>
        private static readonly Vector3 PlacementColliderSize =
            new Vector3(1.35f, 0.02f, 1.35f);
        /// <summary>
        /// The four selection boxes form a square frame around the centre. For example, the north
        /// box spans x -0.66..0.66 and, being 0.16 deep at z 0.66, covers z 0.58..0.74.
        /// </summary>
        private static readonly Vector3 SelectionHandleLongSize =
            new Vector3(1.32f, 0.035f, 0.16f);
        private static readonly Vector3 SelectionHandleSideSize =
            new Vector3(0.16f, 0.035f, 1.32f);
        private static readonly Vector3 SelectionHandleNorthPosition =
            new Vector3(0f, 0.026f, 0.66f);
        private static readonly Vector3 SelectionHandleSouthPosition =
            new Vector3(0f, 0.026f, -0.66f);
        private static readonly Vector3 SelectionHandleEastPosition =
            new Vector3(0.66f, 0.026f, 0f);
        private static readonly Vector3 SelectionHandleWestPosition =
            new Vector3(-0.66f, 0.026f, 0f);
        private const string DawnNamespace = "mitezo_ship_systems";
        private const string DawnUnlockableKey = "fuel_chute";

        private static GameObject _prefab;
        private static UnlockableItem _unlockable;
        /// <summary>
        /// Stays -1 until RegisterInList returns an index. Every lookup and spawn path requires a
        /// value of 0 or more.
        /// </summary>
        private static int _unlockableId = -1;

        internal static int UnlockableId => _unlockableId;

        /// <summary>
        /// Records whether TryDefineDawnUnlockable reported success, so that call is skipped once
        /// it has succeeded.
        /// </summary>
        private static bool _dawnUnlockableDefined;

        /// <summary>
        /// The order matters. The prefab must exist before network registration and before the
        /// unlockable definition, because both take _prefab, and the id can only be stamped after
        /// RegisterInList has produced it. Without a StartOfRound, the id keeps its previous value.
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
        /// Runs only on the server. It returns false for a missing round, an unregistered id, a
        /// stale entry that could not be cleared, or an id past the end of the unlockables list.
        /// </summary>
        internal static bool TryPrepareHostSpawn()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || _unlockableId < 0 ||
                !ShipFurnitureUnlockable.IsServerRuntime())
            {
                return false;
            }

            if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(
                    round,
                    _unlockableId))
            {
                return false;
            }

            // Bounds guard on the list, so an id registered against a different list yields false
            // instead of throwing.
            UnlockableItem item = _unlockableId < round.unlockablesList.unlockables.Count
                ? round.unlockablesList.unlockables[_unlockableId]
                : null;
            if (item == null)
            {
                return false;
            }

            // Marks the entry unlocked and out of storage so it is eligible to spawn, then fixes
            // its saved pose before the spawn reads it.
            item.hasBeenUnlockedByPlayer = true;
            item.alreadyUnlocked = true;
            item.inStorage = false;
            PrepareSpawnPose(item);
            FuelChuteAssetLoader.WarmVanillaFlameSource();
            return true;
        }

        /// <summary>
        /// Only a Spawned result fills root and controller. ChuteAppeared and Failed leave both
        /// null, so a caller that gets ChuteAppeared has to look the chute up through
        /// TryFindSpawnedChute.
        /// </summary>
        internal static HostSpawnResult TrySpawnPreparedChute(
            out GameObject root,
            out FuelChuteController controller)
        {
            root = null;
            controller = null;

            StartOfRound round = StartOfRound.Instance;
            if (round == null || _unlockableId < 0 ||
                !ShipFurnitureUnlockable.IsServerRuntime())
            {
                return HostSpawnResult.Failed;
            }

            // An existing chute short-circuits before any spawn call, which avoids a second copy.
            // Its references go into locals and are not returned.
            if (TryFindSpawnedChute(out GameObject existing, out FuelChuteController existingController) ||
                !ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(
                    round,
                    _unlockableId))
            {
                return HostSpawnResult.ChuteAppeared;
            }

            if (!ShipFurnitureUnlockable.TryInvokeSpawnUnlockable(
                    round,
                    _unlockableId,
                    _prefab,
                    "fuel chute"))
            {
                return HostSpawnResult.Failed;
            }

            // The spawn call gives back only success, so the new chute is found again through the
            // spawned-unlockables map or the controller scan. If neither finds it, the result is
            // Failed.
            return TryFindSpawnedChute(out root, out controller)
                ? HostSpawnResult.Spawned
                : HostSpawnResult.Failed;
        }

        /// <summary>
        /// EnsureRegistered runs first so the id and prefab are current on this instance before
        /// they are stamped onto the spawned root.
        /// </summary>
        internal static void ConfigureSpawnedChute(
            GameObject root,
            FuelChuteController controller)
        {
            if (root == null)
            {
                return;
            }

            EnsureRegistered();
            ShipFurnitureUnlockable.StampUnlockableId(root, _unlockableId);
            EnsureGroundFloorGuard(root);
            // Moves an out-of-bounds chute back into the ship before the parent offsets below are
            // adjusted.
            EnsureSpawnedInsideShip(root);
            AutoParentToShip parent = root.GetComponent<AutoParentToShip>();
            if (parent != null)
            {
                Vector3 defaultLocalPosition = ResolveDefaultLocalPosition();
                // Offsets are forced on, but only zero offsets get the defaults, so a pose already
                // held in them is kept. The starting pose is always reset to the default.
                parent.overrideOffset = true;
                if (parent.positionOffset == Vector3.zero)
                {
                    parent.positionOffset = defaultLocalPosition;
                }
                if (parent.rotationOffset == Vector3.zero)
                {
                    parent.rotationOffset = DefaultEuler;
                }
                parent.startingPosition = defaultLocalPosition;
                parent.startingRotation = DefaultEuler;
                parent.disableObject = false;
            }

            LogPlacement(root, "configured");

            // Passing true includes inactive children, so disabled handles still receive the id
            // and placement restrictions.
            PlaceableShipObject[] placeables =
                root.GetComponentsInChildren<PlaceableShipObject>(true);
            for (int i = 0; i < placeables.Length; i++)
            {
                PlaceableShipObject placeable = placeables[i];
                if (placeable == null)
                {
                    continue;
                }
                placeable.unlockableID = _unlockableId;
                placeable.AllowPlacementOnWalls = false;
                placeable.AllowPlacementOnCounters = false;
                // Uses the same yOffset that ConfigurePlaceableComponent sets on the prefab, so
                // the prefab and spawned copies sit at one height.
                placeable.yOffset = 0.025f;
            }
        }

        internal static bool IsFuelChutePlaceable(PlaceableShipObject placeable)
        {
            return placeable != null &&
                   _unlockableId >= 0 &&
                   placeable.unlockableID == _unlockableId;
        }

        internal static bool IsGroundFloorPosition(Vector3 worldPosition)
        {
            return IsInsideShipBounds(worldPosition);
        }

        /// <summary>
        /// With no round this returns true, so placement is not blocked. The inner room bounds take
        /// priority over the whole ship bounds, and if neither exists every position counts as
        /// outside.
        /// </summary>
        private static bool IsInsideShipBounds(Vector3 worldPosition)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return true;
            }

            if (round.shipInnerRoomBounds != null)
            {
                return round.shipInnerRoomBounds.bounds.Contains(worldPosition);
            }

            if (round.shipBounds != null)
            {
                return round.shipBounds.bounds.Contains(worldPosition);
            }

            return false;
        }

        private static Vector3 ResolveDefaultLocalPosition()
        {
            if (!IsVanillaShipLayout())
            {
                return DefaultLocalPosition;
            }

            return VanillaDefaultLocalPosition;
        }

        /// <summary>
        /// A modded layout is detected either by an active marker child under the elevator
        /// transform or by the layout name. Inactive markers do not count. An empty name, or any
        /// exception, counts as vanilla.
        /// </summary>
        private static bool IsVanillaShipLayout()
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                Transform ship = round != null ? round.elevatorTransform : null;
                if (ship != null)
                {
                    if (HasActiveChild(ship, "ShipBoth_MITEZO") ||
                        HasActiveChild(ship, "ShipInsideBoth") ||
                        HasActiveChild(ship, "MelanieShip_MITEZO"))
                    {
                        return false;
                    }
                }

                string layoutName = ShipUpgradeState.CurrentLayoutName;
                if (string.IsNullOrWhiteSpace(layoutName))
                {
                    return true;
                }

                // Trimming and removing spaces and underscores lets variants match. For example,
                // "Wider And_Two Story" becomes "WiderAndTwoStory" and matches without regard to
                // case.
                string compact = layoutName.Trim()
                    .Replace(" ", string.Empty)
                    .Replace("_", string.Empty);
                return !compact.Equals("Wider", StringComparison.OrdinalIgnoreCase) &&
                       !compact.Equals("TwoStory", StringComparison.OrdinalIgnoreCase) &&
                       !compact.Equals("WiderAndTwoStory", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        private static bool HasActiveChild(Transform ship, string childName)
        {
            // Transform.Find with a plain name searches only direct children of the ship.
            Transform child = ship != null ? ship.Find(childName) : null;
            return child != null && child.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Converts the chosen ship-local default to world space. With no ship transform, the local
        /// vector is returned unchanged as a world position.
        /// </summary>
        private static Vector3 ResolveDefaultWorldPosition()
        {
            Vector3 local = ResolveDefaultLocalPosition();
            Transform ship = StartOfRound.Instance != null
                ? StartOfRound.Instance.elevatorTransform
                : null;
            return ship != null ? ship.TransformPoint(local) : local;
        }

        private static Vector3 ResolveDefaultWorldEuler()
        {
            Transform ship = StartOfRound.Instance != null
                ? StartOfRound.Instance.elevatorTransform
                : null;
            // Applies the ship's rotation and then the default yaw. An unrotated ship therefore
            // gives euler (0, 180, 0).
            Quaternion rotation = ship != null
                ? ship.rotation * Quaternion.Euler(DefaultEuler)
                : Quaternion.Euler(DefaultEuler);
            return rotation.eulerAngles;
        }

        /// <summary>
        /// The stored pose is replaced when the position or the rotation is exactly zero, or when
        /// the position lies outside the ship bounds. An exactly zero rotation is treated as unset
        /// as well.
        /// </summary>
        private static void PrepareSpawnPose(UnlockableItem item)
        {
            if (item == null)
            {
                return;
            }

            if (item.placedPosition == Vector3.zero ||
                item.placedRotation == Vector3.zero ||
                !IsInsideShipBounds(item.placedPosition))
            {
                item.placedPosition = ResolveDefaultWorldPosition();
                item.placedRotation = ResolveDefaultWorldEuler();
                // Clearing hasBeenMoved marks the pose as a default rather than one the player
                // chose.
                item.hasBeenMoved = false;
            }
        }

        /// <summary>
        /// Does nothing when the root is already inside the bounds. Otherwise it prefers placing
        /// through the build mode manager, and falls back to rewriting the parent offsets and
        /// calling MoveToOffset.
        /// </summary>
        private static void EnsureSpawnedInsideShip(GameObject root)
        {
            if (root == null ||
                IsInsideShipBounds(root.transform.position))
            {
                return;
            }

            PlaceableShipObject placeable =
                root.GetComponentInChildren<PlaceableShipObject>(true);
            if (placeable != null && ShipBuildModeManager.Instance != null)
            {
                ShipBuildModeManager.Instance.PlaceShipObject(
                    ResolveDefaultWorldPosition(),
                    ResolveDefaultWorldEuler(),
                    placeable,
                    false);
                return;
            }

            AutoParentToShip parent = root.GetComponent<AutoParentToShip>();
            if (parent != null)
            {
                parent.positionOffset = ResolveDefaultLocalPosition();
                parent.rotationOffset = DefaultEuler;
                parent.MoveToOffset();
            }
        }

        /// <summary>
        /// Logs the pose relative to the ship, with position to four decimals and euler angles to
        /// one. The empty catch means a logging failure never interrupts configuration.
        /// </summary>
        private static void LogPlacement(GameObject root, string phase)
        {
            try
            {
                if (root == null)
                {
                    return;
                }

                Transform ship = StartOfRound.Instance != null
                    ? StartOfRound.Instance.elevatorTransform
                    : null;
                Vector3 local = ship != null
                    ? ship.InverseTransformPoint(root.transform.position)
                    : root.transform.position;
                Vector3 relativeRotation = ship != null
                    ? (Quaternion.Inverse(ship.rotation) *
                       root.transform.rotation).eulerAngles
                    : root.transform.rotation.eulerAngles;
                ShipSystemsBootstrap.Log?.LogInfo(
                    $"[MITEZOShipSystems.FuelChute] Placed at ship-local " +
                    $"({local.x:F4}, {local.y:F4}, {local.z:F4}) " +
                    $"euler ({relativeRotation.x:F1}, {relativeRotation.y:F1}, " +
                    $"{relativeRotation.z:F1}) phase={phase} " +
                    $"layout={(IsVanillaShipLayout() ? "Vanilla" : "Modded")}.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the prefab only once. The default local pose is resolved at that moment, so the
        /// layout active on the first call is the one written into the prefab root.
        /// </summary>
        private static void EnsurePrefabBuilt()
        {
            if (_prefab != null)
            {
                return;
            }

            GameObject root = FuelChuteControllerFactory.CreateRuntimeObject(PrefabName);
            Vector3 defaultLocalPosition = ResolveDefaultLocalPosition();
            AutoParentToShip parent = ShipFurnitureUnlockable.ConfigurePrefabRoot(
                root,
                PrefabName,
                defaultLocalPosition,
                DefaultEuler);
            ConfigurePlaceableHandle(root, parent);
            EnsureGroundFloorGuard(root);
            _prefab = root;
        }

        /// <summary>
        /// Reuses an existing handle child if there is one, so a repeat call resets it instead of
        /// adding a duplicate, then forces its local transform back to identity under the root.
        /// </summary>
        private static void ConfigurePlaceableHandle(GameObject root, AutoParentToShip parent)
        {
            Transform existing = root.transform.Find("FuelChute_PlaceableHandle");
            GameObject handle = existing != null
                ? existing.gameObject
                : new GameObject("FuelChute_PlaceableHandle");
            handle.transform.SetParent(root.transform, false);
            handle.transform.localPosition = Vector3.zero;
            handle.transform.localRotation = Quaternion.identity;
            handle.transform.localScale = Vector3.one;
            handle.layer = 26;
            FuelRuntimeUtility.SetTagSafe(handle, "PlaceableObject");

            BoxCollider boundsCollider = handle.GetComponent<BoxCollider>();
            if (boundsCollider == null)
            {
                boundsCollider = handle.AddComponent<BoxCollider>();
            }
            // The placement bounds collider is a trigger, so it defines the footprint without
            // blocking movement.
            boundsCollider.isTrigger = true;
            boundsCollider.center = Vector3.zero;
            boundsCollider.size = PlacementColliderSize;

            AudioSource source = handle.GetComponent<AudioSource>();
            if (source == null)
            {
                source = handle.AddComponent<AudioSource>();
            }
            // A 3D source that stays silent on spawn and fades between 1 and 12 units, with no
            // pitch shift from motion.
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 1f;
            source.maxDistance = 12f;

            // The mesh proxy is parented to the root, not to the handle, so the placeable's main
            // transform is a sibling of the handle.
            MeshFilter mesh = CreatePlacementMeshProxy(root.transform);
            ConfigurePlaceableComponent(handle, parent, mesh, boundsCollider);
            CreateSelectionColliderHandles(handle, boundsCollider);
        }

        /// <summary>
        /// Every other BoxCollider on the handle is removed first, so repeat calls do not pile up
        /// frames. Object.Destroy is deferred to the end of the frame, so the old boxes still exist
        /// for the rest of that frame.
        /// </summary>
        private static void CreateSelectionColliderHandles(
            GameObject handle,
            BoxCollider placementCollider)
        {
            if (handle == null)
            {
                return;
            }

            BoxCollider[] colliders = handle.GetComponents<BoxCollider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i] != placementCollider)
                {
                    UnityEngine.Object.Destroy(colliders[i]);
                }
            }

            CreateSelectionColliderHandle(
                handle,
                "FuelChute_SelectHandle_North",
                SelectionHandleNorthPosition,
                SelectionHandleLongSize);
            CreateSelectionColliderHandle(
                handle,
                "FuelChute_SelectHandle_South",
                SelectionHandleSouthPosition,
                SelectionHandleLongSize);
            CreateSelectionColliderHandle(
                handle,
                "FuelChute_SelectHandle_East",
                SelectionHandleEastPosition,
                SelectionHandleSideSize);
            CreateSelectionColliderHandle(
                handle,
                "FuelChute_SelectHandle_West",
                SelectionHandleWestPosition,
                SelectionHandleSideSize);
        }

        private static void CreateSelectionColliderHandle(
            GameObject handle,
            string label,
            Vector3 center,
            Vector3 size)
        {
            // Each handle is a solid, non-trigger box on the handle object itself, so the four
            // together form a frame that raycasts can hit, around a trigger centre.
            BoxCollider collider = handle.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            collider.center = center;
            collider.size = size;
        }

        /// <summary>
        /// Reuses or adds the placeable. During the first prefab build _unlockableId is still -1,
        /// because EnsurePrefabBuilt runs before EnsureUnlockableRegistered; ConfigureSpawnedChute
        /// later writes the real id onto spawned placeables.
        /// </summary>
        private static PlaceableShipObject ConfigurePlaceableComponent(
            GameObject handle,
            AutoParentToShip parent,
            MeshFilter mesh,
            BoxCollider placementCollider)
        {
            PlaceableShipObject placeable = handle.GetComponent<PlaceableShipObject>();
            if (placeable == null)
            {
                placeable = handle.AddComponent<PlaceableShipObject>();
            }

            placeable.unlockableID = _unlockableId;
            placeable.parentObject = parent;
            placeable.mainMesh = mesh;
            // Uses the proxy's transform when a mesh exists and falls back to the handle
            // otherwise.
            placeable.mainTransform = mesh != null ? mesh.transform : handle.transform;
            placeable.placeObjectCollider = placementCollider;
            placeable.yOffset = 0.025f;
            placeable.overrideWallOffset = false;
            placeable.wallOffset = 0f;
            placeable.AllowPlacementOnWalls = false;
            placeable.AllowPlacementOnCounters = false;
            placeable.doCollisionPointCheck = false;
            return placeable;
        }

        /// <summary>
        /// Returns the first filter with a mesh whose name contains "Rim". If there is none, it
        /// returns the first filter with any mesh, and null if there are none at all.
        /// </summary>
        private static MeshFilter FindPlacementMesh(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            MeshFilter fallback = null;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                if (fallback == null)
                {
                    fallback = filter;
                }
                string name = filter.name ?? string.Empty;
                if (name.IndexOf("Rim", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return filter;
                }
            }

            return fallback;
        }

        /// <summary>
        /// An invisible flat cube of 1.4 by 0.05 by 1.4 whose collider is destroyed and renderer
        /// disabled, so only its MeshFilter serves as the placement shape.
        /// </summary>
        private static MeshFilter CreatePlacementMeshProxy(Transform parent)
        {
            GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            proxy.name = "FuelChute_PlacementMeshProxy";
            proxy.transform.SetParent(parent, false);
            proxy.transform.localPosition = Vector3.zero;
            proxy.transform.localRotation = Quaternion.identity;
            proxy.transform.localScale = new Vector3(1.4f, 0.05f, 1.4f);

            Collider collider = proxy.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            Renderer renderer = proxy.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }

            return proxy.GetComponent<MeshFilter>();
        }

        /// <summary>
        /// The item is created and configured only once. The Dawn definition is attempted only
        /// inside that first creation.
        /// </summary>
        private static void EnsureUnlockableDefined()
        {
            if (_unlockable != null)
            {
                return;
            }

            _unlockable = new UnlockableItem();
            ShipFurnitureUnlockable.ConfigureUnlockable(
                _unlockable,
                UnlockableName,
                _prefab);
            if (!_dawnUnlockableDefined)
            {
                _dawnUnlockableDefined = ShipFurnitureUnlockable.TryDefineDawnUnlockable(
                    _unlockable,
                    DawnNamespace,
                    DawnUnlockableKey,
                    "fuel chute");
            }
        }

        /// <summary>
        /// Returns without changes when the list is missing, leaving the id as it was.
        /// RegisterInList takes _unlockable by ref, so it may replace the stored item.
        /// </summary>
        private static void EnsureUnlockableRegistered()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.unlockablesList == null ||
                round.unlockablesList.unlockables == null)
            {
                return;
            }

            EnsureUnlockableDefined();
            _unlockableId = ShipFurnitureUnlockable.RegisterInList(
                round.unlockablesList.unlockables,
                UnlockableName,
                _prefab,
                "fuel chute",
                ref _unlockable);
        }

        /// <summary>
        /// The id lookup wins. If the map holds a live object, the result depends only on whether a
        /// controller sits under it, and the scan does not run. The scan skips the prefab itself
        /// and non-chute placeables, and takes the root from the placeable's parent object.
        /// </summary>
        internal static bool TryFindSpawnedChute(out GameObject root, out FuelChuteController controller)
        {
            root = null;
            controller = null;

            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.SpawnedShipUnlockables != null &&
                _unlockableId >= 0 &&
                round.SpawnedShipUnlockables.TryGetValue(_unlockableId, out GameObject spawned) &&
                spawned != null)
            {
                root = spawned;
                controller = spawned.GetComponentInChildren<FuelChuteController>(true);
                return controller != null;
            }

            IReadOnlyList<FuelChuteController> chutes = FuelChuteController.EnabledChutes;
            for (int i = 0; i < chutes.Count; i++)
            {
                FuelChuteController candidate = chutes[i];
                if (candidate == null || candidate.gameObject == _prefab)
                {
                    continue;
                }

                PlaceableShipObject placeable =
                    candidate.GetComponentInChildren<PlaceableShipObject>();
                if (!IsFuelChutePlaceable(placeable))
                {
                    continue;
                }

                root = placeable.parentObject != null
                    ? placeable.parentObject.gameObject
                    : placeable.gameObject;
                controller = root != null
                    ? root.GetComponentInChildren<FuelChuteController>(true)
                    : null;
                if (controller != null)
                {
                    return true;
                }
            }

            // Clears root so that a false result leaves both outputs null; controller is already
            // null whenever the loop finishes.
            root = null;
            return false;
        }

        /// <summary>
        /// Adds the guard only when it is missing, so repeated configuration never stacks guards.
        /// </summary>
        private static void EnsureGroundFloorGuard(GameObject root)
        {
            if (root != null &&
                root.GetComponent<FuelChuteFurniturePlacementGuard>() == null)
            {
                root.AddComponent<FuelChuteFurniturePlacementGuard>();
            }
        }
    }
}
