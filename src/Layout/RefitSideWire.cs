namespace TelviVia.ShipSystems.Layout
{
    internal static class RefitSideWire
    {
        // Bytes the side takes after the layout.
        internal const int Size = 4;

        internal static int Encode(WiderShipSide side)
        {
            // A value outside Left and Right is sent as Both, so the wire only carries values that
            // FromRaw maps back unchanged.
            return (int)WiderShipSideRules.FromRaw((int)side);
        }

        // Whether the payload still holds the side.
        internal static bool IsPresent(int remainingBytes)
        {
            return remainingBytes >= Size;
        }

        internal static WiderShipSide Decode(bool present, int raw)
        {
            // A payload with fewer than Size bytes left after the layout decodes as Both.
            return present ? WiderShipSideRules.FromRaw(raw) : WiderShipSide.Both;
        }
    }
}
