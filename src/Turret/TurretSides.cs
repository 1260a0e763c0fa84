namespace TelviVia.ShipSystems.Turret;

internal static class TurretSides
{
    /// <summary>
    /// Only Port and Starboard name a gun. A cast from an unchecked byte can hold anything else,
    /// so every array index by side goes through this first.
    /// </summary>
    internal static bool IsValid(TurretSide side) => (byte)side <= (byte)TurretSide.Starboard;

    internal static bool IsValid(byte raw) => raw <= (byte)TurretSide.Starboard;

    internal static TurretSide Other(TurretSide side) => side == TurretSide.Port ? TurretSide.Starboard : TurretSide.Port;

    /// <summary>
    /// Four letters each, so the console caption and the log lines keep a fixed width.
    /// </summary>
    internal static string Tag(TurretSide side)
    {
        switch (side)
        {
            case TurretSide.Port:
                return "PORT";
            case TurretSide.Starboard:
                return "STBD";
            default:
                return "SIDE" + ((byte)side).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
