// Stand-in for the ClickableTerminal mod: its plug-in (GUID dev.davesco.ClickableTerminal), its store page with
// its sections, rows and row facts, the purchase target of a row and its pop-up window, with the members
// ShipSystems binds by reflection (ClickableTerminalStoreBridge). A click on a row is the player's part.
using System;
using System.Collections.Generic;
using BepInEx;

namespace ClickableTerminal
{
    [BepInPlugin("dev.davesco.ClickableTerminal", "ClickableTerminal", "1.0.0")]
    public class ClickableTerminalPlugin : BaseUnityPlugin
    {
    }

    public class MenuEntry
    {
        public string Label;
        public string Sub;
        public string Command;
        public bool Dim;
        public string[] Cells;
        public IComparable[] Keys;
    }

    public class Target
    {
        public string Command;
        public int Price;
        public TerminalNode Confirm;
    }

    public class StorePage
    {
        public class Section
        {
            public string Group;
            public string Title;
            public List<MenuEntry> Rows;
        }

        public class Facts
        {
            public string Name;
            public string Text;
            public string Kind;
            public string Price;
            public Target Target;
        }

        // What each row shows when clicked, filled while the sections are built.
        public static Dictionary<MenuEntry, Facts> About = new Dictionary<MenuEntry, Facts>();

        // The store's sections, built anew from the terminal's buyable items each time the page opens.
        public static List<Section> Sections(Terminal terminal)
        {
            About.Clear();
            var items = new Section { Group = "ITEMS", Title = "ITEMS", Rows = new List<MenuEntry>() };
            foreach (Item item in terminal.buyableItemsList)
                items.Rows.Add(new MenuEntry { Label = item.itemName, Command = "buy " + item.itemName, Cells = new[] { "$" + item.creditsWorth } });
            return items.Rows.Count > 0 ? new List<Section> { items } : new List<Section>();
        }

        // The player clicks a row: its facts open in a window, and a row with a purchase target is
        // bought through the terminal's affordability check.
        public static void Click(Terminal terminal, MenuEntry entry)
        {
            if (!About.TryGetValue(entry, out Facts facts)) return;
            Window.Show(new Window { Title = facts.Name, Text = facts.Text });
            if (facts.Target != null) terminal.LoadNewNodeIfAffordable(facts.Target.Confirm);
        }
    }

    public class Window
    {
        public string Title;
        public string Text;

        // The window on screen, if any.
        public static Window Open { get; private set; }

        public static void Show(Window window) => Open = window;

        // The text as a window shows it: without surrounding blank lines.
        public static string Tidy(string text, string title) => (text ?? string.Empty).Trim();
    }
}
