using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // The pure decisions, with no game or mod references.
    internal static class ClickableTerminalRules
    {
        internal const string ShipUpgradesSection = "SHIP UPGRADES";

        private static readonly string[] SectionsAfterShipUpgrades = { "DECORATIONS", "SUITS" };

        // The custom terminal is only in effect when it is configured and ClickableTerminal is absent.
        internal static bool EffectiveCustomTerminal(bool configured, bool clickableTerminalInstalled)
        {
            return configured && !clickableTerminalInstalled;
        }

        /// <summary>
        /// The configured value is only reported in the message and is never changed here.
        /// </summary>
        internal static string OffNotice(bool configured)
        {
            return "ClickableTerminal is installed, so the enhanced terminal is off for this session"
                + " (Enable Custom Terminal = " + (configured ? "true" : "false")
                + " is kept unchanged). ShipSystems upgrades are listed in ClickableTerminal's"
                + " " + ShipUpgradesSection + " store page.";
        }

        // Returns the index of the SHIP UPGRADES section, or -1 with insertAt set before the first
        // section that follows it (or at the end).
        internal static int FindShipUpgradesSection(IReadOnlyList<string> titles, out int insertAt)
        {
            // Titles match exactly and case-sensitively. For example,
            // ["ITEMS","DECORATIONS","SUITS"] gives -1 with insertAt 1, and an empty list gives -1
            // with insertAt 0. When the section is found, insertAt carries no meaning.
            insertAt = titles.Count;
            for (int i = 0; i < titles.Count; i++)
            {
                string title = titles[i];
                if (string.Equals(title, ShipUpgradesSection, StringComparison.Ordinal))
                {
                    return i;
                }
                if (insertAt == titles.Count && Array.IndexOf(SectionsAfterShipUpgrades, title) >= 0)
                {
                    insertAt = i;
                }
            }
            return -1;
        }
    }
}
