/*
 * Sets up the terminal module. Initialize applies ten terminal Harmony patch classes, subscribes
 * once to Unity's sceneUnloaded event, registers the session coordinator and route catalog
 * publisher, and logs which related assemblies are loaded. When ClickableTerminal is installed, it
 * also logs that terminal's notice and applies the store bridge. OnSceneUnloaded ends the custom
 * terminal and the turret focus signal once their objects are gone. Shutdown removes the
 * subscription and shuts down the input driver.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using TelviVia.ShipSystems.ShipTerminal;

namespace TelviVia.Bootstrap;

internal static class TerminalBootstrap
{
    public const string PluginName = "TelviVia Terminal";
    public const string PluginVersion = "1.0.0";

    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Recomputed on every read from the config entry, with a missing entry counted as off, and
    /// from whether ClickableTerminal is installed.
    /// </summary>
    internal static bool CustomPresentationEnabled => ClickableTerminalRules.EffectiveCustomTerminal(
        ShipSystemsBootstrap.EnableCustomTerminal?.Value ?? false, ClickableTerminalCompat.Installed);
    /// <summary>
    /// Guards the sceneUnloaded subscription so that repeated Initialize calls add OnSceneUnloaded
    /// only once and Shutdown removes it only once.
    /// </summary>
    private static bool _sceneUnloadHooked;

    internal static void Initialize(ManualLogSource Logger, Harmony harmony)
    {
        Log = Logger;
        // A null harmony argument still gets the patches, through a new instance made with the
        // plugin GUID.
        var activeHarmony = harmony ?? new Harmony(ShipSystemsBootstrap.PluginGuid);
        activeHarmony.PatchAll(typeof(BeginUsingTerminalPatch));
        activeHarmony.PatchAll(typeof(QuitTerminalPatch));
        activeHarmony.PatchAll(typeof(TerminalStartPatch));
        activeHarmony.PatchAll(typeof(TerminalLoadNewNodePatch));
        activeHarmony.PatchAll(typeof(TerminalUpdatePatch));
        activeHarmony.PatchAll(typeof(TerminalPressEscPatch));
        activeHarmony.PatchAll(typeof(TerminalSubmitPatch));
        activeHarmony.PatchAll(typeof(TerminalTextChangedPatch));
        activeHarmony.PatchAll(typeof(TerminalParsePatch));
        activeHarmony.PatchAll(typeof(TerminalTextPostProcessPatch));
        if (!_sceneUnloadHooked)
        {
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
            _sceneUnloadHooked = true;
        }
        TerminalSessionCoordinator.EnsureRegistered();
        RouteCatalogPublisher.EnsureRegistered();
        LogCompatibilitySummary();
        // ClickableTerminal takes over the screen: the custom terminal stays off (see
        // CustomPresentationEnabled) and the ship upgrades go into its store instead.
        if (ClickableTerminalCompat.Installed)
        {
            Log.LogInfo(ClickableTerminalRules.OffNotice(ShipSystemsBootstrap.EnableCustomTerminal?.Value ?? false));
            // The bridge patches through the same Harmony instance as the terminal patches.
            ClickableTerminalStoreBridge.Apply(activeHarmony);
        }
        Log.LogInfo($"{PluginName} v{PluginVersion} loaded; custom presentation={(CustomPresentationEnabled ? "enabled" : "disabled")}.");
    }

    private static void LogCompatibilitySummary()
    {
        string[] candidates = { "darmuhsTerminalStuff", "TerminalUtils", "TerminalFormatter", "GeneralImprovements", "LethalMoonUnlocks" };
        // Keeps the candidate order and matches assembly names ignoring case. With TerminalUtils
        // and LethalMoonUnlocks loaded it yields "TerminalUtils, LethalMoonUnlocks"; with none
        // loaded the log reads none.
        string present = string.Join(", ", candidates.Where(candidate => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => string.Equals(assembly.GetName().Name, candidate, StringComparison.OrdinalIgnoreCase))));
        Log.LogInfo($"[Terminal.Compat] detected={(present.Length > 0 ? present : "none")}.");
    }

    // A scene unload may end the terminal without QuitTerminal; end the
    // custom terminal if its terminal is gone.
    private static void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene)
    {
        // Each cleanup has its own try, so a failure while ending the terminal still lets the
        // turret focus be dropped. No exception escapes into the sceneUnloaded event.
        try
        {
            TerminalIdlePresentation.ForgetIfTerminalGone();
            TerminalInputDriver.EndIfTerminalGone();
        }
        catch (Exception ex)
        {
            Log?.LogWarning($"[Terminal] Ending the custom terminal on scene unload failed: {ex.Message}");
        }

        // Drop any HUD turret focus signal whose console is gone.
        try
        {
            ShipSystems.Turret.TurretConsole.EndFocusSignalIfConsoleGone();
        }
        catch (Exception ex)
        {
            Log?.LogWarning($"[ShipSystems.TurretConsole] Ending the HUD turret focus on scene unload failed: {ex.Message}");
        }
    }

    internal static void Shutdown()
    {
        try
        {
            // Resetting the flag lets a later Initialize hook the handler again. The input driver
            // below is shut down whether or not the handler was hooked.
            if (_sceneUnloadHooked)
            {
                UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
                _sceneUnloadHooked = false;
            }
            TerminalInputDriver.Shutdown();
        }
        catch (Exception ex) { Log?.LogWarning($"Failed to shut down TelviVia terminal module: {ex.Message}"); }
    }
}
