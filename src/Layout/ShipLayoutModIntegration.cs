/*
 * Lets this mod, rather than the wider-ship and two-story companion plugins, decide when their
 * ship layouts apply, and lets the poster plugin follow the active layout.
 * NeutralizeInstalledShipModPatches strips the companions' Harmony patches by their plugin GUIDs.
 * GetWiderBundle and GetTwoStoryBundle borrow each companion's asset bundle, first by reading its
 * plugin's static field and then by scanning the bundles Unity has loaded.
 * InstallCustomPostersLayoutBridge resolves the poster plugin's members by reflection once, caches
 * them in static fields, and patches a prefix onto its GetLayout. Before every GetLayout call,
 * that prefix rewrites the poster service's layout flags from ShipLayoutManager.CurrentLayout.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.ShipSystems.Layout;

/// <summary>
/// Optional compatibility with the Wider Ship Mod and 2 Story Ship mods. It removes their
/// auto-apply Harmony patches and supplies their asset bundles. It also keeps the
/// CustomPosters layout flags in line with the active ship layout.
/// </summary>
internal static class ShipLayoutModIntegration
{
    internal const string WiderShipModGuid = "mborsh.WiderShipMod";
    internal const string TwoStoryShipModGuid = "MelanieMelicious.2StoryShip";
    internal const string CustomPostersModGuid = "CustomPosters";

    private const string WiderShipPluginTypeName = "WiderShipMod.WiderShipPlugin";
    private const string WiderShipBundleFieldName = "mainAssetBundle";
    private const string WiderShipBundleFileName = "newship";

    private const string TwoStoryShipPluginTypeName = "MelMel2SS.Plugin";
    private const string TwoStoryShipBundleFieldName = "bundle";
    private const string TwoStoryShipBundleFileName = "deckmakership2story";

    private const string CustomPostersPluginTypeName = "CustomPosters.Plugin";
    private const string CustomPostersServiceTypeName = "CustomPosters.PosterService";
    private const string CustomPostersLayoutProviderTypeName =
        "CustomPosters.Data.PosterLayoutProvider";

    /// <summary>
    /// Set only after the patch succeeds, so a failed or inactive attempt can be retried by a later
    /// call, while a successful one is never applied twice.
    /// </summary>
    private static bool _customPostersLayoutBridgeInstalled;
    private static bool _customPostersSyncFailureLogged;
    /// <summary>
    /// The last layout reported to the log; null until the first sync, so the first sync always
    /// logs.
    /// </summary>
    private static ShipLayoutType? _lastCustomPostersLayoutLogged;
    /// <summary>
    /// Reflection handles filled by InstallCustomPostersLayoutBridge and read by the prefix on
    /// every GetLayout call; the prefix runs only if all of them resolved.
    /// </summary>
    private static System.Reflection.PropertyInfo _customPostersServiceProperty;
    private static System.Reflection.FieldInfo _customPostersWiderInstalledField;
    private static System.Reflection.FieldInfo _customPostersTwoStoryInstalledField;
    private static System.Reflection.FieldInfo _customPostersWiderSideField;

    internal static bool WiderShipInstalled => RefitModPresence.IsPluginLoaded(WiderShipModGuid);

    internal static bool TwoStoryShipInstalled =>
        RefitModPresence.IsPluginLoaded(TwoStoryShipModGuid);

    /// <summary>
    /// Removes the companions' own auto-apply Harmony patches (identified by their
    /// Harmony id) so this mod alone decides when the layout is applied. Our own patches
    /// are never touched.
    /// </summary>
    internal static void NeutralizeInstalledShipModPatches()
    {
        if (WiderShipInstalled)
        {
            UnpatchMod(WiderShipModGuid, "Wider Ship Mod");
        }

        if (TwoStoryShipInstalled)
        {
            UnpatchMod(TwoStoryShipModGuid, "2 Story Ship");
        }
    }

    /// <summary>
    /// Does nothing when the bridge is already installed, when no Harmony instance is passed, or
    /// when the poster plugin's GUID is not in the chainloader's plugin table.
    /// </summary>
    internal static void InstallCustomPostersLayoutBridge(Harmony harmony)
    {
        if (_customPostersLayoutBridgeInstalled || harmony == null)
        {
            return;
        }

        if (!Chainloader.PluginInfos.ContainsKey(CustomPostersModGuid))
        {
            return;
        }

        try
        {
            var pluginType = AccessTools.TypeByName(CustomPostersPluginTypeName);
            var serviceType = AccessTools.TypeByName(CustomPostersServiceTypeName);
            var providerType = AccessTools.TypeByName(CustomPostersLayoutProviderTypeName);
            var target = AccessTools.Method(providerType, "GetLayout");

            _customPostersServiceProperty = AccessTools.Property(pluginType, "Service");
            // These are located by their exact backing-field names, so a renamed or restructured
            // service yields null and leaves the bridge inactive, with a warning instead of an
            // exception.
            _customPostersWiderInstalledField = AccessTools.Field(
                serviceType,
                "<IsWiderShipModInstalled>k__BackingField");
            _customPostersTwoStoryInstalledField = AccessTools.Field(
                serviceType,
                "<Is2StoryShipModInstalled>k__BackingField");
            _customPostersWiderSideField = AccessTools.Field(
                serviceType,
                "<WiderShipExtendedSide>k__BackingField");

            if (
                target == null ||
                _customPostersServiceProperty == null ||
                _customPostersWiderInstalledField == null ||
                _customPostersTwoStoryInstalledField == null ||
                _customPostersWiderSideField == null)
            {
                TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                    "[ShipLayoutModIntegration] CustomPosters is installed, but its 4.x layout " +
                    "contract could not be resolved; compatibility bridge is inactive.");
                return;
            }

            // The prefix returns void, so GetLayout itself always runs afterwards, and it reads
            // flags that were just set.
            var prefix = new HarmonyMethod(
                typeof(ShipLayoutModIntegration),
                nameof(SyncCustomPostersLayoutFlags));
            harmony.Patch(target, prefix: prefix);
            _customPostersLayoutBridgeInstalled = true;
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogInfo(
                "[ShipLayoutModIntegration] CustomPosters layout choices now follow " +
                "TelviVia's active ship layout.");
        }
        catch (Exception ex)
        {
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                $"[ShipLayoutModIntegration] Failed to install CustomPosters layout bridge: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps the current layout onto the two flags. For example, WiderAndTwoStory sets both flags to
    /// true and the side field to "Both", while TwoStory sets wider=false and twoStory=true and
    /// leaves the side field at whatever value it already held. Returns quietly when the static
    /// Service property yields null.
    /// </summary>
    private static void SyncCustomPostersLayoutFlags()
    {
        try
        {
            var service = _customPostersServiceProperty?.GetValue(null);
            if (service == null)
            {
                return;
            }

            var layout = ShipLayoutManager.CurrentLayout;
            var wider = layout == ShipLayoutType.Wider ||
                        layout == ShipLayoutType.WiderAndTwoStory;
            var twoStory = layout == ShipLayoutType.TwoStory ||
                           layout == ShipLayoutType.WiderAndTwoStory;

            _customPostersWiderInstalledField.SetValue(service, wider);
            _customPostersTwoStoryInstalledField.SetValue(service, twoStory);
            if (wider)
            {
                _customPostersWiderSideField.SetValue(service, "Both");
            }

            // Logs only when the layout differs from the last logged one, because this runs on
            // every GetLayout call and would otherwise flood the log.
            if (!_lastCustomPostersLayoutLogged.HasValue ||
                _lastCustomPostersLayoutLogged.Value != layout)
            {
                _lastCustomPostersLayoutLogged = layout;
                TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogInfo(
                    $"[ShipLayoutModIntegration] CustomPosters active layout={layout}, " +
                    $"wider={wider}, twoStory={twoStory}.");
            }
        }
        catch (Exception ex)
        {
            // Warns once per process; the flag is never reset, so later failures stay silent.
            if (_customPostersSyncFailureLogged)
            {
                return;
            }

            _customPostersSyncFailureLogged = true;
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                $"[ShipLayoutModIntegration] Failed to synchronize CustomPosters layout flags: {ex.Message}");
        }
    }

    private static void UnpatchMod(string modHarmonyId, string label)
    {
        // An id owned by ZENRIRIXCore is never unpatched, so shared core patches survive.
        if (string.IsNullOrEmpty(modHarmonyId) ||
            ZENRIRIXCore.Lifecycle.ModuleHarmonyIds.IsZENRIRIXOwned(modHarmonyId))
        {
            return;
        }

        try
        {
            // UnpatchAll removes every patch registered under that Harmony id, not one patch.
            new Harmony(modHarmonyId).UnpatchAll(modHarmonyId);
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogInfo(
                $"[ShipLayoutModIntegration] Removed {label}'s auto-apply Harmony patches; TelviVia gates this layout behind its own ship upgrades instead.");
        }
        catch (Exception ex)
        {
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                $"[ShipLayoutModIntegration] Failed to unpatch {label}: {ex.Message}");
        }
    }

    /// <summary>
    /// May return null when the companion is installed but neither lookup finds its bundle, so
    /// callers must check the result.
    /// </summary>
    internal static AssetBundle GetWiderBundle() =>
        GetBundle(WiderShipModGuid, WiderShipPluginTypeName, WiderShipBundleFieldName,
            WiderShipBundleFileName, "Wider Ship Mod");

    internal static AssetBundle GetTwoStoryBundle() =>
        GetBundle(TwoStoryShipModGuid, TwoStoryShipPluginTypeName, TwoStoryShipBundleFieldName,
            TwoStoryShipBundleFileName, "2 Story Ship");

    /// <summary>
    /// Tries the plugin's own field first, and scans the loaded bundles only when that yields
    /// nothing. A warning is logged only when both lookups fail.
    /// </summary>
    private static AssetBundle GetBundle(
        string modGuid,
        string pluginTypeName,
        string fieldName,
        string bundleFileName,
        string label)
    {
        var bundle = TryReadPluginBundleField(modGuid, pluginTypeName, fieldName);
        if (bundle != null)
        {
            return bundle;
        }

        bundle = FindLoadedBundleByName(bundleFileName);
        if (bundle == null)
        {
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                $"[ShipLayoutModIntegration] {label} is installed but its asset bundle could not be obtained.");
        }

        return bundle;
    }

    /// <summary>
    /// Returns null when the plugin is not loaded or has no instance, when the type or public
    /// static field is missing, or when the field's value is not an AssetBundle. Exceptions are
    /// logged and also turn into null.
    /// </summary>
    private static AssetBundle TryReadPluginBundleField(string modGuid, string pluginTypeName,
        string fieldName)
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(modGuid, out var pluginInfo) ||
                pluginInfo?.Instance == null)
            {
                return null;
            }

            // The type is looked up in the plugin instance's own assembly, so a type with the same
            // name in another assembly is never picked up.
            var pluginType =
                pluginInfo.Instance.GetType().Assembly.GetType(pluginTypeName, throwOnError: false);
            var field = pluginType?.GetField(fieldName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            return field?.GetValue(null) as AssetBundle;
        }
        catch (Exception ex)
        {
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                $"[ShipLayoutModIntegration] Reflection read of {pluginTypeName}.{fieldName} failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Copies the loaded-bundle collection into an array before iterating, skips null entries, and
    /// returns the first bundle whose name matches case-insensitively.
    /// </summary>
    private static AssetBundle FindLoadedBundleByName(string bundleFileName)
    {
        foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles().ToArray())
        {
            if (bundle == null)
            {
                continue;
            }

            if (string.Equals(
                    bundle.name,
                    bundleFileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return bundle;
            }
        }

        return null;
    }
}
