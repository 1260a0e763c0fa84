using System;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Observable model of the battery station’s staged construction. The
    /// caller supplies the Unity operation for each step; completion is
    /// deliberately separate from activation so a mid-construction save,
    /// hiatus, or host handoff cannot expose an unwired interaction.
    /// </summary>
    internal sealed class BatteryStationBuildPlan
    {
        internal enum Step
        {
            CreateRoot,
            BuildVisuals,
            BuildScanNode,
            BuildSocketInteract,
            ResolveSparkSource,
            StandSearch,
            PrepareWorkingAudio,
            PrepareAlarmAudio,
            PrepareBrokenAudio,
            ActivateRoot,
            BuildDamageReceiver,
            AttachWorkingSpark,
            PlaceRoot,
            RefreshVisuals,
        }

        /// <summary>
        /// Derived from the enum, so adding a Step member changes this count even if no row in
        /// Frames lists it.
        /// </summary>
        internal static readonly int StepCount = Enum.GetValues(typeof(Step)).Length;

        // These rows are the budget contract. BuildVisuals is the one
        // intentionally visual frame; both answer nodes share one; the
        // independent audio sources have one each. Root activation, damage
        // receiver, OLD socket spark, placement and refresh share the final one.
        private static readonly Step[][] Frames =
        {
            new[] { Step.CreateRoot },
            new[] { Step.BuildVisuals },
            new[] { Step.BuildScanNode, Step.BuildSocketInteract },
            new[] { Step.ResolveSparkSource },
            new[] { Step.StandSearch },
            new[] { Step.PrepareWorkingAudio },
            new[] { Step.PrepareAlarmAudio },
            new[] { Step.PrepareBrokenAudio },
            new[]
            {
                Step.ActivateRoot,
                Step.BuildDamageReceiver,
                Step.AttachWorkingSpark,
                Step.PlaceRoot,
                Step.RefreshVisuals,
            },
        };

        private readonly Action<Step> _run;
        private int _frame;
        private int _stepInFrame;

        internal BatteryStationBuildPlan(Action<Step> run)
        {
            _run = run ?? throw new ArgumentNullException(nameof(run));
        }

        internal static int FrameCount => Frames.Length;
        /// <summary>
        /// True mid-row only when a step threw and left the cursor on that step.
        /// </summary>
        internal bool Started => _frame > 0 || _stepInFrame > 0;
        internal bool IsComplete => _frame >= Frames.Length;
        internal bool RootActive { get; private set; }
        internal bool InteractionReachable => IsComplete && RootActive;
        internal int FramesRun { get; private set; }

        /// <summary>
        /// After a throw, this names the failed step, which the next Advance or RunToCompletion
        /// retries first.
        /// </summary>
        internal Step? PendingStep => IsComplete ? null : Frames[_frame][_stepInFrame];

        /// <summary>
        /// Runs exactly one row per call and returns false once every row has run.
        /// </summary>
        internal bool Advance()
        {
            if (IsComplete) return false;
            FramesRun++;
            RunRow();
            return true;
        }

        /// <summary>
        /// Run every remaining row in one render frame.
        /// </summary>
        internal void RunToCompletion()
        {
            if (IsComplete) return;
            // Counts as a single frame no matter how many rows remain.
            FramesRun++;
            while (!IsComplete) RunRow();
        }

        /// <summary>
        /// Only rewinds the cursor and flags; anything the steps already created is left to the
        /// caller.
        /// </summary>
        internal void Reset()
        {
            _frame = 0;
            _stepInFrame = 0;
            RootActive = false;
            FramesRun = 0;
        }

        private void RunRow()
        {
            Step[] row = Frames[_frame];
            // Starts from the saved index so a row interrupted by a throw resumes at the failed
            // step rather than rerunning earlier ones.
            for (; _stepInFrame < row.Length; _stepInFrame++)
            {
                Step step = row[_stepInFrame];
                _run(step);
                // Set only after the callback returns, so a throwing ActivateRoot leaves
                // InteractionReachable false.
                if (step == Step.ActivateRoot) RootActive = true;
            }

            _stepInFrame = 0;
            _frame++;
        }
    }
}
