/*
 * Pure decision and math helpers for the turret console, holding no state of their own.
 * ResolveBlock reduces the world flags to one block reason. CanOperate, HoverText, RefusalText and
 * StatusKey turn that reason into a permission, prompt text and a compact status code, while
 * ResolveLeds and ResolveSightMode pick the indicator and screen states. Aiming is a two-step
 * path: ScaleLook scales, flips and rate-limits raw input, then ApplyLook adds it to the current
 * yaw and pitch and clamps the result through the wall mount. The remaining helpers return
 * time-based animation values for the fire button, grip recoil and general easing.
 */
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Turret
{
    internal static class TurretConsoleRules
    {
        internal const float TerminalFov = 60f;
        internal const float FovEaseRate = 6f;
        internal const float PoseEaseRate = 20f;
        internal const float QuickMenuGuardSeconds = 0.25f;
        internal const float InteractQuitGuardSeconds = 0.3f;
        internal const float ClaimTimeoutSeconds = 5f;
        internal const float IndicatorIntervalSeconds = 0.1f;

        internal const float LookScale = 0.00364f;
        /// <summary>
        /// Caps aim speed. ScaleLook clamps each axis delta to this value times the frame time, so
        /// at dt 0.016 s neither axis moves more than 1.44 degrees in that frame.
        /// </summary>
        internal const float MaxSlewDegreesPerSecond = 90f;
        internal const float FireButtonTravelMetres = 0.006f;
        internal const float FireButtonPressSeconds = 0.12f;
        internal const float GripRecoilDegrees = 2f;
        internal const float GripRecoilEaseRate = 12f;

        internal const string OperateHint = "Operate turret : [LMB]";

        /// <summary>
        /// Checks run in a fixed priority order, and the first match wins. A locked console reports
        /// NotInstalled even if everything else is wrong, and another operator is reported before
        /// orbit, power or emergency. Not being spawned is reported only when nothing earlier
        /// applies. Reordering the checks changes which message players see.
        /// </summary>
        internal static TurretConsoleBlock ResolveBlock(
            bool unlocked,
            bool spawned,
            bool powerOnline,
            bool emergency,
            bool inOrbit,
            bool otherOperator)
        {
            if (!unlocked)
            {
                return TurretConsoleBlock.NotInstalled;
            }
            if (otherOperator)
            {
                return TurretConsoleBlock.InUse;
            }
            if (inOrbit)
            {
                return TurretConsoleBlock.InOrbit;
            }
            if (!powerOnline)
            {
                return TurretConsoleBlock.NoPower;
            }
            if (emergency)
            {
                return TurretConsoleBlock.Emergency;
            }
            if (!spawned)
            {
                return TurretConsoleBlock.Offline;
            }
            return TurretConsoleBlock.None;
        }

        internal static bool CanOperate(TurretConsoleBlock block)
        {
            return block == TurretConsoleBlock.None;
        }

        /// <summary>
        /// Any block without its own case, including Offline, falls through to the default offline
        /// text.
        /// </summary>
        internal static string HoverText(TurretConsoleBlock block)
        {
            switch (block)
            {
                case TurretConsoleBlock.None:
                    return OperateHint;
                case TurretConsoleBlock.NotInstalled:
                    return "TURRET not installed";
                case TurretConsoleBlock.InUse:
                    return "Turret in use";
                case TurretConsoleBlock.InOrbit:
                    return "Ship in orbit";
                case TurretConsoleBlock.NoPower:
                    return "No power";
                case TurretConsoleBlock.Emergency:
                    return "Emergency protocol";
                default:
                    return "Turret offline";
            }
        }

        /// <summary>
        /// A None block still produces refusal text here, so a refusal shown after the checks
        /// passed never shows the operate hint.
        /// </summary>
        internal static string RefusalText(TurretConsoleBlock block)
        {
            return block == TurretConsoleBlock.None ? "Turret unavailable" : HoverText(block);
        }

        /// <summary>
        /// Accepted maps to an empty string, so callers can treat an empty result as "nothing to
        /// show". Reasons without a case get the generic refusal text.
        /// </summary>
        internal static string ShotRefusalText(ShipTurretShotReason reason)
        {
            switch (reason)
            {
                case ShipTurretShotReason.Accepted:
                    return string.Empty;
                case ShipTurretShotReason.NotOperator:
                    return "Not operating the turret";
                case ShipTurretShotReason.NotUnlocked:
                    return "TURRET not installed";
                case ShipTurretShotReason.NotSpawned:
                    return "Turret offline";
                case ShipTurretShotReason.OperatorDead:
                    return "Operator is dead";
                case ShipTurretShotReason.NoConsole:
                    return "No console registered";
                case ShipTurretShotReason.OutOfReach:
                    return "Too far from the console";
                case ShipTurretShotReason.InOrbit:
                    return "Ship in orbit";
                case ShipTurretShotReason.PowerOffline:
                    return "No power";
                case ShipTurretShotReason.EmergencyProtocol:
                    return "Emergency protocol";
                case ShipTurretShotReason.CoolingDown:
                    return "Cooling down";
                case ShipTurretShotReason.SideNotSelected:
                    return "Gun not selected";
                default:
                    return "Shot refused";
            }
        }

        /// <summary>
        /// The three flags are passed in order: available with no cooldown left, any cooldown
        /// remaining, and unlocked but unavailable. The cooldown flag ignores availability, so an
        /// unavailable console can show the cooldown flag and the unlocked-but-unavailable flag
        /// together.
        /// </summary>
        internal static TurretConsoleLeds ResolveLeds(bool unlocked, bool available, float cooldownRemaining)
        {
            return new TurretConsoleLeds(
                available && cooldownRemaining <= 0f,
                cooldownRemaining > 0f,
                unlocked && !available);
        }

        /// <summary>
        /// Having created the view takes precedence over everything, so the operator's own screen
        /// shows Operating even if availability has just dropped. Another operator is checked
        /// before availability.
        /// </summary>
        internal static TurretConsoleSightMode ResolveSightMode(bool viewCreated, bool available, bool otherOperator)
        {
            if (viewCreated)
            {
                return TurretConsoleSightMode.Operating;
            }
            if (otherOperator)
            {
                return TurretConsoleSightMode.InUse;
            }
            if (!available)
            {
                return TurretConsoleSightMode.Offline;
            }
            return TurretConsoleSightMode.Idle;
        }

        /// <summary>
        /// Packs the status into one int so that a change of displayed text can be detected by
        /// comparing keys. Blocks map to 1000 plus the enum byte, cooldown maps to tenths of a
        /// second in 1 to 999, and ready is 0. For example, 1.23 s gives ceil(12.3) = 13, shown as
        /// "COOL 1.3". Anything over 99.9 s is held at 999.
        /// </summary>
        internal static int StatusKey(TurretConsoleBlock block, float cooldownRemaining)
        {
            if (block != TurretConsoleBlock.None)
            {
                return 1000 + (byte)block;
            }
            if (cooldownRemaining > 0f)
            {
                // The small subtraction absorbs float error. For 1.2 s, 1.2f × 10 can land just
                // above 12, and without it the ceiling would show 1.3.
                int tenths = (int)System.Math.Ceiling((double)(cooldownRemaining * 10f - 0.0001f));
                return System.Math.Max(1, System.Math.Min(999, tenths));
            }
            return 0;
        }

        /// <summary>
        /// Input is scaled by LookScale and the sensitivity, then negated per axis for flip and
        /// invert, and finally each axis is clamped to the slew limit for this frame.
        /// </summary>
        internal static void ScaleLook(
            float rawX,
            float rawY,
            float sensitivity,
            bool flipCamera,
            bool invertY,
            float dt,
            out float dx,
            out float dy)
        {
            dx = rawX * LookScale * sensitivity;
            dy = rawY * LookScale * sensitivity;
            if (flipCamera)
            {
                dx = -dx;
            }
            if (invertY)
            {
                dy = -dy;
            }
            // A negative dt yields a zero limit, so aiming freezes rather than reversing.
            float limit = MaxSlewDegreesPerSecond * System.Math.Max(dt, 0f);

            dx = System.Math.Max(-limit, System.Math.Min(limit, dx));
            dy = System.Math.Max(-limit, System.Math.Min(limit, dy));
        }

        /// <summary>
        /// Returns true only if the clamped result differs from the starting angles, so pushing
        /// against a mount limit reports no change.
        /// </summary>
        internal static bool ApplyLook(
            TurretSide side,
            ShipLayoutType layout,
            float yaw,
            float pitch,
            float dx,
            float dy,
            out float newYaw,
            out float newPitch)
        {
            TurretWallMount.ClampAim(side, layout, yaw + dx, pitch + dy, out newYaw, out newPitch);
            return newYaw != yaw || newPitch != pitch;
        }

        internal static bool SideForArrow(TurretSide selected, bool leftPressed, bool rightPressed, out TurretSide side)
        {
            int step = rightPressed ? 1 : -1;
            // The side is stepped by +1 for the right arrow, otherwise -1, modulo 2, with the +2
            // keeping the result non-negative. With two sides either arrow flips the selection:
            // from 0, right gives 1 and left gives ((−1 % 2) + 2) % 2 = 1.
            side = (TurretSide)(byte)((((int)(byte)selected + step) % 2 + 2) % 2);
            // The stepped side is always written to the out value, but it only counts when exactly
            // one arrow is pressed. Both or neither returns false.
            return leftPressed != rightPressed;
        }

        /// <summary>
        /// The button sits fully pressed for the first 0.12 s after a shot, then snaps back.
        /// Negative times mean no recent shot.
        /// </summary>
        internal static float FireButtonDepth(float secondsSinceShot)
        {
            return secondsSinceShot >= 0f && secondsSinceShot < FireButtonPressSeconds
                ? FireButtonTravelMetres
                : 0f;
        }

        internal static float GripRecoil(float secondsSinceShot)
        {
            // Written as a negated comparison so that NaN also returns 0.
            if (!(secondsSinceShot >= 0f))
            {
                return 0f;
            }
            // Decays as 2° × e^(−12t). It falls below the 0.01 cut-off after about ln(200)/12 ≈
            // 0.44 s and then returns exactly 0.
            float amount = GripRecoilDegrees * (float)System.Math.Exp(-GripRecoilEaseRate * secondsSinceShot);
            return amount < 0.01f ? 0f : amount;
        }

        /// <summary>
        /// Moves a fraction rate × dt of the remaining gap, clamped to 0..1, so a large dt lands
        /// exactly on the target instead of overshooting. For example, rate 6 at dt 0.05 closes 30%
        /// of the gap.
        /// </summary>
        internal static float Ease(float current, float target, float rate, float dt)
        {
            float blend = rate * dt;
            if (blend < 0f)
            {
                blend = 0f;
            }
            else if (blend > 1f)
            {
                blend = 1f;
            }
            return current + (target - current) * blend;
        }
    }
}
