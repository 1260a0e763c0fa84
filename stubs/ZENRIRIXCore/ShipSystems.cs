// Working replacement for ZENRIRIXCore.Modules.ShipSystems (the maker's core library), written from its callers in src/.
using System;
using UnityEngine;

namespace ZENRIRIXCore.Modules.ShipSystems
{
    /// <summary>Registered as capability "zenririx.shipsystems.upgrade_state".</summary>
    public interface IShipUpgradeStateProvider
    {
        int GetUpgradeLevel(string upgradeKey);
        string CurrentLayoutName { get; }
    }

    /// <summary>Registered as capability "zenririx.shipsystems.power".</summary>
    public interface IShipPowerStatusProvider
    {
        bool IsRestoreObjectiveActive { get; }
        bool IsBatteryBroken { get; }
        bool IsRestoreRecoveryActionableInOrbit { get; }
        string RestoreRecoveryObjectiveText { get; }
        bool IsAnyPlayerHoldingRestoreItem { get; }
    }

    /// <summary>
    /// Registered as capability "zenririx.shipsystems.battery_sabotage". Enemies and players are
    /// passed as object so the core needs no reference to the game.
    /// </summary>
    public interface IBatterySabotageCoordinator
    {
        bool TryForceTarget(object enemy);
        bool IsTargetActive(object enemy);
        bool TryGetDestination(object enemy, out float x, out float y, out float z);
        object TryGetInterruptTarget(object enemy);
        bool ShouldReleaseInterrupt(object enemy, object player);
        void ClearInterrupt(object enemy);
    }

    /// <summary>Registered as capability "zenririx.shipsystems.fuel_routing".</summary>
    public interface IShipFuelRoutingService
    {
        bool IsFuelSystemEnabled { get; }
        float FuelFraction { get; }
        float FuelCapacity { get; }

        ShipFuelRouteQuote GetRouteQuote(int routeIndex, int levelId, string moonName, string riskTier,
            string constellationKey, string constellationName, bool isCompanyMoon);

        bool TryReserveRouteFuel(int routeIndex, int levelId, string moonName, string riskTier,
            string constellationKey, string constellationName, bool isCompanyMoon, out ShipFuelRouteQuote quote);

        bool CommitReservedRoute(int routeIndex);
        void CancelReservedRoute();
        float GetConstellationEntryCost(string constellationName);
        float GetMoonCostForConstellation(string constellationName, bool isCompanyMoon);
    }

    public readonly struct ShipFuelRouteQuote
    {
        public ShipFuelRouteQuote(bool fuelSystemAvailable, bool isAffordable, bool isCurrentConstellation,
            float fuelAvailable, float fuelCapacity, float reservedFuel, float entryFuelCost, float moonFuelCost,
            string routeKey, string constellationKey, string constellationName, string denialText)
        {
            FuelSystemAvailable = fuelSystemAvailable;
            IsAffordable = isAffordable;
            IsCurrentConstellation = isCurrentConstellation;
            FuelAvailable = fuelAvailable;
            FuelCapacity = fuelCapacity;
            ReservedFuel = reservedFuel;
            EntryFuelCost = entryFuelCost;
            MoonFuelCost = moonFuelCost;
            RouteKey = routeKey;
            ConstellationKey = constellationKey;
            ConstellationName = constellationName;
            DenialText = denialText;
        }

        public bool FuelSystemAvailable { get; }
        public bool IsAffordable { get; }
        public bool IsCurrentConstellation { get; }
        public float FuelAvailable { get; }
        public float FuelCapacity { get; }
        public float ReservedFuel { get; }
        public float EntryFuelCost { get; }
        public float MoonFuelCost { get; }
        public string RouteKey { get; }
        public string ConstellationKey { get; }
        public string ConstellationName { get; }
        public string DenialText { get; }
    }

    /// <summary>The ship's upgrade levels and layout, read from the registered upgrade-state provider.</summary>
    public static class ShipUpgradeState
    {
        private const string Capability = "zenririx.shipsystems.upgrade_state";

        /// <summary>Raised by NotifyLevelsChanged so modules that cache levels read them again.</summary>
        public static event Action LevelsChanged;

        /// <summary>The layout's name; empty without a provider (read as the vanilla ship).</summary>
        public static string CurrentLayoutName =>
            ModuleCapabilityRegistry.TryGet(Capability, out IShipUpgradeStateProvider provider)
                ? provider.CurrentLayoutName ?? string.Empty
                : string.Empty;

        public static bool Has(string upgradeKey)
        {
            if (string.IsNullOrWhiteSpace(upgradeKey)
                || !ModuleCapabilityRegistry.TryGet(Capability, out IShipUpgradeStateProvider provider))
            {
                return false;
            }

            return provider.GetUpgradeLevel(upgradeKey.Trim()) > 0;
        }

        public static void NotifyLevelsChanged()
        {
            LevelsChanged?.Invoke();
        }
    }

    /// <summary>Ship status notifications for other modules.</summary>
    public static class ShipStatusSignals
    {
        public static event Action<bool> PowerVisualChanged;
        public static event Action StatusDisplayDirty;

        public static void PublishPowerVisual(bool online)
        {
            PowerVisualChanged?.Invoke(online);
        }

        public static void PublishStatusDisplayDirty()
        {
            StatusDisplayDirty?.Invoke();
        }
    }

    /// <summary>
    /// Who presents on the ship's screens now: an external takeover (with its texture), a primary
    /// takeover of the main screen, or the quota presentation. The change events fire when a scope
    /// starts or ends.
    /// </summary>
    public static class ShipPresentationScopes
    {
        public static event Action<bool, object> ExternalTakeoverChanged;
        public static event Action<bool> PrimaryTakeoverChanged;

        public static bool ExternalTakeoverActive { get; private set; }
        public static Texture ExternalTakeoverTexture { get; private set; }
        public static bool PrimaryTakeoverActive { get; private set; }
        public static bool QuotaPresentationActive { get; private set; }
        public static int PresentedQuota { get; private set; }

        /// <summary>Handed in by the ship systems plug-in: whether its fuel system is on.</summary>
        public static Func<bool> FuelSystemEnabledProbe { get; set; }

        /// <summary>Set by the module that maps the monitor wall; null while none does.</summary>
        public static Func<string> MonitorFaceMapDescriber { get; set; }

        /// <summary>Set with the describer: switches the wall's face debug paint; null while none does.</summary>
        public static Func<bool, bool> MonitorFaceDebugPainter { get; set; }

        public static void SetExternalTakeover(bool active, Texture texture)
        {
            bool changed = ExternalTakeoverActive != active;
            ExternalTakeoverActive = active;
            ExternalTakeoverTexture = active ? texture : null;
            if (changed)
            {
                ExternalTakeoverChanged?.Invoke(active, ExternalTakeoverTexture);
            }
        }

        public static void UpdateExternalTakeoverTexture(Texture texture)
        {
            if (ExternalTakeoverActive)
            {
                ExternalTakeoverTexture = texture;
            }
        }

        public static void SetPrimaryTakeover(bool active)
        {
            if (PrimaryTakeoverActive == active)
            {
                return;
            }

            PrimaryTakeoverActive = active;
            PrimaryTakeoverChanged?.Invoke(active);
        }

        public static void SetQuotaPresentation(bool active, int quota)
        {
            QuotaPresentationActive = active;
            PresentedQuota = active ? quota : 0;
        }

        public static bool TrySetMonitorFaceDebugPaint(bool enabled)
        {
            Func<bool, bool> painter = MonitorFaceDebugPainter;
            return painter != null && painter(enabled);
        }
    }
}
