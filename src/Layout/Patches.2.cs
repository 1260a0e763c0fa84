/*
 * Harmony hooks on the game's round, terminal, network and interaction methods forward lifecycle
 * events to the ShipSystemsController singleton and let it veto route changes, departures,
 * terminal boot and ship interactions. Route pricing is split across hooks on the same method by
 * priority: a First prefix rewrites credits or zeroes a route cost, a Last prefix checks fuel
 * affordability, and finalizers put the zeroed values back even if the game method throws.
 * Terminal text passes through a Last postfix that tags the moon catalogue with fuel costs,
 * inserts a fuel block before route confirm prompts, or rebuilds the planet info screen in a fixed
 * 30-column layout. Several hooks also register furniture, loot and catalogue data before the game
 * uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Fuel.Economy;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using ZENRIRIXCore.Modules.Monitor;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Harmony hooks delegate into the controller.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Priority.First makes this postfix run ahead of other postfixes on SetNewProfitQuota, so
        /// the controller handles the quota rollover before they do.
        /// </summary>
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void OnSetNewProfitQuota()
        {
            ShipSystemsController.Instance?.OnProfitQuotaRolledOver();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        private static void OnSetShipReadyToLand()
        {
            ShipSystemsController.Instance?.OnShipReadyToLand();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
        [HarmonyPostfix]
        private static void OnShipHasLeft()
        {
            ShipSystemsController.Instance?.OnShipHasLeft();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
        [HarmonyPostfix]
        private static void OnEndOfGameClientRpc(StartOfRound __instance)
        {
            // Passes the game's allPlayersDead flag so the controller can tell a wiped crew from a
            // normal end of round.
            ShipSystemsController.Instance?.OnEndOfGame(__instance.allPlayersDead);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndPlayersFiredSequenceClientRpc))]
        [HarmonyPostfix]
        private static void OnEndPlayersFiredSequenceClientRpc()
        {
            ShipSystemsController.Instance?.OnCrewFired();
        }

        /// <summary>
        /// Priority.Last runs this veto after the other prefixes on ChangeLevelServerRpc, including
        /// the credit rewrite below. Returning false skips the RPC; a missing controller never
        /// blocks it.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), new Type[] { typeof(int), typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool OnChangeLevelServerRpcPrefix(int levelID)
        {
            ShipSystemsController controller = GetController();
            if (controller == null || controller.TryAuthorizeRouteChangeFromServer(levelID, out string reason))
            {
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), new Type[] { typeof(int), typeof(int) })]
        [HarmonyPostfix]
        private static void OnChangeLevelServerRpcPostfix(int levelID, bool __runOriginal)
        {
            // __runOriginal tells the controller whether ChangeLevelServerRpc actually ran, so
            // completing the route change can depend on whether the veto above or another prefix
            // skipped it.
            GetController()?.CompleteAuthorizedRouteChangeFromServer(levelID, __runOriginal);
        }

        /// <summary>
        /// Keeps host, clients, server, and terminal credit displays anchored to
        /// the same non-negative group credit total while Fuel Only Travel is on.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), new Type[] { typeof(int), typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void KeepHostCreditsOnFuelOnlyRoute(ref int newGroupCreditsAmount)
        {
            // Outside Fuel Only Travel the RPC's credit argument is left exactly as sent.
            if (!ShipSystemsController.IsFuelOnlyTravelActive())
            {
                return;
            }

            // The terminal is searched for in the scene on each call; with no terminal found the
            // argument stays unchanged.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                // The requested amount and the terminal's current groupCredits both go to
                // ServerAcceptedRouteCredits, and its result replaces the argument before the
                // original RPC applies it.
                newGroupCreditsAmount = ShipSystemsController.ServerAcceptedRouteCredits(
                    newGroupCreditsAmount,
                    terminal.groupCredits);
            }
        }

        /// <summary>
        /// Priority.First zeroes the route cost before the other prefixes on
        /// LoadNewNodeIfAffordable run, including the fuel check OnTerminalLoadNewNodeIfAffordable,
        /// which runs Last.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ClearRouteCreditsForPurchase(TerminalNode node, out int __state)
        {
            // Nodes that are not route confirms still get a defined state value for the finalizer.
            __state = 0;
            if (node != null && FuelOnlyTravelPolicy.IsRouteConfirm(node.buyRerouteToMoon))
            {
                // ZeroForCall is told whether Fuel Only Travel is active and returns the value the
                // finalizer later hands back to RestoreAfterCall.
                __state = FuelOnlyTravelPolicy.ZeroForCall(
                    ref node.itemCost,
                    ShipSystemsController.IsFuelOnlyTravelActive());
            }
        }

        /// <summary>
        /// As a finalizer this runs even when the original throws or a prefix skipped it, so the
        /// change to node.itemCost never outlives this one call.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
        [HarmonyFinalizer]
        private static void RestoreRouteCreditsAfterPurchase(TerminalNode node, int __state)
        {
            if (node != null)
            {
                FuelOnlyTravelPolicy.RestoreAfterCall(ref node.itemCost, __state);
            }
        }

        /// <summary>
        /// LC prints node.itemCost directly in ORBITING and on CONFIRM, not the
        /// accumulating totalCostOfItems. Keep totalCostOfItems zero for the
        /// whole display call, then patch the real post-zero itemCost.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ShowRouteTotalAsFree(TerminalNode node, ref int ___totalCostOfItems, out int __state)
        {
            // Same zero-then-restore pattern as the purchase hooks, but applied to the terminal's
            // private totalCostOfItems field, which Harmony injects by name.
            __state = 0;
            if (node != null && FuelOnlyTravelPolicy.IsRouteNode(node.buyRerouteToMoon))
            {
                __state = FuelOnlyTravelPolicy.ZeroForCall(
                    ref ___totalCostOfItems,
                    ShipSystemsController.IsFuelOnlyTravelActive());
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
        [HarmonyFinalizer]
        private static void RestoreRouteTotal(ref int ___totalCostOfItems, int __state)
        {
            // Runs for every node; the state from the prefix decides what RestoreAfterCall writes
            // back.
            FuelOnlyTravelPolicy.RestoreAfterCall(ref ___totalCostOfItems, __state);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPrefix]
        private static void BeforeStartOfRoundStart()
        {
            var log = ShipSystemsBootstrap.Log;
            // Each registry sits in its own try so one failure is logged without stopping the
            // other registrations or StartOfRound.Start itself.
            try { FuelChuteFurnitureRegistry.EnsureRegistered(); }
            catch (Exception exception) { log?.LogError("Fuel chute furniture registration failed before StartOfRound.Start: " + exception); }
            try { BatteryFurnitureRegistry.EnsureRegistered(); }
            catch (Exception exception) { log?.LogError("Battery furniture registration failed before StartOfRound.Start: " + exception); }
            try { TurretConsoleFurnitureRegistry.EnsureRegistered(); }
            catch (Exception exception) { log?.LogError("Turret console furniture registration failed before StartOfRound.Start: " + exception); }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPostfix]
        private static void OnStartOfRoundStart(StartOfRound __instance)
        {
            // The string passed to EnsureBuilt names the caller; the same catalogue is also built
            // from Terminal.Start and the moons catalogue render.
            FuelLootRegistry.EnsureRegistered();
            MoonFuelCatalogue.EnsureBuilt("StartOfRound.Start");
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndGameServerRpc))]
        [HarmonyPrefix]
        private static bool OnEndGameServerRpc()
        {
            // Returning false skips EndGameServerRpc, so the ship cannot leave while the
            // controller blocks departure; the tip is shown by the helper.
            return !ShouldBlockShipDeparture();
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        private static void OnDisconnect()
        {
            ShipSystemsController.Instance?.OnDisconnected();
            // Monitor leases are released on every disconnect, even without a controller; the
            // count is logged only when something was actually released.
            int released = MonitorArbiter.ReleaseAllLeases("disconnect");
            if (released > 0)
            {
                ShipSystemsBootstrap.Log?.LogInfo(string.Format("[ShipLayout] Released {0} monitor lease(s) on disconnect.", released));
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
        [HarmonyPostfix]
        private static void OnGameNetworkManagerStart()
        {
            // Registers every item and furniture registry once the network manager starts; the
            // furniture ones are repeated, with error guards, before StartOfRound.Start.
            SpareBatteryItemRegistry.EnsureRegistered();
            FuelLootRegistry.EnsureRegistered();
            FuelChuteFurnitureRegistry.EnsureRegistered();
            BatteryFurnitureRegistry.EnsureRegistered();
            TurretConsoleFurnitureRegistry.EnsureRegistered();
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPrefix]
        private static bool OnBeginUsingTerminal(Terminal __instance)
        {
            // Without a controller the terminal opens as in the unmodded game.
            ShipSystemsController controller = ShipSystemsController.Instance;
            if (controller == null)
            {
                return true;
            }

            // The interaction block is checked first, so a blocked terminal is refused silently
            // rather than with the power tip.
            if (controller.ShouldBlockShipInteraction(__instance != null ? __instance.transform : null))
            {
                return false;
            }

            if (!controller.CanBootTerminal())
            {
                HUDManager.Instance?.DisplayTip("SHIP POWER OFFLINE", "Terminal boot denied until ship power is restored.", true, false, "LC_Tip1");
                return false;
            }

            // Compatibility patches are applied lazily, only once a boot has passed both checks.
            MoonFuelOptionalTerminalCompatibility.EnsurePatched();
            MoonsPlusFuelLabelPatch.EnsurePatched(__instance);
            return true;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.Start))]
        [HarmonyPostfix]
        private static void OnTerminalStart(Terminal __instance)
        {
            MoonsPlusFuelLabelPatch.EnsurePatched(__instance);
            MoonFuelCatalogue.EnsureBuilt("Terminal.Start");
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        private static void OnSpawnScrapInLevelPrefix()
        {
            // Runs before scrap spawns so the fuel loot is injected into the current level's scrap
            // list in time to be picked.
            FuelLootRegistry.InjectIntoCurrentLevelScrap();
        }

        [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
        [HarmonyPostfix]
        private static void ObserveLandingDoors(StartOfRound __instance, ref IEnumerator __result)
        {
            // openingDoorsSequence is a coroutine, so this postfix swaps its returned enumerator
            // for a wrapper. BeginLanding fires when the coroutine is created; the first lambda
            // reports the animator's Closed bool (false with no animator) and the second marks the
            // doors open and notifies the controller.
            FuelMonitorDisplay.BeginLanding();
            __result = FuelLandingDoorSequence.Observe(
                __result,
                () => __instance.shipDoorsAnimator != null && __instance.shipDoorsAnimator.GetBool("Closed"),
                () =>
                {
                    FuelMonitorDisplay.LandingDoorsOpened();
                    ShipSystemsController.Instance?.OnShipLanded();
                });
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents))]
        [HarmonyPostfix]
        private static void OnShipLandedMiscEventsPostfix()
        {
            // Landing is also signalled here so it does not rely only on the door coroutine
            // wrapper; the interior spare battery is ensured only from this hook.
            FuelMonitorDisplay.LandingDoorsOpened();
            ShipSystemsController.Instance?.OnShipLanded();
            ShipSystemsController.Instance?.EnsureInteriorSpareBatteryForRound();
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool OnTerminalLoadNewNodeIfAffordable(Terminal __instance, TerminalNode node)
        {
            if (node == null)
            {
                return true;
            }

            int destinationLevelID = node.buyRerouteToMoon;
            // Negative buyRerouteToMoon values mark nodes that are not routes, and those purchases
            // pass through untouched.
            if (destinationLevelID < 0 || destinationLevelID == -2)
            {
                return true;
            }

            ShipSystemsController controller = GetController();
            if (controller == null)
            {
                return true;
            }

            // The purchase is refused only when the fuel system reports itself available and the
            // route is unaffordable; every other case lets the original run.
            ShipFuelQuote quote = controller.GetServerRouteQuote(destinationLevelID);
            if (!quote.FuelSystemAvailable || quote.IsAffordable)
            {
                return true;
            }

            if (__instance != null)
            {
                // The credits cooldown flag is cleared before the purchase is skipped.
                __instance.useCreditsCooldown = false;
            }

            // Falls back to a generic message when the quote carries no denial text.
            HUDManager.Instance?.DisplayTip("SHIP FUEL LOW", string.IsNullOrWhiteSpace(quote.DenialText) ? "Insufficient ship fuel for that route." : quote.DenialText, true, false, "LC_Tip1");
            return false;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void OnTerminalTextPostProcess(Terminal __instance, ref string __result, TerminalNode node)
        {
            // The fuel sprite is installed on every call, before any early return.
            FuelTerminalSprite.Install(__instance);

            if (node == null || string.IsNullOrWhiteSpace(__result))
            {
                return;
            }

            ShipSystemsController controller = GetController();
            if (controller == null)
            {
                return;
            }

            // The catalogue check comes first, so a catalogue node never reaches the route or
            // planet info branches.
            if (IsMoonCatalogueNode(__instance, node))
            {
                __result = AddMoonCatalogueFuelTags(__result, false);
                return;
            }

            if (node.buyRerouteToMoon >= 0 && node.buyRerouteToMoon != -2)
            {
                ShipFuelQuote quote = controller.GetServerRouteQuote(node.buyRerouteToMoon);
                if (quote.FuelSystemAvailable)
                {
                    __result = AppendRoutingFuelText(__result, quote);
                }

                return;
            }

            if (node.displayPlanetInfo >= 0)
            {
                // Planet info nodes can also carry a route confirm prompt; those get the routing
                // block instead of the rebuilt info layout.
                ShipFuelQuote quote = controller.GetServerRouteQuote(node.displayPlanetInfo);
                // Confirm prompts get the routing fuel block rather than the planet info layout.
                if (IsRouteConfirmText(__result))
                {
                    if (quote.FuelSystemAvailable)
                    {
                        __result = AppendRoutingFuelText(__result, quote);
                    }

                    return;
                }

                // The planet info screen is rebuilt only when the moon screen setting allows it.
                if (quote.FuelSystemAvailable && ShowFuelOnMoonScreens)
                {
                    __result = BuildPlanetInfoFuelText(__result, quote);
                }
            }
        }

        [HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
        [HarmonyPrefix]
        private static bool OnInteractTriggerInteract(InteractTrigger __instance)
        {
            ShipSystemsController controller = ShipSystemsController.Instance;
            if (controller == null)
            {
                return true;
            }

            if (!controller.ShouldBlockShipInteraction(__instance != null ? __instance.transform : null))
            {
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
        [HarmonyPostfix]
        private static void OnSetHoverTipAndCurrentInteractTrigger(PlayerControllerB __instance)
        {
            ShipSystemsController controller = ShipSystemsController.Instance;
            // Only the local player's hover state is changed, so other player objects keep their
            // own tips.
            if (controller == null || __instance == null || __instance != GameNetworkManager.Instance?.localPlayerController)
            {
                return;
            }

            InteractTrigger trigger = __instance.hoveringOverTrigger;
            if (trigger == null || !controller.ShouldBlockShipInteraction(trigger.transform))
            {
                return;
            }

            if (__instance.cursorIcon != null)
            {
                // A blocked trigger shows no interact icon and its tip text is replaced, telling
                // the player why nothing happens.
                __instance.cursorIcon.enabled = false;
            }

            TextMeshProUGUI tip = __instance.cursorTip;
            if (tip != null)
            {
                tip.text = "No ship power";
            }
        }

        private static bool ShouldBlockShipDeparture()
        {
            // GetController creates the controller if needed, unlike the hooks that read Instance
            // directly.
            ShipSystemsController controller = GetController();
            if (controller == null || !controller.ShouldBlockShipDeparture())
            {
                return false;
            }

            HUDManager.Instance?.DisplayTip("SHIP LOCKED", controller.GetShipLockReason(), true, false, "LC_Tip1");
            return true;
        }

        internal static bool ShowFuelOnMoonScreens
        {
            get
            {
                // A missing config entry counts as enabled, so fuel is shown on moon screens by
                // default.
                return ShipSystemsBootstrap.ShowFuelInMoonCatalogue == null
                    || ShipSystemsBootstrap.ShowFuelInMoonCatalogue.Value;
            }
        }

        internal static string AddMoonCatalogueFuelTags(string text, bool detailRows = false)
        {
            // Hidden setting or disabled fuel system returns the text unchanged, without building
            // the catalogue.
            if (!ShowFuelOnMoonScreens || !ShipSystemsController.IsFuelSystemEnabled())
            {
                return text;
            }

            // Loud, not silent: this is the one presentation feature where a mistake
            // is otherwise invisible. Log what went wrong so it is diagnosable, but
            // never let a presentation failure break the terminal.
            try
            {
                MoonFuelCatalogue.EnsureBuilt("moons catalogue");
                IReadOnlyList<MoonFuelCatalogueEntry> detected = MoonFuelCatalogue.DetectedMoons;
                // With no detected moons there is nothing to tag, so the original text is kept.
                if (detected.Count == 0)
                {
                    return text;
                }

                // Resolved fresh on every render, never cached.
                List<MoonFuelCatalogueTag> tags = new List<MoonFuelCatalogueTag>(detected.Count);
                for (int i = 0; i < detected.Count; i++)
                {
                    MoonFuelCatalogueEntry entry = detected[i];
                    MoonFuelPrice price = MoonFuelCatalogue.ResolveCatalogueCost(entry);
                    // Each moon's aliases are paired with a body formatted from its resolved cost
                    // and fuel exemption flag.
                    tags.Add(new MoonFuelCatalogueTag(
                        entry.Aliases,
                        MoonFuelCatalogueTagFormatter.FormatFuelBody(price.Cost, price.IsFuelExempt)));
                }

                // Detail rows skip AlignCatalogue and only get the tags added.
                if (detailRows)
                {
                    return MoonFuelCatalogueTagFormatter.AddFuelTags(text, tags, true);
                }

                return FuelTerminalSprite.AlignCatalogue(MoonFuelCatalogueTagFormatter.AddFuelTags(text, tags, false));
            }
            catch (Exception exception)
            {
                // Only the exception type and message are logged, and the untouched text is
                // returned so the terminal still renders.
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[ShipSystems.Fuel] Failed to annotate the moons catalogue: "
                    + exception.GetType().Name + ": " + exception.Message);
                return text;
            }
        }

        /// <summary>
        /// A node counts as the catalogue if its name contains both "moon" and "catalog", or if it
        /// is the special result of the first keyword named "moons"; later keywords are never
        /// checked once that one is found.
        /// </summary>
        private static bool IsMoonCatalogueNode(Terminal terminal, TerminalNode node)
        {
            if (node == null)
            {
                return false;
            }

            string nodeName = node.name ?? string.Empty;
            if (nodeName.IndexOf("moon", StringComparison.OrdinalIgnoreCase) >= 0
                && nodeName.IndexOf("catalog", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            TerminalKeyword[] keywords = terminal != null ? terminal.terminalNodes?.allKeywords : null;
            if (keywords == null)
            {
                return false;
            }

            for (int i = 0; i < keywords.Length; i++)
            {
                TerminalKeyword keyword = keywords[i];
                if (keyword != null && string.Equals(keyword.word, "moons", StringComparison.OrdinalIgnoreCase))
                {
                    return keyword.specialKeywordResult == node;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the planet info screen as at most 13 lines of 30 columns: header, rule,
        /// optional constellation, FUEL and TOTAL rows, rule, contract line, then any extra lines
        /// from the original text.
        /// </summary>
        private static string BuildPlanetInfoFuelText(string text, ShipFuelQuote quote)
        {
            // Blank lines are dropped during the split, so original[0] is the header line.
            List<string> original = SplitTerminalLines(text);
            List<string> lines = new List<string>();
            // AddWrapped and AddRule add nothing once 13 lines exist, which keeps the whole screen
            // within MaxTextLines.
            AddWrapped(lines, FirstNonEmpty(original) ?? "ORBITING:", TextWidth, MaxTextLines);
            AddRule(lines, TextWidth, MaxTextLines);

            if (ShowConstellation(quote))
            {
                // The constellation name gets what is left of the width after the prefix: 30 minus
                // 15 leaves 15 characters.
                AddWrapped(lines, ConstellationLabelPrefix + FormatConstellationLabel(quote, TextWidth - ConstellationLabelPrefix.Length), TextWidth, MaxTextLines);
            }
            // The entry cost reads "IN ORBIT" when the target is in the current constellation.
            AddWrapped(lines, FuelRow(
                "FUEL",
                EntryFuelLabel(quote) + " " + FormatFuelPart(quote.EntryFuelCost, quote.IsCurrentConstellation),
                "MOON " + FormatFuelAmount(quote.MoonFuelCost)), TextWidth, MaxTextLines);
            // AFTER clamps a negative remainder to zero; the routing block shows a shortfall
            // instead.
            AddWrapped(lines, FuelRow(
                "TOTAL",
                FormatFuelAmount(quote.TotalFuelCost),
                "AFTER " + FormatFuelAmount(Mathf.Max(0f, quote.FuelAfterRoute)) + "/" + FormatFuelAmount(quote.FuelCapacity)), TextWidth, MaxTextLines);
            AddRule(lines, TextWidth, MaxTextLines);

            // The contract line is moved up under the fuel rows.
            string contract = FirstLineContaining(original, "contract:");
            if (!string.IsNullOrWhiteSpace(contract))
            {
                AddWrapped(lines, contract.Trim(), TextWidth, MaxTextLines);
            }

            // Starts at 1 to skip the header already written; lines mentioning fuel or "contract:"
            // are skipped so neither appears twice.
            for (int i = 1; i < original.Count && lines.Count < MaxTextLines; i++)
            {
                string line = original[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Vanilla moon details already include weather/danger/contract-style rows.
                // We only preserve safe extra rows when another mod appended them.
                if (line.IndexOf("fuel", StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("contract:", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                AddWrapped(lines, line.Trim(), TextWidth, MaxTextLines);
            }

            return string.Join("\n", lines.ToArray()) + "\n";
        }

        private static string AppendRoutingFuelText(string text, ShipFuelQuote quote)
        {
            // Any existing "FUEL:" (case-insensitive) means the block is already present, so a
            // second pass over the same text adds nothing.
            if (text.IndexOf(RouteFuelLinePrefix, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return text;
            }

            string constellation = string.Empty;
            if (ShowConstellation(quote))
            {
                // Here the constellation label is cut to 18 characters, with the optional subtitle
                // and description appended after it.
                constellation = "Constellation: " + FormatConstellationLabel(quote, 18);
                string subtitle = ConstellationsModCompat.GetSubtitle(quote.ConstellationName);
                if (!string.IsNullOrWhiteSpace(subtitle))
                {
                    constellation += " (" + subtitle + ")";
                }

                string description = ConstellationsModCompat.GetDescription(quote.ConstellationName);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    constellation += "\n" + description;
                }
            }
            string fuelBlock = string.Empty;
            if (constellation.Length > 0)
            {
                fuelBlock += constellation;
            }

            if (ShouldShowRouteFuelLine(quote))
            {
                if (fuelBlock.Length > 0)
                {
                    // A blank line separates the constellation text from the fuel lines.
                    fuelBlock += "\n\n";
                }

                // A negative FuelAfterRoute is printed as a positive shortfall, e.g. -15 becomes
                // "SHORTFALL: " followed by 15; otherwise the remaining fuel is shown.
                fuelBlock += "FUEL: " + FormatFuelAmount(quote.FuelAvailable) + "/" + FormatFuelAmount(quote.FuelCapacity)
                    + "   " + FuelTerminalSprite.Icon + " COST: " + FormatFuelAmount(quote.TotalFuelCost)
                    + "\n" + (quote.FuelAfterRoute < 0f ? "SHORTFALL: " + FormatFuelAmount(-quote.FuelAfterRoute) : "AFTER ROUTE: " + FormatFuelAmount(quote.FuelAfterRoute));
            }

            // With no constellation and no fuel cost, the text is returned unchanged.
            if (fuelBlock.Length == 0)
            {
                return text;
            }

            return InsertBeforeConfirmPrompt(text, fuelBlock);
        }

        private static bool ShouldShowRouteFuelLine(ShipFuelQuote quote)
        {
            // Rounding up means any positive cost shows the line: 0.2 becomes 1 and shows, while
            // zero or negative costs become 0 and hide it.
            return quote.FuelSystemAvailable
                && ShipSystemsController.IsFuelSystemEnabled()
                && Mathf.CeilToInt(Mathf.Max(0f, quote.TotalFuelCost)) > 0;
        }

        private static string InsertBeforeConfirmPrompt(string text, string block)
        {
            int promptStart = IndexOfConfirmPrompt(text);
            if (promptStart < 0)
            {
                // Without a confirm prompt the block goes at the end, after one blank line.
                return text.TrimEnd() + "\n\n" + block + "\n";
            }

            // The block sits between blank lines directly above the prompt line.
            string before = text.Substring(0, promptStart).TrimEnd();
            string prompt = text.Substring(promptStart);
            return before + "\n\n" + block + "\n\n" + prompt;
        }

        private static int IndexOfConfirmPrompt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }

            // "Please CONFIRM" is tried first, then "CONFIRM or DENY".
            int promptStart = text.IndexOf("Please CONFIRM", StringComparison.OrdinalIgnoreCase);
            if (promptStart < 0)
            {
                promptStart = text.IndexOf("CONFIRM or DENY", StringComparison.OrdinalIgnoreCase);
            }

            if (promptStart < 0)
            {
                return -1;
            }

            // Returns the start of the prompt's line. Example: in "Route\nPlease CONFIRM" the
            // prompt is at 6, the newline before it at 5, so 6 is returned; with no newline before
            // the prompt, the prompt's own index is returned.
            int lineStart = text.LastIndexOf('\n', Math.Max(0, promptStart - 1));
            return lineStart >= 0 ? lineStart + 1 : promptStart;
        }

        private static bool IsRouteConfirmText(string text)
        {
            // Both words may appear anywhere, in any case, for text to count as a confirm prompt.
            return !string.IsNullOrEmpty(text)
                && text.IndexOf("CONFIRM", StringComparison.OrdinalIgnoreCase) >= 0
                && text.IndexOf("DENY", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static List<string> SplitTerminalLines(string text)
        {
            // Carriage returns are removed and each line's trailing whitespace trimmed; lines left
            // empty are dropped, and null yields an empty list.
            string[] raw = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            List<string> lines = new List<string>(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                string line = raw[i].TrimEnd();
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        private static string FirstNonEmpty(List<string> lines)
        {
            if (lines == null)
            {
                return null;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                {
                    return lines[i].Trim();
                }
            }

            return null;
        }

        private static string FirstLineContaining(List<string> lines, string token)
        {
            if (lines == null || string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]) && lines[i].IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return lines[i];
                }
            }

            return null;
        }

        private static void AddRule(List<string> output, int width, int maxLines)
        {
            if (output.Count >= maxLines)
            {
                return;
            }

            // A rule is a run of dashes as wide as the text, skipped once the line cap is reached.
            char[] rule = new char[width];
            for (int i = 0; i < rule.Length; i++)
            {
                rule[i] = '-';
            }

            output.Add(new string(rule));
        }

        private static string FuelRow(string label, string first, string second)
        {
            // The label is padded to 7 columns and the second value starts at column 17. Example:
            // "FUEL   " plus "ENTRY 12" is 15 characters, so it is padded to 17; a row already at
            // 17 or more gets a single space instead.
            string row = label.PadRight(FuelLabelColumnWidth) + first;
            row = row.Length >= FuelValueColumn ? row + " " : row.PadRight(FuelValueColumn);
            return row + second;
        }

        private static void AddWrapped(List<string> output, string text, int width, int maxLines)
        {
            if (output.Count >= maxLines || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Terminal rich text uses general tags such as <size> and <color>.
            // Splitting inside those tags can leak fragments like "axSize=125%" back
            // into the terminal as literal text, so keep markup lines intact.
            if (text.IndexOf('<') >= 0)
            {
                // Markup lines are added whole even when longer than the width.
                output.Add(text.Trim());
                return;
            }

            string remaining = text.Trim();
            while (remaining.Length > 0 && output.Count < maxLines)
            {
                if (remaining.Length <= width)
                {
                    output.Add(remaining);
                    return;
                }

                // Splits at the last space at or before the width. Example: for a 40-character
                // line at width 30 the search starts at index 30; a space at 25 gives a
                // 25-character line and the trimmed rest wraps again.
                int split = remaining.LastIndexOf(' ', Math.Min(width, remaining.Length - 1));
                if (split <= 0)
                {
                    // No usable space means a hard cut at exactly the width.
                    split = width;
                }

                output.Add(remaining.Substring(0, split).TrimEnd());
                remaining = remaining.Substring(split).TrimStart();
            }
        }

        private static bool ShowConstellation(ShipFuelQuote quote)
        {
            return ConstellationsModCompat.CanDisplay(quote.ConstellationName, quote.ConstellationKey);
        }

        private static string EntryFuelLabel(ShipFuelQuote quote)
        {
            return ShowConstellation(quote) ? "CONST" : "ENTRY";
        }

        private static string FormatConstellationLabel(ShipFuelQuote quote, int maxLength = 18)
        {
            // The constellation name is preferred over the key, with "UNKNOWN" when both are
            // blank; the result is upper-cased and truncated.
            string value = !string.IsNullOrWhiteSpace(quote.ConstellationName) ? quote.ConstellationName : quote.ConstellationKey;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "UNKNOWN";
            }

            return Trim(value.ToUpperInvariant(), maxLength);
        }

        private static string FormatFuelPart(float fuel, bool isCurrentConstellation)
        {
            return isCurrentConstellation ? "IN ORBIT" : FormatFuelAmount(fuel);
        }

        private static string FormatFuelAmount(float fuel)
        {
            return FuelPresentation.Amount(fuel);
        }

        private static string Trim(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            // Truncation keeps maxLength - 1 characters plus a dot: a 22-character value with
            // maxLength 18 becomes 17 characters and ".", exactly 18 long.
            return value.Substring(0, Math.Max(0, maxLength - 1)) + ".";
        }

        private static ShipSystemsController GetController()
        {
            // Creates the controller if missing, so hooks using this helper always reach a
            // controller when EnsureInstance can make one.
            ShipSystemsController.EnsureInstance();
            return ShipSystemsController.Instance;
        }

        private const string ConstellationLabelPrefix = "CONSTELLATION: ";
        private const int TextWidth = 30;
        private const int MaxTextLines = 13;
        private const int FuelLabelColumnWidth = 7;
        /// <summary>
        /// The second value column is 30 - 13 = 17.
        /// </summary>
        private const int FuelValueColumn = TextWidth - 13;
        private const string RouteFuelLinePrefix = "FUEL:";
    }
}
