// Stand-in for BepInEx (BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths): plug-in metadata, the
// per-plug-in logger and config file, and the folders the host points the loader at.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // An unparsable version string leaves Version null, as readers of it already check.
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
            : this(DependencyGUID, DependencyFlags.HardDependency)
        {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out Version parsed) ? parsed : null;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        private static string _configPath;
        private static string _pluginPath;

        // The host sets these before creating plug-ins; unset, they are the usual folders under the current directory.
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }

        public static string PluginPath
        {
            get => _pluginPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
            set => _pluginPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        protected BaseUnityPlugin()
        {
            EnsureLoaded();
        }

        // Public rather than protected: callers were compiled against publicised assemblies.
        public PluginInfo Info { get { EnsureLoaded(); return _info; } }
        public ManualLogSource Logger { get { EnsureLoaded(); return _logger; } }
        public ConfigFile Config { get { EnsureLoaded(); return _config; } }

        // Also reached from the getters, in case the component was made without running its constructor.
        private void EnsureLoaded()
        {
            if (_info != null) return;
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null || string.IsNullOrEmpty(metadata.GUID))
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute with a GUID.");
            _logger = new ManualLogSource(metadata.Name);
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            _info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            // The latest instance wins, so a host that recreates the plug-in finds the live one.
            Chainloader.PluginInfos[metadata.GUID] = _info;
        }
    }
}
