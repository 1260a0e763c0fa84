// Working replacement for ZENRIRIXCore.Assets (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Assets
{
    public static class PluginAssets
    {
        private static readonly HashSet<string> LoggedMisses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks for a plug-in's file beside its assembly, in the named folders beside it, and in the
        /// named folders of the plug-in directory (directly or one mod folder deep, as mod managers
        /// install). Null when absent; a miss is logged once per file when asked to.
        /// </summary>
        public static string FindFile(Assembly owner, string fileName, string[] folderNames, bool logMisses)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            var roots = new List<string>();
            string ownerDirectory = DirectoryOf(owner);
            if (ownerDirectory != null)
            {
                roots.Add(ownerDirectory);
            }

            string pluginPath = Paths.PluginPath;
            if (!string.IsNullOrEmpty(pluginPath) && Directory.Exists(pluginPath))
            {
                roots.Add(pluginPath);
            }

            foreach (string root in roots)
            {
                string direct = Path.Combine(root, fileName);
                if (File.Exists(direct))
                {
                    return direct;
                }

                foreach (string folder in folderNames ?? Array.Empty<string>())
                {
                    if (string.IsNullOrEmpty(folder))
                    {
                        continue;
                    }

                    string inFolder = Path.Combine(root, folder, fileName);
                    if (File.Exists(inFolder))
                    {
                        return inFolder;
                    }
                }
            }

            if (!string.IsNullOrEmpty(pluginPath) && Directory.Exists(pluginPath))
            {
                string[] modFolders = Directory.GetDirectories(pluginPath);
                Array.Sort(modFolders, StringComparer.Ordinal);
                foreach (string modFolder in modFolders)
                {
                    foreach (string folder in folderNames ?? Array.Empty<string>())
                    {
                        if (string.IsNullOrEmpty(folder))
                        {
                            continue;
                        }

                        string nested = Path.Combine(modFolder, folder, fileName);
                        if (File.Exists(nested))
                        {
                            return nested;
                        }
                    }
                }
            }

            if (logMisses && LoggedMisses.Add(fileName))
            {
                ModuleLog.ShipSystems?.LogDebug("[Assets] '" + fileName + "' was not found beside " +
                    (owner != null ? owner.GetName().Name : "the plugin") + " or in the plugin folders.");
            }

            return null;
        }

        /// <summary>A bundle some plug-in already loaded that matches, since Unity loads a bundle only once.</summary>
        public static AssetBundle FindLoadedBundle(Func<AssetBundle, bool> predicate)
        {
            if (predicate == null)
            {
                return null;
            }

            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null)
                {
                    continue;
                }

                try
                {
                    if (predicate(bundle))
                    {
                        return bundle;
                    }
                }
                catch (Exception)
                {
                    // A bundle the predicate cannot inspect is not the one asked for.
                }
            }

            return null;
        }

        private static string DirectoryOf(Assembly owner)
        {
            if (owner == null)
            {
                return null;
            }

            try
            {
                string location = owner.Location;
                return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }
    }
}
