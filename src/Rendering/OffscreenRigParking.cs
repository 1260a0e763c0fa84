namespace TelviVia.ShipSystems.Rendering;

/// <summary>The off-screen rigs that each need their own parking place.</summary>
internal enum OffscreenRigSlot
{
    BatteryWarning,
    // The fuel monitor's rig.
    Assets
}

/// <summary>
/// All rigs sit at y = -10000 and see only the UI layer, so two rigs sharing a spot would film
/// each other's canvas. Each slot gets its own x, far enough apart that no rig camera's frame
/// (at most a few hundred units wide) reaches the next one.
/// </summary>
internal static class OffscreenRigParking
{
    private const float SlotSpacing = 2000f;

    internal static float SlotX(OffscreenRigSlot slot)
    {
        return SlotSpacing * ((int)slot + 1);
    }
}
