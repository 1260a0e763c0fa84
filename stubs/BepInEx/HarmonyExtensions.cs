// Stand-in for the HarmonyX-only instance calls (Harmony.PatchAll(Type), Harmony.UnpatchSelf()) over the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyCallExtensions
    {
        // Lib.Harmony has no PatchAll(Type); its class processor applies exactly the patches one class declares.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (type == null) throw new ArgumentNullException(nameof(type));
            harmony.CreateClassProcessor(type).Patch();
        }

        // Always scoped to this instance's id: an id-less UnpatchAll would strip every other owner's patches too.
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (string.IsNullOrEmpty(harmony.Id)) throw new InvalidOperationException("Harmony instance has no id.");
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
