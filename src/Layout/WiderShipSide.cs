namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Which hull face(s) the Wider layout extends. The values are sent on the wire as ints
    /// (RefitSideWire), and WiderShipSideRules.FromRaw maps 0 and 1 back and anything else to
    /// Both, so Left and Right must keep 0 and 1.
    /// </summary>
    internal enum WiderShipSide
    {
        // default(WiderShipSide) is Left; callers test "side != default" to pick the one-sided spec.
        Left = 0,
        Right = 1,
        Both = 2
    }
}
