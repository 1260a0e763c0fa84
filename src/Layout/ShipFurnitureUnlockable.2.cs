/*
 * Holds shared setup and runtime helpers for hidden, placeable ship furniture. A prefab root is
 * first prepared as an inactive, persistent network object that parents itself to the ship. Its
 * entry is then registered in the game's unlockable list, and optionally with DawnLib, and the
 * resulting list index is stamped onto the prefab's components. At runtime the helpers clear stale
 * spawn records and spawn the entry through StartOfRound's private SpawnUnlockable. Other helpers
 * read and write private ShipBuildModeManager state through reflection handles that are cached on
 * first lookup.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Shared entry-row + DawnLib registration + network identity + placement helpers
    /// for ship furniture.
    /// </summary>
    internal static class ShipFurnitureUnlockable
    {
        internal const int PlaceableObjectLayer = 26;

        /// <summary>
        /// Pre-boxed bools are reused by SetCanConfirmPosition so that FieldInfo.SetValue does not
        /// allocate a new box on each call.
        /// </summary>
        private static readonly object BoxedTrue = true;
        private static readonly object BoxedFalse = false;

        // Real placement masks are cached on first read from the build-mode manager.
        private const int VanillaPlacementMask = 0x00000901;
        /// <summary>
        /// These constants seed the cached masks and are also the fallbacks when ReadIntField
        /// cannot read the manager's own field.
        /// </summary>
        private const int VanillaPlacementMaskAndBlockers = 0x08000901;
        private static int _placementMask = VanillaPlacementMask;
        private static int _placementMaskAndBlockers = VanillaPlacementMaskAndBlockers;

        /// <summary>
        /// Each handle is filled by ??= on first use; a lookup that returns null stays null and is
        /// tried again on the next call.
        /// </summary>
        private static MethodInfo? _spawnUnlockableMethod;
        private static FieldInfo? _placingObjectField;
        private static FieldInfo? _canConfirmPositionField;
        private static FieldInfo? _ghostObjectRendererField;
        private static FieldInfo? _ghostObjectRedField;
        private static FieldInfo? _ghostObjectGreenField;
        private static FieldInfo? _placementMaskField;
        private static FieldInfo? _placementMaskAndBlockersField;
        /// <summary>
        /// Holds the manager instance the cached masks were last read from; ReadPlacementMasks
        /// compares against it by reference.
        /// </summary>
        private static ShipBuildModeManager? _maskSource;

        /// <summary>
        /// Put the prefab root into DontDestroyOnLoad, set its network identity so it
        /// syncs and despawns properly, give it a stable hash, and attach AutoParentToShip.
        /// Returns the AutoParentToShip so the caller can tweak its layout component.
        /// </summary>
        internal static AutoParentToShip ConfigurePrefabRoot(GameObject root, string prefabName, Vector3 localPosition, Vector3 localEuler)
        {
            // The template is deactivated before components are added, so Unity defers their Awake
            // until something activates the object, as TryInvokeSpawnUnlockable does for the
            // duration of a spawn.
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(root);

            // An existing NetworkObject or AutoParentToShip is reused, so running this twice on
            // the same root adds no duplicate components.
            NetworkObject networkObject = root.GetComponent<NetworkObject>() ?? root.AddComponent<NetworkObject>();
            networkObject.SynchronizeTransform = true;
            networkObject.SceneMigrationSynchronization = true;
            networkObject.SpawnWithObservers = true;
            networkObject.DontDestroyWithOwner = true;
            networkObject.AutoObjectParentSync = true;
            // The hash assignment is delegated to FuelRuntimeUtility and keyed by prefabName.
            FuelRuntimeUtility.AssignStableNetworkHash(networkObject, prefabName);

            AutoParentToShip autoParent = root.GetComponent<AutoParentToShip>() ?? root.AddComponent<AutoParentToShip>();
            // The position and rotation offsets and the starting values all receive the same local
            // pose.
            autoParent.overrideOffset = true;
            autoParent.positionOffset = localPosition;
            autoParent.rotationOffset = localEuler;
            autoParent.startingPosition = localPosition;
            autoParent.startingRotation = localEuler;
            autoParent.disableObject = false;
            return autoParent;
        }

        /// <summary>
        /// Optional DawnLib registration. If Dawn is absent the call throws and we
        /// return false.
        /// The core body is MethodImpl(NoInlining) so the type init is deferred and only
        /// triggered when DawnLib is actually present.
        /// </summary>
        internal static bool TryDefineDawnUnlockable(UnlockableItem item, string dawnNamespace, string dawnKey, string label)
        {
            try
            {
                DefineDawnUnlockableCore(item, dawnNamespace, dawnKey);
                ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems] Registered {label} furniture with DawnLib ({dawnNamespace}/{dawnKey}).");
                return true;
            }
            catch (System.Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems] DawnLib unlockable registration skipped or failed for the {label}; DawnLib may be absent: {ex.Message}");
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DefineDawnUnlockableCore(UnlockableItem item, string dawnNamespace, string dawnKey)
        {
            // The builder callback is empty, so the item is defined with no extra settings.
            DawnLib.DefineUnlockable(NamespacedKey<DawnUnlockableItemInfo>.From(dawnNamespace, dawnKey), item, _ =>
            {
            });
        }

        /// <summary>
        /// Reuse a matching hidden entry by name or append a new entry and return its index.
        /// </summary>
        internal static int RegisterInList(List<UnlockableItem> unlockables, string unlockableName, GameObject? prefab, string label, ref UnlockableItem item)
        {
            // The scan is linear and case-insensitive, and the first match wins. The matched entry
            // is reconfigured and handed back through ref, so the caller continues with the list's
            // instance instead of its own. StampUnlockableId runs only on the append path below.
            for (int i = 0; i < unlockables.Count; i++)
            {
                UnlockableItem? existing = unlockables[i];
                if (existing != null && string.Equals(existing.unlockableName, unlockableName, System.StringComparison.OrdinalIgnoreCase))
                {
                    item = existing;
                    ConfigureUnlockable(existing, unlockableName, prefab);
                    return i;
                }
            }

            // The new id is the index of the appended item; for example, a list of 12 entries
            // yields id 12.
            unlockables.Add(item);
            int newId = unlockables.Count - 1;
            StampUnlockableId(prefab, newId);
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems] Registered hidden {label} furniture unlockable id {newId}.");
            return newId;
        }

        internal static void ConfigureUnlockable(UnlockableItem? item, string unlockableName, GameObject? prefab)
        {
            // A null item is ignored, and nothing is changed.
            if (item == null)
            {
                return;
            }
            item.unlockableName = unlockableName;
            item.prefabObject = prefab;
            item.unlockableType = 1;
            // The entry is marked placeable and already unlocked. It cannot be stored, is spawned
            // from its prefab, and is limited to a single instance with no luck value.
            item.IsPlaceable = true;
            item.hasBeenUnlockedByPlayer = true;
            item.alreadyUnlocked = true;
            item.canBeStored = false;
            item.inStorage = false;
            item.spawnPrefab = true;
            item.maxNumber = 1;
            item.luckValue = 0f;
        }

        /// <summary>
        /// Propagate the entry id to the AutoParentToShip and every PlaceableShipObject in the tree.
        /// </summary>
        internal static void StampUnlockableId(GameObject? root, int id)
        {
            // A null root or a negative id leaves the prefab untouched.
            if (root == null || id < 0)
            {
                return;
            }
            AutoParentToShip? autoParent = root.GetComponent<AutoParentToShip>();
            if (autoParent != null)
            {
                autoParent.unlockableID = id;
            }
            // includeInactive is needed because ConfigurePrefabRoot leaves prefab roots inactive,
            // and inactive children would otherwise be skipped.
            PlaceableShipObject[] placeables = root.GetComponentsInChildren<PlaceableShipObject>(includeInactive: true);
            for (int i = 0; i < placeables.Length; i++)
            {
                if (placeables[i] != null)
                {
                    placeables[i].unlockableID = id;
                }
            }
        }

        /// <summary>Drop a stale SpawnedShipUnlockables entry (a null spawned object). Returns false when a live one still holds the id.</summary>
        internal static bool TryClearStaleSpawnedEntry(StartOfRound start, int unlockableId)
        {
            // A missing dictionary or missing key means nothing holds the id, so the method
            // reports it as clear.
            if (start.SpawnedShipUnlockables == null || !start.SpawnedShipUnlockables.TryGetValue(unlockableId, out GameObject? existing))
            {
                return true;
            }
            // Unity's overloaded equality treats a destroyed GameObject as null, so a destroyed
            // spawn counts as stale and is removed below.
            if (existing != null)
            {
                return false;
            }
            start.SpawnedShipUnlockables.Remove(unlockableId);
            return true;
        }

        internal static bool TryInvokeSpawnUnlockable(StartOfRound start, int unlockableId, GameObject? prefab, string label)
        {
            try
            {
                // The private instance method is found by name and cached. The call below passes
                // the id and false as its two arguments.
                _spawnUnlockableMethod ??= typeof(StartOfRound).GetMethod("SpawnUnlockable", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_spawnUnlockableMethod == null)
                {
                    ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems] Could not find StartOfRound.SpawnUnlockable for {label} furniture.");
                    return false;
                }

                // Spawn from an active prefab, then restore its inactive state afterwards
                // so the caller controls the final active state.
                bool wasInactive = prefab != null && !prefab.activeSelf;
                // The prefab is activated only if it was inactive, and the finally block restores
                // that state even when Invoke throws.
                if (wasInactive)
                {
                    prefab!.SetActive(true);
                }
                try
                {
                    _spawnUnlockableMethod.Invoke(start, new object[] { unlockableId, false });
                }
                finally
                {
                    if (wasInactive && prefab != null)
                    {
                        prefab.SetActive(false);
                    }
                }
                // A return of true means only that the call ran without throwing.
                return true;
            }
            catch (System.Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems] Failed to spawn {label} furniture unlockable: {ex.Message}");
                return false;
            }
        }

        internal static bool IsServerRuntime()
        {
            NetworkManager? manager = NetworkManager.Singleton;
            // With no NetworkManager, for example before networking starts, the code behaves as
            // the server.
            return manager == null || manager.IsServer;
        }

        internal static PlaceableShipObject? GetPlacingObject(ShipBuildModeManager manager)
        {
            try
            {
                _placingObjectField ??= typeof(ShipBuildModeManager).GetField("placingObject", BindingFlags.Instance | BindingFlags.NonPublic);
                // A failed lookup, a null field value or a value of another type all come back as
                // null through the as cast.
                return _placingObjectField?.GetValue(manager) as PlaceableShipObject;
            }
            catch
            {
                return null;
            }
        }

        internal static void SetCanConfirmPosition(ShipBuildModeManager manager, bool value)
        {
            try
            {
                _canConfirmPositionField ??= typeof(ShipBuildModeManager).GetField("CanConfirmPosition", BindingFlags.Instance | BindingFlags.NonPublic);
                // A missing field makes SetValue a no-op through ?., and any exception is
                // swallowed, so the flag simply stays unchanged.
                _canConfirmPositionField?.SetValue(manager, value ? ShipFurnitureUnlockable.BoxedTrue : ShipFurnitureUnlockable.BoxedFalse);
            }
            catch
            {
            }
        }

        internal static void SetGhostMaterial(ShipBuildModeManager manager, bool valid)
        {
            try
            {
                // Both public and non-public binding flags are used, so these fields are found
                // whatever their access level.
                _ghostObjectRendererField ??= typeof(ShipBuildModeManager).GetField("ghostObjectRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                FieldInfo? materialField = valid
                    ? (_ghostObjectGreenField ??= typeof(ShipBuildModeManager).GetField("ghostObjectGreen", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    : (_ghostObjectRedField ??= typeof(ShipBuildModeManager).GetField("ghostObjectRed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
                // The material is swapped only when both the renderer and the material were read;
                // otherwise the ghost keeps its current material.
                MeshRenderer? renderer = _ghostObjectRendererField?.GetValue(manager) as MeshRenderer;
                Material? material = materialField?.GetValue(manager) as Material;
                if (renderer != null && material != null)
                {
                    renderer.sharedMaterial = material;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The masks are read on demand, so the first call with a given manager pays the reflection
        /// cost and later calls return the cached value.
        /// </summary>
        internal static int GetPlacementMask(ShipBuildModeManager manager)
        {
            ReadPlacementMasks(manager);
            return _placementMask;
        }

        internal static int GetPlacementMaskAndBlockers(ShipBuildModeManager manager)
        {
            ReadPlacementMasks(manager);
            return _placementMaskAndBlockers;
        }

        // Cache-busts itself when the build-mode manager changes.
        private static void ReadPlacementMasks(ShipBuildModeManager manager)
        {
            // Passing null, or the same instance as before, keeps the cached masks, which at first
            // are the fallback constants. A different manager instance triggers a fresh read of
            // both fields.
            if (manager == null || ReferenceEquals(manager, _maskSource))
            {
                return;
            }
            _maskSource = manager;
            _placementMask = ReadIntField(manager, ref _placementMaskField, "placementMask", VanillaPlacementMask);
            _placementMaskAndBlockers = ReadIntField(manager, ref _placementMaskAndBlockersField, "placementMaskAndBlockers", VanillaPlacementMaskAndBlockers);
        }

        private static int ReadIntField(ShipBuildModeManager manager, ref FieldInfo? field, string name, int fallback)
        {
            try
            {
                // The FieldInfo cache is passed by ref, so each mask name keeps its own handle
                // across calls.
                field ??= typeof(ShipBuildModeManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                // A missing field, a non-int value or any reflection exception returns the
                // supplied fallback.
                return field?.GetValue(manager) is int value ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
