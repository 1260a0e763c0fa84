using System;
using BepInEx.Configuration;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// The gun turret's host-owned knobs, bound into the shared mod config: the cannon
/// cooldown and the console reach.
/// </summary>
internal static class ShipTurretConfig
{
    private const string Section = "Turret";

    /// <summary>
    /// Defaults apply until Bind runs, when the entries are still null.
    /// </summary>
    private const float DefaultShotCooldownSeconds = 7f;
    private const float MinShotCooldownSeconds = 1f;
    private const float MaxShotCooldownSeconds = 30f;

    private const float DefaultConsoleReachMetres = 1.5f;
    private const float MinConsoleReachMetres = 0.5f;
    private const float MaxConsoleReachMetres = 4f;

    private static ConfigEntry<float> _shotCooldownSeconds;
    private static ConfigEntry<float> _consoleReachMetres;

    /// <summary>Seconds between cannon shots - host setting, clamped 1-30 at the read
    /// so a hand-edited file cannot go out of range.</summary>
    internal static float ShotCooldownSeconds
        => _shotCooldownSeconds != null
            ? Clamp(_shotCooldownSeconds.Value, MinShotCooldownSeconds, MaxShotCooldownSeconds)
            : DefaultShotCooldownSeconds;

    /// <summary>How close (metres) the operator must stand to a turret console -
    /// host setting, clamped 0.5-4.
    /// </summary>
    internal static float ConsoleReachMetres
        => _consoleReachMetres != null
            ? Clamp(_consoleReachMetres.Value, MinConsoleReachMetres, MaxConsoleReachMetres)
            : DefaultConsoleReachMetres;

    /// <summary>Bind the host knobs from the shared mod config.</summary>
    internal static void Bind(ConfigFile config)
    {
        // The acceptable range bounds the config UI; the getters clamp again because a hand-edited
        // file is not held to it.
        _shotCooldownSeconds = config.Bind(Section, "Shot Cooldown Seconds",
            DefaultShotCooldownSeconds,
            new ConfigDescription("Host setting: seconds each turret gun waits between its shots. Clients use the host's value.",
                new AcceptableValueRange<float>(MinShotCooldownSeconds, MaxShotCooldownSeconds)));

        _consoleReachMetres = config.Bind(Section, "Console Reach Metres",
            DefaultConsoleReachMetres,
            new ConfigDescription(
                "Host setting: how close, in metres, the operator must stand to a turret console to take it over and fire. Clients use the host's value.",
                new AcceptableValueRange<float>(MinConsoleReachMetres, MaxConsoleReachMetres)));
    }

    /// <summary>
    /// Min then Max, so a value over the range falls to max and one under rises to min. NaN falls
    /// to min, because Math.Min and Math.Max return NaN when one argument is NaN.
    /// </summary>
    private static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
}
