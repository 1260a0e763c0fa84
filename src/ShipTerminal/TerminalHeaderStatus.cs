using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal;

/// <summary>
/// The snapshot behind the idle screen's header row: credits and (only when the
/// fuel system is enabled) the fuel level, rendered from one Read. The idle
/// tick compares snapshots so a buy elsewhere, a quit, or a terminal switch
/// redraws once per change. Fuel compares at 3-decimal resolution, so float
/// noise never redraws and the drained gauge still does; a disabled -> enabled
/// flip always counts as a change.
/// </summary>
internal readonly struct TerminalHeaderStatus : System.IEquatable<TerminalHeaderStatus>
{
    internal TerminalHeaderStatus(int credits, bool fuelShown, float fuel)
    {
        Credits = credits;
        FuelShown = fuelShown;
        Fuel = fuel;
    }

    internal int Credits { get; }
    internal bool FuelShown { get; }
    internal float Fuel { get; }

    /// <summary>
    /// Null when fuel is hidden, so the header can leave the gauge out.
    /// </summary>
    internal string FuelText => FuelShown ? FuelPresentation.Amount(Fuel) : null;

    internal static TerminalHeaderStatus Read(Terminal terminal)
    {
        ShipSystemsController controller = ShipSystemsController.Instance;
        // Both conditions are needed: a missing controller hides fuel even when the system is
        // enabled.
        bool shown = ShipSystemsApi.IsFuelSystemEnabled() && controller != null;
        return new TerminalHeaderStatus(
            terminal != null ? terminal.groupCredits : 0,
            shown,
            shown ? controller.Fuel : 0f);
    }

    public bool Equals(TerminalHeaderStatus other)
    {
        return Credits == other.Credits
               && FuelShown == other.FuelShown
               && (!FuelShown || DisplayFuel(Fuel).Equals(DisplayFuel(other.Fuel)));
    }

    public override bool Equals(object obj)
    {
        return obj is TerminalHeaderStatus other && Equals(other);
    }

    public override int GetHashCode()
    {
        int hash = Credits * 397 ^ FuelShown.GetHashCode();
        // Hashes the rounded value, matching Equals. For example 0.4996 and 0.5004 both round to
        // 500 and hash alike.
        return FuelShown ? hash * 397 ^ DisplayFuel(Fuel).GetHashCode() : hash;
    }

    private static double DisplayFuel(float fuel)
    {
        // NaN and infinity map to NaN, which double.Equals treats as equal to itself, so such a
        // reading compares as unchanged rather than redrawing each tick.
        return float.IsNaN(fuel) || float.IsInfinity(fuel)
            ? double.NaN
            : System.Math.Round(fuel * 1000d);
    }
}
