/*
 * Gives other code one static entry point to the ship's power, fuel, upgrade, battery-sabotage and
 * monitor-presentation state, mostly forwarding to ShipSystemsController, ShipUpgradeState,
 * ShipFuelConfig, BatterySabotageDirector and ShipPresentationScopes. Most readers fall back to
 * fixed defaults when no controller instance exists, so callers get usable values before the ship
 * systems are set up. Fuel calls go through GetController, which first asks the controller to
 * create its instance, while the power and restore readers only read the existing instance. Fuel
 * for a route is quoted, then reserved, then committed or cancelled, and the presentation scopes
 * are switched by matching Begin and End calls.
 */
using System;
using TelviVia.ShipSystems.Fuel;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Power;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout
{
    public static class ShipSystemsApi
    {
        /// <summary>
        /// The name is trimmed and compared without case, so "Turret" or " turret " returns false
        /// without consulting upgrade state; every other name, including null or blank, goes to
        /// ShipUpgradeState.Has.
        /// </summary>
        public static bool HasUpgrade(string upgradeName)
        {
            if (!string.IsNullOrWhiteSpace(upgradeName)
                && string.Equals(upgradeName.Trim(), "Turret", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return ShipUpgradeState.Has(upgradeName);
        }

        public static bool IsShipPowerOnline()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            // A missing controller counts as powered; otherwise power must be online and the
            // battery not broken, so a broken battery reads as offline even while ShipPowerOnline
            // is true.
            return instance == null || (instance.ShipPowerOnline && !instance.BatteryBroken);
        }

        public static bool IsRestoreObjectiveActive()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            return instance != null && instance.RestoreObjectiveActive;
        }

        public static bool IsBatteryBroken()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            return instance != null && instance.BatteryBroken;
        }

        public static string GetRestoreItemDisplayName()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            // Without a controller a fixed default name is returned, so this never yields a
            // controller-dependent value before one exists.
            return instance != null ? instance.RestoreItemDisplayName : "apparatus";
        }

        public static string GetRestoreRecoveryObjectiveText()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            return instance != null
                ? instance.RestoreRecoveryObjectiveText
                : "Recover the apparatus";
        }

        public static bool IsAnyPlayerHoldingRestoreItem()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            return instance != null && instance.IsAnyPlayerHoldingRestoreItem();
        }

        public static float GetPowerFraction()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            // Full power (1) is reported when there is no controller, systems are disabled, or
            // capacity is zero or negative, which also keeps the division below from dividing by
            // zero.
            if (instance == null || !instance.SystemsEnabled || instance.PowerCapacity <= 0f)
            {
                return 1f;
            }

            // The ratio is clamped to 0..1: Power 150 over capacity 100 gives 1.5, returned as 1;
            // Power -10 gives 0.
            return Math.Max(0f, Math.Min(1f, instance.Power / instance.PowerCapacity));
        }

        public static float GetPowerCapacity()
        {
            ShipSystemsController instance = ShipSystemsController.Instance;
            // Capacity is floored at 1, so a controller reporting 0 yields 1; with no controller
            // the default is 100.
            return instance != null ? Math.Max(1f, instance.PowerCapacity) : 100f;
        }

        public static string GetCurrentLayoutName()
        {
            return ShipUpgradeState.CurrentLayoutName;
        }

        public static bool CanFireTurret()
        {
            // Instance is read twice, so both reads must see the same controller for the result to
            // match one instance.
            return ShipSystemsController.Instance != null && ShipSystemsController.Instance.CanFireTurret();
        }

        public static bool IsPowerMonitorDisplayEnabled()
        {
            // Always false, whatever the controller state.
            return false;
        }

        public static bool IsFuelSystemEnabled()
        {
            return ShipSystemsController.IsFuelSystemEnabled();
        }

        public static bool IsFuelMonitorDisplayEnabled()
        {
            // Any exception from reading the bootstrap setting or the display's host availability
            // makes this return false rather than propagate.
            try
            {
                // A null setting does not disable the monitor; only a setting that exists and is
                // false does.
                if (ShipSystemsBootstrap.FuelMonitorEnabled != null && !ShipSystemsBootstrap.FuelMonitorEnabled.Value)
                {
                    return false;
                }

                return ShipSystemsController.IsFuelSystemEnabled() && FuelMonitorDisplay.HostAvailable;
            }
            catch
            {
                return false;
            }
        }

        public static ShipFuelQuote GetFuelQuoteForRoute(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon)
        {
            // GetController asks the controller to create its instance first; if it is still null,
            // a placeholder quote is returned instead of a route quote.
            ShipSystemsController instance = GetController();
            if (instance == null)
            {
                return UnavailableFuelQuote();
            }

            ShipFuelRouteRequest request = new ShipFuelRouteRequest(
                routeIndex,
                levelId,
                moonName,
                riskTier,
                constellationKey,
                constellationName,
                isCompanyMoon);
            // Route indexes for the request's constellation key come from the cache and are passed
            // with the request so the controller can quote against that constellation's routes.
            return instance.GetFuelQuote(request, FuelRouteConstellationIndexCache.GetRouteIndexes(request.ConstellationKey));
        }

        public static ShipFuelQuote GetRouteFuelQuote(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon)
        {
            // Same result as GetFuelQuoteForRoute; it only forwards the arguments unchanged.
            return GetFuelQuoteForRoute(
                routeIndex,
                levelId,
                moonName,
                riskTier,
                constellationKey,
                constellationName,
                isCompanyMoon);
        }

        public static bool TryReserveFuelForRoute(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon,
            out ShipFuelQuote quote)
        {
            ShipSystemsController instance = GetController();
            if (instance == null)
            {
                quote = UnavailableFuelQuote();
                // With no controller the route is allowed (true) and the placeholder quote is
                // handed out, so travel is not blocked by missing fuel state.
                return true;
            }

            ShipFuelRouteRequest request = new ShipFuelRouteRequest(
                routeIndex,
                levelId,
                moonName,
                riskTier,
                constellationKey,
                constellationName,
                isCompanyMoon);
            int[] routeIndexes = FuelRouteConstellationIndexCache.GetRouteIndexes(request.ConstellationKey);
            NetworkManager networkManager = NetworkManager.Singleton;
            // Off the server, or with no network manager, nothing is reserved: only a quote is
            // computed, and its affordability decides the result. Only the server goes on to
            // reserve fuel through the controller.
            if (networkManager == null || !networkManager.IsServer)
            {
                quote = instance.GetFuelQuote(request, routeIndexes);
                return quote.IsAffordable;
            }

            return instance.TryReserveFuelForRoute(request, routeIndexes, out quote);
        }

        public static bool ReserveRouteFuel(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon,
            out ShipFuelQuote quote)
        {
            // Forwards unchanged to TryReserveFuelForRoute, so it follows the same server and
            // no-controller rules.
            return TryReserveFuelForRoute(
                routeIndex,
                levelId,
                moonName,
                riskTier,
                constellationKey,
                constellationName,
                isCompanyMoon,
                out quote);
        }

        public static bool CommitReservedFuelRoute(int routeIndex)
        {
            ShipSystemsController instance = GetController();
            // Returns false when no controller exists; otherwise the controller decides whether
            // the reservation for this route index is committed.
            return instance != null && instance.CommitReservedFuelRouteIndex(routeIndex);
        }

        public static void CancelReservedFuelRoute()
        {
            ShipSystemsController instance = GetController();
            // Does nothing when no controller exists.
            instance?.CancelReservedFuelRoute();
        }

        public static float GetFuelFraction()
        {
            ShipSystemsController instance = GetController();
            // Unlike GetPowerFraction, this does not check SystemsEnabled; it falls back to full
            // (1) only for a missing controller or a capacity of zero or less.
            if (instance == null || instance.FuelCapacity <= 0f)
            {
                return 1f;
            }

            // Clamped to 0..1: Fuel 30 over capacity 120 gives 0.25.
            return Math.Max(0f, Math.Min(1f, instance.Fuel / instance.FuelCapacity));
        }

        public static float GetFuelCapacity()
        {
            ShipSystemsController instance = GetController();
            // Capacity is floored at 1; with no controller the configured tank size stands in.
            return instance != null ? Math.Max(1f, instance.FuelCapacity) : ShipFuelConfig.TankSize;
        }

        public static float GetConstellationEntryFuelCost(string constellationName)
        {
            return ShipFuelConfig.GetConstellationEntryFuelCost(constellationName);
        }

        public static float GetMoonFuelCostForConstellation(string constellationName, bool isCompanyMoon)
        {
            return ShipFuelConfig.GetMoonFuelCostForConstellation(constellationName, isCompanyMoon);
        }

        public static void ForceRebindPowerDisplay()
        {
        }

        public static bool TryRollBatterySabotageTarget(EnemyAI enemy)
        {
            // The sabotage methods below forward per enemy to BatterySabotageDirector and add no
            // checks of their own.
            return BatterySabotageDirector.TryRollBatteryTarget(enemy);
        }

        public static bool TryForceBatterySabotageTarget(EnemyAI enemy)
        {
            return BatterySabotageDirector.TryForceBatteryTarget(enemy);
        }

        public static bool IsBatterySabotageTargetActive(EnemyAI enemy)
        {
            return BatterySabotageDirector.IsBatteryTargetActive(enemy);
        }

        public static bool TryGetBatterySabotageDestination(EnemyAI enemy, out Vector3 destination)
        {
            return BatterySabotageDirector.TryGetBatteryDestination(enemy, out destination);
        }

        public static bool TryGetBatterySabotageInterruptTarget(
            EnemyAI enemy,
            out GameNetcodeStuff.PlayerControllerB player)
        {
            return BatterySabotageDirector.TryGetInterruptTarget(enemy, out player);
        }

        public static bool ShouldReleaseBatterySabotageInterrupt(
            EnemyAI enemy,
            GameNetcodeStuff.PlayerControllerB player)
        {
            return BatterySabotageDirector.ShouldReleaseInterrupt(enemy, player);
        }

        public static void ClearBatterySabotageInterrupt(EnemyAI enemy)
        {
            BatterySabotageDirector.ClearInterrupt(enemy);
        }

        public static void BeginExternalMonitorTakeover()
        {
            // The parameterless overload starts the takeover with no texture.
            BeginExternalMonitorTakeover(null);
        }

        public static void BeginExternalMonitorTakeover(Texture takeoverTexture)
        {
            ShipPresentationScopes.SetExternalTakeover(true, takeoverTexture);
        }

        public static void UpdateExternalMonitorTakeoverTexture(Texture takeoverTexture)
        {
            ShipPresentationScopes.UpdateExternalTakeoverTexture(takeoverTexture);
        }

        public static void EndExternalMonitorTakeover()
        {
            // Ending the takeover also clears its texture by passing null.
            ShipPresentationScopes.SetExternalTakeover(false, null);
        }

        public static bool IsExternalMonitorTakeoverActive()
        {
            return ShipPresentationScopes.ExternalTakeoverActive;
        }

        public static string DumpMonitorWallFaceMap()
        {
            // The describer delegate may be unset, in which case the null-conditional call gives
            // null; null or empty text is replaced by a fixed message.
            string description = ShipPresentationScopes.MonitorFaceMapDescriber?.Invoke();
            return string.IsNullOrEmpty(description)
                ? "monitor face map is unavailable"
                : description;
        }

        public static bool SetMonitorWallFaceDebugPaint(bool enabled)
        {
            return ShipPresentationScopes.TrySetMonitorFaceDebugPaint(enabled);
        }

        public static void BeginPrimaryMonitorTakeover()
        {
            // Paired with EndPrimaryMonitorTakeover, which sets the same flag back to false.
            ShipPresentationScopes.SetPrimaryTakeover(true);
        }

        public static bool IsPrimaryMonitorTakeoverActive()
        {
            return ShipPresentationScopes.PrimaryTakeoverActive;
        }

        public static void BeginQuotaPresentation(int quota)
        {
            ShipPresentationScopes.SetQuotaPresentation(true, quota);
        }

        public static void EndQuotaPresentation()
        {
            // Ending the quota presentation resets the stored quota to 0.
            ShipPresentationScopes.SetQuotaPresentation(false, 0);
        }

        public static bool IsQuotaPresentationActive()
        {
            return ShipPresentationScopes.QuotaPresentationActive;
        }

        public static void EndPrimaryMonitorTakeover()
        {
            ShipPresentationScopes.SetPrimaryTakeover(false);
        }

        private static ShipSystemsController GetController()
        {
            // EnsureInstance runs before Instance is read, yet the result can still be null, so
            // callers check it.
            ShipSystemsController.EnsureInstance();
            return ShipSystemsController.Instance;
        }

        private static ShipFuelQuote UnavailableFuelQuote()
        {
            // Placeholder quote: the first flag false and the next two true, fuel and capacity
            // both at tank size, zero amounts and empty text fields.
            return new ShipFuelQuote(
                false,
                true,
                true,
                ShipFuelConfig.TankSize,
                ShipFuelConfig.TankSize,
                0f,
                0f,
                0f,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty);
        }

        public static ShipUpgradeGrantResult ServerGrantUpgrade(string upgradeId)
        {
            ShipCommandController command = ShipCommandController.Instance;
            // Granting needs a ShipCommandController; without one the Unavailable result is
            // returned and nothing is granted.
            return command != null
                ? command.ServerGrantUpgrade(upgradeId)
                : ShipUpgradeGrantResult.Unavailable;
        }
    }
}
