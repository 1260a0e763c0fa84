using BepInEx.Logging;
using HarmonyLib;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia.ShipSystems;

/// <summary>
/// The PERSISTENT ShipSystems host MonoBehaviour: the ShipSystemsPlugin component can be
/// destroyed at any time (BepInEx HideManagerGameObject defaults to false, so
/// BepInEx_Manager is destroyable by Find-based cleanup during gameplay). This host
/// outlives it and owns the teardown of the registered constituents and the patches.
/// </summary>
internal sealed class ShipSystemsHost : PluginHost<ShipSystemsHost>
{
    /// <summary>
    /// Used in the host's log messages and in the unpatch call.
    /// </summary>
    private const string PackageName = "PririVia";
    protected override string Package => PackageName;
    protected override string DestroyedEffect =>
        "Ship systems, the terminal and every Harmony patch this plugin applied are going down with it.";
    protected override void TearDownPlugin(Harmony harmony, ManualLogSource log)
    {
        ShipSystemsHost.TearDown(harmony, log);
    }
    internal static void TearDown(Harmony harmony, ManualLogSource log)
    {
        // The plugin and the host can both reach this. Only a call that BeginTearDown admits runs
        // the steps.
        if (!PluginHost<ShipSystemsHost>.BeginTearDown()) return;
        // Registered teardown steps run by priority, then the patches are removed.
        ModuleTickRegistry.RunTeardown(ShipSystemsPlugin.Guid);
        // Patches are removed after the teardown steps, so those steps still run with the patches
        // in place.
        PluginHost<ShipSystemsHost>.UnpatchSelf(harmony, log, PackageName);
    }
}
