/*
 * Builds the exterior battery's furniture prefab at runtime, registers it as a network prefab and
 * as an unlockable in the StartOfRound list, and then, on the server, spawns and configures its
 * anchor. All state is static and shared: the prefab, the UnlockableItem and its list index are
 * each created once and reused, and an index of -1 makes every lookup and spawn helper report
 * failure. EnsureRegistered therefore has to run before the others. A host spawn goes through
 * TryPrepareHostSpawn, then TrySpawnPreparedAnchor, then ConfigureSpawnedAnchor on the anchor it
 * returns.
 */
using System.Collections.Generic;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    internal static class BatteryFurnitureRegistry
    {
        /// <summary>
        /// Used both as the display name given to ConfigureUnlockable and as the name
        /// RegisterInList is given for the list entry.
        /// </summary>
        internal const string UnlockableName = "Exterior Battery";

        /// <summary>
        /// Name of the runtime-built root object; it is also passed to ConfigurePrefabRoot.
        /// </summary>
        private const string PrefabName = "MITEZOShipSystems_ExteriorBatteryFurniture";

        /// <summary>
        /// Namespace and key are passed only to TryDefineDawnUnlockable. LogLabel is the label
        /// every helper call is given for its messages.
        /// </summary>
        private const string DawnNamespace = "mitezo_ship_systems";
        private const string DawnUnlockableKey = "exterior_battery";
        private const string LogLabel = "exterior battery";
        /// <summary>
        /// Assigned to the placeable's yOffset when the handle is built.
        /// </summary>
        private const float FloorYOffset = 0.423f;

        /// <summary>
        /// Shared by the trigger box, the solid box and the proxy cube's scale, so all three always
        /// have the same extents, scaled by the mount scale.
        /// </summary>
        private static readonly Vector3 BaySize =
            new Vector3(0.36f, 2.53f, 1.18f) * BatteryHullMount.MountScale;

        /// <summary>
        /// Built once by EnsurePrefabBuilt. The runtime-spawned copies are told apart from it by
        /// object identity in the anchor searches.
        /// </summary>
        private static GameObject _prefab;
        private static UnlockableItem _unlockable;
        /// <summary>
        /// -1 means not registered. IsBatteryPlaceable, TryGetPlacedPose and the spawn helpers all
        /// check for it.
        /// </summary>
        private static int _unlockableId = -1;
        /// <summary>
        /// Set only by a successful TryDefineDawnUnlockable call.
        /// </summary>
        private static bool _dawnUnlockableDefined;
        private static AudioClip _placeObjectSfx;
        /// <summary>
        /// The StartOfRound instance whose placeables were already scanned for a sound, so the scan
        /// runs at most once per instance even when it finds nothing.
        /// </summary>
        private static StartOfRound _placeObjectSfxSearchedIn;

        internal static int UnlockableId { get { return _unlockableId; } }
        /// <summary>
        /// Only ever grows, through NotePlacement, so comparing two readings shows whether a
        /// placement was noted between them.
        /// </summary>
        internal static int PlacementSerial { get; private set; }

        internal static void NotePlacement()
        {
            PlacementSerial++;
        }

        /// <summary>
        /// Order matters: the prefab must exist before it is registered on the network and before
        /// ConfigureUnlockable is handed it, and the item is defined before it is placed in the
        /// list. The prefab and the item are created only on the first call, but list registration
        /// runs again on every call and rewrites the index. With no StartOfRound or list, the index
        /// keeps its previous value, which is -1 on a first call.
        /// </summary>
        internal static void EnsureRegistered()
        {
            EnsurePrefabBuilt();
            FuelRuntimeUtility.RegisterNetworkPrefab(_prefab);
            EnsureUnlockableDefined();
            EnsureUnlockableRegistered();
            ShipFurnitureUnlockable.StampUnlockableId(_prefab, _unlockableId);
        }

        internal static bool IsBatteryPlaceable(PlaceableShipObject placeable)
        {
            // Matches by unlockableID alone, and is false for everything until an index has been
            // registered.
            return placeable != null && _unlockableId >= 0 && placeable.unlockableID == _unlockableId;
        }

        /// <summary>
        /// Outputs stay zero on any failure. BatteryFurniturePose.IsMoved treats a zero position as
        /// not moved.
        /// </summary>
        internal static bool TryGetPlacedPose(out Vector3 placedPosition, out Vector3 placedEuler)
        {
            placedPosition = Vector3.zero;
            placedEuler = Vector3.zero;
            UnlockableItem unlockable = _unlockable;
            StartOfRound sor = StartOfRound.Instance;
            if (unlockable == null || _unlockableId < 0 || sor == null
                || sor.unlockablesList == null)
            {
                return false;
            }

            List<UnlockableItem> list = sor.unlockablesList.unlockables;
            // The entry at the cached index must be this exact UnlockableItem instance, compared
            // by reference. A list that holds another item at that index yields false instead of
            // another item's pose.
            if (list == null || _unlockableId >= list.Count || list[_unlockableId] != unlockable)
            {
                return false;
            }

            placedPosition = unlockable.placedPosition;
            placedEuler = unlockable.placedRotation;
            return true;
        }

        /// <summary>
        /// Runs only on the server with a registered index. It clears any stale spawned entry, then
        /// marks the list entry as unlocked, bought and not in storage ahead of
        /// TrySpawnPreparedAnchor. It returns false if the clearing fails or the index is beyond
        /// the list.
        /// </summary>
        internal static bool TryPrepareHostSpawn()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || _unlockableId < 0
                || !ShipFurnitureUnlockable.IsServerRuntime())
            {
                return false;
            }

            if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(sor, _unlockableId))
            {
                return false;
            }

            // An index past the end of the list gives null here, which leads to failure.
            UnlockableItem unlockable =
                _unlockableId < sor.unlockablesList.unlockables.Count
                    ? sor.unlockablesList.unlockables[_unlockableId]
                    : null;
            if (unlockable == null)
            {
                return false;
            }

            unlockable.hasBeenUnlockedByPlayer = true;
            unlockable.alreadyUnlocked = true;
            unlockable.inStorage = false;
            return true;
        }

        /// <summary>
        /// AnchorAppeared means an anchor was already present before any spawn was attempted.
        /// Spawned means this call's spawn produced one.
        /// </summary>
        internal enum HostSpawnResult
        {
            Spawned,
            AnchorAppeared,
            Failed,
        }

        /// <summary>
        /// An existing anchor short-circuits the spawn, so a second copy is not spawned. Otherwise
        /// it clears the stale entry, invokes the spawn, and searches again. It returns Failed if
        /// the spawn call succeeds but no anchor can be found afterwards.
        /// </summary>
        internal static HostSpawnResult TrySpawnPreparedAnchor(out BatteryFurnitureAnchor anchor)
        {
            anchor = null;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || _unlockableId < 0
                || !ShipFurnitureUnlockable.IsServerRuntime())
            {
                return HostSpawnResult.Failed;
            }

            if (TryFindSpawnedAnchor(out anchor))
            {
                return HostSpawnResult.AnchorAppeared;
            }

            if (!ShipFurnitureUnlockable.TryClearStaleSpawnedEntry(sor, _unlockableId))
            {
                return HostSpawnResult.Failed;
            }

            if (!ShipFurnitureUnlockable.TryInvokeSpawnUnlockable(
                    sor, _unlockableId, _prefab, LogLabel))
            {
                return HostSpawnResult.Failed;
            }

            return TryFindSpawnedAnchor(out anchor)
                ? HostSpawnResult.Spawned
                : HostSpawnResult.Failed;
        }

        /// <summary>
        /// First looks up the SpawnedShipUnlockables dictionary by index and takes the anchor
        /// component on that object. If that yields nothing, it scans the enabled anchors and
        /// returns the first one whose placeable carries this unlockable's index.
        /// </summary>
        internal static bool TryFindSpawnedAnchor(out BatteryFurnitureAnchor anchor)
        {
            anchor = null;
            StartOfRound sor = StartOfRound.Instance;
            GameObject spawned;
            if (sor != null && sor.SpawnedShipUnlockables != null && _unlockableId >= 0
                && sor.SpawnedShipUnlockables.TryGetValue(_unlockableId, out spawned)
                && spawned != null)
            {
                anchor = spawned.GetComponent<BatteryFurnitureAnchor>();
                if (anchor != null)
                {
                    return true;
                }
            }

            // Fall back to the enabled-anchor registry, matched by placeable identity.
            IReadOnlyList<BatteryFurnitureAnchor> anchors = BatteryFurnitureAnchor.EnabledAnchors;
            for (int i = 0; i < anchors.Count; i++)
            {
                BatteryFurnitureAnchor candidate = anchors[i];
                // The prefab root carries its own BatteryFurnitureAnchor (added in
                // EnsurePrefabBuilt), so it is skipped to return only a spawned copy.
                if (candidate == null || candidate.gameObject == _prefab)
                {
                    continue;
                }

                if (IsBatteryPlaceable(candidate.Placeable))
                {
                    anchor = candidate;
                    return true;
                }
            }

            anchor = null;
            return false;
        }

        /// <summary>
        /// Unlike TryFindSpawnedAnchor, this ignores the spawned dictionary. It also rejects
        /// anchors whose AutoParentToShip is missing or has disableObject set.
        /// </summary>
        internal static bool TryGetActiveAnchor(out BatteryFurnitureAnchor anchor)
        {
            IReadOnlyList<BatteryFurnitureAnchor> anchors = BatteryFurnitureAnchor.EnabledAnchors;
            for (int i = 0; i < anchors.Count; i++)
            {
                BatteryFurnitureAnchor candidate = anchors[i];
                if (candidate == null || candidate.gameObject == _prefab)
                {
                    continue;
                }

                if (candidate.Parent == null || candidate.Parent.disableObject)
                {
                    continue;
                }

                if (IsBatteryPlaceable(candidate.Placeable))
                {
                    anchor = candidate;
                    return true;
                }
            }

            anchor = null;
            return false;
        }

        /// <summary>
        /// A null anchor is a no-op. Otherwise it reactivates the object, restamps the index,
        /// refreshes the anchor's cached components, adds the placement guard only if it is
        /// missing, and writes the given default pose into the parenting component and the
        /// placeable.
        /// </summary>
        internal static void ConfigureSpawnedAnchor(
            BatteryFurnitureAnchor anchor,
            Vector3 defaultLocalPosition,
            Quaternion defaultLocalRotation,
            float wallOffset)
        {
            if (anchor == null)
            {
                return;
            }

            GameObject go = anchor.gameObject;
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }

            ShipFurnitureUnlockable.StampUnlockableId(go, _unlockableId);
            anchor.CacheComponents();

            if (go.GetComponent<BatteryFurniturePlacementGuard>() == null)
            {
                go.AddComponent<BatteryFurniturePlacementGuard>();
            }

            // Re-apply the default offsets.
            AutoParentToShip parent = anchor.Parent;
            if (parent != null)
            {
                // With overrideOffset set, startingPosition and startingRotation hold the default
                // ship-local pose, the rotation stored as Euler angles.
                parent.overrideOffset = true;
                parent.startingPosition = defaultLocalPosition;
                parent.startingRotation = defaultLocalRotation.eulerAngles;
            }

            PlaceableShipObject placeable = anchor.Placeable;
            if (placeable != null)
            {
                placeable.unlockableID = _unlockableId;
                placeable.wallOffset = wallOffset;
                // Only a placeable with no clip of its own borrows one from another piece of
                // furniture.
                if (placeable.placeObjectSFX == null)
                {
                    placeable.placeObjectSFX = FindVanillaPlaceObjectSfx();
                }
            }
        }

        /// <summary>
        /// Returns the cached clip when there is one. Otherwise it scans every PlaceableShipObject
        /// once per StartOfRound instance, skipping the battery's own placeables and those with no
        /// clip, and caches the first clip it finds. If nothing is found, it returns null until a
        /// different StartOfRound instance exists.
        /// </summary>
        private static AudioClip FindVanillaPlaceObjectSfx()
        {
            if (_placeObjectSfx != null)
            {
                return _placeObjectSfx;
            }

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor == _placeObjectSfxSearchedIn)
            {
                return null;
            }

            _placeObjectSfxSearchedIn = sor;
            PlaceableShipObject[] all =
                Object.FindObjectsOfType<PlaceableShipObject>();
            for (int i = 0; i < all.Length; i++)
            {
                PlaceableShipObject candidate = all[i];
                if (candidate == null || candidate.placeObjectSFX == null
                    || IsBatteryPlaceable(candidate))
                {
                    continue;
                }

                _placeObjectSfx = candidate.placeObjectSFX;
                break;
            }

            return _placeObjectSfx;
        }

        private static void EnsurePrefabBuilt()
        {
            if (_prefab != null)
            {
                return;
            }

            // The default pose comes from the "Vanilla" spec's ladder X, the fallback outward
            // normal and the default rear extent, at the mount scale.
            BatteryMountSpec spec = BatteryHullMount.GetSpec("Vanilla");
            BatteryHullMount.ComputePose(
                BatteryHullMount.SpotFromLadder(spec, spec.LadderX),
                BatteryHullMount.FallbackOutwardNormal,
                Vector3.up,
                BatteryHullMount.DefaultRearExtent,
                BatteryHullMount.MountScale,
                out Vector3 position,
                out Quaternion rotation);

            // The root gets AutoParentToShip from ConfigurePrefabRoot, with the computed pose as
            // its starting offset, then the anchor, the placeable handle and the placement guard.
            GameObject root = new GameObject(PrefabName);
            AutoParentToShip parent = ShipFurnitureUnlockable.ConfigurePrefabRoot(
                root, PrefabName, position, rotation.eulerAngles);
            root.AddComponent<BatteryFurnitureAnchor>();
            ConfigurePlaceableHandle(root, parent);
            root.AddComponent<BatteryFurniturePlacementGuard>();
            _prefab = root;
        }

        /// <summary>
        /// Builds the child that the placement system works with: a trigger box used as the
        /// placement collider, a solid box of the same size, a 3D audio source, and the placeable
        /// itself, pointed at the invisible proxy mesh.
        /// </summary>
        private static void ConfigurePlaceableHandle(GameObject root, AutoParentToShip parent)
        {
            GameObject handle = new GameObject("ExteriorBattery_PlaceableHandle");
            handle.transform.SetParent(root.transform, false);
            handle.transform.localPosition = Vector3.zero;
            handle.transform.localRotation = Quaternion.identity;
            handle.transform.localScale = Vector3.one;
            // Layer and tag are set on the handle, not on the root.
            handle.layer = 26;
            FuelRuntimeUtility.SetTagSafe(handle, "PlaceableObject");

            BoxCollider triggerBox = handle.AddComponent<BoxCollider>();
            triggerBox.isTrigger = true;
            triggerBox.center = Vector3.zero;
            triggerBox.size = BaySize;

            BoxCollider solidBox = handle.AddComponent<BoxCollider>();
            solidBox.isTrigger = false;
            solidBox.center = Vector3.zero;
            solidBox.size = BaySize;

            AudioSource itemAudio = handle.AddComponent<AudioSource>();
            itemAudio.playOnAwake = false;
            itemAudio.spatialBlend = 1f;
            itemAudio.dopplerLevel = 0f;
            itemAudio.minDistance = 1f;
            itemAudio.maxDistance = 12f;

            // The proxy is parented to the root rather than the handle. Both sit at zero local
            // offset, so the two coincide.
            MeshFilter mesh = CreatePlacementMeshProxy(root.transform);

            PlaceableShipObject placeable = handle.AddComponent<PlaceableShipObject>();
            // Takes whatever the index is at build time. On the first EnsureRegistered call that
            // is still -1, because registration runs after the build.
            placeable.unlockableID = _unlockableId;
            placeable.parentObject = parent;
            placeable.mainMesh = mesh;
            placeable.mainTransform = mesh.transform;
            placeable.placeObjectCollider = triggerBox;
            placeable.yOffset = FloorYOffset;
            placeable.AllowPlacementOnWalls = true;
            // Wall placement is allowed with an explicit wall offset. ConfigureSpawnedAnchor
            // overwrites that offset later with its own argument.
            placeable.overrideWallOffset = true;
            placeable.wallOffset = 0.1253f;
            placeable.AllowPlacementOnCounters = false;
            placeable.doCollisionPointCheck = false;
        }

        /// <summary>
        /// A primitive cube of unit size scaled to BaySize gives a mesh with the bay's extents. Its
        /// collider is destroyed, so only the handle's boxes collide, and its renderer is disabled,
        /// so it stays invisible. Only its MeshFilter is used.
        /// </summary>
        private static MeshFilter CreatePlacementMeshProxy(Transform parent)
        {
            GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            proxy.name = "ExteriorBattery_PlacementMeshProxy";
            proxy.transform.SetParent(parent, false);
            proxy.transform.localPosition = Vector3.zero;
            proxy.transform.localRotation = Quaternion.identity;
            proxy.transform.localScale = BaySize;

            Collider col = proxy.GetComponent<Collider>();
            if (col != null)
            {
                Object.Destroy(col);
            }

            Renderer rend = proxy.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.enabled = false;
            }

            return proxy.GetComponent<MeshFilter>();
        }

        /// <summary>
        /// Creates the item once and configures it with the prefab, so the prefab must already
        /// exist. The TryDefineDawnUnlockable attempt happens only in the call that creates the
        /// item: once _unlockable is set, the early return skips it, even after a failure.
        /// </summary>
        private static void EnsureUnlockableDefined()
        {
            if (_unlockable != null)
            {
                return;
            }

            _unlockable = new UnlockableItem();
            ShipFurnitureUnlockable.ConfigureUnlockable(
                _unlockable, UnlockableName, _prefab);

            if (!_dawnUnlockableDefined)
            {
                _dawnUnlockableDefined = ShipFurnitureUnlockable.TryDefineDawnUnlockable(
                    _unlockable, DawnNamespace, DawnUnlockableKey, LogLabel);
            }
        }

        /// <summary>
        /// Without a StartOfRound or its list, the cached index is left unchanged. The item is
        /// passed by ref, so RegisterInList can swap in another instance, and TryGetPlacedPose
        /// later compares the list entry against that instance by reference.
        /// </summary>
        private static void EnsureUnlockableRegistered()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null
                || sor.unlockablesList.unlockables == null)
            {
                return;
            }

            EnsureUnlockableDefined();
            _unlockableId = ShipFurnitureUnlockable.RegisterInList(
                sor.unlockablesList.unlockables, UnlockableName, _prefab, LogLabel, ref _unlockable);
        }
    }
}
