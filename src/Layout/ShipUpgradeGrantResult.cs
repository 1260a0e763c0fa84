/*
 * Lists the public outcomes of a ship upgrade grant; Granted is 0 and so is the default.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.ShipSystems.Layout;

public enum ShipUpgradeGrantResult
{
    Granted,
    NotHost,
    Unavailable,
    WrongPhase,
    UnknownUpgrade,
    Disabled,
    Locked,
    RequiredModMissing,
    AlreadyOwned
}
