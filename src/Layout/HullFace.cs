namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// One side wall of the ship. Unlike WiderShipSide it has no "both": a fixture sits on
    /// exactly one face, and WiderShipSideRules decides whether that face is extended.
    /// </summary>
    internal enum HullFace
    {
        Left,
        Right
    }
}
