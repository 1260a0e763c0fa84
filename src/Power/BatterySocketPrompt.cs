namespace TelviVia.ShipSystems.Power;

// The battery console's verb decision:
//
//   - socket inactive or player not living: nothing, with the dimmed tip.
//   - battery broken and a free repair available: "Repair battery".
//   - spare held: "Dock spare battery".
//   - apparatus held: "Dock apparatus".
//   - battery broken and the Technician entitlement held: "Repair battery".
//   - otherwise: nothing, with the dimmed tip.
//
// Pure decision; the hover tip, the hold tip and the disabled tip are drawn from this struct.
internal readonly struct BatterySocketPrompt
{
    private BatterySocketPrompt(BatterySocketAction action, string hoverTip, string holdTip,
        string disabledHoverTip)
    {
        Action = action;
        HoverTip = hoverTip;
        HoldTip = holdTip;
        DisabledHoverTip = disabledHoverTip;
    }

    internal const string DockApparatusHoverTip = "Dock apparatus : Hold [LMB]";
    internal const string DockApparatusHoldTip = "Docking apparatus";
    internal const string DockSpareHoverTip = "Dock spare battery : Hold [LMB]";
    internal const string DockSpareHoldTip = "Docking spare battery";
    internal const string RepairHoverTip = "Repair battery : Hold [LMB]";
    internal const string RepairHoldTip = "Repairing battery";
    internal const string DisabledTip = "[ Requires apparatus or spare battery in hand ]";

    internal readonly BatterySocketAction Action;
    internal readonly string HoverTip;
    internal readonly string HoldTip;
    internal readonly string DisabledHoverTip;

    internal bool Interactable => Action != BatterySocketAction.None;

    // Whether this resolution is the Technician repair case.
    internal bool UsesTechnicianRepairHold => Action == BatterySocketAction.TechnicianRepair;

    // --- Pure decision ---

    // Whether the prompt depends on the Technician entitlement: an active socket, a broken battery, no
    // free repair, a living player and nothing in hand.
    internal static bool NeedsTechnicianEntitlement(bool socketActive, bool batteryBroken,
        bool freeRepairAvailable, bool living, BatterySocketHeldItem held)
    {
        return socketActive && batteryBroken && !freeRepairAvailable && living
            && held == BatterySocketHeldItem.None;
    }

    /// <summary>
    /// The order of checks is the priority: a free repair beats a held item, and a held item beats
    /// the Technician repair.
    /// </summary>
    internal static BatterySocketPrompt Decide(bool socketActive, bool batteryBroken,
        bool freeRepairAvailable, bool living, BatterySocketHeldItem held,
        bool technicianEntitled)
    {
        // Inactive and default cases still carry the dock-spare texts; only Action says whether
        // the console is usable.
        if (!socketActive || !living)
            return new BatterySocketPrompt(BatterySocketAction.None, DockSpareHoverTip, DockSpareHoldTip,
                DisabledTip);

        // A free repair reuses the TechnicianRepair action even without the entitlement.
        if (batteryBroken && freeRepairAvailable)
            return new BatterySocketPrompt(BatterySocketAction.TechnicianRepair, RepairHoverTip, RepairHoldTip,
                DisabledTip);

        if (held == BatterySocketHeldItem.Spare)
            return new BatterySocketPrompt(BatterySocketAction.Dock, DockSpareHoverTip, DockSpareHoldTip,
                DisabledTip);

        if (held == BatterySocketHeldItem.Apparatus)
            return new BatterySocketPrompt(BatterySocketAction.Dock, DockApparatusHoverTip,
                DockApparatusHoldTip, DisabledTip);

        if (batteryBroken && technicianEntitled)
            return new BatterySocketPrompt(BatterySocketAction.TechnicianRepair, RepairHoverTip, RepairHoldTip,
                DisabledTip);

        return new BatterySocketPrompt(BatterySocketAction.None, DockSpareHoverTip, DockSpareHoldTip,
            DisabledTip);
    }
}
