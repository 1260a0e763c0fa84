using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;

namespace TelviVia.Core.Compat;

/// <summary>
/// Some mods make enemies ignore chosen players. Such a mod is found among the loaded plugins by
/// a guid containing "mobignore" and asked through a public static bool method taking the player
/// whose name contains "Ignore". Without one, nobody is ignored.
/// </summary>
internal static class MobIgnoreBridge
{
    private static bool _resolved;
    private static Func<PlayerControllerB, bool> _isIgnored;

    internal static bool IsIgnored(PlayerControllerB player)
    {
        if (player == null) return false;
        Resolve();
        if (_isIgnored == null) return false;
        try
        {
            return _isIgnored(player);
        }
        catch (Exception)
        {
            // A broken bridge counts as "not ignored" for the rest of the session.
            _isIgnored = null;
            return false;
        }
    }

    private static void Resolve()
    {
        if (_resolved) return;
        _resolved = true;
        try
        {
            if (Chainloader.PluginInfos == null) return;
            foreach (var pair in Chainloader.PluginInfos)
            {
                if (pair.Key == null || pair.Key.IndexOf("mobignore", StringComparison.OrdinalIgnoreCase) < 0) continue;
                PluginInfo info = pair.Value;
                if (info?.Instance == null) continue;
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (method.ReturnType == typeof(bool) && parameters.Length == 1
                            && parameters[0].ParameterType == typeof(PlayerControllerB)
                            && method.Name.IndexOf("Ignore", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _isIgnored = (Func<PlayerControllerB, bool>)Delegate.CreateDelegate(typeof(Func<PlayerControllerB, bool>), method);
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            _isIgnored = null;
        }
    }
}
