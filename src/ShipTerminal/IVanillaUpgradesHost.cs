using System.Collections.Generic;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>
    /// Everything VanillaUpgradesCommand asks of the running game, behind one interface so the
    /// command's text and keyword logic can be driven without a live session.
    /// </summary>
    internal interface IVanillaUpgradesHost
    {
        /// <summary>False on a client until the host's upgrade state has arrived.</summary>
        bool HasHostState { get; }

        /// <summary>Whether this machine shows the custom terminal instead of vanilla pages.</summary>
        bool CustomTerminalEnabled { get; }

        /// <summary>Whether purchases are decided here; clients only send a request.</summary>
        bool IsServer { get; }

        /// <summary>Whether another terminal application already owns the typed word.</summary>
        bool IsApplicationCommand(string word);

        /// <summary>Whether the host offers the upgrade and its required mod is installed here.</summary>
        bool IsUpgradePresent(ShipUpgradeId id);

        /// <summary>Replaces the contents of <paramref name="into"/> with the current rows.</summary>
        void ReadRows(List<ShipUpgradeRow> into);

        /// <summary>
        /// Same shape as ClickableTerminalUpgradeRows.LevelPrice, which takes it as a method group.
        /// </summary>
        bool TryGetLevelPrice(ShipUpgradeId id, int level, out int price);

        /// <summary>Buys (or requests) the level and returns the message to show.</summary>
        string Purchase(Terminal terminal, ShipUpgradeId id, int level);
    }
}
