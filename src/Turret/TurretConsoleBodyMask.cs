namespace TelviVia.ShipSystems.Turret;

// Hides the local first-person body while at the console: the arms are turned
// off and every body mesh is set to cast shadows only. Restore brings the saved
// state back.
internal sealed class TurretConsoleBodyMask
{
    internal bool Hidden { get; private set; }

    // Shadows-only is mode 3.
    internal const int ShadowsOnly = 3;

    TurretConsoleBodyState _saved;

    internal TurretConsoleBodyState Hide(TurretConsoleBodyState current)
    {
        // Only the first Hide saves the state, so a repeated Hide while hidden never overwrites
        // the original with the already-hidden values.
        if (!Hidden) { _saved = current; Hidden = true; }
        return new TurretConsoleBodyState
        {
            ArmsEnabled = false,
            BodyShadow = ShadowsOnly, Lod1Shadow = ShadowsOnly, Lod2Shadow = ShadowsOnly
        };
    }

    // Anyone who changed the body state in between keeps their change.
    internal TurretConsoleBodyState Restore(TurretConsoleBodyState current, bool armsAllowed)
    {
        // Restore without a prior Hide returns the state untouched, so a stale _saved is never
        // applied.
        if (!Hidden) return current;
        Hidden = false;
        // Arms come back only when allowed and only if nobody re-enabled them meanwhile.
        if (armsAllowed && !current.ArmsEnabled) current.ArmsEnabled = _saved.ArmsEnabled;
        // A shadow mode other than ShadowsOnly was set by someone else since Hide, so it is left
        // as is.
        if (current.BodyShadow == ShadowsOnly) current.BodyShadow = _saved.BodyShadow;
        if (current.Lod1Shadow == ShadowsOnly) current.Lod1Shadow = _saved.Lod1Shadow;
        if (current.Lod2Shadow == ShadowsOnly) current.Lod2Shadow = _saved.Lod2Shadow;
        return current;
    }
}
