namespace TelviVia.ShipSystems.Layout
{
    // Raises the floodlight post by one storey on the two-story layouts.
    internal static class TwoStoryRoofPost
    {
        // The floodlight column mount, relative to the post container.
        public const string PostPath = "ShipModels2b/ShipLightsPost";
        // Raise applied on the two-story layouts.
        public const float StoreyHeightMeters = 5f;

        public static float LocalRaiseFor(ShipLayoutType layout)
        {
            // Only the two two-story layouts are raised. Vanilla and plain Wider get 0.
            bool raised = layout == ShipLayoutType.TwoStory || layout == ShipLayoutType.WiderAndTwoStory;
            return raised ? StoreyHeightMeters : 0f;
        }
    }

    // The post's observed position, recorded once per post object, and
    // its target position for a layout.
    internal sealed class TwoStoryRoofPostBaseline
    {
        public void Observe(object post, float x, float y, float z)
        {
            // Compared by reference. Seeing the same post again keeps the first position, so
            // observing after the raise cannot add 5 m onto 5 m. A new post object replaces the
            // baseline.
            if (_post == post) return;
            _post = post;
            _x = x;
            _y = y;
            _z = z;
        }

        public void TargetFor(ShipLayoutType layout, out float x, out float y, out float z)
        {
            x = _x;
            // Example: an observed y of 1 targets 6 on TwoStory and 1 on Vanilla. Before any
            // Observe all values are 0, so callers check HasBaseline first.
            y = _y + TwoStoryRoofPost.LocalRaiseFor(layout);
            z = _z;
        }

        public bool HasBaseline { get { return _post != null; } }

        private object _post;
        private float _x, _y, _z;
    }
}
