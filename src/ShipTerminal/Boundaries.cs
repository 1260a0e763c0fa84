/*
 * Declares the route results, the moon access facts and the terminal hook points.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TelviVia.ShipSystems.ShipTerminal;

internal struct MoonSourceAccess
{
    internal bool Unlocked;
    internal string LockedConstellationName;
}

internal enum RouteResult
{
    Success,
    AlreadyOrbiting,
    ShipBusy,
    CreditsBusy,
    ChallengeFile,
    RouteLocked,
    NoTerminal,
    NoRoute,
    NotEnoughFuel,
    TerminalDenied,
    RouteRejected,
    RequestSent
}

/// <summary>
/// Each flag is a separate bit, so values combine: LevelLoaderHidden | DawnHidden is 1 + 4 = 5.
/// None is 0, so HasFlag(None) is true for every value.
/// </summary>
[Flags]
internal enum RouteHiders
{
    None = 0,
    LevelLoaderHidden = 1 << 0,
    LevelLoaderRemoved = 1 << 1,
    DawnHidden = 1 << 2
}

internal enum TerminalHook
{
    BeginUsingTerminal,
    QuitTerminal,
    Update,
    OnSubmit,
    TextChanged,
    PressEsc
}
