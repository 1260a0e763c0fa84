using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Everything the refit purchase decision needs, gathered once so the
    /// gate itself carries no Unity dependencies.
    /// </summary>
    internal readonly struct RefitPurchaseContext
    {
        /// <summary>
        /// The upgrade the client asked to purchase.
        /// </summary>
        public readonly ShipUpgradeId Upgrade;
        public readonly bool Enabled;
        public readonly bool QuotaUnlocked;
        public readonly bool InOrbit;
        public readonly bool ModInstalled;
        public readonly int CurrentLevel;
        /// <summary>
        /// The level the purchase would reach; advancing upgrades are
        /// requestable only as the current level + 1.
        /// </summary>
        public readonly int RequestedLevel;
        public readonly bool TerminalPresent;
        public readonly int Cost;
        public readonly int Credits;

        public RefitPurchaseContext(
            ShipUpgradeId upgrade,
            bool enabled,
            bool quotaUnlocked,
            bool inOrbit,
            bool modInstalled,
            int currentLevel,
            int requestedLevel,
            bool terminalPresent,
            int cost,
            int credits)
        {
            Upgrade = upgrade;
            Enabled = enabled;
            QuotaUnlocked = quotaUnlocked;
            InOrbit = inOrbit;
            ModInstalled = modInstalled;
            CurrentLevel = currentLevel;
            RequestedLevel = requestedLevel;
            TerminalPresent = terminalPresent;
            Cost = cost;
            Credits = credits;
        }
    }

    /// <summary>
    /// One priced offer: the server command value and its actual price.
    /// </summary>
    internal readonly struct RefitOffer
    {
        public readonly ShipUpgradeId Id;
        public readonly int Price;

        public RefitOffer(ShipUpgradeId id, int price)
        {
            Id = id;
            Price = price;
        }
    }

    /// <summary>
    /// Everything the scoped-unlock grant decision needs.
    /// </summary>
    internal readonly struct RefitGrantContext
    {
        public readonly ShipUpgradeId Upgrade;
        public readonly bool Enabled;
        public readonly bool QuotaUnlocked;
        public readonly bool InOrbit;
        public readonly bool ModInstalled;
        public readonly int CurrentLevel;

        public RefitGrantContext(
            ShipUpgradeId upgrade,
            bool enabled,
            bool quotaUnlocked,
            bool inOrbit,
            bool modInstalled,
            int currentLevel)
        {
            Upgrade = upgrade;
            Enabled = enabled;
            QuotaUnlocked = quotaUnlocked;
            InOrbit = inOrbit;
            ModInstalled = modInstalled;
            CurrentLevel = currentLevel;
        }
    }

    /// <summary>
    /// Decides refit purchases and grants. Every failure maps to an explicit
    /// result.
    /// </summary>
    internal static class RefitPurchaseRules
    {
        /// <summary>
        /// Server-authoritative purchase decision, checked in order:
        /// unknown, disabled or locked -> notAvailable, not in orbit ->
        /// notInOrbit, mod absent -> modNotInstalled, level not requestable
        /// -> notAvailable, no terminal present -> noTerminal, insufficient
        /// credits -> notEnoughCredits.
        /// </summary>
        public static ShipUpgradePurchaseResult Evaluate(in RefitPurchaseContext context)
        {
            // Unknown, disabled and locked all return NotAvailable, so the client cannot tell a
            // hidden upgrade from a locked one.
            if (!ShipUpgradeCatalog.TryGet(context.Upgrade, out ShipUpgradeDefinition definition))
            {
                return ShipUpgradePurchaseResult.NotAvailable;
            }

            if (!context.Enabled)
            {
                return ShipUpgradePurchaseResult.NotAvailable;
            }

            if (!context.QuotaUnlocked)
            {
                return ShipUpgradePurchaseResult.NotAvailable;
            }

            if (!context.InOrbit)
            {
                return ShipUpgradePurchaseResult.NotInOrbit;
            }

            if (!context.ModInstalled)
            {
                return ShipUpgradePurchaseResult.ModNotInstalled;
            }

            // The level check comes after the orbit and mod checks, so those more specific results
            // win for a bad request.
            if (!IsRequestableLevel(definition, context.CurrentLevel, context.RequestedLevel))
            {
                return ShipUpgradePurchaseResult.NotAvailable;
            }

            if (!context.TerminalPresent)
            {
                return ShipUpgradePurchaseResult.NoTerminal;
            }

            // Credits are checked last, so NotEnoughCredits means every other rule has passed.
            if (context.Credits < context.Cost)
            {
                return ShipUpgradePurchaseResult.NotEnoughCredits;
            }

            return ShipUpgradePurchaseResult.Success;
        }

        /// <summary>
        /// Whether a requested level is purchasable for the current owned
        /// level: it must lie in [1, MaxLevel]; selectable upgrades accept any
        /// level other than the one owned, advancing upgrades only
        /// <paramref name="currentLevel"/> + 1.
        /// </summary>
        public static bool IsRequestableLevel(
            ShipUpgradeDefinition definition,
            int currentLevel,
            int requestedLevel)
        {
            if (definition == null || requestedLevel < 1 || requestedLevel > definition.MaxLevel)
            {
                return false;
            }

            if (definition.SelectableLevels)
            {
                return requestedLevel != currentLevel;
            }

            // Example: with level 2 owned, only 3 may be bought; requesting 4 is refused, so
            // levels cannot be skipped.
            return requestedLevel == currentLevel + 1;
        }

        /// <summary>
        /// The offers this patch contributes: every enabled upgrade whose
        /// required mod is installed, with its price resolved through
        /// <paramref name="price"/> (negative clamped to zero). Order is
        /// ascending id.
        /// </summary>
        public static IReadOnlyList<RefitOffer> BuildOffers(
            Func<ShipUpgradeId, bool> enabled,
            Func<ShipUpgradeId, bool> modInstalled,
            Func<ShipUpgradeId, int> price)
        {
            IReadOnlyList<ShipUpgradeDefinition> catalog = ShipUpgradeCatalog.All;
            List<RefitOffer> offers = null;
            for (int i = 0; i < catalog.Count; i++)
            {
                ShipUpgradeId id = catalog[i].Id;
                // Both delegates are called for every catalog entry and must not be null.
                if (enabled(id) && modInstalled(id))
                {
                    // The list is made only when some offer exists, so no list is allocated when
                    // nothing is offered.
                    offers ??= new List<RefitOffer>(catalog.Count);
                    offers.Add(new RefitOffer(id, Math.Max(0, price(id))));
                }
            }

            if (offers == null)
            {
                return Array.Empty<RefitOffer>();
            }

            offers.Sort(static (left, right) => ((int)left.Id).CompareTo((int)right.Id));
            return offers.AsReadOnly();
        }

        /// <summary>
        /// Server-side decision for a scoped-unlock grant, checked in order:
        /// unknown -> unknownUpgrade, disabled -> disabled, locked -> locked,
        /// not in orbit -> wrongPhase, required mod absent ->
        /// requiredModMissing, selectable upgrade already owned or no next
        /// level requestable -> alreadyOwned. A Granted result carries the
        /// owned level + 1 through <paramref name="grantLevel"/>.
        /// </summary>
        public static ShipUpgradeGrantResult EvaluateGrant(
            in RefitGrantContext context,
            out int grantLevel)
        {
            grantLevel = 0;
            if (!ShipUpgradeCatalog.TryGet(context.Upgrade, out ShipUpgradeDefinition definition))
            {
                return ShipUpgradeGrantResult.UnknownUpgrade;
            }

            if (!context.Enabled)
            {
                return ShipUpgradeGrantResult.Disabled;
            }

            if (!context.QuotaUnlocked)
            {
                return ShipUpgradeGrantResult.Locked;
            }

            if (!context.InOrbit)
            {
                return ShipUpgradeGrantResult.WrongPhase;
            }

            if (!context.ModInstalled)
            {
                return ShipUpgradeGrantResult.RequiredModMissing;
            }

            int next = context.CurrentLevel + 1;
            // Unlike a purchase, a grant never switches a selectable level; any owned level counts
            // as owned. For advancing upgrades, current level equal to MaxLevel fails the
            // next-level check.
            if (definition.SelectableLevels && context.CurrentLevel >= 1
                || !IsRequestableLevel(definition, context.CurrentLevel, next))
            {
                return ShipUpgradeGrantResult.AlreadyOwned;
            }

            grantLevel = next;
            return ShipUpgradeGrantResult.Granted;
        }

        /// <summary>
        /// Resolve an upgrade name, trimmed and compared ASCII
        /// case-insensitively against the defined catalog enum names.
        /// </summary>
        public static bool TryResolveUpgradeName(string upgradeId, out ShipUpgradeId upgrade)
        {
            upgrade = default;
            string id = upgradeId?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            IReadOnlyList<ShipUpgradeDefinition> catalog = ShipUpgradeCatalog.All;
            for (int i = 0; i < catalog.Count; i++)
            {
                ShipUpgradeId candidate = catalog[i].Id;
                // Only defined enum values are matched, since an undefined value's ToString is a
                // number and could match a numeric name.
                if (Enum.IsDefined(typeof(ShipUpgradeId), candidate)
                    && string.Equals(candidate.ToString(), id, StringComparison.OrdinalIgnoreCase))
                {
                    upgrade = candidate;
                    return true;
                }
            }

            return false;
        }
    }
}
