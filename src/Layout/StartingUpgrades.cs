using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Filled in by the caller per upgrade. The default value has Enabled false, so it blocks the
    /// entry.
    /// </summary>
    internal readonly struct StartingUpgradeGate
    {
        public readonly bool Enabled;
        public readonly bool ModInstalled;
        public readonly bool QuotaUnlocked;

        public StartingUpgradeGate(bool enabled, bool modInstalled, bool quotaUnlocked)
        {
            Enabled = enabled;
            ModInstalled = modInstalled;
            QuotaUnlocked = quotaUnlocked;
        }
    }

    /// <summary>
    /// The Starting Upgrades part: free upgrades owned before the first
    /// purchase, raised through the ledger, each behind its own enabled
    /// switch, missing-mod skip and quota lock.
    /// </summary>
    internal static class StartingUpgrades
    {
        // Reapply the configured set once the crew restarts the run.
        private static readonly bool ReapplyAfterFiredReset = true;
        // A scheme entry is a starting point only until the ledger owns it.
        private static readonly bool SchemeOnlyWhenUnowned = true;
        // When on, entries are held until their quota unlock.
        private static readonly bool QuotaLockBlocksStartingUpgrades = false;

        // Each reason is reported once.
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The configured set, in order. An unknown name or a malformed
        // level is a warning, never a guess.
        internal static IReadOnlyList<RefitLevel> Parse(string configured, Action<string> warn)
        {
            // A null, empty or whitespace-only setting gives no entries.
            if (string.IsNullOrWhiteSpace(configured)) return Array.Empty<RefitLevel>();
            var entries = new List<RefitLevel>();
            foreach (string raw in configured.Split(','))
            {
                string entry = raw.Trim();
                // Empty pieces, as in "a,,b" or a trailing comma, are skipped without a warning.
                if (entry.Length == 0) continue;
                int colon = entry.IndexOf(':');
                // Only the first colon splits, so "Paint Jobs:3:1" leaves "3:1" as the level and
                // is reported as malformed.
                string name = colon < 0 ? entry : entry.Substring(0, colon);
                if (!TryResolve(name, out ShipUpgradeDefinition definition))
                {
                    // The report key holds the raw entry, so each distinct bad entry warns once
                    // per process. Reported is static and ignores case.
                    ReportOnce(warn, "unknown:" + entry,
                        "Starting Upgrades: '" + entry + "' is not a ship upgrade; it is ignored.");
                    continue;
                }
                int level;
                // With no level given, a selectable entry starts at level 1 and a levelled one at
                // its top, e.g. "Fuel Efficiency" gives 3.
                if (colon < 0) level = definition.SelectableLevels ? 1 : definition.MaxLevel;
                else if (int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out level) && level >= 1) level = Math.Min(level, definition.MaxLevel);
                else
                {
                    // Levels above MaxLevel were already clamped ("Beacon:5" becomes 2). Only 0,
                    // negatives and non-integers reach here.
                    ReportOnce(warn, "malformed:" + entry,
                        "Starting Upgrades: '" + entry + "' needs a whole level of 1 or more after the colon; it is ignored.");
                    continue;
                }
                // Duplicates are kept in order, and Raise handles each in turn.
                entries.Add(new RefitLevel(definition.Id, level));
            }
            return entries;
        }

        // Raises every entry its gate allows; true when anything rose.
        // Enabled and mod are always checked; the quota lock only with its
        // own switch turned on.
        internal static bool Raise(RefitLedger ledger, IReadOnlyList<RefitLevel> entries, Func<ShipUpgradeId, StartingUpgradeGate> gateOf, Action<string> info)
        {
            bool raised = false;
            for (int i = 0; i < entries.Count; i++)
            {
                RefitLevel entry = entries[i];
                // An entry whose upgrade is no longer in the current catalog, as under a test
                // override, is skipped without a report.
                if (!ShipUpgradeCatalog.TryGet(entry.Id, out ShipUpgradeDefinition definition)) continue;
                StartingUpgradeGate gate = gateOf(entry.Id);
                if (!gate.Enabled)
                {
                    // Keys hold the numeric id, not the message, so each skip reason is reported
                    // once per upgrade for the process. A fired-crew reset does not report it
                    // again.
                    ReportOnce(info, "disabled:" + ((int)entry.Id),
                        "Starting Upgrades: " + definition.ConfigName + " is turned off on this host; it is skipped.");
                    continue;
                }
                if (!gate.ModInstalled)
                {
                    ReportOnce(info, "mod:" + ((int)entry.Id),
                        "Starting Upgrades: " + definition.ConfigName + " needs " + (definition.RequiredModName ?? "a mod")
                        + ", which is not installed; it is skipped.");
                    continue;
                }
                if (QuotaLockBlocksStartingUpgrades && !gate.QuotaUnlocked)
                {
                    ReportOnce(info, "locked:" + ((int)entry.Id),
                        "Starting Upgrades: " + definition.ConfigName + " is still quota-locked; it is skipped.");
                    continue;
                }
                int owned = ledger.LevelOf(entry.Id);
                // A selectable entry is applied only while nothing is owned, so a chosen scheme is
                // never overwritten. A levelled entry never lowers: an equal or lower level is
                // skipped, which makes re-running harmless.
                if (definition.SelectableLevels
                    ? owned != 0 && (SchemeOnlyWhenUnowned || entry.Level == owned)
                    : entry.Level <= owned) continue;
                // Only a change reported by SetLevel counts as raised.
                if (ledger.SetLevel(entry.Id, entry.Level)) raised = true;
            }
            return raised;
        }

        // Clears the ledger and, when enabled, raises the configured set again.
        internal static void ResetLedgerForFiredCrew(RefitLedger ledger, IReadOnlyList<RefitLevel> entries, Func<ShipUpgradeId, StartingUpgradeGate> gateOf, Action<string> info)
        {
            // The clear comes first so Raise sees every level at 0 and grants the whole set again.
            // Raise's result is not used here.
            ledger.Clear();
            if (ReapplyAfterFiredReset) Raise(ledger, entries, gateOf, info);
        }

        internal static void ResetReportedForTests() => Reported.Clear();

        // Matches the enum name, the config name or the display title.
        private static bool TryResolve(string name, out ShipUpgradeDefinition definition)
        {
            string key = NameKey(name);
            // A name made only of spaces or punctuation gives an empty key and matches nothing.
            if (key.Length > 0)
            {
                foreach (ShipUpgradeDefinition candidate in ShipUpgradeCatalog.All)
                {
                    // The first match in catalog order wins. An id with no enum name yields an
                    // empty key, which never equals the non-empty key.
                    if (key == NameKey(Enum.GetName(typeof(ShipUpgradeId), candidate.Id))
                        || key == NameKey(candidate.ConfigName) || key == NameKey(candidate.Title))
                    {
                        definition = candidate;
                        return true;
                    }
                }
            }
            definition = null;
            return false;
        }

        // Letters and digits only, lowercased: "Paint Jobs" meets "PaintJobs".
        private static string NameKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var key = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c)) key.Append(char.ToLowerInvariant(c));
            }
            return key.ToString();
        }

        private static void ReportOnce(Action<string> log, string key, string message)
        {
            // The key is recorded even when log is null, so a later call with a logger stays
            // silent for that key.
            if (!Reported.Add(key)) return;
            log?.Invoke(message);
        }
    }
}
