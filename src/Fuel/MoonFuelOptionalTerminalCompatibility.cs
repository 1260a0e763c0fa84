/*
 * Searches loaded assemblies for the types in CatalogueTypeNames. For each one whose instance
 * GetNodeText takes a TerminalNode and returns a string, it adds a Harmony postfix that passes the
 * returned text through Patches.AddMoonCatalogueFuelTags. Initialize stores the Harmony instance
 * and runs a first pass. EnsurePatched may run again, and PatchedMethods keeps any method from
 * being patched twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Fuel
{
    // Optional terminal catalogue plugins render the moon list through their
    // own GetNodeText. Each supported signature gets its own fuel-tag postfix;
    // a missing plugin or signature leaves that catalogue untouched.
    internal static class MoonFuelOptionalTerminalCompatibility
    {
        private static readonly string[] CatalogueTypeNames = new string[] {
            "TerminalUtils.Nodes.MoonCatalogue",
            "TerminalFormatter.Nodes.Moons"
        };
        private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
        private static Harmony _harmony;

        internal static void Initialize(Harmony harmony)
        {
            _harmony = harmony;
            EnsurePatched();
        }

        internal static void EnsurePatched()
        {
            // Nothing is patched until Initialize has supplied a Harmony instance.
            if (_harmony == null) return;
            foreach (string typeName in CatalogueTypeNames)
            {
                try
                {
                    // Uses the first loaded assembly defining the type; assemblies loaded later
                    // are seen only on a later pass.
                    Type type = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(assembly => assembly.GetType(typeName, false)).FirstOrDefault(candidate => candidate != null);
                    MethodInfo method = type?.GetMethod("GetNodeText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new Type[] { typeof(TerminalNode) }, null);
                    // An absent type is skipped silently, while a present type without a matching
                    // method is warned about on every pass.
                    if (type == null) continue;
                    if (method == null || method.ReturnType != typeof(string))
                    {
                        Bootstrap.ShipSystemsBootstrap.Log?.LogWarning("[TerminalCompat] Unsupported catalogue signature: " +
                            typeName + ".GetNodeText(TerminalNode). Detail rows unavailable.");
                        continue;
                    }
                    if (PatchedMethods.Contains(method)) continue;
                    HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(MoonFuelOptionalTerminalCompatibility),
                        nameof(CataloguePostfix))) { priority = Priority.Last };
                    _harmony.Patch(method, postfix: postfix);
                    PatchedMethods.Add(method);
                    Bootstrap.ShipSystemsBootstrap.Log?.LogInfo("[ShipSystems.TerminalCompat] Added fuel detail-row adapter for " +
                        typeName + ".GetNodeText.");
                }
                catch (Exception exception)
                {
                    // Each type has its own try, so a failure on one type does not stop the other
                    // from being patched.
                    Bootstrap.ShipSystemsBootstrap.Log?.LogWarning("[ShipSystems.TerminalCompat] Could not patch " + typeName +
                        ": " + exception.Message);
                }
            }
        }

        private static void CataloguePostfix(ref string __result)
        {
            __result = Layout.Patches.AddMoonCatalogueFuelTags(__result, true);
        }
    }
}
