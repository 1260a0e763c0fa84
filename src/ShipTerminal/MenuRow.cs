/*
 * Plain data holders the terminal menu renders: a row with its text, optional action, display
 * flags and an opaque payload, and a ship upgrade with its title, descriptions, level,
 * availability, price and lock reason.
 */
using System;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>
    /// One display-ready row of the terminal menu.
    /// </summary>
    internal sealed class MenuRow
    {
        internal MenuRow(string text, Action action = null, bool enabled = true, bool accent = false, bool greyed = false, bool whiteSelectable = false, object payload = null)
        {
            // A null text becomes an empty string, so Text is never null right after construction;
            // every other field takes the argument exactly as passed.
            Text = text ?? string.Empty;
            Action = action;
            Enabled = enabled;
            Accent = accent;
            Greyed = greyed;
            WhiteSelectable = whiteSelectable;
            Payload = payload;
        }

        internal string Text;
        internal Action Action;
        internal bool Enabled = true;
        internal bool Accent;
        internal bool Greyed;
        internal bool WhiteSelectable;
        internal object Payload;
    }

    /// <summary>One ship upgrade as the terminal renders it.</summary>
    internal sealed class ShipUpgradeRow
    {
        internal TelviVia.ShipSystems.Layout.ShipUpgradeId Id;
        internal string Title;
        internal string ShortDescription;
        internal string Flavor;
        internal int Level;

        internal bool Available;

        /// <summary>Price in credits.</summary>
        internal int Cost;

        internal string LockedReason;
    }
}
