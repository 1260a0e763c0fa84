using System;
using System.Collections.Generic;
using System.IO;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Assets;

/// <summary>
/// Loads and serves a sidecar module's AssetBundle and pooled prefabs by bundle file name.
///
/// Bundles are looked for in the immediate subfolders of the Assets folder beside the plugin. A bundle may be absent, so TryLoad has to be able to say "not there" without throwing.
/// </summary>
internal static class SidecarBundle
{
    private static readonly Dictionary<string, UnityEngine.AssetBundle> Bundles = new(StringComparer.Ordinal);
    private static readonly Dictionary<UnityEngine.AssetBundle, Dictionary<string, UnityEngine.GameObject>> Prefabs = new();

    /// <summary>Returns whether the bundle is loaded; never throws, because a missing or corrupt sidecar file must mean "the module is not installed", not a broken plugin.</summary>
    internal static bool TryLoad(string bundleFileName, out UnityEngine.AssetBundle bundle)
    {
        // A cached null means an earlier attempt failed or the bundle was unloaded; either way
        // this returns false without searching or loading again.
        if (Bundles.TryGetValue(bundleFileName, out bundle)) return bundle != null;

        // Cache the miss too, so a missing bundle is not searched for again on every call.
        Bundles.Add(bundleFileName, null);
        try
        {
            string path = FindPath(bundleFileName, out string assets);
            if (path == null)
                throw new FileNotFoundException($"No immediate subfolder of '{assets}' contains '{bundleFileName}'.");

            bundle = UnityEngine.AssetBundle.LoadFromFile(path);
            if (bundle == null) throw new InvalidOperationException($"Could not load '{path}'.");

            Bundles[bundleFileName] = bundle;
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[ShipSystems.SidecarBundle] Loaded {bundleFileName} from Assets/{Path.GetFileName(Path.GetDirectoryName(path))}");
            return true;
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[ShipSystems.SidecarBundle] Failed loading {bundleFileName}: {ex.Message}");
            return false;
        }
    }

    private static string FindPath(string bundleFileName, out string assets)
    {
        string directory = Path.GetDirectoryName(typeof(SidecarBundle).Assembly.Location);
        assets = Path.Combine(directory ?? Directory.GetCurrentDirectory(), "Assets");
        // GetDirectories throws when the Assets folder is missing; both callers catch that.
        string[] folders = Directory.GetDirectories(assets);
        // Sorting ordinally makes the choice deterministic when several subfolders hold the same
        // file: the first in ordinal order wins.
        Array.Sort(folders, StringComparer.Ordinal);
        foreach (string folder in folders)
        {
            string path = Path.Combine(folder, bundleFileName);
            if (File.Exists(path)) return path;
        }

        return null;
    }

    /// <summary>What an inventory row must report about this bundle, decided without loading anything.</summary>
    internal static ZENRIRIXCore.Diagnostics.BundleState ReceiptState(string bundleFileName)
    {
        if (Bundles.TryGetValue(bundleFileName, out UnityEngine.AssetBundle loaded) && loaded != null)
            return ZENRIRIXCore.Diagnostics.BundleState.Present;

        bool onDisk;
        // A missing Assets folder counts as not on disk.
        try { onDisk = FindPath(bundleFileName, out _) != null; }
        catch (Exception) { onDisk = false; }

        if (!onDisk) return ZENRIRIXCore.Diagnostics.BundleState.Absent;

        // On disk but not loaded: a recorded attempt means the load did not succeed, otherwise nothing has asked for the bundle yet.
        return Bundles.ContainsKey(bundleFileName) ? ZENRIRIXCore.Diagnostics.BundleState.Unavailable : ZENRIRIXCore.Diagnostics.BundleState.Unloaded;
    }

    /// <summary>Instantiates a prefab from the bundle under <paramref name="parent"/>; pooled per bundle and address.</summary>
    internal static bool TryInstantiate(
        UnityEngine.AssetBundle bundle,
        string address,
        UnityEngine.Transform parent,
        out UnityEngine.GameObject instance)
    {
        instance = null;
        if (bundle == null) return false;

        if (!Prefabs.TryGetValue(bundle, out Dictionary<string, UnityEngine.GameObject> byAddress))
        {
            byAddress = new Dictionary<string, UnityEngine.GameObject>(StringComparer.Ordinal);
            // Pools are keyed by bundle instance, so Unload can drop a bundle's whole pool in one
            // step.
            Prefabs.Add(bundle, byAddress);
        }

        if (!byAddress.TryGetValue(address, out UnityEngine.GameObject prefab))
        {
            prefab = bundle.LoadAsset<UnityEngine.GameObject>(address);
            // Cached even when null: a missing optional asset must not be looked up again on every call.
            byAddress.Add(address, prefab);
        }

        if (prefab == null) return false;

        // With instantiateInWorldSpace false, the prefab's transform is applied relative to the
        // parent.
        instance = UnityEngine.Object.Instantiate(prefab, parent, false);
        return true;
    }

    /// <summary>Releases one bundle and records it as not loaded.</summary>
    internal static void Unload(string bundleFileName)
    {
        Bundles.TryGetValue(bundleFileName, out UnityEngine.AssetBundle bundle);
        // The name stays in the map as null, so ReceiptState reports Unavailable rather than
        // Unloaded while the file is still on disk.
        Bundles[bundleFileName] = null;
        if (bundle == null) return;

        // Unload(true) also unloads assets loaded from the bundle, so the pooled prefabs for it
        // are dropped first.
        Prefabs.Remove(bundle);
        bundle.Unload(true);
    }
}
