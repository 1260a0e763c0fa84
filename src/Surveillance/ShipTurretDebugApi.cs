/*
 * Exposes turret and scanline debug operations as a public static surface. Each member forwards
 * straight to a ShipTurret or TurretConsole debug method with its arguments unchanged and returns
 * that method's result. It holds no state of its own, so call order and side effects are those of
 * the target methods.
 */
using TelviVia.ShipSystems.Turret;

namespace TelviVia.ShipSystems.Surveillance
{
    public static class ShipTurretDebugApi
    {
        /// <summary>
        /// Both StartPlacement overloads call DebugDescribeMounts, one with the given layout name
        /// and one without.
        /// </summary>
        public static void StartPlacement()                       => ShipTurret.DebugDescribeMounts();
        public static void StartPlacement(string layoutName)      => ShipTurret.DebugDescribeMounts(layoutName);
        /// <summary>
        /// ShowPreview and ClearPreview differ only in passing true or false to DebugSetPreview.
        /// </summary>
        public static void ShowPreview()                          => ShipTurret.DebugSetPreview(true);
        public static void ClearPreview()                         => ShipTurret.DebugSetPreview(false);
        public static void PreviewGun(int side)                   => ShipTurret.DebugPreviewGun(side);
        public static string GetStatus()                          => ShipTurret.DebugGetStatus();
        public static string DescribeGuns()                       => ShipTurret.DebugDescribeGuns();
        public static string SolveAim(int side, float wx, float wy, float wz) => ShipTurret.DebugSolveAim(side, wx, wy, wz);
        public static string AimGun(int side, float yawDeg, float pitchDeg)   => ShipTurret.DebugAimGun(side, yawDeg, pitchDeg);
        public static string SweepClearance(int side, float stepDeg)          => ShipTurret.DebugSweepClearance(side, stepDeg);
        /// <summary>
        /// The two console members go to TurretConsole rather than ShipTurret.
        /// </summary>
        public static string ConsoleSelect(int side)              => TurretConsole.DebugConsoleSelect(side);
        public static string ConsoleAimAt(float wx, float wy, float wz) => TurretConsole.DebugConsoleAimAt(wx, wy, wz);

        public static void SetScanlines(bool on)                      => ShipTurret.DebugSetScanlines(on);
        public static void SetScanlineKeyword(string keyword, bool on) => ShipTurret.DebugSetScanlineKeyword(keyword, on);
        public static void SetScanlineFloat(string property, float value) => ShipTurret.DebugSetScanlineFloat(property, value);
        public static string DescribeScreen()                         => ShipTurret.DebugDescribeScreen();
    }
}
