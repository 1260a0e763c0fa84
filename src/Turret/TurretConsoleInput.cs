/*
 * Two input helpers for the turret console. One is a Harmony prefix that cancels the local
 * player's OpenMenu_performed callback while TurretConsole.SuppressesQuickMenu() is true. The
 * other is a cache that turns the Interact action's binding into the key shown in the operate
 * prompt. The label is re-read from the game's PlayerInput at most once per second of unscaled
 * time, and it is turned into readable text only when the chosen binding path changes. The hint
 * string is rebuilt only when that label or the controller flag differs from the last build.
 */
namespace TelviVia.ShipSystems.Turret;

using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

// the quick menu key is swallowed while the console says it should be
[HarmonyPatch]
internal static class TurretConsoleInputPatches
{
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "OpenMenu_performed")]
    private static bool OpenMenuPerformedPrefix(PlayerControllerB __instance)
    {
        // the local player only: other players' callbacks run unchanged
        GameNetworkManager network = GameNetworkManager.Instance;
        if (network == null || __instance != network.localPlayerController)
        {
            return true;
        }
        // Returning false makes Harmony skip the original method, so the menu callback does not
        // run.
        return !TurretConsole.SuppressesQuickMenu();
    }
}

// the Interact action's current binding as a printable label, so the operate prompt
// follows the player's rebinding
internal static class TurretConsoleInteractKey
{
    private const string InteractActionName = "Interact";
    private const string KeyboardDevicePrefix = "<Keyboard>";
    private const float RefreshIntervalSeconds = 1f;

    /// <summary>
    /// A null label means no readable binding was found, and it is handed to
    /// TurretConsoleFocusPolicy.OperateHint as it is.
    /// </summary>
    private static string _label;
    private static float _nextRefreshAt;
    private static string _lastPath;
    private static bool _pathSeen;
    private static string _hintLabel;
    private static bool _hintController;
    private static bool _hintBuilt;
    private static string _hint = "Operate turret : [LMB]";

    // the operate prompt, rebuilt only when the label or the input device changes
    internal static string OperateHint(bool usingController)
    {
        string label = Label();
        if (_hintBuilt && _hintController == usingController && string.Equals(_hintLabel, label))
        {
            return _hint;
        }

        _hint = TurretConsoleFocusPolicy.OperateHint(label, usingController);
        _hintLabel = label;
        _hintController = usingController;
        _hintBuilt = true;
        return _hint;
    }

    // the label is resolved at most once a second
    private static string Label()
    {
        float now = Time.unscaledTime;
        // Unscaled time keeps the throttle running while the time scale is zero; because
        // _nextRefreshAt starts at 0, the first call resolves at once.
        if (now < _nextRefreshAt)
        {
            return _label;
        }

        _nextRefreshAt = now + RefreshIntervalSeconds;
        _label = ResolveLabel();
        return _label;
    }

    private static string ResolveLabel()
    {
        try
        {
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            PlayerInput input = settings != null ? settings.playerInput : null;
            InputActionAsset actions = input != null ? input.actions : null;
            InputAction action = actions != null ? actions.FindAction(InteractActionName) : null;
            string path = action != null ? ResolveBindingPath(action) : null;
            // An unchanged path reuses the cached label. _pathSeen separates the first call, when
            // _lastPath is also null, from a real repeat of a null path.
            if (_pathSeen && string.Equals(path, _lastPath, StringComparison.Ordinal))
            {
                return _label;
            }

            _pathSeen = true;
            _lastPath = path;
            // A missing binding yields null, but _lastPath still records it, so the same empty
            // result next time returns early.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // OmitDevice leaves the device name out, so only the control's readable name remains.
            string labelled = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            return string.IsNullOrWhiteSpace(labelled) ? null : labelled.Trim();
        }
        catch
        {
            // Any exception clears _pathSeen and gives a null label for the next second, so the
            // following refresh re-reads the binding instead of matching a stale path.
            _pathSeen = false;
            return null;
        }
    }

    // a keyboard binding is preferred; otherwise the first plain binding path
    private static string ResolveBindingPath(InputAction action)
    {
        string fallback = null;
        for (int index = 0; index < action.bindings.Count; index++)
        {
            InputBinding binding = action.bindings[index];
            // Composite bindings and their parts are skipped, because only a single-path binding
            // gives one label.
            if (binding.isComposite || binding.isPartOfComposite)
            {
                continue;
            }

            string path = binding.effectivePath;
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }
            // The first keyboard path returns at once, compared case-insensitively. For example,
            // bindings [gamepad, keyboard] give the keyboard path, while a gamepad-only action
            // gives the gamepad path through fallback.
            if (path.StartsWith(KeyboardDevicePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            if (fallback == null)
            {
                fallback = path;
            }
        }

        return fallback;
    }
}
