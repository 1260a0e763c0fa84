/*
 * Turns a GameObject built at runtime into a hidden, networked piece of ship furniture, registers
 * it as an unlockable and supports spawning and build-mode placement. ConfigurePrefabRoot prepares
 * the template. RegisterInList adds or reuses a list entry and stamps its index onto the prefab.
 * TryClearStaleSpawnedEntry and TryInvokeSpawnUnlockable then spawn it through StartOfRound.
 * Registration errors are logged and swallowed, so one furniture type cannot stop the others.
 * Placement masks are cached in static fields and refreshed once per ShipBuildModeManager
 * instance, with built-in constants used until a manager has been read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using Dawn;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.ShipSystems.Layout
{
    internal static class ShipFurnitureUnlockable
    {
        internal const int PlaceableObjectLayer = 26;
        /// <summary>
        /// These defaults are what GetPlacementMask and GetPlacementMaskAndBlockers return until
        /// ReadPlacementMasks has copied a manager's own fields.
        /// </summary>
        private const int VanillaPlacementMask = 2305;
        private const int VanillaPlacementMaskAndBlockers = 134220033;
        private static int _placementMask = VanillaPlacementMask;
        private static int _placementMaskAndBlockers = VanillaPlacementMaskAndBlockers;
        /// <summary>
        /// Compared by reference in ReadPlacementMasks, so the masks are only re-read when a
        /// different manager instance is passed.
        /// </summary>
        private static ShipBuildModeManager _maskSource;

        internal static AutoParentToShip ConfigurePrefabRoot(GameObject root, string prefabName,
            Vector3 localPosition, Vector3 localEuler)
        {
            // The root is kept inactive so Unity does not run Awake on the added components.
            // TryInvokeSpawnUnlockable switches it on only for the duration of the spawn call.
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            // The template is kept across scene loads because it is later stored as the
            // unlockable's prefabObject.
            UnityEngine.Object.DontDestroyOnLoad(root);
            NetworkObject networkObject = root.GetComponent<NetworkObject>() ?? root.AddComponent<NetworkObject>();
            networkObject.SynchronizeTransform = true;
            networkObject.SceneMigrationSynchronization = true;
            networkObject.SpawnWithObservers = true;
            networkObject.DontDestroyWithOwner = true;
            networkObject.AutoObjectParentSync = true;
            FuelRuntimeUtility.AssignStableNetworkHash(networkObject, prefabName);

            AutoParentToShip auto = root.GetComponent<AutoParentToShip>() ?? root.AddComponent<AutoParentToShip>();
            // The offset and the starting pose receive the same local position and euler angles.
            auto.overrideOffset = true;
            auto.positionOffset = localPosition;
            auto.rotationOffset = localEuler;
            auto.startingPosition = localPosition;
            auto.startingRotation = localEuler;
            auto.disableObject = false;
            return auto;
        }

        /// <summary>
        /// Returns false instead of throwing, so the caller can continue without DawnLib. The
        /// failure's message is logged as a warning.
        /// </summary>
        internal static bool TryDefineDawnUnlockable(UnlockableItem item, string dawnNamespace,
            string dawnKey, string label)
        {
            try
            {
                DefineDawnUnlockableCore(item, dawnNamespace, dawnKey);
                ShipSystemsBootstrap.Log?.LogInfo(
                    "[MITEZOShipSystems] Registered " + label + " furniture with DawnLib (" + dawnNamespace + "/" + dawnKey + ").");
                return true;
            }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[MITEZOShipSystems] DawnLib unlockable registration skipped or failed for the "
                    + label + "; DawnLib may be absent: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// NoInlining keeps every DawnLib reference in this separate method. If the DawnLib
        /// assembly cannot load, the error is raised when this method is JIT-compiled, which
        /// happens inside the caller's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DefineDawnUnlockableCore(UnlockableItem item, string dawnNamespace, string dawnKey)
        {
            // The empty builder callback leaves every DawnLib option at its default.
            DawnLib.DefineUnlockable(
                NamespacedKey<DawnUnlockableItemInfo>.From(dawnNamespace, dawnKey), item,
                delegate(UnlockableInfoBuilder builder) { });
        }

        /// <summary>
        /// Each registry has its own try block, so a failure in the fuel chute registry does not
        /// skip the battery or turret console registries.
        /// </summary>
        internal static void EnsureAllRegistered()
        {
            try { FuelChuteFurnitureRegistry.EnsureRegistered(); }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log?.LogError("Fuel chute furniture registration failed before StartOfRound.Start: " + exception);
            }
            try { BatteryFurnitureRegistry.EnsureRegistered(); }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log?.LogError("Battery furniture registration failed before StartOfRound.Start: " + exception);
            }
            try { TurretConsoleFurnitureRegistry.EnsureRegistered(); }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log?.LogError("Turret console furniture registration failed before StartOfRound.Start: " + exception);
            }
        }

        /// <summary>
        /// Does nothing when StartOfRound or its list is missing. The console is only registered
        /// once an entry named "Turret Console" (compared case-insensitively) is already in the
        /// list.
        /// </summary>
        internal static void EnsureConsoleRegisteredIfInserted()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.unlockablesList == null || start.unlockablesList.unlockables == null)
            {
                return;
            }

            try
            {
                if (IndexOfEntry(start.unlockablesList.unlockables, "Turret Console") >= 0)
                {
                    TurretConsoleFurnitureRegistry.EnsureRegistered();
                }
            }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log?.LogError(
                    "Turret console furniture registration failed after a scene Awake: " + exception);
            }
        }

        /// <summary>
        /// Returns the entry's index, which doubles as the unlockable id. If a same-named entry
        /// exists, the caller's item is replaced through ref by the list's instance, that instance
        /// is reconfigured and its index is returned. Otherwise the item is appended: with 30
        /// existing entries it gets id 30, and that id is stamped onto the prefab.
        /// </summary>
        internal static int RegisterInList(List<UnlockableItem> unlockables, string unlockableName,
            GameObject prefab, string label, ref UnlockableItem item)
        {
            int existing = IndexOfEntry(unlockables, unlockableName);
            if (existing >= 0)
            {
                item = unlockables[existing];
                ConfigureUnlockable(item, unlockableName, prefab);
                return existing;
            }

            unlockables.Add(item);
            int unlockableId = unlockables.Count - 1;
            StampUnlockableId(prefab, unlockableId);
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems] Registered hidden {label} furniture unlockable id {unlockableId}.");
            return unlockableId;
        }

        /// <summary>
        /// Null entries are skipped, the first case-insensitive name match wins, and -1 means no
        /// match.
        /// </summary>
        private static int IndexOfEntry(List<UnlockableItem> unlockables, string unlockableName)
        {
            for (int i = 0; i < unlockables.Count; i++)
            {
                UnlockableItem entry = unlockables[i];
                if (entry != null && string.Equals(entry.unlockableName, unlockableName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A null item is ignored. Otherwise the entry is marked as placeable, already unlocked,
        /// not storable, limited to one instance, with a luck value of zero.
        /// </summary>
        internal static void ConfigureUnlockable(UnlockableItem item, string unlockableName, GameObject prefab)
        {
            if (item == null)
            {
                return;
            }

            item.unlockableName = unlockableName;
            item.prefabObject = prefab;
            item.unlockableType = 1;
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
        /// A null root or a negative id leaves the prefab untouched.
        /// </summary>
        internal static void StampUnlockableId(GameObject root, int id)
        {
            if (root == null || id < 0)
            {
                return;
            }

            AutoParentToShip auto = root.GetComponent<AutoParentToShip>();
            if (auto != null)
            {
                auto.unlockableID = id;
            }

            // includeInactive is true because the template root is kept inactive by
            // ConfigurePrefabRoot.
            PlaceableShipObject[] placeables = root.GetComponentsInChildren<PlaceableShipObject>(true);
            for (int i = 0; i < placeables.Length; i++)
            {
                if (placeables[i] != null)
                {
                    placeables[i].unlockableID = id;
                }
            }
        }

        /// <summary>
        /// Returns null when StartOfRound or its list is missing or the id is out of range. For
        /// example, id 5 on a five-entry list returns null.
        /// </summary>
        internal static UnlockableItem GetListEntry(StartOfRound start, int unlockableId)
        {
            List<UnlockableItem> unlockables = start != null && start.unlockablesList != null
                ? start.unlockablesList.unlockables : null;
            if (unlockables == null || unlockableId < 0 || unlockableId >= unlockables.Count)
            {
                return null;
            }
            return unlockables[unlockableId];
        }

        /// <summary>True only for a live instance. A destroyed entry means this scene's spawn
        /// list is stale and must never be treated as already spawned.</summary>
        internal static bool TryGetSpawnedInstance(int unlockableId, out GameObject spawned)
        {
            spawned = null;
            StartOfRound start = StartOfRound.Instance;
            // The final check uses Unity's overloaded null comparison, so a destroyed object found
            // in the dictionary still yields false.
            return start != null && start.SpawnedShipUnlockables != null
                   && unlockableId >= 0
                   && start.SpawnedShipUnlockables.TryGetValue(unlockableId, out spawned)
                   && spawned != null;
        }

        /// <summary>Drop a dictionary entry whose Unity object was destroyed with the previous
        /// ship scene, so SpawnUnlockable cannot early-return on it. Returns true when nothing
        /// live is registered for the id and a fresh spawn may run.</summary>
        internal static bool TryClearStaleSpawnedEntry(StartOfRound start, int unlockableId)
        {
            // The caller must pass a non-null start, because it is dereferenced without a check. A
            // missing dictionary or a missing key both allow a spawn.
            if (start.SpawnedShipUnlockables == null
                || !start.SpawnedShipUnlockables.TryGetValue(unlockableId, out GameObject staleOrLive))
            {
                return true;
            }
            // A live object means the id is already spawned, so the entry is kept and no spawn
            // should run.
            if (staleOrLive != null)
            {
                return false;
            }
            // The key is present but its object is destroyed. Removing the entry lets the next
            // SpawnUnlockable call create a fresh instance.
            start.SpawnedShipUnlockables.Remove(unlockableId);
            return true;
        }

        /// <summary>Activates an inactive prefab for the spawn call and restores its inactive
        /// state afterwards.</summary>
        internal static bool TryInvokeSpawnUnlockable(StartOfRound start, int unlockableId,
            GameObject prefab, string label)
        {
            try
            {
                // Remembers whether this method changed the state, so only a change it made is
                // undone.
                bool prefabWasInactive = prefab != null && !prefab.activeSelf;
                if (prefabWasInactive)
                {
                    prefab.SetActive(true);
                }
                try
                {
                    start.SpawnUnlockable(unlockableId, false);
                }
                finally
                {
                    // Runs even when SpawnUnlockable throws. The outer catch then logs a warning
                    // and returns false.
                    if (prefabWasInactive && prefab != null)
                    {
                        prefab.SetActive(false);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[MITEZOShipSystems] Failed to spawn " + label + " furniture unlockable: " + exception.Message);
                return false;
            }
        }

        internal static PlaceableShipObject GetPlacingObject(ShipBuildModeManager manager)
        {
            return manager.placingObject;
        }

        internal static void SetCanConfirmPosition(ShipBuildModeManager manager, bool value)
        {
            manager.CanConfirmPosition = value;
        }

        /// <summary>
        /// Uses the green material when valid and the red one otherwise. Nothing changes if the
        /// renderer or the chosen material is missing.
        /// </summary>
        internal static void SetGhostMaterial(ShipBuildModeManager manager, bool valid)
        {
            MeshRenderer renderer = manager.ghostObjectRenderer;
            Material material = valid ? manager.ghostObjectGreen : manager.ghostObjectRed;
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// With a null manager, this returns whatever was cached last, or the default if nothing
        /// was cached.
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

        /// <summary>Re-reads the authored manager fields once per manager instance.</summary>
        private static void ReadPlacementMasks(ShipBuildModeManager manager)
        {
            // Because the same manager is never read twice, later changes to its mask fields are
            // not picked up until another manager instance is passed.
            if (manager == null || ReferenceEquals(manager, _maskSource))
            {
                return;
            }
            _maskSource = manager;
            _placementMask = manager.placementMask;
            _placementMaskAndBlockers = manager.placementMaskAndBlockers;
        }
    }
}
