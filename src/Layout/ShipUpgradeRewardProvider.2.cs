#nullable enable

using System;
using System.Collections.Generic;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Pays an upgrade reward typed in a shared quota plan: <c>ship_upgrade</c> with the upgrade's
    /// key as the target. The payment goes through the grant delegate the provider was built with.
    /// </summary>
    /// <remarks>
    /// A grant the upgrade refuses because it is already owned is
    /// <see cref="QuotaRewardResult.AlreadyGranted"/>; every other refusal, and every malformed
    /// action, stays <see cref="QuotaRewardResult.Deferred"/> so it is asked for again.
    ///
    /// Grants are deduplicated by action id. The record clears when the session generation
    /// changes, so it never outlives the save session it was recorded in.
    /// </remarks>
    internal sealed class ShipUpgradeRewardProvider : IQuotaRewardProvider
    {
        /// <summary>
        /// Maps an upgrade key to the outcome of trying to grant it.
        /// </summary>
        private readonly Func<string, ShipUpgradeGrantResult> _grant;
        private readonly Func<int> _sessionGeneration;
        private readonly HashSet<string> _grantedActions = new HashSet<string>(StringComparer.Ordinal);
        private bool _hasSession;
        private int _generation;

        internal ShipUpgradeRewardProvider(
            Func<string, ShipUpgradeGrantResult> grant,
            Func<int> sessionGeneration)
        {
            _grant = grant ?? throw new ArgumentNullException(nameof(grant));
            _sessionGeneration = sessionGeneration ?? throw new ArgumentNullException(nameof(sessionGeneration));
        }

        public string RewardKind => "ship_upgrade";

        public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
        {
            if (!grant.IsPayable)
                return QuotaRewardResult.Deferred;
            // Blank targets and amounts other than one are refused before the session check, so
            // they never reach the grant delegate.
            if (grant.TargetId.Length == 0)
            {
                ModuleDiagnostics.WarnOnce(
                    "quota.ship_upgrade.blank_target:" + grant.ActionId,
                    $"[QuotaRewards] ship_upgrade action '{grant.ActionId}' names no upgrade; it stays owed.");
                return QuotaRewardResult.Deferred;
            }
            // The amount is truncated, so 1.9 counts as one level while 0.5 or 2 stay owed.
            if (Math.Truncate(grant.Amount) != 1)
            {
                ModuleDiagnostics.WarnOnce(
                    "quota.ship_upgrade.amount:" + grant.ActionId,
                    $"[QuotaRewards] ship_upgrade action '{grant.ActionId}' asks for {grant.Amount} levels " +
                    $"of '{grant.TargetId}'; one action grants exactly one level, so it stays owed.");
                return QuotaRewardResult.Deferred;
            }

            // The session is checked before the lookup so an id paid in an earlier session is not
            // mistaken for paid in this one.
            ForgetGrantedActionsOnNewSession();
            if (_grantedActions.Contains(grant.ActionId))
                // Already paid in this session; report it as granted without paying twice.
                return QuotaRewardResult.Granted;

            switch (_grant(grant.TargetId))
            {
                case ShipUpgradeGrantResult.Granted:
                    // Checked again after the grant so the id is recorded under the generation
                    // current after granting, not one the grant may have moved past.
                    ForgetGrantedActionsOnNewSession();
                    _grantedActions.Add(grant.ActionId);
                    return QuotaRewardResult.Granted;
                case ShipUpgradeGrantResult.AlreadyOwned:
                    return QuotaRewardResult.AlreadyGranted;
                default:
                    // Any other refusal leaves the action owed and asks again later.
                    return QuotaRewardResult.Deferred;
            }
        }

        private void ForgetGrantedActionsOnNewSession()
        {
            // The first call always clears and records the generation, since there is no session
            // yet.
            int generation = _sessionGeneration();
            if (_hasSession && generation == _generation)
                return;

            _grantedActions.Clear();
            _generation = generation;
            _hasSession = true;
        }
    }
}
