/*
 * Builds the ship-system adapters that other modules reach through shared registries, and
 * registers them. EnsureRegistered creates the power, sabotage, fuel-routing and two quota-reward
 * providers once, registering three by capability key and two with the quota reward broker.
 * EnsureLayoutProvidersRegistered separately creates the upgrade-state provider, the constellation
 * unlock source and the upgrade catalog delegate against a refit scope, and gives the scope a
 * callback that nulls them so a later call can build fresh ones. Each nested adapter forwards to
 * ShipSystemsApi, ShipSystemsController or ShipCommandController, converts types, and turns an
 * absent instance or a wrong argument type into a neutral result such as false, 0, null or
 * Deferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.ShipTerminal;

namespace TelviVia.ShipSystems.Layout
{
    internal static class ShipSystemsModuleProviders
    {
        /// <summary>
        /// Doubles as the once-only guard for EnsureRegistered: the five fields from here to
        /// _fuelRouting are set together, so a non-null _power means registration has already run.
        /// </summary>
        private static PowerStatusProvider _power;
        private static BatterySabotageCoordinator _sabotage;
        private static ShipFuelRewardProvider _fuelReward;
        private static ShipUpgradeRewardProvider _upgradeReward;
        private static FuelRoutingService _fuelRouting;
        /// <summary>
        /// Set only by EnsureLayoutProvidersRegistered and used as its guard; the scope callback
        /// resets it and the two fields after it to null.
        /// </summary>
        private static UpgradeStateProvider _upgradeState;
        private static TerminalConstellationUnlockSource _externalUnlocks;
        /// <summary>
        /// Holds a delegate to BuildShipUpgradeCatalog, so each call builds a fresh list from
        /// whatever catalog is in force at that moment.
        /// </summary>
        private static Func<IReadOnlyList<string>> _upgradeCatalog;

        internal static void EnsureRegistered()
        {
            // Returning before any registration keeps repeated calls from registering a second set
            // of providers under the same keys.
            if (_power != null) return;
            _power = new PowerStatusProvider();
            _sabotage = new BatterySabotageCoordinator();
            _fuelReward = new ShipFuelRewardProvider();
            // The upgrade reward gets its grant and session-generation sources as delegates, so
            // RefitLedgerGeneration is read at each grant rather than once here.
            _upgradeReward = new ShipUpgradeRewardProvider(
                upgradeKey => ShipSystemsApi.ServerGrantUpgrade(upgradeKey),
                () => ShipCommandController.RefitLedgerGeneration);
            _fuelRouting = new FuelRoutingService();
            // The capability keys are the names other modules look these services up by; the two
            // reward providers go to the quota broker instead, each carrying its own RewardKind
            // string.
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.power", _power);
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.battery_sabotage", _sabotage);
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.fuel_routing", _fuelRouting);
            QuotaRewardBroker.RegisterProvider(_fuelReward);
            QuotaRewardBroker.RegisterProvider(_upgradeReward);
        }

        /// <summary>
        /// Guarded separately from EnsureRegistered, so the layout providers can be registered,
        /// reset through the scope, and registered again while the core providers stay in place.
        /// </summary>
        internal static void EnsureLayoutProvidersRegistered(RefitRegistrations scope)
        {
            if (_upgradeState != null) return;
            _upgradeState = new UpgradeStateProvider();
            _externalUnlocks = new TerminalConstellationUnlockSource();
            _upgradeCatalog = BuildShipUpgradeCatalog;
            scope.Add("layout provider guard", () =>
            {
                _upgradeState = null;
                _externalUnlocks = null;
                _upgradeCatalog = null;
            });
            RefitProviderRegistration.Register(scope, _upgradeState, _externalUnlocks, _upgradeCatalog);
        }

        /// <summary>
        /// Yields each definition's enum id as text, in catalog order; while OverrideForTests has
        /// swapped the catalog, the list follows the swap.
        /// </summary>
        private static IReadOnlyList<string> BuildShipUpgradeCatalog() =>
            ShipUpgradeCatalog.All.Select(definition => definition.Id.ToString()).ToArray();

        /// <summary>
        /// Exposes fuel routing through ShipSystemsApi, translating the local ShipFuelQuote into
        /// the shared ShipFuelRouteQuote type on every quote.
        /// </summary>
        private sealed class FuelRoutingService : IShipFuelRoutingService
        {
            public bool IsFuelSystemEnabled => ShipSystemsApi.IsFuelSystemEnabled();
            public float FuelFraction => ShipSystemsApi.GetFuelFraction();
            public float FuelCapacity => ShipSystemsApi.GetFuelCapacity();

            public ShipFuelRouteQuote GetRouteQuote(
                int routeIndex,
                int levelId,
                string moonName,
                string riskTier,
                string constellationKey,
                string constellationName,
                bool isCompanyMoon)
                => Convert(ShipSystemsApi.GetFuelQuoteForRoute(
                    routeIndex,
                    levelId,
                    moonName,
                    riskTier,
                    constellationKey,
                    constellationName,
                    isCompanyMoon));

            /// <summary>
            /// Returns the API's reserve result unchanged; the quote is converted whether or not
            /// the reservation succeeded, so a caller also gets the denial text and costs of a
            /// refused route.
            /// </summary>
            public bool TryReserveRouteFuel(
                int routeIndex,
                int levelId,
                string moonName,
                string riskTier,
                string constellationKey,
                string constellationName,
                bool isCompanyMoon,
                out ShipFuelRouteQuote quote)
            {
                bool reserved = ShipSystemsApi.TryReserveFuelForRoute(
                    routeIndex,
                    levelId,
                    moonName,
                    riskTier,
                    constellationKey,
                    constellationName,
                    isCompanyMoon,
                    out ShipFuelQuote fuelQuote);
                quote = Convert(fuelQuote);
                return reserved;
            }

            public bool CommitReservedRoute(int routeIndex)
                => ShipSystemsApi.CommitReservedFuelRoute(routeIndex);

            public void CancelReservedRoute()
                => ShipSystemsApi.CancelReservedFuelRoute();

            public float GetConstellationEntryCost(string constellationName)
                => ShipSystemsApi.GetConstellationEntryFuelCost(constellationName);

            public float GetMoonCostForConstellation(string constellationName, bool isCompanyMoon)
                => ShipSystemsApi.GetMoonFuelCostForConstellation(constellationName, isCompanyMoon);

            /// <summary>
            /// Copies all twelve quote fields into the constructor by position, so their order must
            /// match it, and a field added to either type has to be added here as well.
            /// </summary>
            private static ShipFuelRouteQuote Convert(ShipFuelQuote quote)
                => new ShipFuelRouteQuote(
                    quote.FuelSystemAvailable,
                    quote.IsAffordable,
                    quote.IsCurrentConstellation,
                    quote.FuelAvailable,
                    quote.FuelCapacity,
                    quote.ReservedFuel,
                    quote.EntryFuelCost,
                    quote.MoonFuelCost,
                    quote.RouteKey,
                    quote.ConstellationKey,
                    quote.ConstellationName,
                    quote.DenialText);
        }

        private sealed class UpgradeStateProvider : IShipUpgradeStateProvider
        {
            /// <summary>
            /// Parses the key as a ShipUpgradeId ignoring case, so "widership" and "WiderShip" both
            /// match; a blank key, an unparsable name, an id missing from the catalog or a missing
            /// command controller instance each give level 0.
            /// </summary>
            public int GetUpgradeLevel(string upgradeKey)
            {
                if (string.IsNullOrWhiteSpace(upgradeKey) ||
                    !Enum.TryParse(upgradeKey, true, out ShipUpgradeId upgradeId) ||
                    !ShipUpgradeCatalog.IsActive(upgradeId))
                    return 0;

                ShipCommandController commandController = ShipCommandController.Instance;
                return commandController != null ? commandController.GetUpgradeLevel(upgradeId) : 0;
            }

            /// <summary>
            /// Prefers the layout ShipLayoutManager has committed; only while that is None does it
            /// ask the command controller for a computed layout, and with no controller it returns
            /// the text "None".
            /// </summary>
            public string CurrentLayoutName
            {
                get
                {
                    ShipLayoutType committedLayout = ShipLayoutManager.CurrentLayout;
                    if (committedLayout != ShipLayoutType.None)
                        return committedLayout.ToString();

                    ShipCommandController commandController = ShipCommandController.Instance;
                    ShipLayoutType computedLayout = commandController != null
                        ? commandController.GetComputedLayout()
                        : ShipLayoutType.None;
                    return computedLayout.ToString();
                }
            }
        }

        /// <summary>
        /// Answers only the "constellation" category, compared exactly and case-sensitively; any
        /// other category, null included, gets the one shared empty array.
        /// </summary>
        private sealed class TerminalConstellationUnlockSource : IExternalQuotaUnlockSource
        {
            private static readonly string[] Empty = Array.Empty<string>();

            public IReadOnlyList<string> GetUnlockedAtQuota(string category, int completedQuotas)
            {
                if (category != "constellation")
                    return Empty;

                return ConstellationUnlockRules.ComputeUnlockedAtQuota(completedQuotas).ToArray();
            }
        }

        private sealed class ShipFuelRewardProvider : IQuotaRewardProvider
        {
            public string RewardKind => "ship_fuel";

            public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
            {
                if (!ShipSystemsController.IsFuelSystemEnabled() || ShipSystemsController.Instance == null)
                    return QuotaRewardResult.Deferred;
                // A positive return from AddFuel counts as paid; zero or less, for example when no
                // fuel could be added, is reported as AlreadyGranted rather than Deferred. While
                // the fuel system is off or no controller exists, the grant is Deferred.
                return ShipSystemsController.Instance.AddFuel(
                    (float)grant.Amount,
                    $"quota {grant.Quota} milestone") > 0f
                    ? QuotaRewardResult.Granted
                    : QuotaRewardResult.AlreadyGranted;
            }
        }

        /// <summary>
        /// The orbit flag reads false whenever no controller instance exists, and the objective
        /// text falls back to an empty string, so neither answer is ever null.
        /// </summary>
        private sealed class PowerStatusProvider : IShipPowerStatusProvider
        {
            public bool IsRestoreObjectiveActive => ShipSystemsApi.IsRestoreObjectiveActive();
            public bool IsBatteryBroken => ShipSystemsApi.IsBatteryBroken();

            public bool IsRestoreRecoveryActionableInOrbit
            {
                get
                {
                    ShipSystemsController controller = ShipSystemsController.Instance;
                    return controller != null && controller.IsRestoreRecoveryActionableInOrbit;
                }
            }

            public string RestoreRecoveryObjectiveText =>
                ShipSystemsApi.GetRestoreRecoveryObjectiveText() ?? string.Empty;

            public bool IsAnyPlayerHoldingRestoreItem => ShipSystemsApi.IsAnyPlayerHoldingRestoreItem();
        }

        /// <summary>
        /// Takes plain objects so the shared interface needs no game types; a non-EnemyAI argument
        /// makes the queries return false or null and ClearInterrupt do nothing, while
        /// ShouldReleaseInterrupt returns true.
        /// </summary>
        private sealed class BatterySabotageCoordinator : IBatterySabotageCoordinator
        {
            public bool TryForceTarget(object enemy)
                => enemy is EnemyAI ai && ShipSystemsApi.TryForceBatterySabotageTarget(ai);

            public bool IsTargetActive(object enemy)
                => enemy is EnemyAI ai && ShipSystemsApi.IsBatterySabotageTargetActive(ai);

            /// <summary>
            /// The outs are zeroed first so they hold 0, 0, 0 on every false return; a found
            /// Vector3 is split into its three components.
            /// </summary>
            public bool TryGetDestination(object enemy, out float x, out float y, out float z)
            {
                x = 0f;
                y = 0f;
                z = 0f;
                if (!(enemy is EnemyAI ai) ||
                    !ShipSystemsApi.TryGetBatterySabotageDestination(ai, out UnityEngine.Vector3 destination))
                    return false;
                x = destination.x;
                y = destination.y;
                z = destination.z;
                return true;
            }

            /// <summary>
            /// Returns the player as an object only when the API reports one; a non-enemy argument
            /// or a false result gives null.
            /// </summary>
            public object TryGetInterruptTarget(object enemy)
            {
                if (!(enemy is EnemyAI ai))
                    return null;
                return ShipSystemsApi.TryGetBatterySabotageInterruptTarget(
                    ai,
                    out PlayerControllerB player)
                    ? player
                    : null;
            }

            /// <summary>
            /// True when either argument has the wrong type, so a mismatched pair is released
            /// rather than kept; only a real enemy and player reach the API check.
            /// </summary>
            public bool ShouldReleaseInterrupt(object enemy, object player)
                => !(enemy is EnemyAI ai) || !(player is PlayerControllerB playerController) ||
                   ShipSystemsApi.ShouldReleaseBatterySabotageInterrupt(ai, playerController);

            public void ClearInterrupt(object enemy)
            {
                if (enemy is EnemyAI ai)
                    ShipSystemsApi.ClearBatterySabotageInterrupt(ai);
            }
        }
    }
}
