/*
 * Declares the submit outcomes and the state carried through one submit.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.ShipTerminal;

internal enum TerminalSubmitOutcome
{
    ExternalApp,
    InputOwningNode,
    RenderedPage,
    ShortResponse,
    VanillaPage,
    NoResult
}

internal struct TerminalSubmitState
{
    internal bool ResolveDue;
    internal bool ExternalClaim;
    /// <summary>
    /// PreviousNode is a reference, so a default state holds null here and false in both flags.
    /// </summary>
    internal TerminalNode PreviousNode;
    internal string StrippedText;
}
