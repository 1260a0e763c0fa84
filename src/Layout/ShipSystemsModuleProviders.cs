/*
 * Sets up ShipSystems with the module's shared registries. EnsureRegistered builds the power
 * status and battery sabotage capabilities and two quota reward providers, once per process.
 * EnsureLayoutProvidersRegistered builds the upgrade-state provider, the constellation unlock
 * source and the upgrade catalog inside a refit scope; a cleanup entry in that scope nulls them,
 * so a later call can register fresh ones. The nested classes adapt ShipSystemsApi and the
 * controllers to the core interfaces, and the sabotage adapter turns object arguments into EnemyAI
 * or player types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.ShipTerminal;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout;

/// <summary>
/// Registers ShipSystems as the owner module's gameplay provider.
/// </summary>
internal static class ShipSystemsModuleProviders
{
    private static PowerStatusProvider? _power;
    private static BatterySabotageCoordinator? _sabotage;
    private static ShipSystemsModuleProviders.ShipFuelRewardProvider? _fuelReward;
    private static ShipUpgradeRewardProvider? _upgradeReward;
    private static UpgradeStateProvider? _upgradeState;
    private static TerminalConstellationUnlockSource? _externalUnlocks;
    private static Func<IReadOnlyList<string>>? _upgradeCatalog;

    /// <summary>
    /// Registers every gameplay-independent ShipSystems capability.
    /// </summary>
    internal static void EnsureRegistered()
    {
        // Only _power is checked, and all four objects are created together, so a second call does
        // nothing.
        if (_power != null)
        {
            return;
        }

        ShipSystemsModuleProviders._power = new PowerStatusProvider();
        ShipSystemsModuleProviders._sabotage = new BatterySabotageCoordinator();
        ShipSystemsModuleProviders._fuelReward = new ShipFuelRewardProvider();
        // The generation lambda reads RefitLedgerGeneration each time it is called, not once here.
        ShipSystemsModuleProviders._upgradeReward = new ShipUpgradeRewardProvider(
            ShipSystemsApi.ServerGrantUpgrade,
            () => ShipCommandController.RefitLedgerGeneration);

        ModuleCapabilityRegistry.Register("zenririx.shipsystems.power", _power);
        ModuleCapabilityRegistry.Register("zenririx.shipsystems.battery_sabotage", _sabotage);
        QuotaRewardBroker.RegisterProvider(_fuelReward);
        QuotaRewardBroker.RegisterProvider(_upgradeReward);
    }

    internal static void EnsureLayoutProvidersRegistered(RefitRegistrations scope)
    {
        if (_upgradeState != null)
        {
            return;
        }

        _upgradeState = new UpgradeStateProvider();
        _externalUnlocks = new TerminalConstellationUnlockSource();
        _upgradeCatalog = BuildShipUpgradeCatalog;
        // Nulling the fields when the scope is cleaned up reopens the guard above for the next
        // registration.
        scope.Add("layout provider guard", () =>
        {
            _upgradeState = null;
            _externalUnlocks = null;
            _upgradeCatalog = null;
        });
        RefitProviderRegistration.Register(scope, _upgradeState, _externalUnlocks, _upgradeCatalog);
    }

    private static IReadOnlyList<string> BuildShipUpgradeCatalog()
        => ShipUpgradeCatalog.All.Select(static definition => definition.Id.ToString()).ToArray();

    private sealed class UpgradeStateProvider : IShipUpgradeStateProvider
    {
        /// <summary>
        /// Returns 0 for a blank key, a name that does not parse as an upgrade (case is ignored),
        /// an inactive upgrade, or no controller.
        /// </summary>
        public int GetUpgradeLevel(string upgradeKey)
        {
            if (!string.IsNullOrWhiteSpace(upgradeKey) &&
                Enum.TryParse<ShipUpgradeId>(upgradeKey, ignoreCase: true, out ShipUpgradeId id) &&
                ShipUpgradeCatalog.IsActive(id) &&
                ShipCommandController.Instance is { } controller &&
                controller != null)
            {
                return controller.GetUpgradeLevel(id);
            }

            return 0;
        }

        public string CurrentLayoutName
        {
            get
            {
                ShipLayoutType layout = ShipLayoutManager.CurrentLayout;
                // Falls back to the controller's computed layout only when the layout manager
                // reports UNKNOWN.
                layout = layout == ShipLayoutType.UNKNOWN && ShipCommandController.Instance is { } controller && controller != null
                    ? controller.GetComputedLayout()
                    : layout;
                return layout.ToString();
            }
        }
    }

    private sealed class TerminalConstellationUnlockSource : IExternalQuotaUnlockSource
    {
        private static readonly string[] Empty = Array.Empty<string>();

        /// <summary>
        /// Only the exact, case-sensitive category "constellation" gets unlocks; any other category
        /// gets the shared empty array.
        /// </summary>
        public IReadOnlyList<string> GetUnlockedAtQuota(string category, int completedQuotas)
            => category == "constellation"
                ? ConstellationUnlockRules.ComputeUnlockedAtQuota(completedQuotas).ToArray()
                : Empty;
    }

    private sealed class ShipFuelRewardProvider : IQuotaRewardProvider
    {
        public string RewardKind => "ship_fuel";

        public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
        {
            // Blocked when fuel is disabled or no controller exists. Otherwise, AddFuel returning
            // more than 0 means Granted, and 0 or less means Deferred.
            if (!ShipSystemsController.IsFuelSystemEnabled() || ShipSystemsController.Instance == null)
            {
                return QuotaRewardResult.Blocked;
            }

            // The amount is cast to float, and the reason reads, for example, "quota 3 milestone"
            // for a grant with Quota 3.
            return ShipSystemsController.Instance.AddFuel((float)grant.Amount, $"quota {grant.Quota} milestone") > 0f
                ? QuotaRewardResult.Granted
                : QuotaRewardResult.Deferred;
        }
    }

    private sealed class PowerStatusProvider : IShipPowerStatusProvider
    {
        public bool IsRestoreObjectiveActive => ShipSystemsApi.IsRestoreObjectiveActive();

        public bool IsBatteryBroken => ShipSystemsApi.IsBatteryBroken();

        public bool IsShipPowerOnline => ShipSystemsApi.IsShipPowerOnline();

        public bool IsRestoreRecoveryActionableInOrbit
            => ShipSystemsController.Instance is { } controller && controller != null && controller.IsRestoreRecoveryActionableInOrbit;

        /// <summary>
        /// A null objective text becomes an empty string.
        /// </summary>
        public string RestoreRecoveryObjectiveText => ShipSystemsApi.GetRestoreRecoveryObjectiveText() ?? string.Empty;

        public bool IsAnyPlayerHoldingRestoreItem => ShipSystemsApi.IsAnyPlayerHoldingRestoreItem();
    }

    private sealed class BatterySabotageCoordinator : IBatterySabotageCoordinator
    {
        /// <summary>
        /// Any argument that is not an EnemyAI gives false without calling the API.
        /// </summary>
        public bool TryForceTarget(object enemy) => enemy is EnemyAI ai && ShipSystemsApi.TryForceBatterySabotageTarget(ai);

        public bool IsTargetActive(object enemy) => enemy is EnemyAI ai && ShipSystemsApi.IsBatterySabotageTargetActive(ai);

        public bool TryGetDestination(object enemy, out float x, out float y, out float z)
        {
            // The outputs are zeroed first, so a failed lookup hands back the origin.
            x = 0f;
            y = 0f;
            z = 0f;
            if (enemy is not EnemyAI ai || !ShipSystemsApi.TryGetBatterySabotageDestination(ai, out UnityEngine.Vector3 destination))
            {
                return false;
            }

            x = destination.x;
            y = destination.y;
            z = destination.z;
            return true;
        }

        public object? TryGetInterruptTarget(object enemy)
            => enemy is not EnemyAI ai || !ShipSystemsApi.TryGetBatterySabotageInterruptTarget(ai, out GameNetcodeStuff.PlayerControllerB? player)
                ? null
                : player;

        public bool ShouldReleaseInterrupt(object enemy, object player)
            => enemy is not EnemyAI ai || player is not GameNetcodeStuff.PlayerControllerB target
            || ShipSystemsApi.ShouldReleaseBatterySabotageInterrupt(ai, target);

        public void ClearInterrupt(object enemy)
        {
            // Arguments of any other type are ignored without error.
            if (enemy is EnemyAI ai)
            {
                ShipSystemsApi.ClearBatterySabotageInterrupt(ai);
            }
        }
    }
}
