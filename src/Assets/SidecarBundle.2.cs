using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using Object = UnityEngine.Object;

using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Assets;

// An AssetBundle shipped beside the DLL instead of embedded in it: it is looked up in the
// subfolders of the Assets folder next to the plugin. When no subfolder holds the file, loading
// fails quietly and callers keep their fallback look.
internal static class SidecarBundle
{
    static readonly Dictionary<string, AssetBundle> Bundles =
        new(StringComparer.Ordinal);

    // Prefabs loaded from each bundle, by address. Dropped when the bundle is unloaded.
    static readonly Dictionary<AssetBundle, Dictionary<string, GameObject>> Prefabs = new();

    // Find and load a sidecar bundle from the subfolders of the Assets folder, in ordinal
    // order; the first one containing the file wins. Never throws: returns false when it is
    // absent or broken.
    internal static bool TryLoad(string bundleFileName, out AssetBundle bundle)
    {
        // A cached null means an earlier attempt failed, so the file is not searched again.
        if (Bundles.TryGetValue(bundleFileName, out bundle))
        {
            return bundle != null;
        }

        // Negative results are cached too, so a missing file is only probed once.
        Bundles.Add(bundleFileName, null);
        try
        {
            var dllDir = Path.GetDirectoryName(typeof(SidecarBundle).Assembly.Location)
                         ?? Directory.GetCurrentDirectory();
            var assetsRoot = Path.Combine(dllDir, "Assets");

            var packDirs = Directory.GetDirectories(assetsRoot);
            // Sorted ordinally so the chosen subfolder does not depend on file system listing
            // order.
            Array.Sort(packDirs, StringComparer.Ordinal);
            foreach (var packDir in packDirs)
            {
                var filePath = Path.Combine(packDir, bundleFileName);
                if (!File.Exists(filePath))
                {
                    continue;
                }

                bundle = AssetBundle.LoadFromFile(filePath);
                if (bundle == null)
                {
                    // Throwing reuses the single warning path below; the null stays cached, so a
                    // broken file is not retried.
                    throw new InvalidOperationException($"Could not load '{filePath}'.");
                }

                Bundles[bundleFileName] = bundle;
                ShipSystemsBootstrap.Log?.LogInfo(
                    $"[ShipSystems.SidecarBundle] Loaded {bundleFileName} from " +
                    $"Assets/{Path.GetFileName(packDir)}");
                return true;
            }

            // A missing Assets folder throws from GetDirectories and is reported the same way as a
            // missing file.
            throw new FileNotFoundException(
                $"No immediate subfolder of '{assetsRoot}' contains '{bundleFileName}'.");
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[ShipSystems.SidecarBundle] Failed loading {bundleFileName}: {ex.Message}");
            return false;
        }
    }

    // Instantiate a prefab from the loaded bundle as a child of parent. The loaded prefab is
    // cached per bundle and address. Returns false when the bundle or the prefab is missing.
    internal static bool TryInstantiate(
        AssetBundle bundle, string address, Transform parent, out GameObject instance)
    {
        instance = null;
        if (bundle == null)
        {
            return false;
        }

        // The prefab cache is keyed by bundle, so a reloaded bundle starts with an empty cache.
        if (!Prefabs.TryGetValue(bundle, out var cache))
        {
            cache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            Prefabs.Add(bundle, cache);
        }

        if (!cache.TryGetValue(address, out var prefab))
        {
            prefab = bundle.LoadAsset<GameObject>(address);
            // A missing prefab is cached as null, so an absent address is looked up only once.
            cache.Add(address, prefab);
        }

        if (prefab == null)
        {
            return false;
        }

        instance = Object.Instantiate(prefab, parent, false);
        return true;
    }

    // Release a loaded bundle together with every object loaded from it, and forget its
    // cached prefabs.
    internal static void Unload(string bundleFileName)
    {
        Bundles.TryGetValue(bundleFileName, out var bundle);
        // Marks the name as failed, so TryLoad returns false afterwards instead of loading the
        // bundle again.
        Bundles[bundleFileName] = null;
        if (bundle == null)
        {
            return;
        }

        Prefabs.Remove(bundle);
        // Passing true also destroys objects loaded from the bundle, including instances that use
        // its assets.
        bundle.Unload(true);
    }
}
