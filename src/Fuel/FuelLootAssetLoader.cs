/*
 * Builds fuel item visuals from prefabs in a sidecar asset bundle that is read only on first use.
 * TryCreate returns null when the prefab is missing, the bundle failed to load, or the copy has no
 * usable mesh renderer. In those cases the logs say a generated fallback is used.
 */
using System.IO;
using UnityEngine;
using TelviVia.ShipSystems.Assets;

namespace TelviVia.ShipSystems.Fuel;

internal static class FuelLootAssetLoader
{
    internal const string BundleFileName = "zenririx-fuel-items.bundle";
    private static bool _loaded;
    private static readonly GameObject?[] Prefabs = new GameObject?[3];
    /// <summary>
    /// Only Small, Medium and Large are accepted and anything else throws, so the index lookups
    /// below only see these three.
    /// </summary>
    internal static string AssetStem(string size) => size switch { "Small" => "light-fuel", "Medium" => "dense-fuel", "Large" => "natural-fuel", _ => throw new System.ArgumentOutOfRangeException(nameof(size), size, "Unknown fuel size") };

    internal static MeshRenderer? TryCreate(Transform parent, string size)
    {
        var stem = AssetStem(size);
        EnsureLoaded();
        var prefab = Prefabs[size == "Small" ? 0 : size == "Medium" ? 1 : 2];
        if (prefab == null) return null;
        var go = Object.Instantiate(prefab, parent, false); go.name = stem + "-visual";
        FuelRuntimeUtility.PrepareAuthoredVisual(go, FuelRuntimeUtility.PropsLayer);
        var renderer = FuelRuntimeUtility.GetUsableMeshRenderer(go);
        // An unusable copy is destroyed at once, so nothing half-built stays under parent.
        if (renderer == null) Object.DestroyImmediate(go);
        return renderer;
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before the attempt, so a failed load is never retried.
        _loaded = true;
        try
        {
            if (!SidecarBundle.TryLoad(BundleFileName, out var bundle)) throw new InvalidDataException("Fuel bundle could not be loaded");
            foreach (var size in new[] { "Small", "Medium", "Large" })
            {
                var stem = AssetStem(size);
                Prefabs[size == "Small" ? 0 : size == "Medium" ? 1 : 2] = bundle.LoadAsset<GameObject>($"assets/zenririx/shipsystems/fuel/{stem}.prefab");
                if (Prefabs[size == "Small" ? 0 : size == "Medium" ? 1 : 2] == null)
                    TelviVia.Bootstrap.ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] Missing {stem} prefab; using generated fallback.");
            }
        }
        catch (System.Exception exception) { TelviVia.Bootstrap.ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] Authored fuel bundle unavailable; using generated fallback: {exception.Message}"); }
    }
}
