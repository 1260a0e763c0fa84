/*
 * Two static helpers drive the fuel chute effect. One turns elapsed seconds and a fuel amount into
 * an animation strength curve and a peak scale. The other lazily loads an optional asset bundle
 * and hands out the chute prefab, audio clips and a copy of the ship's thruster flame. Each loader
 * getter calls EnsureLoaded first, which does its work only once, so later calls return whatever
 * was cached, possibly null, and callers must treat every result as optional. Flame lookup needs
 * StartOfRound's elevator transform and caches the thruster it finds while that thruster stays
 * under the elevator.
 */
using System;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel;

internal static class FuelAcceptanceEnvelope
{
    internal const float Duration = 1.45f;

    /// <summary>
    /// Piecewise curve: zero until 0.06 s, eases up over 0.24 s to full strength at 0.3 s, holds
    /// until 0.46 s, then eases down over 0.99 s to zero at Duration. For example, 0.18 s gives t =
    /// 0.5 and strength 0.5. NaN and out-of-range times give 0.
    /// </summary>
    internal static float Strength(float seconds)
    {
        if (float.IsNaN(seconds) || seconds <= 0.06f || seconds >= Duration) return 0f;
        if (seconds < 0.3f) return Smooth((seconds - 0.06f) / 0.24f);
        if (seconds < 0.46f) return 1f;
        // Here t stays in [0, 1) because seconds lies in [0.46, 1.45). At 0.955 s, t = 0.5 and
        // strength 0.5.
        return 1f - Smooth((seconds - 0.46f) / 0.99f);
    }

    /// <summary>
    /// Maps fuel linearly from 4..12 onto 0.88..1.08, clamped at both ends. For example, fuel 8
    /// gives 0.98. Non-finite fuel is treated as 4, which gives 0.88.
    /// </summary>
    internal static float PeakScale(float fuel)
    {
        if (float.IsNaN(fuel) || float.IsInfinity(fuel)) fuel = 4f;
        return 0.88f + 0.2f * Mathf.Clamp01((fuel - 4f) / 8f);
    }

    /// <summary>
    /// Smoothstep ease: 0 maps to 0, 0.5 to 0.5 and 1 to 1. The input is not clamped, so callers
    /// pass t in [0, 1].
    /// </summary>
    private static float Smooth(float t) => t * t * (3f - 2f * t);
}

internal static class FuelChuteAssetLoader
{
    /// <summary>
    /// Folder names searched, along with the plugin assembly, when looking for the bundle file on
    /// disk.
    /// </summary>
    private static readonly string[] BundleFolderNames = { "PririVia", "zenririx-PririVia", "zenririx-ZENRIRIXUpgrades" };
    internal const string BundleFileName = "zenririx-fuel-chute.bundle";
    internal const string ChutePrefabName = "FuelChute_Sliding";
    internal const string OpenCloseClipName = "FuelChute_OpenClose";
    internal const string HissLoopClipName = "FuelChute_ConstantHiss";
    internal const string FlameConsume1ClipName = "FuelChute_FlameConsume1";
    internal const string FlameConsume2ClipName = "FuelChute_FlameConsume2";

    /// <summary>
    /// Set before any loading is attempted, so a missing or broken bundle is not retried on later
    /// calls.
    /// </summary>
    private static bool _loaded;
    private static AssetBundle? _bundle;
    private static GameObject? _chutePrefab;
    private static AudioClip? _openCloseClip;
    private static AudioClip? _hissLoopClip;
    private static AudioClip? _flameConsumeClip1;
    private static AudioClip? _flameConsumeClip2;
    private static Transform? _vanillaFlameSource;

    /// <summary>
    /// Reports Loaded only when loading ran and a bundle is held. Otherwise it checks the disk: no
    /// file gives Missing. A file that exists gives Failed if loading was already attempted, or
    /// Discovered if it was not.
    /// </summary>
    internal static ZENRIRIXCore.Diagnostics.BundleState ReceiptState()
    {
        if (_loaded && _bundle != null) return ZENRIRIXCore.Diagnostics.BundleState.Loaded;
        return string.IsNullOrWhiteSpace(ZENRIRIXCore.Assets.PluginAssets.FindFile(typeof(ShipSystemsBootstrap).Assembly, BundleFileName, BundleFolderNames, true))
            ? ZENRIRIXCore.Diagnostics.BundleState.Missing
            : _loaded ? ZENRIRIXCore.Diagnostics.BundleState.Failed : ZENRIRIXCore.Diagnostics.BundleState.Discovered;
    }

    /// <summary>
    /// Returns null when the prefab is unavailable. The instance keeps its local transform relative
    /// to parent because worldPositionStays is false.
    /// </summary>
    internal static GameObject? TryInstantiateChuteVisual(Transform parent)
    {
        EnsureLoaded();
        if (_chutePrefab == null) return null;
        var instance = UnityEngine.Object.Instantiate(_chutePrefab, parent, false);
        instance.name = "FuelChute_Sliding_Visual";
        return instance;
    }

    internal static AudioClip? TryGetOpenCloseClip() { EnsureLoaded(); return _openCloseClip; }
    internal static AudioClip? TryGetHissLoopClip() { EnsureLoaded(); return _hissLoopClip; }
    /// <summary>
    /// Even index picks the first clip and any other index the second. Either clip may be null.
    /// </summary>
    internal static AudioClip? TryGetConsumeClip(int index) { EnsureLoaded(); return index % 2 == 0 ? _flameConsumeClip1 : _flameConsumeClip2; }

    /// <summary>
    /// Builds an empty root under parent and lets VanillaChuteFlame copy from the found thruster
    /// template. Any exception from Initialize or the log line destroys the root and returns null.
    /// </summary>
    internal static GameObject? TryInstantiateVanillaFlame(Transform parent)
    {
        EnsureLoaded();
        if (parent == null) return null;
        var template = FindBestVanillaFlameSource();
        if (template == null) return null;

        var root = new GameObject("FuelChute_VanillaThruster");
        root.transform.SetParent(parent, false);
        try
        {
            var controller = root.AddComponent<VanillaChuteFlame>();
            controller.Initialize(template);
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Native SpriteRenderer: source={template.name}, shader={controller.NativeShader}, controller={template.GetComponent<Animator>().runtimeAnimatorController.name}; original material drawn through stencil state.");
            return root;
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] Vanilla thruster setup failed: {ex.Message}");
            UnityEngine.Object.Destroy(root);
            return null;
        }
    }

    /// <summary>
    /// Runs the lookup ahead of time so the thruster is already cached; the result is discarded.
    /// </summary>
    internal static void WarmVanillaFlameSource() => FindBestVanillaFlameSource();

    /// <summary>
    /// Reuses the cache only while it is still a descendant of the current elevator. Otherwise it
    /// rescans all children, inactive ones included, and takes the first match. Fuel chute
    /// transforms are skipped so the mod's own flame copies are never used as templates.
    /// </summary>
    private static Transform? FindBestVanillaFlameSource()
    {
        var elevator = StartOfRound.Instance?.elevatorTransform;
        if (elevator == null) return null;
        if (_vanillaFlameSource != null && _vanillaFlameSource.IsChildOf(elevator)) return _vanillaFlameSource;
        _vanillaFlameSource = null;
        foreach (var transform in elevator.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name.StartsWith("ThrusterFlame", StringComparison.OrdinalIgnoreCase) &&
                !IsFuelChuteTransform(transform) &&
                transform.GetComponent<SpriteRenderer>() != null &&
                transform.GetComponent<Animator>() != null)
            {
                return _vanillaFlameSource = transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks from the transform up to the root, matching each name as a case-insensitive substring.
    /// </summary>
    private static bool ParentChainContains(Transform? transform, string fragment)
    {
        while (transform != null)
        {
            if ((transform.name ?? string.Empty).IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            transform = transform.parent;
        }
        return false;
    }

    private static bool IsFuelChuteTransform(Transform transform) => ParentChainContains(transform, "FuelChute") || ParentChainContains(transform, "MITEZOShipSystems_FuelChute");

    /// <summary>
    /// Tries a bundle some other code already loaded that holds the chute prefab before reading the
    /// file, which avoids loading the same bundle twice. The early returns leave every asset null.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;

        _bundle = ZENRIRIXCore.Assets.PluginAssets.FindLoadedBundle(b => b.Contains(ChutePrefabName) || BundleHasMatchingAsset(b, ChutePrefabName));
        if (_bundle == null)
        {
            var bundlePath = ZENRIRIXCore.Assets.PluginAssets.FindFile(typeof(ShipSystemsBootstrap).Assembly, BundleFileName, BundleFolderNames, true);
            if (string.IsNullOrWhiteSpace(bundlePath))
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] Optional bundle '{BundleFileName}' was not found; using generated fallback chute visuals.");
                return;
            }

            _bundle = AssetBundle.LoadFromFile(bundlePath);
            if (_bundle == null)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] AssetBundle.LoadFromFile returned null for '{bundlePath}'; using generated fallback chute visuals.");
                return;
            }

            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Loaded fuel chute bundle from '{bundlePath}'.");

        }

        // Each asset loads on its own, so a bundle missing some clips still supplies the rest.
        _chutePrefab = LoadAssetByName<GameObject>(_bundle, ChutePrefabName);
        _openCloseClip = LoadAssetByName<AudioClip>(_bundle, OpenCloseClipName);
        _hissLoopClip = LoadAssetByName<AudioClip>(_bundle, HissLoopClipName);
        _flameConsumeClip1 = LoadAssetByName<AudioClip>(_bundle, FlameConsume1ClipName);
        _flameConsumeClip2 = LoadAssetByName<AudioClip>(_bundle, FlameConsume2ClipName);

        if (_chutePrefab == null)
            ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] Bundle did not contain '{ChutePrefabName}'; using generated fallback chute mesh.");
    }

    private static bool BundleHasMatchingAsset(AssetBundle bundle, string assetName)
    {
        foreach (var bundleAssetName in GetBundleAssetNames(bundle))
        {
            if (AssetNameMatches(bundleAssetName, assetName)) return true;
        }

        return false;
    }

    /// <summary>
    /// Tries the exact name first, then scans every asset path for a match. Exceptions are
    /// swallowed, so each failure just falls through to the next attempt and finally to null.
    /// </summary>
    private static T? LoadAssetByName<T>(AssetBundle? bundle, string assetName) where T : UnityEngine.Object
    {
        if (bundle == null || string.IsNullOrWhiteSpace(assetName)) return null;

        try
        {
            var direct = bundle.LoadAsset<T>(assetName);
            if (direct != null) return direct;
        }
        catch { }

        foreach (var bundleAssetName in GetBundleAssetNames(bundle))
        {
            if (!AssetNameMatches(bundleAssetName, assetName)) continue;
            try
            {
                var matched = bundle.LoadAsset<T>(bundleAssetName);
                if (matched != null) return matched;
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Returns an empty array for a null bundle or on any exception, so callers can loop without
    /// checks.
    /// </summary>
    private static string[] GetBundleAssetNames(AssetBundle? bundle)
    {
        try { return bundle == null ? Array.Empty<string>() : bundle.GetAllAssetNames(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Compares base names without extension, ignoring case, or checks for a path ending in
    /// "/name". For example, "assets/fuel/fuelchute_sliding.prefab" matches "FuelChute_Sliding" by
    /// base name. Blank input on either side never matches.
    /// </summary>
    private static bool AssetNameMatches(string? bundleAssetName, string requestedName)
    {
        if (string.IsNullOrWhiteSpace(bundleAssetName) || string.IsNullOrWhiteSpace(requestedName)) return false;

        var bundleFileName = System.IO.Path.GetFileNameWithoutExtension(bundleAssetName).Replace('\\', '/');
        var requestedFileName = System.IO.Path.GetFileNameWithoutExtension(requestedName).Replace('\\', '/');
        return string.Equals(bundleFileName, requestedFileName, StringComparison.OrdinalIgnoreCase)
            || bundleAssetName.EndsWith($"/{requestedName}", StringComparison.OrdinalIgnoreCase)
            || bundleAssetName.EndsWith($"/{requestedFileName}", StringComparison.OrdinalIgnoreCase);
    }
}
