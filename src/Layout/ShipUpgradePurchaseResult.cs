/*
 * Lists the purchase outcomes. Success is 0, the default, and RequestSent is a separate outcome.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.ShipSystems.Layout;
internal enum ShipUpgradePurchaseResult
{
    Success,
    RequestSent,
    NotEnoughCredits,
    NotAvailable,
    NotInOrbit,
    ModNotInstalled,
    NoTerminal,
    NetworkUnavailable,
    UnknownError
}
