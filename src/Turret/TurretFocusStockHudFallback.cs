using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// HUD mods read <see cref="TurretFocusSignal"/> and hide their own overlays while the console
/// has focus. The stock HUD reads no such flag, so this fallback fades its canvas groups out for
/// as long as the flag is up and puts back the alpha each group had. Groups that hold a control
/// tip line stay visible: the console writes its own control tips there.
/// </summary>
internal static class TurretFocusStockHudFallback
{
    private static readonly List<CanvasGroup> HiddenGroups = new List<CanvasGroup>();
    private static readonly List<float> SavedAlpha = new List<float>();
    private static HUDManager _hiddenOn;
    private static bool _hidden;

    /// <summary>
    /// Runs every frame from the bootstrap. Only a change of the flag touches the HUD, so a group
    /// that something else fades while the console is focused is left to it.
    /// </summary>
    internal static void Tick()
    {
        // A HUD that went away with its scene took its groups along; nothing is left to restore.
        if (_hidden && _hiddenOn == null) Forget();

        bool focused = TurretFocusSignal.IsFocused;
        if (focused && !_hidden) Hide();
        else if (!focused && _hidden) Restore();
    }

    internal static void Shutdown()
    {
        if (_hidden) Restore();
    }

    private static void Hide()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        CanvasGroup[] groups = hud.GetComponentsInChildren<CanvasGroup>(true);
        for (int i = 0; i < groups.Length; i++)
        {
            CanvasGroup group = groups[i];
            if (group == null || HoldsControlTip(hud, group.transform)) continue;
            HiddenGroups.Add(group);
            SavedAlpha.Add(group.alpha);
            group.alpha = 0f;
        }
        _hiddenOn = hud;
        _hidden = true;
    }

    private static void Restore()
    {
        for (int i = 0; i < HiddenGroups.Count; i++)
        {
            CanvasGroup group = HiddenGroups[i];
            if (group != null) group.alpha = SavedAlpha[i];
        }
        Forget();
    }

    private static void Forget()
    {
        HiddenGroups.Clear();
        SavedAlpha.Clear();
        _hiddenOn = null;
        _hidden = false;
    }

    private static bool HoldsControlTip(HUDManager hud, Transform group)
    {
        var lines = hud.controlTipLines;
        if (lines == null) return false;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i] != null && lines[i].transform.IsChildOf(group)) return true;
        }
        return false;
    }
}
