// Working replacement for ZENRIRIXCore.Modules.Quota (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Modules.Quota
{
    public enum QuotaRewardResult
    {
        /// <summary>Nothing was decided; the reward stays owed.</summary>
        Indeterminate,
        Granted,
        /// <summary>Paid now or earlier; nothing is owed any more.</summary>
        Paid,
        /// <summary>Not payable yet; asked for again later.</summary>
        Deferred,
        AlreadyHeld,
        AlreadyGranted,
    }

    /// <summary>One owed reward action as the broker hands it to the provider of its kind.</summary>
    public sealed class QuotaRewardGrant
    {
        public QuotaRewardGrant(string actionId, string targetId, double amount, int quota, bool isPayable)
        {
            ActionId = actionId ?? string.Empty;
            TargetId = targetId ?? string.Empty;
            Amount = amount;
            Quota = quota;
            IsPayable = isPayable;
        }

        public string ActionId { get; }
        public string TargetId { get; }
        public double Amount { get; }
        public int Quota { get; }
        public bool IsPayable { get; }
    }

    public interface IQuotaRewardProvider
    {
        string RewardKind { get; }
        QuotaRewardResult TryGrant(QuotaRewardGrant grant);
    }

    /// <summary>
    /// Hands quota reward actions to the provider registered for their kind (one per kind, the
    /// latest registration wins) and returns what it answered.
    /// </summary>
    public static class QuotaRewardBroker
    {
        private static readonly Dictionary<string, IQuotaRewardProvider> Providers =
            new Dictionary<string, IQuotaRewardProvider>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterProvider(IQuotaRewardProvider provider)
        {
            if (provider == null || string.IsNullOrEmpty(provider.RewardKind))
            {
                return;
            }

            Providers[provider.RewardKind] = provider;
        }

        /// <summary>Indeterminate (still owed) when no provider serves the kind or the provider threw.</summary>
        public static QuotaRewardResult Dispatch(string rewardKind, QuotaRewardGrant grant)
        {
            if (grant == null || rewardKind == null || !Providers.TryGetValue(rewardKind, out IQuotaRewardProvider provider))
            {
                return QuotaRewardResult.Indeterminate;
            }

            try
            {
                return provider.TryGrant(grant);
            }
            catch (Exception exception)
            {
                ModuleLog.ShipSystems?.LogWarning("[QuotaRewards] Provider for '" + rewardKind + "' threw on '" +
                    grant.ActionId + "': " + exception.Message);
                return QuotaRewardResult.Indeterminate;
            }
        }
    }

    /// <summary>Implemented by a module that decides some unlocks itself (capability "zenririx.quota.external_unlocks").</summary>
    public interface IExternalQuotaUnlockSource
    {
        /// <summary>The ids of the category that are unlocked once this many quotas are completed.</summary>
        IReadOnlyList<string> GetUnlockedAtQuota(string category, int completedQuotas);
    }

    /// <summary>The ids each category offers, published by the module that owns the category.</summary>
    public static class QuotaUnlockCatalogs
    {
        private static readonly Dictionary<string, Func<IReadOnlyList<string>>> Catalogs =
            new Dictionary<string, Func<IReadOnlyList<string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>False when the category already has a catalog.</summary>
        public static bool Register(string category, Func<IReadOnlyList<string>> catalog)
        {
            if (string.IsNullOrEmpty(category) || catalog == null || Catalogs.ContainsKey(category))
            {
                return false;
            }

            Catalogs.Add(category, catalog);
            return true;
        }

        /// <summary>Removes the category's catalog only when it is this same delegate.</summary>
        public static void Unregister(string category, Func<IReadOnlyList<string>> catalog)
        {
            if (category != null && Catalogs.TryGetValue(category, out Func<IReadOnlyList<string>> current) && current == catalog)
            {
                Catalogs.Remove(category);
            }
        }

        public static bool TryGet(string category, out IReadOnlyList<string> ids)
        {
            ids = null;
            if (category == null || !Catalogs.TryGetValue(category, out Func<IReadOnlyList<string>> catalog))
            {
                return false;
            }

            ids = catalog() ?? Array.Empty<string>();
            return true;
        }
    }

    /// <summary>
    /// Quota gates on features (category + id). A gate is known when the registered external unlock
    /// source lists the id at some quota count; a feature without a gate is always unlocked.
    /// </summary>
    public static class QuotaUnlockGates
    {
        private const string ExternalUnlocksCapability = "zenririx.quota.external_unlocks";

        // Gates beyond this many completed quotas are treated as absent.
        private const int HighestGate = 1 << 16;

        public static bool IsFeatureUnlocked(string category, string id, int completedQuotas)
        {
            return !TryGetUnlockQuota(category, id, out int quota) || completedQuotas >= quota;
        }

        /// <summary>The fewest completed quotas at which the id is unlocked, when it is gated.</summary>
        public static bool TryGetUnlockQuota(string category, string id, out int quota)
        {
            quota = 0;
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(id)
                || !ModuleCapabilityRegistry.TryGet(ExternalUnlocksCapability, out IExternalQuotaUnlockSource source))
            {
                return false;
            }

            // Unlocks only grow with the quota count, so the threshold is found by bisection.
            if (!Lists(source, category, id, HighestGate))
            {
                return false;
            }

            int low = 0;
            int high = HighestGate;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (Lists(source, category, id, middle))
                {
                    high = middle;
                }
                else
                {
                    low = middle + 1;
                }
            }

            quota = low;
            return true;
        }

        private static bool Lists(IExternalQuotaUnlockSource source, string category, string id, int completedQuotas)
        {
            IReadOnlyList<string> unlocked;
            try
            {
                unlocked = source.GetUnlockedAtQuota(category, completedQuotas);
            }
            catch (Exception)
            {
                return false;
            }

            if (unlocked == null)
            {
                return false;
            }

            string wanted = id.Trim();
            for (int i = 0; i < unlocked.Count; i++)
            {
                if (string.Equals(unlocked[i]?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
