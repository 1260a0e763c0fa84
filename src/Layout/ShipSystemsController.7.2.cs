/*
 * Adds a private nested enum to the partial controller class, naming three stages of
 * turret-console work.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DigitalRuby.ThunderAndLightning;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using TelviVia.ShipSystems.ShipTerminal;
using TelviVia.ShipSystems.Backup;
using TelviVia.ShipSystems.Backup.Saves;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Sounds;
using TelviVia.ShipSystems.Turret;
using TelviVia.ShipSystems.Weather;
using Random = UnityEngine.Random;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// With no explicit values the members take 0, 1 and 2 in declaration order, so reordering
        /// them changes any number stored or compared for a stage.
        /// </summary>
        private enum TurretConsoleStage
        {
            FindAndPrepare,
            VanillaSpawnUnlockable,
            Configure
        }
    }
}
