namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Whether a purchase changes the ship's resolved layout so that a
    /// rebuild is due. Kept here so the decision is testable without a scene.
    /// </summary>
    internal static class RefitLayoutRules
    {
        /// <summary>
        /// A refit purchase rebuilds exactly when the request resolves to a
        /// layout the ship does not currently have, which is not the target
        /// whose build was last refused, and which keeps every shape the ship
        /// already has.
        /// </summary>
        /// <param name="applied">
        /// The resolved layout last built, or <see cref="ShipLayoutType.Vanilla"/>.
        /// </param>
        /// <param name="target">
        /// The layout the verified purchase resolves to; a
        /// <see cref="ShipLayoutType.Vanilla"/> target never rebuilds.
        /// </param>
        /// <param name="failedTarget">
        /// The last layout whose build was refused, or
        /// <see cref="ShipLayoutType.Vanilla"/> when no refusal is pending.
        /// </param>
        public static bool IsRefitDue(
            ShipLayoutType applied,
            ShipLayoutType target,
            ShipLayoutType failedTarget)
        {
            // Repeating a refused target is blocked until the refusal clears, so a failing build
            // is not retried on every purchase.
            if (target == ShipLayoutType.Vanilla || target == applied || target == failedTarget)
            {
                return false;
            }

            // A purchase never removes a shape the ship already has.
            bool appliedWider = applied == ShipLayoutType.Wider
                                || applied == ShipLayoutType.WiderAndTwoStory;
            bool targetWider = target == ShipLayoutType.Wider
                               || target == ShipLayoutType.WiderAndTwoStory;
            bool appliedTwoStory = applied == ShipLayoutType.TwoStory
                                   || applied == ShipLayoutType.WiderAndTwoStory;
            bool targetTwoStory = target == ShipLayoutType.TwoStory
                                  || target == ShipLayoutType.WiderAndTwoStory;
            // Example: applied Wider with target TwoStory drops the widening and returns false;
            // applied Wider with target WiderAndTwoStory returns true.
            return !(appliedWider && !targetWider) && !(appliedTwoStory && !targetTwoStory);
        }
    }
}
