/*
 * Eases a camera blend weight toward 1 while focused and toward 0 afterward, telling the caller
 * each frame whether to blend or restore. Restore comes only from End, which clears Active, so
 * later unfocused steps return None.
 */
namespace TelviVia.ShipSystems.Turret;

// The eased camera blend into and out of the console.
internal sealed class TurretConsoleCameraBlend
{
    internal float Weight { get; private set; }
    internal bool Active { get; private set; }

    internal const float EndWeight = 0.001f;

    internal TurretConsoleCameraAction Step(bool focused, float dt)
    {
        if (focused)
        {
            Active = true;
            Weight = TurretConsoleRules.Ease(Weight, 1f, 20f, dt);
            return TurretConsoleCameraAction.Blend;
        }
        if (!Active) return TurretConsoleCameraAction.None;
        Weight = TurretConsoleRules.Ease(Weight, 0f, 20f, dt);
        // The weight may never reach exactly zero, so anything at or below EndWeight ends the
        // blend.
        return Weight > EndWeight ? TurretConsoleCameraAction.Blend : End();
    }

    // Ends the blend at once.
    internal TurretConsoleCameraAction End()
    {
        if (!Active) return TurretConsoleCameraAction.None;
        Active = false;
        Weight = 0f;
        return TurretConsoleCameraAction.Restore;
    }
}
