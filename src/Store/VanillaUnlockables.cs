/*
 * Decides whether an unlockable counts as vanilla, by id or by name. IsVanilla treats any id from
 * 0 to Count - 1 as vanilla. For other ids it falls back to a trimmed, case-insensitive match
 * against the fixed name set, and a null name never matches. Example: id 40 named " teleporter "
 * is vanilla, while id 40 named Lamp is not.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Store
{
    internal static class VanillaUnlockables
    {
        internal const int Count = 34;

        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Orange suit", "Green suit", "Hazard suit", "Pajama suit",
            "Cozy lights", "Teleporter", "Television", "Cupboard", "File Cabinet", "Toilet",
            "Shower", "Light switch", "Record player", "Table", "Romantic table",
            "Bunkbeds", "Terminal", "Signal translator", "Loud horn", "Inverse Teleporter",
            "JackOLantern", "Welcome mat", "Goldfish", "Plushie pajama man",
            "Purple Suit", "Bee Suit", "Bunny Suit", "Disco Ball", "Microwave",
            "Sofa chair", "Fridge", "Classic painting", "Electric chair", "Dog house",
        };

        internal static bool Contains(string name)
        {
            return name != null && Names.Contains(name.Trim());
        }

        internal static bool IsVanilla(int unlockableId, string name)
        {
            return (unlockableId >= 0 && unlockableId < Count) || Contains(name);
        }
    }
}
