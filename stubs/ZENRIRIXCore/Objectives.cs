// Working replacement for ZENRIRIXCore.Modules.Objectives (the maker's core library), written from its callers in src/.
namespace ZENRIRIXCore.Modules.Objectives
{
    /// <summary>Contract text for one moon, as the terminal shows it.</summary>
    public sealed class MoonAssignmentPresentation
    {
        public MoonAssignmentPresentation(string title, string shortName, string displayName, string briefing,
            string gameplayDescription, string rewardSummary)
        {
            Title = title ?? string.Empty;
            ShortName = shortName ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Briefing = briefing ?? string.Empty;
            GameplayDescription = gameplayDescription ?? string.Empty;
            RewardSummary = rewardSummary ?? string.Empty;
        }

        public string Title { get; }
        public string ShortName { get; }
        public string DisplayName { get; }
        public string Briefing { get; }
        public string GameplayDescription { get; }
        public string RewardSummary { get; }

        /// <summary>Any of the names or the title has text.</summary>
        public bool HasContent =>
            Title.Trim().Length > 0 || ShortName.Trim().Length > 0 || DisplayName.Trim().Length > 0;
    }

    /// <summary>
    /// The objectives module's per-moon assignment map, registered as capability
    /// "zenririx.objectives.assignments".
    /// </summary>
    public interface IMoonAssignmentDirectory
    {
        void Refresh(string reason);
        bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation);
        bool TryGetByLevelIndex(int routeIndex, out MoonAssignmentPresentation presentation);
    }

    /// <summary>Reads moon assignments from the registered directory; without one no moon has any.</summary>
    public static class MoonAssignments
    {
        private const string Capability = "zenririx.objectives.assignments";

        public static void RefreshAssignments(string reason)
        {
            if (ModuleCapabilityRegistry.TryGet(Capability, out IMoonAssignmentDirectory directory))
            {
                directory.Refresh(reason);
            }
        }

        public static bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation)
        {
            presentation = null;
            return ModuleCapabilityRegistry.TryGet(Capability, out IMoonAssignmentDirectory directory)
                && directory.TryGetByLevelId(levelId, out presentation)
                && presentation != null;
        }

        public static bool TryGetByLevelIndex(int routeIndex, out MoonAssignmentPresentation presentation)
        {
            presentation = null;
            return ModuleCapabilityRegistry.TryGet(Capability, out IMoonAssignmentDirectory directory)
                && directory.TryGetByLevelIndex(routeIndex, out presentation)
                && presentation != null;
        }
    }
}
