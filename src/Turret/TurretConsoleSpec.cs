/*
 * Constants for the turret console furniture: its unlockable and registration keys, bundle and
 * prefab address, child-object names and paths, and local offsets for the operator anchor, wall
 * snap, interaction box and screen. The button paths are built from the grip paths, so renaming a
 * grip also moves its button. There is no logic here.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Turret
{
    internal static class TurretConsoleSpec
    {
        internal const string UnlockableName = "Turret Console";

        internal const string PrefabName = "MITEZOShipSystems_TurretConsoleFurniture";

        internal const string DawnNamespace = "mitezo_ship_systems";

        internal const string DawnUnlockableKey = "turret_console";

        internal const string LogLabel = "turret console";

        internal const string BundleFileName = "zenririx-turret-console.bundle";

        internal const string PrefabAddress = "assets/zenririx/shipsystems/turretconsole/zenririx_turretconsole.prefab";

        internal const int PlaceableLayer = 26;

        internal const string VisualChild = "Visual";

        internal const string PlaceableHandleChild = "TurretConsole_PlaceableHandle";

        internal const string PlacementMeshProxyChild = "TurretConsole_PlacementMeshProxy";

        internal const string InteractTriggerChild = "TurretConsole_InteractTrigger";

        internal const string OperatorStandChild = "OperatorStand";

        internal const string FallbackHousingChild = "TurretConsole_FallbackHousing";

        internal const string ScreenPath = "Screen";

        internal const string GripLeftPath = "Grip_L";

        internal const string GripRightPath = "Grip_R";

        internal const string FireButtonPath = GripRightPath + "/FireButton";

        internal const string AuxButtonPath = GripLeftPath + "/AuxButton";

        internal const string LedReadyPath = "Led_Ready";

        internal const string LedCooldownPath = "Led_Cooldown";

        internal const string LedFaultPath = "Led_Fault";

        internal const string OperatorAnchorPath = "OperatorAnchor";

        internal const string WallSnapPath = "WallSnap";

        internal const float OperatorAnchorYawDeg = 180f;

        /// <summary>
        /// The anchor sits 0.8625 m along local z and is turned 180° by OperatorAnchorYawDeg.
        /// </summary>
        internal static readonly Vector3 OperatorAnchorLocal = new Vector3(0f, 0f, 0.8625f);

        internal static readonly Vector3 WallSnapLocal = new Vector3(0f, -0.075f, 0f);

        internal const float ScreenCentreHeight = 2.42f;

        internal const float StandProbeMetres = 4f;

        internal const string TurretConsoleTriggerAnimation = "SA_Typing";

        internal const string TurretConsoleStopAnimation = "SA_stopAnimation";

        /// <summary>
        /// The centre z is half the size's z (0.29125 × 2 = 0.5825), so the interaction box runs
        /// from z 0 to 0.5825. Its y of −0.075 matches WallSnapLocal.
        /// </summary>
        internal static readonly Vector3 InteractCentre = new Vector3(0f, -0.075f, 0.29125f);

        internal static readonly Vector3 InteractSize = new Vector3(0.73f, 0.73f, 0.5825f);

        /// <summary>
        /// A path relative to a parent object in the scene hierarchy, used with the vanilla yaw,
        /// scale and position constants below it.
        /// </summary>
        internal const string MonitorWallPath = "ShipModels2b/MonitorWall";

        internal const float VanillaMonitorWallYawDeg = 9.192f;

        internal const float VanillaMonitorWallScale = 1.1554868f;

        internal static readonly Vector3 VanillaMonitorWallPosition = new Vector3(9.6725f, 4.4832f, -6.25f);
    }
}
