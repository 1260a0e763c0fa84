/*
 * Declares why the terminal hands off, what the idle step does, and which backdrop typing uses.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.ShipTerminal;

internal enum TerminalHandoffReason
{
    None,
    ExternalApp,
    InputOwningNode,
    Disabled
}

internal enum TerminalIdleAction
{
    None,
    Draw,
    Release,
    ReleaseToStartPage
}

internal enum TerminalTypedBackdrop
{
    Menu,
    VanillaPage
}
