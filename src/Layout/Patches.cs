/*
 * Harmony hooks that tie the ship systems controller into the game's round lifecycle, routing,
 * terminal, lever and interaction flow, plus the text layout used to show fuel on terminal
 * screens. Most patches forward a game event to ShipSystemsController, or ask it whether a call
 * may go ahead and skip the original when it refuses. Route purchases and route screens use a
 * paired prefix and finalizer: the prefix zeroes a credit field for the length of the call and
 * saves the old value in Harmony's __state, and the finalizer puts it back. Terminal text is
 * rewritten in a postfix that picks one of three layouts: catalogue tags, a fuel block above the
 * confirm prompt, or a rebuilt planet-info screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Fuel.Economy;
using TelviVia.ShipSystems.Turret;

namespace TelviVia.ShipSystems.Layout
{
    internal static class Patches
    {
        /// <summary>
        /// Captures the quota count before the game rolls the quota, so the postfix can report both
        /// the old and the new count.
        /// </summary>
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void BeforeSetNewProfitQuota(TimeOfDay __instance, out int __state)
        {
            // With no TimeOfDay instance the saved count is 0, and the postfix then does nothing
            // anyway.
            __state = __instance != null ? __instance.timesFulfilledQuota : 0;
        }

        /// <summary>
        /// Reports the rollover only after SetNewProfitQuota has run. The old count comes from the
        /// prefix through __state and the new count is read from the instance.
        /// </summary>
        [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void OnSetNewProfitQuota(TimeOfDay __instance, int __state)
        {
            if (__instance != null)
            {
                ShipSystemsController.Instance?.OnProfitQuotaRolledOver(__state, __instance.timesFulfilledQuota);
            }
        }

        /// <summary>
        /// Registers a ShipLanded callback with the core round event bus under this id and label.
        /// The lambda resolves Instance each time it fires, so a controller created later still
        /// receives it.
        /// </summary>
        internal static void SubscribeRoundEvents()
        {
            ZENRIRIXCore.Lifecycle.RoundEvents.Subscribe(
                ZENRIRIXCore.Lifecycle.RoundEvent.ShipLanded,
                "com.zenririx.company.shipsystems",
                400,
                "ShipSystemsController.OnShipReadyToLand",
                () => ShipSystemsController.Instance?.OnShipReadyToLand());
        }

        /// <summary>
        /// Tells the controller the ship has left. It does nothing when no controller exists yet.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
        [HarmonyPostfix]
        private static void OnShipHasLeft()
        {
            ShipSystemsController.Instance?.OnShipHasLeft();
        }
    
        /// <summary>
        /// Forwards the all-players-dead flag from the end-of-game client RPC once the original has
        /// run.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
        [HarmonyPostfix]
        private static void OnEndOfGameClientRpc(StartOfRound __instance)
        {
            ShipSystemsController.Instance?.OnEndOfGame(__instance.allPlayersDead);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndPlayersFiredSequenceClientRpc))]
        [HarmonyPostfix]
        private static void OnEndPlayersFiredSequenceClientRpc()
        {
            ShipSystemsController.Instance?.OnCrewFired();
        }

        /// <summary>
        /// Priority.Last runs this prefix after the First-priority credit rewrite below, so
        /// authorization sees the adjusted arguments. Returning false skips the stock level change.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), typeof(int), typeof(int))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool OnChangeLevelServerRpcPrefix(int levelID)
        {
            var controller = GetController();
            // With no controller, the route change is always allowed. Otherwise the controller
            // decides, and the out value is ignored here.
            if (controller == null || controller.TryAuthorizeRouteChangeFromServer(levelID, out _))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// __runOriginal tells the controller whether the level change really ran, so it can settle
        /// an authorized route only when it did.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), typeof(int), typeof(int))]
        [HarmonyPostfix]
        private static void OnChangeLevelServerRpcPostfix(int levelID, bool __runOriginal)
        {
            GetController()?.CompleteAuthorizedRouteChangeFromServer(levelID, __runOriginal);
        }

        /// <summary>
        /// Keeps host, clients, server, and terminal credit displays anchored to
        /// the same non-negative group credit total while Fuel Only Travel is on.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), typeof(int), typeof(int))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void KeepHostCreditsOnFuelOnlyRoute(ref int newGroupCreditsAmount)
        {
            if (!ShipSystemsController.IsFuelOnlyTravelActive())
            {
                return;
            }

            // The rewrite needs a Terminal in the scene; without one, the amount passed in is left
            // unchanged.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                newGroupCreditsAmount = ShipSystemsController.ServerAcceptedRouteCredits(
                    newGroupCreditsAmount,
                    terminal.groupCredits);
            }
        }
    
        /// <summary>
        /// Furniture unlockables must be registered before StartOfRound.Start runs, so this is a
        /// prefix rather than a postfix.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPrefix]
        private static void BeforeStartOfRoundStart()
        {
            ShipFurnitureUnlockable.EnsureAllRegistered();
        }

        /// <summary>
        /// Both StartOfRound.Awake and Terminal.Awake try the console registration, because either
        /// object may wake first.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Awake))]
        [HarmonyPostfix]
        private static void AfterStartOfRoundAwake()
        {
            ShipFurnitureUnlockable.EnsureConsoleRegisteredIfInserted();
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.Awake))]
        [HarmonyPostfix]
        private static void AfterTerminalAwake()
        {
            ShipFurnitureUnlockable.EnsureConsoleRegisteredIfInserted();
        }

        /// <summary>
        /// Fuel loot and the moon fuel catalogue are built once the round's Start has finished. The
        /// string passed in labels the caller.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPostfix]
        private static void OnStartOfRoundStart(StartOfRound __instance)
        {
            FuelLootRegistry.EnsureRegistered();
            MoonFuelCatalogue.EnsureBuilt("StartOfRound.Start");
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndGameServerRpc))]
        [HarmonyPrefix]
        private static bool OnEndGameServerRpc(int playerClientId)
        {
            var controller = GetController();
            return controller == null || controller.AllowEndGameServerRpc(playerClientId);
        }

        /// <summary>
        /// The lever animation and lever end-game are gated the same way. A false answer from the
        /// controller cancels the stock lever action.
        /// </summary>
        [HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.LeverAnimation))]
        [HarmonyPrefix]
        private static bool OnLeverAnimation(StartMatchLever __instance)
        {
            var controller = GetController();
            return controller == null || controller.AllowLeverAnimation(__instance);
        }

        [HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.EndGame))]
        [HarmonyPrefix]
        private static bool OnLeverEndGame(StartMatchLever __instance)
        {
            var controller = GetController();
            return controller == null || controller.AllowLeverEndGame(__instance);
        }

        /// <summary>
        /// Lets the controller reset its state after the local game disconnects.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        private static void OnDisconnect()
        {
            ShipSystemsController.Instance?.OnDisconnected();
        }

        /// <summary>
        /// Item and furniture registries are filled when the network manager starts.
        /// FuelLootRegistry is also ensured from StartOfRound.Start, so its EnsureRegistered call
        /// is reached more than once.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
        [HarmonyPostfix]
        private static void OnGameNetworkManagerStart()
        {
            TelviVia.ShipSystems.Power.SpareBatteryItemRegistry.EnsureRegistered();
            FuelLootRegistry.EnsureRegistered();
            FuelChuteFurnitureRegistry.EnsureRegistered();
            TelviVia.ShipSystems.Power.BatteryFurnitureRegistry.EnsureRegistered();
            TurretConsoleFurnitureRegistry.EnsureRegistered();
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPrefix]
        private static bool OnBeginUsingTerminal(Terminal __instance)
        {
            var controller = ShipSystemsController.Instance;
            if (controller == null) return true;
            // A null terminal passes a null transform, and the controller decides what that means.
            if (controller.ShouldBlockShipInteraction(__instance != null ? __instance.transform : null))
            {
                return false;
            }

            if (!controller.CanBootTerminal())
            {
                HUDManager.Instance?.DisplayTip("SHIP POWER OFFLINE", "Terminal boot denied until ship power is restored.", true, false, "LC_Tip1");
                return false;
            }
            TelviVia.ShipSystems.Fuel.MoonFuelOptionalTerminalCompatibility.EnsurePatched();
            MoonsPlusFuelLabelPatch.EnsurePatched(__instance);
            return true;
        }

        /// <summary>
        /// The moons label patch and the catalogue are ensured on terminal start as well as on
        /// first use.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.Start))]
        [HarmonyPostfix]
        private static void OnTerminalStart(Terminal __instance)
        {
            MoonsPlusFuelLabelPatch.EnsurePatched(__instance);
            MoonFuelCatalogue.EnsureBuilt("Terminal.Start");
        }

        /// <summary>
        /// Adds fuel loot to the current level's scrap list before the stock scrap spawn reads it.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        private static void OnSpawnScrapInLevelPrefix()
        {
            FuelLootRegistry.InjectIntoCurrentLevelScrap();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.openingDoorsSequence))]
        [HarmonyPostfix]
        private static void ObserveLandingDoors(StartOfRound __instance, ref IEnumerator __result)
        {
            // LC closes opening script/interior lights during this enumerator, then
            // the stock controls monitor switches everything on. Keep the relay
            // closed across that handoff so the fuel display stops first.
            FuelMonitorDisplay.BeginLanding();
            __result = FuelLandingDoorSequence.Observe(
                __result,
                () => __instance.shipDoorsAnimator != null && __instance.shipDoorsAnimator.GetBool("Closed"),
                () => {
                    FuelMonitorDisplay.LandingDoorsOpened();
                    ShipSystemsController.Instance?.OnShipLanded();
                });
        }

        /// <summary>
        /// StartGame bypasses openingDoorsSequence. Run the same landing probe as
        /// a final fallback, otherwise the second monitor can stay dark on paths
        /// where that enumerator never yields the expected door animation state.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents))]
        [HarmonyPostfix]
        private static void OnShipLandedMiscEventsPostfix()
        {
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

            // Only nodes with a non-negative reroute id are route purchases that need a fuel
            // check. All other nodes go through unchanged.
            if (node.buyRerouteToMoon < 0 || node.buyRerouteToMoon == -2)
            {
                return true;
            }

            var controller = GetController();
            if (controller == null)
            {
                return true;
            }

            var quote = controller.GetServerRouteQuote(node.buyRerouteToMoon);
            // The purchase goes ahead when the fuel system is unavailable or the quote is
            // affordable. Only an available, unaffordable quote is refused.
            if (!quote.FuelSystemAvailable || quote.IsAffordable)
            {
                return true;
            }

            if (__instance != null)
            {
                // The stock purchase is skipped, so the terminal's credit cooldown flag is cleared
                // here instead.
                __instance.useCreditsCooldown = false;
            }

            // A blank denial text from the quote falls back to the generic message.
            HUDManager.Instance?.DisplayTip("SHIP FUEL LOW", string.IsNullOrWhiteSpace(quote.DenialText) ? "Insufficient ship fuel for that route." : quote.DenialText, true, false, "LC_Tip1");
            return false;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ClearRouteCreditsForPurchase(TerminalNode node, out int __state)
        {
            __state = 0;
            if (node != null && FuelOnlyTravelPolicy.IsRouteConfirm(node.buyRerouteToMoon))
            {
                __state = FuelOnlyTravelPolicy.ZeroForCall(
                    ref node.itemCost,
                    ShipSystemsController.IsFuelOnlyTravelActive());
            }
        }

        /// <summary>
        /// A finalizer runs even when a prefix skips the original or the call throws, so the node's
        /// itemCost is always handed back to RestoreAfterCall with the saved state.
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

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void OnTerminalTextPostProcess(Terminal __instance, ref string __result, TerminalNode node)
        {
            FuelTerminalSprite.Install(__instance);
            if (node == null || string.IsNullOrWhiteSpace(__result))
            {
                return;
            }

            var controller = GetController();
            if (controller == null)
            {
                return;
            }

            // The catalogue test comes before the route tests, so a catalogue node never gets a
            // routing block.
            if (IsMoonCatalogueNode(__instance, node))
            {
                __result = AddMoonCatalogueFuelTags(__result);
                return;
            }

            // A routing node with a non-negative reroute id gets the fuel block above its confirm
            // prompt, but only when the quote has the fuel system available.
            if (node.buyRerouteToMoon >= 0 && node.buyRerouteToMoon != -2)
            {
                var routingQuote = controller.GetServerRouteQuote(node.buyRerouteToMoon);
                if (routingQuote.FuelSystemAvailable)
                {
                    __result = AppendRoutingFuelText(__result, routingQuote);
                }
                return;
            }

            // A planet-info node uses its displayPlanetInfo id for the quote.
            if (node.displayPlanetInfo >= 0)
            {
                var planetInfoQuote = controller.GetServerRouteQuote(node.displayPlanetInfo);
                // Text showing both CONFIRM and DENY gets the routing fuel block rather than the
                // planet-info layout.
                if (IsRouteConfirmText(__result))
                {
                    if (planetInfoQuote.FuelSystemAvailable)
                    {
                        __result = AppendRoutingFuelText(__result, planetInfoQuote);
                    }
                    return;
                }

                // The planet-info screen is rebuilt only when catalogue fuel display is switched
                // on. Routing blocks ignore that setting.
                if (planetInfoQuote.FuelSystemAvailable && ShowFuelOnMoonScreens)
                {
                    __result = BuildPlanetInfoFuelText(__result, planetInfoQuote);
                }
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
            FuelOnlyTravelPolicy.RestoreAfterCall(ref ___totalCostOfItems, __state);
        }

        [HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
        [HarmonyPrefix]
        private static bool OnInteractTriggerInteract(InteractTrigger __instance)
        {
            var controller = ShipSystemsController.Instance;
            if (controller == null) return true;

            if (!controller.ShouldBlockShipInteraction(__instance != null ? __instance.transform : null)) return true;

            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
        [HarmonyPostfix]
        private static void OnSetHoverTipAndCurrentInteractTrigger(PlayerControllerB __instance)
        {
            var controller = ShipSystemsController.Instance;
            // Only the local player's hover UI is changed, since the cursor icon and tip are
            // per-player UI on this client.
            if (controller == null || __instance == null || __instance != GameNetworkManager.Instance?.localPlayerController) return;

            var trig = __instance.hoveringOverTrigger;
            // Only visualise the block when this trigger is actually a ship
            // target; otherwise we would clear an unrelated cursor tip.
            if (trig == null || !controller.ShouldBlockShipInteraction(trig.transform)) return;

            // Hides the icon and replaces the tip text, so a blocked trigger reads as unpowered
            // rather than simply not responding.
            if (__instance.cursorIcon != null)
            {
                __instance.cursorIcon.enabled = false;
            }
            if (__instance.cursorTip != null)
            {
                __instance.cursorTip.text = "No ship power";
            }
        }

        /// <summary>
        /// Whether to add MOON FUEL to the stock-driven MOONS catalogue.
        /// </summary>
        internal static bool ShowFuelOnMoonScreens
            => ShipSystemsBootstrap.ShowFuelInMoonCatalogue == null
            || ShipSystemsBootstrap.ShowFuelInMoonCatalogue.Value;

        /// <summary>
        /// Annotate MOONS-node text with MOON FUEL.
        /// </summary>
        internal static string AddMoonCatalogueFuelTags(string text, bool detailRows = false)
        {
            if (!ShowFuelOnMoonScreens || !ShipSystemsController.IsFuelSystemEnabled())
            {
                return text;
            }

            try
            {
                MoonFuelCatalogue.EnsureBuilt("moons catalogue");
                var moons = MoonFuelCatalogue.DetectedMoons;
                if (moons.Count == 0)
                {
                    return text;
                }

                // One tag per detected moon. Each tag pairs the moon's aliases with its formatted
                // catalogue cost, so the formatter can match any alias in the text.
                var tags = new List<MoonFuelCatalogueTag>(moons.Count);
                for (var index = 0; index < moons.Count; index++)
                {
                    var moon = moons[index];
                    var fuelCost = MoonFuelCatalogue.ResolveCatalogueCost(moon);
                    tags.Add(new MoonFuelCatalogueTag(
                        moon.Aliases,
                        MoonFuelCatalogueTagFormatter.FormatFuelBody(
                            fuelCost.Cost, fuelCost.IsFuelExempt)));
                }

                if (detailRows)
                {
                    return MoonFuelCatalogueTagFormatter.AddFuelTags(text, tags, addDetailRows: true);
                }

                return FuelTerminalSprite.AlignCatalogue(
                    MoonFuelCatalogueTagFormatter.AddFuelTags(text, tags, addDetailRows: false));
            }
            catch (Exception error)
            {
                // Cosmetic. A failed annotation must never change catalogue/buy paths.
                ShipSystemsBootstrap.Log?.LogWarning(
                    $"[ShipSystems.Fuel] Failed to annotate the moons catalogue: {error.GetType().Name}: {error.Message}");
                return text;
            }
        }

        /// <summary>
        /// Matches a node either by a name that contains both "moon" and "catalog", or by being the
        /// special result of the terminal's "moons" keyword.
        /// </summary>
        private static bool IsMoonCatalogueNode(Terminal terminal, TerminalNode node)
        {
            if (node == null)
            {
                return false;
            }

            // A null node name becomes empty, so only the keyword test can match it.
            var nodeName = node.name ?? string.Empty;
            if (nodeName.IndexOf("moon", StringComparison.OrdinalIgnoreCase) >= 0
                && nodeName.IndexOf("catalog", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var result = terminal?.terminalNodes?.allKeywords;
            if (result == null)
            {
                return false;
            }

            for (var index = 0; index < result.Length; index++)
            {
                var keyword = result[index];
                if (keyword != null && string.Equals(keyword.word, "moons", StringComparison.OrdinalIgnoreCase))
                {
                    // The cast makes this a plain reference comparison rather than Unity's
                    // overloaded equality. The loop returns at the first "moons" keyword, so later
                    // keywords with the same word are never checked.
                    return (object)keyword.specialKeywordResult == node;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the planet-info screen in a 30-column, 13-line frame: the header, a rule, an
        /// optional constellation, the fuel and total rows, a rule, the contract line, and then the
        /// leftover stock lines while room remains.
        /// </summary>
        private static string BuildPlanetInfoFuelText(string text, ShipFuelQuote quote)
        {
            var lines = SplitTerminalLines(text);
            var output = new List<string>();
            // The header is the first non-empty stock line, or "ORBITING:" when the text has none.
            AddWrapped(output, FirstNonEmpty(lines) ?? "ORBITING:", 30, 13);
            AddRule(output, 30, 13);
            if (ShowConstellation(quote))
            {
                AddWrapped(
                    output,
                    ConstellationLabelPrefix + FormatConstellationLabel(quote, 30 - ConstellationLabelPrefix.Length),
                    30,
                    13);
            }

            AddWrapped(
                output,
                FuelRow("FUEL", EntryFuelLabel(quote) + " " + FormatFuelPart(quote.EntryFuelCost, quote.IsCurrentConstellation), "MOON " + FormatFuelAmount(quote.MoonFuelCost)),
                30,
                13);
            AddWrapped(
                output,
                FuelRow("TOTAL", FormatFuelAmount(quote.TotalFuelCost), "AFTER " + FormatFuelAmount(Mathf.Max(0f, quote.FuelAfterRoute)) + "/" + FormatFuelAmount(quote.FuelCapacity)),
                30,
                13);
            AddRule(output, 30, 13);
            var contract = FirstLineContaining(lines, "contract:");
            if (!string.IsNullOrWhiteSpace(contract))
            {
                AddWrapped(output, contract.Trim(), 30, 13);
            }

            // Starting at 1 skips the header, which is already lines[0] because SplitTerminalLines
            // drops blank lines. Stock lines that mention fuel or the contract are left out, since
            // those are shown above.
            for (var index = 1; index < lines.Count && output.Count < 13; index++)
            {
                var line = lines[index];
                if (!string.IsNullOrWhiteSpace(line)
                    && line.IndexOf("fuel", StringComparison.OrdinalIgnoreCase) < 0
                    && line.IndexOf("contract:", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    AddWrapped(output, line.Trim(), 30, 13);
                }
            }

            return string.Join("\n", output.ToArray()) + "\n";
        }

        /// <summary>
        /// Builds an optional constellation block and an optional fuel block, joins them with a
        /// blank line, and inserts them before the confirm prompt.
        /// </summary>
        private static string AppendRoutingFuelText(string text, ShipFuelQuote quote)
        {
            // Any existing "FUEL:" text, checked without regard to case, counts as already
            // annotated, so a second pass leaves the text unchanged.
            if (text.IndexOf(RouteFuelLinePrefix, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return text;
            }

            // Insert fuel on its own line above the confirm prompt, not as a
            // trailing fragment on the last contract line.
            var constellationBlock = string.Empty;
            if (ShowConstellation(quote))
            {
                constellationBlock = "Constellation: " + FormatConstellationLabel(quote);
                // The subtitle and description come from the constellations compat layer. Each is
                // added only when it is non-blank.
                var catalogueSubtitle = ConstellationsModCompat.GetSubtitle(quote.ConstellationName);
                if (!string.IsNullOrWhiteSpace(catalogueSubtitle))
                {
                    constellationBlock += " (" + catalogueSubtitle + ")";
                }
                var catalogueDescription = ConstellationsModCompat.GetDescription(quote.ConstellationName);
                if (!string.IsNullOrWhiteSpace(catalogueDescription))
                {
                    constellationBlock += "\n" + catalogueDescription;
                }
            }
            var block = string.Empty;
            if (constellationBlock.Length > 0)
            {
                block += constellationBlock;
            }
            if (ShouldShowRouteFuelLine(quote))
            {
                if (block.Length > 0)
                {
                    block += "\n\n";
                }

                block +=
                    "FUEL: " + FormatFuelAmount(quote.FuelAvailable) + "/" + FormatFuelAmount(quote.FuelCapacity)
                    + "   " + FuelTerminalSprite.Icon + " COST: " + FormatFuelAmount(quote.TotalFuelCost) + "\n"
                    + (quote.FuelAfterRoute < 0f
                        ? "SHORTFALL: " + FormatFuelAmount(-quote.FuelAfterRoute)
                        : "AFTER ROUTE: " + FormatFuelAmount(quote.FuelAfterRoute));
            }

            // With neither block present, the stock text is returned unchanged.
            if (block.Length == 0)
            {
                return text;
            }

            return InsertBeforeConfirmPrompt(text, block);
        }

        /// <summary>
        /// Costs are rounded up after clamping at zero, so a cost of 0.2 still shows the fuel line,
        /// while a cost of 0 or below hides it.
        /// </summary>
        private static bool ShouldShowRouteFuelLine(ShipFuelQuote quote)
        {
            return quote.FuelSystemAvailable
                   && ShipSystemsController.IsFuelSystemEnabled()
                   && Mathf.CeilToInt(Mathf.Max(0f, quote.TotalFuelCost)) > 0;
        }

        /// <summary>
        /// Places the block on its own lines between the trimmed head and the prompt line. Without
        /// a prompt, it is appended at the end with a trailing newline.
        /// </summary>
        private static string InsertBeforeConfirmPrompt(string text, string block)
        {
            var index = IndexOfConfirmPrompt(text);
            if (index < 0)
            {
                return text.TrimEnd() + "\n\n" + block + "\n";
            }

            var head = text.Substring(0, index).TrimEnd();
            var tail = text.Substring(index);
            return head + "\n\n" + block + "\n\n" + tail;
        }

        /// <summary>
        /// Looks for "Please CONFIRM" first and "CONFIRM or DENY" second, then returns the start of
        /// the line that holds the match. For example, in "Route\nPlease CONFIRM" the match is at
        /// 6, the newline at 5 is found, and 6 is returned.
        /// </summary>
        private static int IndexOfConfirmPrompt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }

            var index = text.IndexOf("Please CONFIRM", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                index = text.IndexOf("CONFIRM or DENY", StringComparison.OrdinalIgnoreCase);
            }

            if (index < 0)
            {
                return -1;
            }

            // When no newline comes before the match, the match index itself is returned, so a
            // prompt at the very start of the text gives 0.
            var lineStart = text.LastIndexOf('\n', Math.Max(0, index - 1));
            return lineStart >= 0 ? lineStart + 1 : index;
        }

        /// <summary>
        /// Both words must appear anywhere in the text, in any case. This is looser than
        /// IndexOfConfirmPrompt, which looks for the fixed phrases.
        /// </summary>
        private static bool IsRouteConfirmText(string text)
        {
            return !string.IsNullOrEmpty(text)
                   && text.IndexOf("CONFIRM", StringComparison.OrdinalIgnoreCase) >= 0
                   && text.IndexOf("DENY", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Strips carriage returns and trailing spaces and drops every empty line, so the list only
        /// holds lines with visible text.
        /// </summary>
        private static List<string> SplitTerminalLines(string text)
        {
            var raw = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            var lines = new List<string>(raw.Length);
            foreach (var line in raw)
            {
                var trimmed = line.TrimEnd();
                if (trimmed.Length > 0)
                {
                    lines.Add(trimmed);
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

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line.Trim();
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

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line) && line.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return line;
                }
            }

            return null;
        }

        /// <summary>
        /// A rule is only added while the frame has room, which keeps every layout within maxLines.
        /// </summary>
        private static void AddRule(List<string> output, int width, int maxLines)
        {
            if (output.Count < maxLines)
            {
                output.Add(new string('-', width));
            }
        }

        /// <summary>
        /// Pads the label to 7 columns and the first value to column 17 before the second value.
        /// For example, "TOTAL" plus "12" gives 9 characters padded to 17. A row already 17
        /// characters or longer gets a single space instead.
        /// </summary>
        private static string FuelRow(string label, string first, string second)
        {
            var row = label.PadRight(7) + first;
            row = row.Length >= FuelValueColumn ? row + " " : row.PadRight(FuelValueColumn);
            return row + second;
        }

        private static void AddWrapped(List<string> output, string text, int width, int maxLines)
        {
            if (output.Count >= maxLines || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Text containing '<' is treated as rich-text markup and added unwrapped, because the
            // tags would throw off the character count.
            if (text.IndexOf('<') >= 0)
            {
                output.Add(text.Trim());
                return;
            }

            var remaining = text.Trim();
            while (remaining.Length > 0 && output.Count < maxLines)
            {
                if (remaining.Length <= width)
                {
                    output.Add(remaining);
                    return;
                }

                // The search starts at index width, so a space exactly there still allows a full
                // first line. For example, a 35-character line with its last space in range at 20
                // splits into 20 and 14 characters.
                var split = remaining.LastIndexOf(' ', Math.Min(width, remaining.Length - 1));
                // With no usable space, the line is cut hard at width.
                if (split <= 0)
                {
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

        /// <summary>
        /// The fuel row's label says CONST when a constellation is shown, and ENTRY otherwise.
        /// </summary>
        private static string EntryFuelLabel(ShipFuelQuote quote)
        {
            if (!ShowConstellation(quote))
            {
                return "ENTRY";
            }

            return "CONST";
        }

        /// <summary>
        /// Prefers the constellation name, then its key, then "UNKNOWN". The result is upper-cased
        /// and cut to 18 characters unless a limit is passed.
        /// </summary>
        private static string FormatConstellationLabel(ShipFuelQuote quote, int maxLength = 18)
        {
            var value = !string.IsNullOrWhiteSpace(quote.ConstellationName) ? quote.ConstellationName : quote.ConstellationKey;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "UNKNOWN";
            }

            return Trim(value.ToUpperInvariant(), maxLength);
        }

        /// <summary>
        /// An entry cost into the constellation the ship is already in shows as IN ORBIT rather
        /// than an amount.
        /// </summary>
        private static string FormatFuelPart(float fuel, bool isCurrentConstellation)
        {
            if (!isCurrentConstellation)
            {
                return FormatFuelAmount(fuel);
            }

            return "IN ORBIT";
        }

        private static string FormatFuelAmount(float fuel) => FuelPresentation.Amount(fuel);

        /// <summary>
        /// Long values keep maxLength minus 1 characters and end in ".". For example, "ABCDEFGHIJ"
        /// with a limit of 5 becomes "ABCD.".
        /// </summary>
        private static string Trim(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, Math.Max(0, maxLength - 1)) + ".";
        }

        /// <summary>
        /// Unlike patches that read Instance directly, this creates the controller if needed before
        /// returning it. Instance can still be null afterwards, and callers check for that.
        /// </summary>
        private static ShipSystemsController GetController()
        {
            ShipSystemsController.EnsureInstance();
            return ShipSystemsController.Instance;
        }

        private const string ConstellationLabelPrefix = "CONSTELLATION: ";
        private const int FuelLabelColumnWidth = 7;
        private const int FuelValueColumn = 17;
        private const string RouteFuelLinePrefix = "FUEL:";
    }
}
