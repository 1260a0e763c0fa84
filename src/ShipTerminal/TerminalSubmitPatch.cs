/*
 * Harmony patches on the game's Terminal methods that route each call into the input driver, the
 * idle presentation and the vanilla upgrades command. BeginUsingTerminal, QuitTerminal, Start and
 * LoadNewNode get last-priority postfixes. The PressESC, OnSubmit and TextChanged prefixes can
 * return false to skip the original method, and the OnSubmit prefix hands a TerminalSubmitState to
 * its postfix through Harmony's __state. The Update, OnSubmit and TextChanged hooks ask
 * TerminalInputDriver.Admit before they act.
 */
using System;
using HarmonyLib;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Hud;
using UnityEngine.InputSystem;

namespace TelviVia.ShipSystems.ShipTerminal
{
    [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
    internal static class BeginUsingTerminalPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Terminal __instance)
        {
            // Evaluated before the try, so an exception thrown here is not caught by the handler
            // below.
            TerminalIdlePresentation.Evaluate(__instance, "BeginUsingTerminal");
            try
            {
                // The use signal is raised before the decision, so it is set on both the custom
                // and the vanilla path.
                TerminalUseSignal.Set(true);
                // At this hook, Acts depends only on the presentation setting and not on the
                // machine's current state.
                var acts = TerminalInputDriver.Machine.Acts(TerminalHook.BeginUsingTerminal, TerminalBootstrap.CustomPresentationEnabled);
                if (!acts)
                {
                    // The vanilla terminal gets "upgrades" and "buy <upgrade>", refreshed on
                    // every use so the words follow what the host offers now.
                    VanillaUpgradesCommand.Register(__instance, VanillaUpgradesGameHost.Instance);
                    TerminalInputDriver.End();
                    return;
                }

                // The driver starts only when vanilla has marked the terminal in use; with a null
                // instance nothing begins.
                if (__instance != null && __instance.terminalInUse)
                {
                    TerminalInputDriver.Begin(__instance);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as a warning with the message only and are not rethrown.
                TerminalBootstrap.Log?.LogWarning("[Terminal] BeginUsingTerminal patch failed: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
    internal static class QuitTerminalPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Terminal __instance)
        {
            // No Acts gate here; the order is signal off, then the driver's quit, then the idle
            // presentation.
            TerminalUseSignal.Set(false);
            TerminalInputDriver.OnQuit(__instance);
            TerminalIdlePresentation.Evaluate(__instance, "QuitTerminal");
        }
    }

    /// <summary>
    /// Evaluates the idle presentation and remembers the route nouns once the terminal starts.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class TerminalStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Terminal __instance)
        {
            TerminalIdlePresentation.Evaluate(__instance, "Start");
            MoonDataProvider.RememberRouteNouns(__instance);
        }
    }

    /// <summary>
    /// Re-evaluates the idle presentation after vanilla has loaded a node.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
    internal static class TerminalLoadNewNodePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Terminal __instance, ref TerminalNode node)
        {
            // The node is passed by ref, so the upgrades command can replace the node vanilla is
            // about to load.
            VanillaUpgradesCommand.OnLoad(__instance, ref node, VanillaUpgradesGameHost.Instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Terminal __instance, TerminalNode node)
        {
            VanillaUpgradesCommand.OnNodeLoaded(__instance, node, VanillaUpgradesGameHost.Instance);
            TerminalIdlePresentation.Evaluate(__instance, "LoadNewNode");
        }
    }

    /// <summary>
    /// The vanilla terminal's "upgrades" and "buy &lt;upgrade&gt;" words (VanillaUpgradesCommand).
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalParsePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, ref TerminalNode __result)
        {
            // Runs after vanilla's parse and may replace the node it returned through the ref
            // result.
            VanillaUpgradesCommand.OnParsed(__instance, ref __result, VanillaUpgradesGameHost.Instance);
        }
    }

    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class TerminalTextPostProcessPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, TerminalNode node, ref string __result)
        {
            // May rewrite the finished display text through the ref result.
            VanillaUpgradesCommand.OnTextPostProcess(__instance, node, ref __result, VanillaUpgradesGameHost.Instance);
        }
    }

    [HarmonyPatch(typeof(Terminal), "Update")]
    internal static class TerminalUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance)
        {
            // The driver's update runs only when admitted, but the idle presentation ticks on
            // every Terminal update.
            if (TerminalInputDriver.Admit(TerminalHook.Update, __instance, out _))
            {
                TerminalInputDriver.OnUpdate();
            }

            TerminalIdlePresentation.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Terminal), "PressESC")]
    internal static class TerminalPressEscPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, InputAction.CallbackContext context) => TerminalInputDriver.OnPressEsc(__instance, context);
    }

    [HarmonyPatch(typeof(Terminal), "OnSubmit")]
    internal static class TerminalSubmitPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, out TerminalSubmitState __state)
        {
            // __state must be assigned on every path because it is an out parameter; when not
            // admitted, the default state goes to the postfix and vanilla's OnSubmit runs.
            __state = default;
            return TerminalInputDriver.Admit(TerminalHook.OnSubmit, __instance, out _) ? TerminalInputDriver.BeforeSubmit(ref __state) : true;
        }

        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, TerminalSubmitState __state)
        {
            // Harmony runs this postfix even when the prefix skipped vanilla, and it receives
            // whatever BeforeSubmit wrote into the state.
            TerminalInputDriver.AfterSubmit(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(Terminal), "TextChanged")]
    internal static class TerminalTextChangedPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance)
        {
            // Field edits are refused while the idle presentation is writing.
            if (TerminalIdlePresentation.IsWriting)
            {
                return false;
            }

            // When admitted, the driver's answer decides whether vanilla runs; when not admitted,
            // vanilla runs unless Admit set disabledVanilla.
            return TerminalInputDriver.Admit(TerminalHook.TextChanged, __instance, out var disabledVanilla)
                ? TerminalInputDriver.OnTextChanged()
                : !disabledVanilla;
        }
    }
}
