/*
 * Supplies the fuel chute's visuals, sounds and flame, plus the easing curve for a fuel-acceptance
 * pulse. Each public getter first calls EnsureLoaded, which does its search only once: it reuses
 * an already-loaded asset bundle that holds the chute prefab, otherwise tries a fixed list of file
 * paths, and leaves every asset null when nothing is found so callers can keep their fallback.
 * Asset lookups tolerate path and extension differences by comparing bare file names
 * case-insensitively. The flame is cloned from a thruster object found under the ship's elevator
 * transform, which is cached until it stops being a child of the current elevator.
 */
using System;
using System.IO;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Fuel;

/// <summary>Acceptance envelope over 1.45s: zero until 0.06s, smooth rise to 1.0 by 0.3s,
/// held at 1.0 until 0.46s, then smooth fall back to zero by 1.45s.</summary>
internal static class FuelAcceptanceEnvelope
{
    /// <summary>
    /// Total pulse length in seconds; Strength returns 0 at and beyond this value.
    /// </summary>
    internal const float Duration = 1.45f;
    internal static float Strength(float seconds)
    {
        const float A = .06f, Full = .3f, Held = .46f;
        // NaN fails every comparison, so without the explicit check it would fall through to the
        // exit branch and return NaN instead of 0.
        if (seconds <= A || seconds >= Duration || float.IsNaN(seconds)) return 0;
        // Rising edge, for example 0.18s gives u = 0.12 / 0.24 = 0.5, and Smooth(0.5) = 0.5.
        if (seconds < Full) { var u = (seconds - A) / (Full - A); return Smooth(u); }
        if (seconds < Held) return 1;
        // Falling edge, for example 0.955s gives exit = 0.495 / 0.99 = 0.5, so strength is 1 - 0.5
        // = 0.5.
        var exit = (seconds - Held) / (Duration - Held);
        return 1 - Smooth(exit);
    }
    internal static float PeakScale(float fuel)
    {
        if (float.IsNaN(fuel) || float.IsInfinity(fuel)) fuel = 4;
        // Maps fuel 4..12 linearly onto scale 0.88..1.08 and clamps outside it: fuel 8 gives 0.88
        // + 0.2 * 0.5 = 0.98, fuel 20 gives 1.08, and negative fuel gives 0.88.
        return .88f + .2f * Math.Max(0, Math.Min(1, (fuel - 4) / 8));
    }
    /// <summary>
    /// Smoothstep: 0 maps to 0, 1 to 1 and 0.5 to 0.5, with zero slope at both ends so the rise and
    /// fall start and stop gently.
    /// </summary>
    private static float Smooth(float t) { return t * t * (3 - 2 * t); }
}

/// <summary>Loads the pre-baked MITEZO static fuel-chute visuals and sounds from <c>zenririx-fuel-chute.bundle</c>.
/// If the bundle or its assets are missing, callers can keep the existing generated fallback.</summary>
internal static class FuelChuteAssetLoader
{
    internal const string BundleFileName = "zenririx-fuel-chute.bundle";
    internal const string ChutePrefabName        = "FuelChute_Sliding";

    // Audio asset names.
    internal const string OpenCloseClipName     = "FuelChute_OpenClose";
    internal const string HissLoopClipName      = "FuelChute_ConstantHiss";
    internal const string FlameConsume1ClipName = "FuelChute_FlameConsume1";
    internal const string FlameConsume2ClipName = "FuelChute_FlameConsume2";

    /// <summary>
    /// Set before any loading is attempted, so a failed search is not repeated; nothing in this
    /// class clears it.
    /// </summary>
    private static bool _loaded;
    private static AssetBundle? _bundle;
    private static GameObject? _chutePrefab;
    private static AudioClip? _openCloseClip;
    private static AudioClip? _hissLoopClip;
    private static AudioClip? _flameConsumeClip1;
    private static AudioClip? _flameConsumeClip2;
    /// <summary>
    /// Cached flame source, checked again on each use against the current elevator hierarchy.
    /// </summary>
    private static Transform? _vanillaFlameSource;

    /// <summary>Returns an instance of the pre-baked chute visual (instantiated as a child
    /// of <paramref name="parent"/>), or null if the bundle did not ship a chute visual.</summary>
    internal static GameObject? TryInstantiateChuteVisual(Transform parent)
    {
        EnsureLoaded();
        if (_chutePrefab == null) return null;
        // worldPositionStays false keeps the prefab's own local position, rotation and scale
        // relative to the parent.
        var instance = UnityEngine.Object.Instantiate(_chutePrefab, parent, worldPositionStays: false);
        instance.name = "FuelChute_Sliding_Visual";
        return instance;
    }

    internal static AudioClip? TryGetOpenCloseClip()   { EnsureLoaded(); return _openCloseClip; }
    internal static AudioClip? TryGetHissLoopClip()    { EnsureLoaded(); return _hissLoopClip; }
    internal static AudioClip? TryGetConsumeClip(int index)
    {
        EnsureLoaded();
        // Alternates between the two consume clips: even indexes give the first, odd ones the
        // second, and negative odd values such as -1 also give the second because -1 % 2 is -1.
        return (index % 2) == 0 ? _flameConsumeClip1 : _flameConsumeClip2;
    }

    internal static GameObject? TryInstantiateVanillaFlame(Transform parent)
    {
        EnsureLoaded();
        // A null parent returns before the flame search, so nothing is scanned or cached.
        if (parent == null) return null;
        var source = FindBestVanillaFlameSource();
        if (source == null) return null;
        var holder = new GameObject("FuelChute_VanillaThruster"); holder.transform.SetParent(parent,false);
        // Any exception during setup destroys the half-built holder, so the caller gets either a
        // working flame object or null.
        try { var d=holder.AddComponent<VanillaChuteFlame>(); d.Initialize(source);
            var vfx=source.GetComponent<Animator>();
            ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.FuelChute] Native SpriteRenderer: source="+source.name+", shader="+d.NativeShader+", controller="+vfx.runtimeAnimatorController.name+"; original material drawn through stencil state.");
            return holder; }
        catch(Exception e){ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems.FuelChute] Vanilla thruster setup failed: "+e.Message);UnityEngine.Object.Destroy(holder);return null;}
    }

    /// <summary>
    /// Runs the search ahead of time so the source is already cached when a flame is first needed.
    /// </summary>
    internal static void WarmVanillaFlameSource() => FindBestVanillaFlameSource();

    private static Transform? FindBestVanillaFlameSource()
    {
        var elevator=StartOfRound.Instance?.elevatorTransform; if(elevator==null)return null;
        // A cached source is reused only while it is still under the current elevator; otherwise
        // the cache is cleared and the hierarchy scanned again.
        if(_vanillaFlameSource!=null&&_vanillaFlameSource.IsChildOf(elevator))return _vanillaFlameSource;
        _vanillaFlameSource=null;
        // The scan includes inactive children and takes the first match in hierarchy order; the
        // name must start with ThrusterFlame, the object needs both a SpriteRenderer and an
        // Animator, and chute objects are skipped so the cloned holder, whose name contains
        // FuelChute, is never picked up as its own source.
        foreach(var t in elevator.GetComponentsInChildren<Transform>(true))
            if(t.name.StartsWith("ThrusterFlame",StringComparison.OrdinalIgnoreCase)&&!IsFuelChuteTransform(t)&&t.GetComponent<SpriteRenderer>()!=null&&t.GetComponent<Animator>()!=null)return _vanillaFlameSource=t;
        return null;
    }

    /// <summary>
    /// Checks the transform itself and then each ancestor; a null transform returns false.
    /// </summary>
    private static bool ParentChainContains(Transform? transform, string fragment)
    {
        for (var node = transform; node != null; node = node.parent)
        {
            var name = node.name ?? string.Empty;
            if (name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>Transforms belonging to a fuel chute are never valid flame-source candidates.</summary>
    private static bool IsFuelChuteTransform(Transform transform)
        => ParentChainContains(transform, "FuelChute") || ParentChainContains(transform, "MITEZOShipSystems_FuelChute");

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;

        // Reusing a bundle that is already in memory avoids loading the same bundle file a second
        // time.
        _bundle = FindLoadedBundleWithAsset(ChutePrefabName);
        if (_bundle == null)
        {
            var path = ResolveBundlePath();
            if (string.IsNullOrWhiteSpace(path))
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] Optional bundle '{BundleFileName}' was not found; using generated fallback chute visuals.");
                return;
            }
            _bundle = AssetBundle.LoadFromFile(path);
            if (_bundle == null)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] AssetBundle.LoadFromFile returned null for '{path}'; using generated fallback chute visuals.");
                return;
            }
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Loaded fuel chute bundle from '{path}'.");
        }

        // All five assets come from the same bundle and each one that is missing stays null on its
        // own, so the sounds can load even without the prefab.
        _chutePrefab        = LoadAssetByName<GameObject>(_bundle, ChutePrefabName);
        _openCloseClip      = LoadAssetByName<AudioClip>(_bundle, OpenCloseClipName);
        _hissLoopClip       = LoadAssetByName<AudioClip>(_bundle, HissLoopClipName);
        _flameConsumeClip1  = LoadAssetByName<AudioClip>(_bundle, FlameConsume1ClipName);
        _flameConsumeClip2  = LoadAssetByName<AudioClip>(_bundle, FlameConsume2ClipName);
        if (_chutePrefab == null)
            ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] Bundle did not contain '{ChutePrefabName}'; using generated fallback chute mesh.");
    }

    private static string? ResolveBundlePath()
    {
        string? assemblyDir = null;
        try
        {
            // An empty Location leaves assemblyDir null, which drops the first candidate path.
            var location = typeof(ShipSystemsBootstrap).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(location))
                assemblyDir = Path.GetDirectoryName(location);
        }
        catch
        {
            assemblyDir = null;
        }

        // Candidates are tried in this order and the first existing file wins: next to the plugin
        // assembly, then several plugin subfolders, then the plugin root.
        var candidates = new[]
        {
            !string.IsNullOrWhiteSpace(assemblyDir) ? Path.Combine(assemblyDir!, BundleFileName) : null,
            Path.Combine(BepInEx.Paths.PluginPath, "PririVia", BundleFileName),
            Path.Combine(BepInEx.Paths.PluginPath, "zenririx-PririVia", BundleFileName),
            Path.Combine(BepInEx.Paths.PluginPath, "zenririx-TelviVia", BundleFileName),
            Path.Combine(BepInEx.Paths.PluginPath, "zenririx-ZENRIRIXUpgrades", BundleFileName),
            Path.Combine(BepInEx.Paths.PluginPath, BundleFileName)
        };

        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    private static AssetBundle? FindLoadedBundleWithAsset(string assetName)
    {
        if (string.IsNullOrWhiteSpace(assetName)) return null;
        foreach (var candidate in AssetBundle.GetAllLoadedAssetBundles())
        {
            if (candidate == null) continue;
            try
            {
                // Contains tests the exact name and the loose match covers stored paths; a bundle
                // that throws while being probed is skipped and the next one is tried.
                if (candidate.Contains(assetName) || BundleHasMatchingAsset(candidate, assetName))
                    return candidate;
            }
            catch
            {
                // Ignore unloaded/native handle races while probing already-loaded AssetBundles.
            }
        }
        return null;
    }

    private static bool BundleHasMatchingAsset(AssetBundle bundle, string assetName)
    {
        foreach (var bundleAssetName in GetBundleAssetNames(bundle))
        {
            if (AssetNameMatches(bundleAssetName, assetName)) return true;
        }
        return false;
    }

    private static T? LoadAssetByName<T>(AssetBundle? bundle, string assetName)
        where T : UnityEngine.Object
    {
        if (bundle == null || string.IsNullOrWhiteSpace(assetName)) return null;

        try
        {
            // The exact name is tried first; only if that yields nothing is the full asset list
            // scanned, returning the first match that loads as T.
            var direct = bundle.LoadAsset<T>(assetName);
            if (direct != null) return direct;
        }
        catch
        {
            // Continue to bundle enumeration; stored asset names can differ
            // from the requested name by extension/path context.
        }

        foreach (var bundleAssetName in GetBundleAssetNames(bundle))
        {
            if (!AssetNameMatches(bundleAssetName, assetName)) continue;
            try
            {
                var matched = bundle.LoadAsset<T>(bundleAssetName);
                if (matched != null) return matched;
            }
            catch
            {
                // Try the next matching alias.
            }
        }
        return null;
    }

    private static string[] GetBundleAssetNames(AssetBundle bundle)
    {
        // A failure yields an empty array, so the calling loops just find no match.
        try { return bundle != null ? bundle.GetAllAssetNames() : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    private static bool AssetNameMatches(string bundleAssetName, string requestedName)
    {
        if (string.IsNullOrWhiteSpace(bundleAssetName) || string.IsNullOrWhiteSpace(requestedName)) return false;

        var bundleFile = Path.GetFileNameWithoutExtension(bundleAssetName).Replace('\\', '/');
        var requestedFile = Path.GetFileNameWithoutExtension(requestedName).Replace('\\', '/');
        // For example, the stored name assets/fuel/fuelchute_sliding.prefab matches the request
        // FuelChute_Sliding, because both reduce to the same bare file name when case is ignored.
        return string.Equals(bundleFile, requestedFile, StringComparison.OrdinalIgnoreCase)
            || bundleAssetName.EndsWith("/" + requestedName, StringComparison.OrdinalIgnoreCase)
            || bundleAssetName.EndsWith("/" + requestedFile, StringComparison.OrdinalIgnoreCase);
    }
}
