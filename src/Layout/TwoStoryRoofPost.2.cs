using HarmonyLib;
using UnityEngine;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Raises the roof-lights post on two-story layouts by one storey height above its
    /// baseline position.
    /// </summary>
    internal static class TwoStoryRoofPost
    {
        // Full measured extension height
        public const float StoreyHeightMeters = 5f;

        // Hierarchy path of the roof-lights post.
        public const string PostPath = "ShipModels2b/ShipLightsPost";

        /// <summary>
        /// Returns the post's vertical offset above its baseline for the given layout.
        /// Layouts without a second storey return <c>0f</c>.
        /// </summary>
        public static float LocalRaiseFor(ShipLayoutType layout)
        {
            // Only layouts with a second storey move the post, by StoreyHeightMeters.
            switch (layout)
            {
                case ShipLayoutType.TwoStory:
                case ShipLayoutType.WiderAndTwoStory:
                    return StoreyHeightMeters;
                default:
                    return 0f;
            }
        }
    }

    /// <summary>
    /// Baseline local position of the roof post; the target is always the baseline plus the
    /// offset for the active layout.
    /// </summary>
    internal sealed class TwoStoryRoofPostBaseline
    {
        /// <summary>
        /// A baseline exists once any post object has been observed.
        /// </summary>
        public bool HasBaseline => _post != null;

        /// <summary>Records the baseline local position, once per post object.</summary>
        public void Observe(object post, float x, float y, float z)
        {
            // A post seen again keeps its first position, so a raised post is never taken as the
            // new baseline; a different post object replaces the baseline.
            if (ReferenceEquals(_post, post)) return;
            _post = post;
            _x = x;
            _y = y;
            _z = z;
        }

        /// <summary>
        /// Before any Observe the baseline is the origin, so the target is only the raise, such as
        /// (0, 5, 0) on TwoStory.
        /// </summary>
        public void TargetFor(ShipLayoutType layout, out float x, out float y, out float z)
        {
            x = _x;
            y = _y + TwoStoryRoofPost.LocalRaiseFor(layout);
            z = _z;
        }

        private object _post;
        private float _x;
        private float _y;
        private float _z;
    }
}
