namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// Pure decisions behind the console's model lamps: which state they show and in which colour.
/// </summary>
internal static class ShipTurretLampRules
{
    /// <summary>The lamp state for the console's current LEDs: fault, cooling, ready, or off.</summary>
    internal static ShipTurretLampState Resolve(bool unlocked, bool available, float cooldownRemaining)
    {
        // Fault wins over cooling, and cooling over ready; anything not ready is off.
        TurretConsoleLeds leds = TurretConsoleRules.ResolveLeds(unlocked, available, cooldownRemaining);
        if (leds.Fault) return ShipTurretLampState.Fault;
        if (leds.Cooldown) return ShipTurretLampState.Cooling;
        if (!leds.Ready) return ShipTurretLampState.Off;

        return ShipTurretLampState.Ready;
    }

    /// <summary>The one colour per state. Committed as plain values, not GPU colours, so this
    /// file stays out of UnityEngine.</summary>
    internal static void Colour(ShipTurretLampState state, out float r, out float g, out float b)
    {
        // Any state without a case, Off included, gives black.
        switch (state)
        {
            case ShipTurretLampState.Ready:
                r = 0.10f; g = 0.80f; b = 0.12f;
                break;

            case ShipTurretLampState.Cooling:
                r = 0.85f; g = 0.38f; b = 0.04f;
                break;

            case ShipTurretLampState.Fault:
                r = 0.90f; g = 0.06f; b = 0.03f;
                break;

            default:
                r = 0f; g = 0f; b = 0f;
                break;
        }
    }
}
