namespace TelviVia.ShipSystems.Turret;

// whether the console is registered: registered while enabled and placed
internal sealed class TurretConsoleRegistration
{
    private bool _enabled;
    private bool _registered;

    internal bool IsRegistered { get { return _registered; } }

    // unlocked: enabled and registered at once
    internal TurretConsoleRegistrationCall Adopt()
    {
        _enabled = true;
        _registered = true;
        return TurretConsoleRegistrationCall.Register;
    }

    // set down while enabled: registered at the new place
    internal TurretConsoleRegistrationCall Moved()
    {
        // A move while disabled changes nothing, and the console stays unregistered.
        if (!_enabled) { return TurretConsoleRegistrationCall.None; }
        _registered = true;
        return TurretConsoleRegistrationCall.Register;
    }

    // disabled: unregistered if it was registered
    internal TurretConsoleRegistrationCall Disable()
    {
        _enabled = false;
        // A second Disable returns None, so each registration produces at most one Unregister.
        // Moved, however, returns Register on every call.
        if (!_registered) { return TurretConsoleRegistrationCall.None; }
        _registered = false;
        return TurretConsoleRegistrationCall.Unregister;
    }

    // destroying unregisters like disabling
    internal TurretConsoleRegistrationCall Destroy() { return Disable(); }
}
