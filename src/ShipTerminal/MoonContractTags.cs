using ZENRIRIXCore.Modules.Objectives;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // Resolves the contract presentation for a route in the MOONS catalog, preferring
    // the level id and falling back to the level's catalog index. Returns false for
    // routes the contract package does not cover.
    internal static class MoonContractTags
    {
        internal static bool TryGet(int levelId, int routeIndex, out MoonAssignmentPresentation presentation)
        {
            // A level id match with no content falls through to the index lookup instead of
            // returning empty.
            if (levelId >= 0
                && MoonAssignments.TryGetByLevelId(levelId, out presentation)
                && presentation.HasContent)
            {
                return true;
            }

            if (routeIndex >= 0
                && MoonAssignments.TryGetByLevelIndex(routeIndex, out presentation)
                && presentation.HasContent)
            {
                return true;
            }

            // Reset because the failed lookups above may have written a value into presentation.
            presentation = default;
            return false;
        }

        internal static string ShortTag(int levelId, int routeIndex)
        {
            return TryGet(levelId, routeIndex, out MoonAssignmentPresentation presentation)
                ? ShortTag(presentation)
                : string.Empty;
        }

        internal static string ShortTag(MoonAssignmentPresentation presentation)
        {
            string shortName = presentation.ShortName.Trim();
            // An empty or all-whitespace short name falls back to the trimmed display name.
            return shortName.Length > 0 ? shortName : presentation.DisplayName.Trim();
        }
    }
}
