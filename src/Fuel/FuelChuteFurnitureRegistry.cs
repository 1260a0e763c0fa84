/*
 * Builds a runtime fuel chute prefab, registers it as a network prefab and as an entry in
 * StartOfRound's unlockables list, then spawns, places and finds its instances. EnsureRegistered
 * has to run first: it builds the prefab once, registers it, defines and registers the unlockable
 * and stamps the resulting id. Until then _unlockableId stays -1, so the spawn, placement and
 * lookup methods return early or fail. Host spawning has two steps: TryPrepareHostSpawn marks the
 * list entry unlocked and out of storage, then TrySpawnPreparedChute runs the game's unlockable
 * spawn path and finds the result. BeginVanillaSpawn and EndVanillaSpawn go around a spawn, waking
 * the prefab when the gate asks for it and deactivating it again afterwards. The file also holds a
 * build-mode guard against off-ground-floor placement, a grab prefix that refuses objects
 * mid-transfer, the deposit classifier and the intake trigger geometry.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Modules.Net;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Fuel
{
    /// <summary>
    /// Registers the spawnable Fuel Chute as shop furniture.
    /// </summary>
    internal static class FuelChuteFurnitureRegistry
    {
        /// <summary>
        /// Used as the display name given to ConfigureUnlockable and as the name RegisterInList
        /// files the entry under.
        /// </summary>
        internal const string UnlockableName = "Fuel Chute";

        /// <summary>
        /// Passed both to the factory that creates the object and to ConfigurePrefabRoot.
        /// </summary>
        private const string PrefabName = "MITEZOShipSystems_FuelChuteFurniture";
        /// <summary>
        /// Namespace and key together identify the Dawn unlockable that TryDefineDawnUnlockable
        /// defines.
        /// </summary>
        private const string DawnNamespace = "mitezo_ship_systems";
        private const string DawnUnlockableKey = "fuel_chute";

        /// <summary>
        /// Built once and reused as the spawn template. Lookups skip any object that is this prefab
        /// itself, so the template is never mistaken for a spawned chute.
        /// </summary>
        private static GameObject _prefab;
        private static UnlockableItem _unlockable;
        /// <summary>
        /// Records whether TryDefineDawnUnlockable returned true; the definition is only attempted
        /// while this is false.
        /// </summary>
        private static bool _dawnUnlockableDefined;
        /// <summary>
        /// -1 means not registered yet. Every spawn, lookup and ownership check rejects a negative
        /// id.
        /// </summary>
        private static int _unlockableId = -1;

        internal static int UnlockableId => _unlockableId;

        /// <summary>
        /// Footprint of the placement trigger: a 1.35 m square that is 2 cm thick, centred on the
        /// handle.
        /// </summary>
        private static readonly Vector3 PlacementColliderSize = new Vector3(1.35f, 0.02f, 1.35f);
        /// <summary>
        /// The four selection bars frame the footprint edges. North and south bars lie along x, and
        /// east and west bars lie along z, each centred 0.66 m out. A 0.16 m wide bar therefore
        /// covers 0.58 to 0.74 m from the centre.
        /// </summary>
        private static readonly Vector3 SelectionHandleLongSize = new Vector3(1.32f, 0.035f, 0.16f);
        private static readonly Vector3 SelectionHandleSideSize = new Vector3(0.16f, 0.035f, 1.32f);
        private static readonly Vector3 SelectionHandleNorthPosition = new Vector3(0f, 0.026f, 0.66f);
        private static readonly Vector3 SelectionHandleSouthPosition = new Vector3(0f, 0.026f, -0.66f);
        private static readonly Vector3 SelectionHandleEastPosition = new Vector3(0.66f, 0.026f, 0f);
        private static readonly Vector3 SelectionHandleWestPosition = new Vector3(-0.66f, 0.026f, 0f);

        /// <summary>
        /// Order matters. The prefab must exist before it is network-registered and before
        /// ConfigureUnlockable receives it, and the stamp needs the id that registration returns.
        /// Without StartOfRound, registration returns early and -1 is stamped. Repeated calls reuse
        /// the prefab and unlockable object; only the list registration and the stamp run again.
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
        /// First step of a host spawn. It returns false without StartOfRound, without a registered
        /// id, when the NetworkRole check fails, when the stale spawned entry cannot be cleared, or
        /// when the list entry is missing. On success the entry is flagged unlocked and not in
        /// storage, and the vanilla flame source is warmed before TrySpawnPreparedChute runs.
        /// </summary>
        internal static bool TryPrepareHostSpawn()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || _unlockableId < 0 || !NetworkRole.IsServerOrNoManager())
            {
                return false;
            }

            if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(startOfRound, _unlockableId))
            {
                return false;
            }

            UnlockableItem entry = ShipFurnitureUnlockable.GetListEntry(startOfRound, _unlockableId);
            if (entry == null)
            {
                return false;
            }

            entry.hasBeenUnlockedByPlayer = true;
            entry.alreadyUnlocked = true;
            entry.inStorage = false;
            FuelChuteAssetLoader.WarmVanillaFlameSource();
            return true;
        }

        /// <summary>
        /// Host/no-manager only: instantiates through Lethal's normal unlock spawn path. An existing chute
        /// counts as already present.
        /// </summary>
        internal static HostSpawnResult TrySpawnPreparedChute(out GameObject root, out FuelChuteController controller)
        {
            root = null;
            controller = null;

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || _unlockableId < 0 || !NetworkRole.IsServerOrNoManager())
            {
                return HostSpawnResult.Failed;
            }

            // A chute that already exists is reported as ChuteAppeared. Its root and controller
            // are discarded here, so both outputs stay null and a caller that needs them must call
            // TryFindSpawnedChute.
            if (TryFindSpawnedChute(out _, out _))
            {
                return HostSpawnResult.ChuteAppeared;
            }

            // Failing to clear the stale entry is also reported as ChuteAppeared rather than
            // Failed.
            if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(startOfRound, _unlockableId))
            {
                return HostSpawnResult.ChuteAppeared;
            }

            if (!ShipFurnitureUnlockable.TryInvokeSpawnUnlockable(
                    startOfRound,
                    _unlockableId,
                    _prefab,
                    "fuel chute"))
            {
                return HostSpawnResult.Failed;
            }

            // The spawn call succeeded but no chute with a controller could be found, so the
            // result is Failed with null outputs.
            if (!TryFindSpawnedChute(out root, out controller))
            {
                return HostSpawnResult.Failed;
            }

            return HostSpawnResult.Spawned;
        }

        /// <summary>
        /// The chute counts as owned only when the list entry at this index holds exactly this
        /// prefab. In that case the prefab is stamped with the given index, which may differ from
        /// _unlockableId. The gate is resolved from ownership, the fuel system flag and whether the
        /// prefab is already active. Wake activates the prefab, and the caller must pass that fact
        /// to EndVanillaSpawn so the prefab goes back to inactive. Skip only logs the reason.
        /// </summary>
        internal static FuelChuteSpawnGate BeginVanillaSpawn(int unlockableIndex)
        {
            UnlockableItem entry =
                ShipFurnitureUnlockable.GetListEntry(StartOfRound.Instance, unlockableIndex);
            bool owned =
                _prefab != null &&
                entry != null &&
                ReferenceEquals(entry.prefabObject, _prefab);
            if (owned)
            {
                ShipFurnitureUnlockable.StampUnlockableId(_prefab, unlockableIndex);
            }

            FuelChuteSpawnGate gate = FuelChutePlacementRules.ResolveSpawnGate(
                owned,
                owned && ShipSystemsController.IsFuelSystemEnabled(),
                _prefab != null && _prefab.activeSelf);
            if (gate == FuelChuteSpawnGate.Wake)
            {
                _prefab.SetActive(true);
            }
            else if (gate == FuelChuteSpawnGate.Skip)
            {
                ShipSystemsBootstrap.Log?.LogInfo(
                    "[MITEZOShipSystems.FuelChute] Fuel chute not spawned: the host's fuel system is off.");
            }

            return gate;
        }

        /// <summary>
        /// Deactivates the prefab only when BeginVanillaSpawn woke it, so a prefab that was already
        /// active stays as it was.
        /// </summary>
        internal static void EndVanillaSpawn(bool woke)
        {
            if (woke && _prefab != null)
            {
                _prefab.SetActive(false);
            }
        }

        /// <summary>
        /// Runs EnsureRegistered first so _unlockableId is current, then activates the instance and
        /// stamps it. The AutoParentToShip starting pose is replaced with the layout default. Every
        /// PlaceableShipObject, including inactive children, is retagged with the id and barred
        /// from walls and counters. Without AutoParentToShip the pose is only logged as "factory".
        /// A server or managerless session runs PlaceHostChute, and any other session applies the
        /// offset it already has and logs it as "host".
        /// </summary>
        internal static void ConfigureSpawnedChute(GameObject root, FuelChuteController controller)
        {
            if (root == null)
            {
                return;
            }

            EnsureRegistered();
            if (!root.activeSelf)
            {
                root.SetActive(true);
            }

            // Reset to None so the instance carries no hide or don't-save flags.
            root.hideFlags = HideFlags.None;
            ShipFurnitureUnlockable.StampUnlockableId(root, _unlockableId);
            EnsureGroundFloorGuard(root);

            AutoParentToShip parent = root.GetComponent<AutoParentToShip>();
            if (parent != null)
            {
                parent.overrideOffset = true;
                parent.startingPosition = ResolveDefaultLocalPosition();
                parent.startingRotation = FuelChutePlacementRules.DefaultEuler;
                parent.disableObject = false;
            }

            PlaceableShipObject[] placeables = root.GetComponentsInChildren<PlaceableShipObject>(true);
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
                // Matches the yOffset set on the prefab handle in ConfigurePlaceableComponent.
                placeable.yOffset = 0.025f;
            }

            if (parent == null)
            {
                LogPlacement(root, "configured", "factory");
                return;
            }

            if (NetworkRole.IsServerOrNoManager())
            {
                PlaceHostChute(root, "configured");
                return;
            }

            parent.MoveToOffset();
            LogPlacement(root, "configured", "host");
        }

        /// <summary>
        /// Does nothing, and logs nothing, unless the elevator transform, AutoParentToShip and the
        /// list entry are all present. The saved placedPosition and placedRotation are judged by
        /// whether they lie inside the ship bounds and by their height in elevator space. When the
        /// rules choose LayoutDefault, the chute is moved to the default for the current right-hull
        /// layout. Otherwise the saved pose is kept. Either way MoveToOffset applies the offset.
        /// </summary>
        internal static void PlaceHostChute(GameObject root, string phase)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            Transform elevatorTransform = startOfRound != null ? startOfRound.elevatorTransform : null;
            AutoParentToShip parent = root != null ? root.GetComponent<AutoParentToShip>() : null;
            UnlockableItem entry = ShipFurnitureUnlockable.GetListEntry(startOfRound, _unlockableId);
            if (elevatorTransform == null || parent == null || entry == null)
            {
                return;
            }

            FuelChutePoseSource source = FuelChutePlacementRules.ResolvePoseSource(
                entry.placedPosition,
                entry.placedRotation,
                IsInsideShipBounds(entry.placedPosition),
                elevatorTransform.InverseTransformPoint(entry.placedPosition).y);

            string sourceLabel = "saved";
            if (source == FuelChutePoseSource.LayoutDefault)
            {
                sourceLabel = PlaceAtLayoutDefault(root, ResolveChuteLayout())
                    ? "default"
                    : "default unplaced (no build-mode manager)";
            }

            entry.hasBeenUnlockedByPlayer = true;
            parent.MoveToOffset();
            LogPlacement(root, phase, sourceLabel);
        }

        /// <summary>
        /// Moves the chute to the new layout's default only when it has not been moved away from
        /// the old one. Yaw is read from the rotation offset: rotationOffset (0, 90, 0) turns
        /// forward into (1, 0, 0), and Atan2(1, 0) gives 90 degrees. Returns true only when the
        /// rules say Follow and PlaceAtLayoutDefault succeeds.
        /// </summary>
        internal static bool FollowHullLayout(
            GameObject root,
            ShipLayoutType previousLayout,
            ShipLayoutType layout)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            Transform elevatorTransform = startOfRound != null ? startOfRound.elevatorTransform : null;
            AutoParentToShip parent = root != null ? root.GetComponent<AutoParentToShip>() : null;
            if (elevatorTransform == null || parent == null)
            {
                return false;
            }

            Vector3 offset = parent.positionOffset;
            Vector3 facing = Quaternion.Euler(parent.rotationOffset)
                * Vector3.forward;
            float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            // World position is rebuilt from the elevator position plus the rotated offset, with
            // no scale applied, to test it against the ship bounds.
            bool inside = IsInsideShipBounds(
                elevatorTransform.position + elevatorTransform.rotation * offset);
            FuelChuteHullFollow decision = FuelChutePlacementRules.ResolveHullFollow(
                offset,
                yaw,
                FuelChutePlacementRules.DefaultLocal(previousLayout),
                FuelChutePlacementRules.DefaultLocal(layout),
                inside);
            if (decision != FuelChuteHullFollow.Follow || !PlaceAtLayoutDefault(root, layout))
            {
                return false;
            }

            parent.MoveToOffset();
            LogPlacement(root, "layout " + previousLayout + " to " + layout, "follow");
            return true;
        }

        /// <summary>
        /// True only while build mode is active and the object being placed carries the chute's
        /// unlockable id.
        /// </summary>
        internal static bool IsLocallyPlacing()
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            return manager != null &&
                   manager.InBuildMode &&
                   IsFuelChutePlaceable(ShipFurnitureUnlockable.GetPlacingObject(manager));
        }

        /// <summary>
        /// Needs the build-mode manager, the elevator and a placeable with a parentObject, and
        /// returns false without them. The ship-local layout default is turned into a scene
        /// position with TransformPoint. The scene rotation is the elevator rotation composed with
        /// DefaultEuler. The chute is placed locally first. The client RPC is sent only for a
        /// spawned NetworkObject with a local player, whose client id goes with it. True is
        /// returned even when the RPC is not sent.
        /// </summary>
        private static bool PlaceAtLayoutDefault(GameObject root, ShipLayoutType layout)
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            StartOfRound startOfRound = StartOfRound.Instance;
            Transform elevatorTransform = startOfRound != null ? startOfRound.elevatorTransform : null;
            PlaceableShipObject placeable = root != null
                ? root.GetComponentInChildren<PlaceableShipObject>(true)
                : null;
            if (manager == null || elevatorTransform == null || placeable == null || placeable.parentObject == null)
            {
                return false;
            }

            Vector3 scenePosition =
                elevatorTransform.TransformPoint(FuelChutePlacementRules.DefaultLocal(layout));

            Vector3 sceneEuler =
                (elevatorTransform.rotation * Quaternion.Euler(FuelChutePlacementRules.DefaultEuler))
                    .eulerAngles;
            manager.PlaceShipObject(
                scenePosition,
                sceneEuler,
                placeable,
                false);
            NetworkObject networkObject = root.GetComponent<NetworkObject>();
            GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
            if (networkObject != null &&
                networkObject.IsSpawned &&
                gameNetworkManager != null &&
                gameNetworkManager.localPlayerController != null)
            {
                manager.PlaceShipObjectClientRpc(
                    scenePosition,
                    sceneEuler,
                    new NetworkObjectReference(networkObject),
                    (int)gameNetworkManager.localPlayerController.playerClientId);
            }

            return true;
        }

        /// <summary>
        /// Matching is by unlockable id alone. The non-negative check keeps an unregistered id of
        /// -1 from matching placeables that also hold -1.
        /// </summary>
        internal static bool IsFuelChutePlaceable(PlaceableShipObject placeable)
        {
            return placeable != null &&
                   _unlockableId >= 0 &&
                   placeable.unlockableID == _unlockableId;
        }

        /// <summary>
        /// Without an elevator transform, as in the menu, only bounds containment is tested.
        /// Otherwise the placement rules also get the height in elevator-local space.
        /// </summary>
        internal static bool IsGroundFloorPosition(Vector3 worldPosition)
        {
            Transform elevatorTransform = StartOfRound.Instance != null
                ? StartOfRound.Instance.elevatorTransform
                : null;
            if (elevatorTransform == null)
            {
                // Menu / pre-StartOfRound fallback: world-space containment is the intent.
                return IsInsideShipBounds(worldPosition);
            }

            return FuelChutePlacementRules.IsGroundFloorPlacement(
                IsInsideShipBounds(worldPosition),
                elevatorTransform.InverseTransformPoint(worldPosition).y);
        }

        /// <summary>
        /// Prefers the inner room bounds and falls back to the whole ship bounds. Returns true when
        /// there is no StartOfRound, and false when neither collider exists.
        /// </summary>
        private static bool IsInsideShipBounds(Vector3 worldPosition)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return true;
            }

            if (startOfRound.shipInnerRoomBounds != null)
            {
                return startOfRound.shipInnerRoomBounds.bounds.Contains(worldPosition);
            }

            if (startOfRound.shipBounds != null)
            {
                return startOfRound.shipBounds.bounds.Contains(worldPosition);
            }

            return false;
        }

        /// <summary>
        /// The chute's layout follows the fixture layout of the right hull face, so the default
        /// pose moves with that face.
        /// </summary>
        internal static ShipLayoutType ResolveChuteLayout()
        {
            return ShipLayoutManager.FixtureLayout(HullFace.Right);
        }

        private static Vector3 ResolveDefaultLocalPosition()
        {
            return FuelChutePlacementRules.DefaultLocal(ResolveChuteLayout());
        }

        /// <summary>
        /// Logs position and rotation relative to the elevator, to 4 and 1 decimals. Without an
        /// elevator it logs world values instead.
        /// </summary>
        private static void LogPlacement(GameObject root, string phase, string source)
        {
            if (root == null)
            {
                return;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            Transform elevatorTransform = startOfRound != null ? startOfRound.elevatorTransform : null;
            Vector3 local = elevatorTransform != null
                ? elevatorTransform.InverseTransformPoint(root.transform.position)
                : root.transform.position;
            Vector3 euler = elevatorTransform != null
                ? (Quaternion.Inverse(elevatorTransform.rotation) * root.transform.rotation).eulerAngles
                : root.transform.rotation.eulerAngles;
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.FuelChute] Placed at ship-local ({local.x:F4}, {local.y:F4}, {local.z:F4}) " +
                $"euler ({euler.x:F1}, {euler.y:F1}, {euler.z:F1}) phase={phase} source={source} layout={ResolveChuteLayout()}.");
        }

        /// <summary>
        /// Builds only once. The pose configured on the root is the default for the layout current
        /// at build time. The ground-floor guard is added to the prefab so that spawned copies
        /// carry it too.
        /// </summary>
        private static void EnsurePrefabBuilt()
        {
            if (_prefab != null)
            {
                return;
            }

            GameObject prefab = FuelChuteControllerFactory.CreateRuntimeObject(PrefabName);
            Vector3 defaultLocalPosition = ResolveDefaultLocalPosition();
            AutoParentToShip parent = ShipFurnitureUnlockable.ConfigurePrefabRoot(
                prefab,
                PrefabName,
                defaultLocalPosition,
                FuelChutePlacementRules.DefaultEuler);
            ConfigurePlaceableHandle(prefab, parent);
            EnsureGroundFloorGuard(prefab);

            _prefab = prefab;
        }

        /// <summary>
        /// Reuses an existing child named FuelChute_PlaceableHandle and resets its local transform
        /// to identity. The placement trigger, the placeable and the selection bars all live on
        /// this handle. The AudioSource is fully 3D with no Doppler, and rolls off between 1 and 12
        /// m.
        /// </summary>
        private static void ConfigurePlaceableHandle(GameObject root, AutoParentToShip parent)
        {
            const string handleName = "FuelChute_PlaceableHandle";
            Transform existingHandle = root.transform.Find(handleName);
            GameObject handle = existingHandle != null
                ? existingHandle.gameObject
                : new GameObject(handleName);
            handle.transform.SetParent(root.transform, false);
            handle.transform.localPosition = Vector3.zero;
            handle.transform.localRotation = Quaternion.identity;
            handle.transform.localScale = Vector3.one;
            handle.layer = 26;
            FuelRuntimeUtility.SetTagSafe(handle, "PlaceableObject");

            BoxCollider placementCollider = handle.GetComponent<BoxCollider>();
            if (placementCollider == null)
            {
                placementCollider = handle.AddComponent<BoxCollider>();
            }

            placementCollider.isTrigger = true;
            placementCollider.center = Vector3.zero;
            placementCollider.size = PlacementColliderSize;
            AudioSource audioSource = handle.GetComponent<AudioSource>();
            if (audioSource == null)
            {
                audioSource = handle.AddComponent<AudioSource>();
            }

            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f;
            audioSource.dopplerLevel = 0f;
            audioSource.minDistance = 1f;
            audioSource.maxDistance = 12f;

            MeshFilter mesh = CreatePlacementMeshProxy(root.transform);
            ConfigurePlaceableComponent(handle, parent, mesh, placementCollider);
            CreateSelectionColliderHandles(handle, placementCollider);
        }

        /// <summary>
        /// Destroys every BoxCollider on the handle except the placement trigger, then adds the
        /// four solid bars. The array is read before the new bars are added, so they are never
        /// destroyed here. Object.Destroy takes effect at the end of the frame.
        /// </summary>
        private static void CreateSelectionColliderHandles(GameObject handle, BoxCollider placementCollider)
        {
            if (handle == null)
            {
                return;
            }

            BoxCollider[] colliders = handle.GetComponents<BoxCollider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && ReferenceEquals(colliders[i], placementCollider) == false)
                {
                    Object.Destroy(colliders[i]);
                }
            }

            CreateSelectionColliderHandle(handle, "FuelChute_SelectHandle_North", SelectionHandleNorthPosition, SelectionHandleLongSize);
            CreateSelectionColliderHandle(handle, "FuelChute_SelectHandle_South", SelectionHandleSouthPosition, SelectionHandleLongSize);
            CreateSelectionColliderHandle(handle, "FuelChute_SelectHandle_East", SelectionHandleEastPosition, SelectionHandleSideSize);
            CreateSelectionColliderHandle(handle, "FuelChute_SelectHandle_West", SelectionHandleWestPosition, SelectionHandleSideSize);
        }

        /// <summary>
        /// The bar is a solid, non-trigger box, so raycasts can hit the chute's frame for
        /// selection.
        /// </summary>
        private static void CreateSelectionColliderHandle(GameObject handle, string label, Vector3 center, Vector3 size)
        {
            BoxCollider collider = handle.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            collider.center = center;
            collider.size = size;
        }

        /// <summary>
        /// Reuses or adds the placeable. On the first build _unlockableId is still -1, because
        /// registration comes after the prefab. ConfigureSpawnedChute later writes the real id onto
        /// every spawned instance. mainTransform follows the mesh proxy when there is one. Wall
        /// placement, counter placement and the collision point check are all turned off.
        /// </summary>
        private static PlaceableShipObject ConfigurePlaceableComponent(GameObject handle, AutoParentToShip parent, MeshFilter mesh, BoxCollider placementCollider)
        {
            PlaceableShipObject placeable = handle.GetComponent<PlaceableShipObject>()
                ?? handle.AddComponent<PlaceableShipObject>();
            placeable.unlockableID = _unlockableId;
            placeable.parentObject = parent;
            placeable.mainMesh = mesh;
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
        /// Creates an invisible 1.4 × 0.05 × 1.4 cube that serves as the placeable's main mesh
        /// footprint. Its collider is destroyed so it adds no physics, and its renderer is disabled
        /// so it never draws.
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
        /// Creates the UnlockableItem once and binds it to the prefab, so it must run after
        /// EnsurePrefabBuilt. The Dawn definition is attempted only until it succeeds.
        /// </summary>
        private static void EnsureUnlockableDefined()
        {
            if (_unlockable != null)
            {
                return;
            }

            _unlockable = new UnlockableItem();
            ShipFurnitureUnlockable.ConfigureUnlockable(_unlockable, UnlockableName, _prefab);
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
        /// Returns without touching the id when the unlockables list is not available yet.
        /// RegisterInList returns the id and may replace _unlockable through the ref parameter.
        /// </summary>
        private static void EnsureUnlockableRegistered()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.unlockablesList == null || startOfRound.unlockablesList.unlockables == null)
            {
                return;
            }

            EnsureUnlockableDefined();
            _unlockableId = ShipFurnitureUnlockable.RegisterInList(
                startOfRound.unlockablesList.unlockables,
                UnlockableName,
                _prefab,
                "fuel chute",
                ref _unlockable);
        }

        /// <summary>
        /// First asks for the instance tracked under the unlockable id. If one is found, the result
        /// rests on its controller alone with no fallback scan, and on that path root stays set
        /// even when false is returned. Otherwise it scans the enabled chutes, skipping the prefab,
        /// and takes the first one whose active placeable carries the id. Its root is the
        /// placeable's parentObject when there is one.
        /// </summary>
        internal static bool TryFindSpawnedChute(out GameObject root, out FuelChuteController controller)
        {
            root = null;
            controller = null;

            if (ShipFurnitureUnlockable.TryGetSpawnedInstance(_unlockableId, out GameObject spawnPosition))
            {
                root = spawnPosition;
                controller = spawnPosition.GetComponentInChildren<FuelChuteController>(true);
                return controller != null;
            }

            IReadOnlyList<FuelChuteController> chutes = FuelChuteController.EnabledChutes;
            for (int i = 0; i < chutes.Count; i++)
            {
                FuelChuteController candidate = chutes[i];
                if (candidate == null || ReferenceEquals(candidate.gameObject, _prefab))
                {
                    continue;
                }

                PlaceableShipObject placeable = candidate.GetComponentInChildren<PlaceableShipObject>();
                if (IsFuelChutePlaceable(placeable))
                {
                    root = placeable.parentObject != null
                        ? placeable.parentObject.gameObject
                        : placeable.gameObject;
                    controller = root != null ? root.GetComponentInChildren<FuelChuteController>(true) : null;
                    if (controller != null)
                    {
                        return true;
                    }
                }
            }

            root = null;
            return false;
        }

        /// <summary>
        /// Scans every spawned NetworkObject, except the prefab, for a FuelChuteController on the
        /// object itself and a placeable with the chute's id, including inactive ones. Returns the
        /// first match. Fails when there is no spawn manager or no registered id.
        /// </summary>
        internal static bool TryFindSpawnedReplica(out GameObject root, out FuelChuteController controller)
        {
            root = null;
            controller = null;

            NetworkManager manager = NetworkManager.Singleton;
            NetworkSpawnManager spawnManager = manager != null ? manager.SpawnManager : null;
            if (spawnManager == null || _unlockableId < 0)
            {
                return false;
            }

            foreach (NetworkObject networkObject in spawnManager.SpawnedObjectsList)
            {
                if (networkObject == null || ReferenceEquals(networkObject.gameObject, _prefab))
                {
                    continue;
                }

                FuelChuteController candidate = networkObject.GetComponent<FuelChuteController>();
                if (candidate == null)
                {
                    continue;
                }

                PlaceableShipObject placeable = candidate.GetComponentInChildren<PlaceableShipObject>(true);
                if (!IsFuelChutePlaceable(placeable))
                {
                    continue;
                }

                root = networkObject.gameObject;
                controller = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds at most one guard per object.
        /// </summary>
        private static void EnsureGroundFloorGuard(GameObject root)
        {
            if (root != null && root.GetComponent<FuelChuteFurniturePlacementGuard>() == null)
            {
                root.AddComponent<FuelChuteFurniturePlacementGuard>();
            }
        }

        /// <summary>
        /// Spawned means this call created the chute and found it. ChuteAppeared means a chute was
        /// already present or the stale entry could not be cleared. Failed covers every other early
        /// exit.
        /// </summary>
        internal enum HostSpawnResult
        {
            Spawned,
            ChuteAppeared,
            Failed
        }
    }

    /// <summary>
    /// Refuses confirmation while the chute's build-mode ghost sits off the ship's ground floor.
    /// </summary>
    internal sealed class FuelChuteFurniturePlacementGuard : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update in the frame, so this overwrites the confirm flag
        /// that build mode set for this frame. Acting only when the chute's id is being placed and
        /// the ghost is off the ground floor, it disables confirmation and shows the invalid ghost
        /// material. Every chute carrying the guard repeats the same check.
        /// </summary>
        private void LateUpdate()
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            if (manager == null || !manager.InBuildMode)
            {
                return;
            }

            if (!FuelChuteFurnitureRegistry.IsFuelChutePlaceable(ShipFurnitureUnlockable.GetPlacingObject(manager)))
            {
                return;
            }

            Transform ghost = manager.ghostObject;
            if (ghost == null || FuelChuteFurnitureRegistry.IsGroundFloorPosition(ghost.position))
            {
                return;
            }

            ShipFurnitureUnlockable.SetCanConfirmPosition(manager, false);
            ShipFurnitureUnlockable.SetGhostMaterial(manager, false);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
    internal static class FuelChuteGrabPatch
    {
        /// <summary>
        /// On the server, when the grabbed object's FuelChuteTransfer is in progress, it sends a
        /// failed grab to clients and returns false to skip the original RPC body. Clients,
        /// unresolved references and objects that are not mid-transfer fall through to the
        /// original.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
        {
            if (!__instance.IsServer || !grabbedObject.TryGet(out NetworkObject networkObject, null))
            {
                return true;
            }

            FuelChuteTransfer transfer = networkObject.GetComponent<FuelChuteTransfer>();
            if (transfer == null || !transfer.InProgress)
            {
                return true;
            }

            __instance.GrabObjectClientRpc(false, grabbedObject);
            return false;
        }
    }

    internal static class FuelChuteIntake
    {
        /// <summary>
        /// Checks run in a fixed order. A null item or not-ready state waits. The value comes from
        /// FuelLootItem, or 0 without one, and a NaN or infinite value waits. A value of zero or
        /// less rejects the item, so any item without FuelLootItem is rejected. A NaN, infinite or
        /// non-positive fuel or capacity waits. A tank within 0.001 of capacity rejects: with
        /// capacity 100, fuel 99.9995 rejects and fuel 99.99 accepts. The value is still reported
        /// for rejects.
        /// </summary>
        internal static FuelChuteDeposit Classify(GrabbableObject item, bool ready, float fuel, float capacity, out float value)
        {
            value = 0f;
            if (item == null || !ready)
            {
                return FuelChuteDeposit.Wait;
            }

            FuelLootItem loot = item.GetComponent<FuelLootItem>();
            if (loot != null)
            {
                value = loot.FuelValue;
            }

            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return FuelChuteDeposit.Wait;
            }

            if (value <= 0f)
            {
                return FuelChuteDeposit.RejectItem;
            }

            if (float.IsNaN(fuel) || float.IsNaN(capacity) || float.IsInfinity(fuel) || float.IsInfinity(capacity) || capacity <= 0f)
            {
                return FuelChuteDeposit.Wait;
            }

            if (fuel >= capacity - 0.001f)
            {
                return FuelChuteDeposit.RejectItem;
            }

            return FuelChuteDeposit.AcceptFuel;
        }
    }

    internal static class FuelChuteInteractionGeometry
    {
        /// <summary>
        /// Puts the trigger 0.1 m above the root and disables every existing collider before
        /// rebuilding. The first four BoxColliders are reused or added as the rim. Indices 0 and 1
        /// are the z bars at ±0.65, 1.52 wide, covering x from -0.76 to 0.76 and z from 0.54 to
        /// 0.76. Indices 2 and 3 are the x bars, 1.08 long, which fit between them. A fifth box
        /// becomes a 1.08 m square floor 6 mm thick that fills the opening. Non-box colliders and
        /// boxes past the fifth stay disabled.
        /// </summary>
        internal static void Configure(Transform root, InteractTrigger trigger)
        {
            Transform triggerTransform = trigger.transform;
            triggerTransform.SetParent(root, false);
            triggerTransform.localPosition = new Vector3(0f, 0.1f, 0f);
            triggerTransform.localRotation = Quaternion.identity;
            triggerTransform.localScale = Vector3.one;
            trigger.gameObject.layer = FuelRuntimeUtility.InteractLayer;
            FuelRuntimeUtility.SetTagSafe(trigger.gameObject, "InteractTrigger");

            foreach (Collider existing in trigger.GetComponents<Collider>())
            {
                existing.enabled = false;
            }

            BoxCollider[] boxes = trigger.GetComponents<BoxCollider>();
            for (int i = 0; i < 4; i++)
            {
                BoxCollider rim = i < boxes.Length ? boxes[i] : trigger.gameObject.AddComponent<BoxCollider>();
                bool side = i >= 2;
                float offset = i % 2 == 0 ? 0.65f : -0.65f;
                rim.center = side ? new Vector3(offset, 0f, 0f) : new Vector3(0f, 0f, offset);
                rim.size = side ? new Vector3(0.22f, 0.18f, 1.08f) : new Vector3(1.52f, 0.18f, 0.22f);
                rim.isTrigger = true;
                rim.enabled = true;
            }

            BoxCollider floor = boxes.Length > 4 ? boxes[4] : trigger.gameObject.AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.062f, 0f);
            floor.size = new Vector3(1.08f, 0.006f, 1.08f);
            floor.isTrigger = true;
            floor.enabled = true;

            // Unity only raises trigger events when a Rigidbody is involved. Making it kinematic
            // with no gravity keeps it fixed to the root.
            Rigidbody body = trigger.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = trigger.gameObject.AddComponent<Rigidbody>();
            }

            body.isKinematic = true;
            body.useGravity = false;
        }
    }
}
