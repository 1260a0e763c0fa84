/*
 * Exposes public static debug methods that forward their arguments unchanged to one debug member
 * each, on ShipTurret or, for the two console methods, TurretConsole. Each returns that member's
 * string where it has one.
 */
using TelviVia.ShipSystems.Turret;

namespace TelviVia.ShipSystems.Surveillance
{
    // Debug entry points for the ship turret.
    public static class ShipTurretDebugApi
    {
        /// <summary>
        /// Both StartPlacement overloads call DebugDescribeMounts, with or without a layout name,
        /// and their effect is whatever that method does.
        /// </summary>
        public static void StartPlacement() => ShipTurret.DebugDescribeMounts();

        public static void StartPlacement(string layoutName) => ShipTurret.DebugDescribeMounts(layoutName);

        /// <summary>
        /// ShowPreview and ClearPreview make the same call, with true and false.
        /// </summary>
        public static void ShowPreview() => ShipTurret.DebugSetPreview(true);

        public static void ClearPreview() => ShipTurret.DebugSetPreview(false);

        public static void PreviewGun(int side) => ShipTurret.DebugPreviewGun(side);

        public static string GetStatus() => ShipTurret.DebugGetStatus();

        public static string DescribeGuns() => ShipTurret.DebugDescribeGuns();

        public static string SolveAim(int side, float wx, float wy, float wz) => ShipTurret.DebugSolveAim(side, wx, wy, wz);

        public static string AimGun(int side, float yawDeg, float pitchDeg) => ShipTurret.DebugAimGun(side, yawDeg, pitchDeg);

        public static string SweepClearance(int side, float stepDeg) => ShipTurret.DebugSweepClearance(side, stepDeg);

        /// <summary>
        /// Side is passed on as a plain int, with no conversion to TurretSide here.
        /// </summary>
        public static string ConsoleSelect(int side) => TurretConsole.DebugConsoleSelect(side);

        public static string ConsoleAimAt(float wx, float wy, float wz) => TurretConsole.DebugConsoleAimAt(wx, wy, wz);

        public static void SetScanlines(bool on) => ShipTurret.DebugSetScanlines(on);

        public static void SetScanlineKeyword(string keyword, bool on) => ShipTurret.DebugSetScanlineKeyword(keyword, on);

        public static void SetScanlineFloat(string property, float value) => ShipTurret.DebugSetScanlineFloat(property, value);

        public static string DescribeScreen() => ShipTurret.DebugDescribeScreen();
    }
}
