using System;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Fixed schedule of the battery station's build steps. Each row is run
    /// within one environment frame, and rows run strictly in order.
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
            LoadPlacementProfile,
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
        /// Derived from the enum, so it counts every Step member; it stays equal to the number of
        /// steps in Frames only while each member appears in exactly one row.
        /// </summary>
        internal static readonly int StepCount = Enum.GetValues(typeof(Step)).Length;

        /// <summary>
        /// Each inner array is one environment frame's row, ten rows in all. Moving a step to
        /// another row changes which frame it runs in, and reordering rows changes the build order.
        /// </summary>
        private static readonly Step[][] Frames =
        {
            new[] { Step.CreateRoot },
            new[] { Step.BuildVisuals },
            new[] { Step.BuildScanNode, Step.BuildSocketInteract },
            new[] { Step.ResolveSparkSource },
            new[] { Step.LoadPlacementProfile },
            new[] { Step.StandSearch },
            new[] { Step.PrepareWorkingAudio },
            new[] { Step.PrepareAlarmAudio },
            new[] { Step.PrepareBrokenAudio },
            new[] { Step.ActivateRoot, Step.BuildDamageReceiver, Step.AttachWorkingSpark,
                     Step.PlaceRoot, Step.RefreshVisuals },
        };

        private readonly Action<Step> _run;
        private int _frame;
        private int _stepInFrame;

        internal BatteryStationBuildPlan(Action<Step> run)
        {
            _run = run ?? throw new ArgumentNullException(nameof(run));
        }

        /// <summary>
        /// Ten with the rows as listed, so a full build through Advance takes ten calls.
        /// </summary>
        internal static int FrameCount => Frames.Length;

        /// <summary>False until the first frame has run at all, rows or not.</summary>
        internal bool Started => _frame > 0 || _stepInFrame > 0;

        internal bool IsComplete => _frame >= Frames.Length;

        /// <summary>Set only once <see cref="Step.ActivateRoot"/> has RUN, not when the row starts.</summary>
        internal bool RootActive { get; private set; }

        internal bool InteractionReachable => IsComplete && RootActive;

        /// <summary>Environment frames <see cref="Advance"/> or <see cref="RunToCompletion"/> have run.</summary>
        internal int FramesRun { get; private set; }

        /// <summary>The step an interrupted run is about to execute, or null once complete.</summary>
        internal Step? PendingStep => IsComplete ? (Step?)null : Frames[_frame][_stepInFrame];

        /// <summary>Runs through the end of the next environment frame's row — ONE row, never a step count.</summary>
        internal bool Advance()
        {
            if (IsComplete)
            {
                return false;
            }

            FramesRun++;
            RunRow();
            return true;
        }

        /// <summary>Runs the rest of the current environment frame's row and every row after it.</summary>
        internal void RunToCompletion()
        {
            if (IsComplete)
            {
                return;
            }

            // Counts as one frame no matter how many rows remain, so FramesRun after a mid-build
            // RunToCompletion is smaller than the number of rows run.
            FramesRun++;
            while (!IsComplete)
            {
                RunRow();
            }
        }

        /// <summary>
        /// Clears progress and RootActive together, so a rebuilt plan starts at CreateRoot with
        /// InteractionReachable false.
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
            // If _run throws, _stepInFrame still points at the failed step, so the next Advance
            // resumes at that step and PendingStep reports it.
            Step[] row = Frames[_frame];
            while (_stepInFrame < row.Length)
            {
                Step step = row[_stepInFrame];
                // Run first, THEN mark: RootActive only turns true once ActivateRoot has run.
                _run(step);
                if (step == Step.ActivateRoot)
                {
                    RootActive = true;
                }

                _stepInFrame++;
            }

            // Runs only after the whole row has finished; the row index and the step index move
            // forward together here.
            _stepInFrame = 0;
            _frame++;
        }
    }
}
