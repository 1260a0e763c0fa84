using System;
using System.Collections.Generic;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Grants a quota reward of kind "ship_upgrade" by buying the named
    /// level through the supplied grant callback.
    /// </summary>
    internal sealed class ShipUpgradeRewardProvider : IQuotaRewardProvider
    {
        /// <summary>
        /// grant buys the upgrade named by a target id. sessionGeneration yields a number that
        /// differs once a new session begins.
        /// </summary>
        internal ShipUpgradeRewardProvider(Func<string, ShipUpgradeGrantResult> grant, Func<int> sessionGeneration)
        {
            _grant = grant ?? throw new ArgumentNullException("grant");
            _sessionGeneration = sessionGeneration ?? throw new ArgumentNullException("sessionGeneration");
        }

        public string RewardKind { get { return "ship_upgrade"; } }

        public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
        {
            // Unpayable grants stay owed rather than being refused.
            if (!grant.IsPayable) return QuotaRewardResult.Indeterminate;
            if (grant.TargetId.Length == 0)
            {
                ModuleDiagnostics.WarnOnce("quota.ship_upgrade.blank_target:" + grant.ActionId,
                    "[QuotaRewards] ship_upgrade action '" + grant.ActionId + "' names no upgrade; it stays owed.");
                return QuotaRewardResult.Indeterminate;
            }
            // One action buys one level, so Amount must be 1.
            if (Math.Truncate(grant.Amount) != 1D)
            {
                // Amount is truncated before the test, so 1.5 is granted as one level, while 0.9
                // or 2 stays owed.
                ModuleDiagnostics.WarnOnce("quota.ship_upgrade.amount:" + grant.ActionId,
                    "[QuotaRewards] ship_upgrade action '" + grant.ActionId + "' asks for " + grant.Amount
                    + " levels of '" + grant.TargetId + "'; one action grants exactly one level, so it stays owed.");
                return QuotaRewardResult.Indeterminate;
            }
            // A memory from an earlier session has to go before it is
            // consulted, or the new session would be marked paid without a grant.
            ForgetGrantedActionsOnNewSession();
            // A replayed action id in the same session reports Paid without calling the grant
            // again.
            if (_grantedActions.Contains(grant.ActionId)) return QuotaRewardResult.Paid;
            switch (_grant(grant.TargetId))
            {
                case ShipUpgradeGrantResult.Granted:
                    // The grant may have started a new session; check again
                    // before remembering the action.
                    ForgetGrantedActionsOnNewSession();
                    _grantedActions.Add(grant.ActionId);
                    return QuotaRewardResult.Paid;
                // AlreadyOwned is not remembered, so a retry of the same action calls the grant
                // again.
                case ShipUpgradeGrantResult.AlreadyOwned:
                    return QuotaRewardResult.AlreadyHeld;
                // Any other result is neither remembered nor paid, so the reward stays owed.
                default:
                    return QuotaRewardResult.Indeterminate;
            }
        }

        private void ForgetGrantedActionsOnNewSession()
        {
            int generation = _sessionGeneration();
            // The first call always clears and records. Only equality is tested, so any change of
            // generation, up or down, counts as a new session.
            if (_hasSession && generation == _generation) return;
            _grantedActions.Clear();
            _generation = generation;
            _hasSession = true;
        }

        private readonly Func<string, ShipUpgradeGrantResult> _grant;
        private readonly Func<int> _sessionGeneration;
        // Ids this session has already paid, so a re-run cannot buy the
        // same action twice.
        private readonly HashSet<string> _grantedActions = new HashSet<string>(StringComparer.Ordinal);
        private bool _hasSession;
        private int _generation;
    }
}
