/*
 * Builds a hidden runtime prefab for the spare battery pickup once per process. The prefab is a
 * networked, kinematic PhysicsProp with a centred visual, a padded box collider, a scan node and
 * its own Item asset. EnsureRegistered builds it when missing, then registers it with Netcode's
 * prefab list and the round's item list, and each of those steps skips work already done. TrySpawn
 * calls EnsureRegistered, instantiates the prefab raised by the computed ground offset, reapplies
 * item and scan settings, and spawns it. A failed build is not retried.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Runtime networked pickup prefab/item for the ship-owned battery replacement loop.
    /// </summary>
    internal static class SpareBatteryItemRegistry
    {
        /// <summary>
        /// Instantiated copies get "(Clone)" appended to this name, so the exact-name test in
        /// IsSpareBatteryObject matches only the template, and copies are caught by the
        /// "SpareBattery" substring test.
        /// </summary>
        private const string PrefabName = "MITEZOShipSystems_SpareBatteryItem";
        /// <summary>
        /// Lower bounds for the pickup collider in root-local units, so a small or unmeasurable
        /// visual still gets a box of at least 1.1 × 0.9 × 1.1.
        /// </summary>
        private const float MinimumPickupWidth = 1.1f;
        private const float MinimumPickupHeight = 0.9f;
        private const float MinimumPickupDepth = 1.1f;

        /// <summary>
        /// Set before the build runs and never cleared, so BuildPrefab runs at most once per
        /// process, even when it throws.
        /// </summary>
        private static bool _registrationAttempted;
        /// <summary>
        /// Becomes true only after a successful add or when the prefab is already listed; a skipped
        /// attempt or an exception leaves it false, so the next EnsureRegistered tries again.
        /// </summary>
        private static bool _registeredWithNetworkManager;
        /// <summary>
        /// Inactive, hidden, DontDestroyOnLoad parent of the prefab root; because it is inactive,
        /// the template's components never start.
        /// </summary>
        private static GameObject _holder;

        /// <summary>
        /// Height above a requested spawn point at which copies are created. It starts at 0.85, and
        /// PositionVisualBelowPickupRoot replaces it once the visual's bounds are known, before the
        /// Item is built from it.
        /// </summary>
        internal static float GroundVerticalOffset { get; private set; } = 0.85f;

        internal static GameObject Prefab { get; private set; }

        internal static Item ItemProperties { get; private set; }

        /// <summary>
        /// Returns whether a prefab and an Item exist, not whether either registration succeeded.
        /// Each registration returns early if it is already done or if its target does not exist
        /// yet.
        /// </summary>
        internal static bool EnsureRegistered()
        {
            if (Prefab == null || ItemProperties == null)
                BuildPrefab();
            RegisterWithNetworkManager();
            RegisterInAllItemsList();
            return Prefab != null && ItemProperties != null;
        }

        private static void RegisterInAllItemsList()
        {
            // Returns early when no round is loaded, so the Item is added on a later call made
            // once StartOfRound exists.
            List<Item> items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null || ItemProperties == null)
                return;
            for (int i = 0; i < items.Count; i++)
            {
                // A reference comparison keeps repeated EnsureRegistered calls from adding the
                // same Item twice.
                if (ReferenceEquals(items[i], ItemProperties))
                    return;
            }
            items.Add(ItemProperties);
        }

        /// <summary>
        /// Matches case-insensitively in any of four ways: the Item name (or the object name when
        /// the item has no properties) contains "Spare Battery" or "ship battery"; the object name
        /// equals the prefab name; or the object name contains "SpareBattery".
        /// </summary>
        internal static bool IsSpareBatteryObject(GrabbableObject item)
        {
            if (item == null)
                return false;
            string itemName = item.itemProperties != null ? item.itemProperties.itemName : item.name;
            return Contains(itemName, SpareBatteryItemDefinition.ItemName)
                || Contains(itemName, "ship battery")
                || string.Equals(item.name, PrefabName, StringComparison.OrdinalIgnoreCase)
                || item.name.IndexOf("SpareBattery", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The position is the ground point, and the copy is created GroundVerticalOffset above it,
        /// e.g. 0.85 up with the default. Returns false without spawning when no prefab exists or
        /// the copy lacks a NetworkObject.
        /// </summary>
        internal static bool TrySpawn(Vector3 position, Quaternion rotation, Transform parent, out NetworkObject networkObject)
        {
            networkObject = null;
            if (!EnsureRegistered() || Prefab == null)
                return false;

            GameObject instance = UnityEngine.Object.Instantiate(Prefab, position + Vector3.up * GroundVerticalOffset, rotation, parent);
            if (instance == null)
                return false;

            instance.SetActive(true);
            PrepareSpawned(instance);
            networkObject = instance.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                // The copy is destroyed so that an object that cannot be networked is not left in
                // the scene.
                UnityEngine.Object.Destroy(instance);
                return false;
            }
            // Netcode lets only the server spawn, and this method does not check the role itself.
            if (!networkObject.IsSpawned)
                networkObject.Spawn();
            // Parenting goes through the spawned NetworkObject so Netcode replicates it;
            // worldPositionStays keeps the raised spawn position.
            if (parent != null)
                networkObject.TrySetParent(parent, worldPositionStays: true);

            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.SpareBattery] Spawned spare battery at {position}.");
            return true;
        }

        private static void BuildPrefab()
        {
            if (_registrationAttempted)
                return;
            _registrationAttempted = true;

            try
            {
                if (_holder == null)
                {
                    _holder = new GameObject("MITEZOShipSystems_SpareBattery_RuntimeHolder");
                    // The holder is made inactive before anything is parented under it, so nothing
                    // built beneath it wakes up.
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                    _holder.hideFlags = HideFlags.HideAndDontSave;
                }

                GameObject root = new GameObject(PrefabName);
                // Parented without keeping world position, so the root sits at the holder's
                // origin. Calling SetActive(true) sets only the root's own flag; the holder still
                // keeps it inactive in the hierarchy.
                root.transform.SetParent(_holder.transform, false);
                root.SetActive(true);
                // Uses the "Props" layer if it exists, else "InteractableObject", else layer 6.
                root.layer = ResolvePropsLayer();
                SetTagSafe(root, "PhysicsProp");

                NetworkObject networkObject = root.AddComponent<NetworkObject>();
                networkObject.SynchronizeTransform = true;
                networkObject.SceneMigrationSynchronization = true;
                networkObject.SpawnWithObservers = true;
                networkObject.DontDestroyWithOwner = true;
                networkObject.AutoObjectParentSync = true;
                // Gives the template a fixed identity before it is added to Netcode's prefab list.
                AssignStableNetworkHash(networkObject);

                Rigidbody body = root.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.mass = 7f;
                body.drag = 0.1f;
                body.angularDrag = 7f;

                PhysicsProp prop = root.AddComponent<PhysicsProp>();
                prop.grabbable = true;
                prop.grabbableToEnemies = false;
                prop.isInFactory = true;
                prop.scrapValue = 0;
                prop.rotateObject = false;
                prop.propBody = body;
                prop.originalScale = Vector3.one;
                prop.customGrabTooltip = "Grab spare battery";

                AudioSource source = root.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2f;
                source.maxDistance = 22f;
                source.volume = 0.25f;

                // A null visual is tolerated: PositionVisualBelowPickupRoot skips it, the renderer
                // lookup yields null and BuildItemProperties uses a zero visual position.
                GameObject visual = BatteryAssetLoader.CreateCellVisual(root.transform, "SpareBatteryVisual", 0.7f);
                // Must run before the collider, scan node and Item are built, because it moves the
                // visual and sets GroundVerticalOffset, and those steps read both.
                PositionVisualBelowPickupRoot(root, visual);

                BoxCollider collider = CreatePickupCollider(root, visual);
                prop.propColliders = collider != null ? new Collider[] { collider } : Array.Empty<Collider>();
                prop.mainObjectRenderer = visual != null ? visual.GetComponentInChildren<MeshRenderer>(includeInactive: true) : null;

                SetupScanNode(root, collider);
                // The Item and the prop point at each other. Prefab is assigned last, so it
                // becomes non-null only after every step above succeeds.
                ItemProperties = BuildItemProperties(root, visual);
                prop.itemProperties = ItemProperties;
                ItemProperties.spawnPrefab = root;
                Prefab = root;

                ShipSystemsBootstrap.Log?.LogInfo(
                    "[MITEZOShipSystems.SpareBattery] Runtime spare battery item prefab built.");
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    $"[MITEZOShipSystems.SpareBattery] Failed to build spare battery prefab: {ex.Message}");
                if (Prefab != null)
                    UnityEngine.Object.Destroy(Prefab);
                Prefab = null;
                ItemProperties = null;
            }
        }

        /// <summary>
        /// Creates a fresh Item with no spawn position groups and loads the icon from disk. The
        /// held offset comes from the visual's local position after it has been lowered.
        /// </summary>
        private static Item BuildItemProperties(GameObject prefab, GameObject visual)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "MITEZO Spare Battery Item";
            item.spawnPositionTypes = new List<ItemGroup>();
            item.spawnPrefab = prefab;
            SpareBatteryItemDefinition.Apply(
                item,
                SpareBatteryHotbarIcon.Load(),
                GroundVerticalOffset,
                visual != null ? visual.transform.localPosition : Vector3.zero);
            return item;
        }

        /// <summary>
        /// Nothing happens until a NetworkManager with a config exists, so an early call leaves
        /// registration to a later EnsureRegistered.
        /// </summary>
        private static void RegisterWithNetworkManager()
        {
            if (_registeredWithNetworkManager || Prefab == null)
                return;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.NetworkConfig == null)
                return;
            try
            {
                if (!manager.NetworkConfig.Prefabs.Contains(Prefab))
                    manager.AddNetworkPrefab(Prefab);
                // Marked done even when the prefab was already listed; an exception skips this
                // line, so registration is retried.
                _registeredWithNetworkManager = true;
                ShipSystemsBootstrap.Log?.LogInfo(
                    "[MITEZOShipSystems.SpareBattery] Registered spare battery NetworkPrefab.");
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[MITEZOShipSystems.SpareBattery] NetworkPrefab registration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on each spawned copy and sets the Item reference, the grab settings and the scan
        /// node's text and value again.
        /// </summary>
        private static void PrepareSpawned(GameObject instance)
        {
            GrabbableObject prop = instance.GetComponent<GrabbableObject>();
            if (prop != null)
            {
                prop.itemProperties = ItemProperties;
                prop.grabbable = true;
                prop.grabbableToEnemies = false;
                prop.isInFactory = true;
                prop.scrapValue = 0;
                prop.customGrabTooltip = "Grab spare battery";
            }
            ScanNodeProperties scan = instance.GetComponentInChildren<ScanNodeProperties>(includeInactive: true);
            if (scan != null)
            {
                scan.headerText = SpareBatteryItemDefinition.ItemName;
                scan.subText = "ship power replacement";
                scan.scrapValue = 0;
            }
        }

        /// <summary>
        /// Measures the visual's bounds in root space twice. First it shifts the visual so its
        /// bounds centre sits on the root origin. Then offset = max(0.72, halfHeight + 0.35), and
        /// the visual moves by halfHeight + 0.03 − offset, so its bottom always ends 0.03 above the
        /// spawn ground point. For a half-height of 0.3, the offset is max(0.72, 0.65) = 0.72, the
        /// visual moves by −0.39, and its bottom sits 0.69 below the root.
        /// </summary>
        private static void PositionVisualBelowPickupRoot(GameObject root, GameObject visual)
        {
            if (root == null || visual == null)
                return;
            if (!BatteryAssetLoader.TryGetLocalRendererBounds(root.transform, visual, out Bounds bounds))
                return;

            visual.transform.localPosition -= bounds.center;
            if (!BatteryAssetLoader.TryGetLocalRendererBounds(root.transform, visual, out bounds))
                return;
            GroundVerticalOffset = Mathf.Max(0.72f, bounds.extents.y + 0.35f);
            visual.transform.localPosition += Vector3.up * (bounds.extents.y + 0.03f - GroundVerticalOffset);
        }

        /// <summary>
        /// The box goes on the root and covers the visual's bounds plus 0.25 on each axis, never
        /// smaller than the minima. For example, a 0.4 × 0.6 × 0.4 visual gives 1.1 × 0.9 × 1.1,
        /// because 0.65 and 0.85 fall below the minimum sizes.
        /// </summary>
        private static BoxCollider CreatePickupCollider(GameObject root, GameObject visual)
        {
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            if (BatteryAssetLoader.TryGetLocalRendererBounds(root.transform, visual, out Bounds bounds))
            {
                collider.center = bounds.center;
                collider.size = new Vector3(
                    Mathf.Max(MinimumPickupWidth, Mathf.Abs(bounds.size.x) + 0.25f),
                    Mathf.Max(MinimumPickupHeight, Mathf.Abs(bounds.size.y) + 0.25f),
                    Mathf.Max(MinimumPickupDepth, Mathf.Abs(bounds.size.z) + 0.25f));
            }
            else
            {
                // Without bounds, the box is centred GroundVerticalOffset − 0.45 below the root,
                // which is 0.4 down with the default 0.85.
                collider.center = Vector3.down * (GroundVerticalOffset - 0.45f);
                collider.size = new Vector3(MinimumPickupWidth, MinimumPickupHeight, MinimumPickupDepth);
            }
            // The collider sits on the root itself, so this sets the root's layer again to the
            // same props layer.
            collider.gameObject.layer = ResolvePropsLayer();
            return collider;
        }

        /// <summary>
        /// Adds a child trigger 0.2 above the pickup box centre and 0.2 larger on every axis. It
        /// uses the "ScanNode" layer, or 22 when that name is undefined, and fixed values when
        /// there is no box.
        /// </summary>
        private static void SetupScanNode(GameObject root, BoxCollider pickupCollider)
        {
            GameObject node = new GameObject("ScanNode");
            node.transform.SetParent(root.transform, false);
            node.layer = ResolveLayer("ScanNode", 22);
            node.transform.localPosition = pickupCollider != null
                ? pickupCollider.center + Vector3.up * 0.2f
                : new Vector3(0f, 0.75f, 0f);
            BoxCollider trigger = node.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = pickupCollider != null
                ? pickupCollider.size + new Vector3(0.2f, 0.2f, 0.2f)
                : new Vector3(1.2f, 1f, 1.2f);
            ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = SpareBatteryItemDefinition.ItemName;
            scan.subText = "ship power replacement";
            scan.maxRange = 30;
            scan.minRange = 1;
            scan.requiresLineOfSight = false;
            scan.nodeType = 0;
            scan.creatureScanID = -1;
            scan.scrapValue = 0;
        }

        /// <summary>
        /// Sets GlobalObjectIdHash by reflection to the first four bytes of an MD5 of a fixed
        /// string plus the prefab name, read as a uint, so the id is the same on every run. It
        /// tries a writable property first, then a field of that name, then the auto-property
        /// backing field. If none exists the hash is left unchanged, and any exception is only
        /// logged.
        /// </summary>
        private static void AssignStableNetworkHash(NetworkObject networkObject)
        {
            if (networkObject == null)
                return;
            try
            {
                uint hash;
                using (MD5 md5 = MD5.Create())
                    hash = BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes("com.zenririx.company.shipsystems." + PrefabName)), 0);
                Type type = typeof(NetworkObject);
                PropertyInfo property = type.GetProperty(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, hash);
                    return;
                }
                FieldInfo field = type.GetField(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? type.GetField("<GlobalObjectIdHash>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null)
                    return;
                field.SetValue(networkObject, hash);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[MITEZOShipSystems.SpareBattery] Failed to assign NetworkObject hash: " + ex.Message);
            }
        }

        private static int ResolvePropsLayer()
        {
            return ResolveLayer("Props", ResolveLayer("InteractableObject", 6));
        }

        /// <summary>
        /// NameToLayer returns -1 for an undefined name, and this method replaces that with the
        /// fallback.
        /// </summary>
        private static int ResolveLayer(string name, int fallback)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer >= 0 ? layer : fallback;
        }

        /// <summary>
        /// Unity throws when assigning an undefined tag, so the failure is only logged and the
        /// object keeps its current tag.
        /// </summary>
        private static void SetTagSafe(GameObject target, string tag)
        {
            if (target == null)
                return;
            try
            {
                target.tag = tag;
            }
            catch
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[MITEZOShipSystems.SpareBattery] Tag '" + tag + "' was unavailable.");
            }
        }

        /// <summary>
        /// Null, empty or whitespace values never match.
        /// </summary>
        private static bool Contains(string value, string fragment)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
