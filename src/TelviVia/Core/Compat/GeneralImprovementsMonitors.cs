using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace TelviVia.Core.Compat;

/// <summary>
/// GeneralImprovements can replace the ship's monitor wall with its own screens ("better
/// monitors"). It is read by reflection through its public monitors API, so the mod runs
/// without it; without it every answer is "not active" and every list is empty.
/// </summary>
internal static class GeneralImprovementsMonitors
{
    internal const string GeneralImprovementsGuid = "ShaosilGaming.GeneralImprovements";
    private const string MonitorsApiTypeName = "GeneralImprovements.API.MonitorsAPI, GeneralImprovements";
    private const string PluginTypeName = "GeneralImprovements.Plugin, GeneralImprovements";
    // GetMonitorAtIndex ends the list with null; this bounds the walk if it never does.
    private const int MaxMonitors = 64;

    private static bool _resolved;
    private static bool _active;
    private static MethodInfo _getMonitorAtIndex;
    private static MemberInfo _meshRenderer;
    private static MemberInfo _materialIndex;
    private static MemberInfo _assignment;
    private static readonly HashSet<string> StandDownsLogged = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// GeneralImprovements is loaded, its monitors API resolved, and its better-monitors
    /// setting is on (an unreadable setting counts as on once the API is there).
    /// </summary>
    internal static bool BetterMonitorsActive
    {
        get
        {
            Resolve();
            return _active;
        }
    }

    /// <summary>Every screen GeneralImprovements manages: its renderer and screen material slot.</summary>
    internal static IEnumerable<(MeshRenderer, int)> EnumerateAllSurfaces()
    {
        var surfaces = new List<(MeshRenderer, int)>();
        Walk((renderer, materialIndex, unassigned) => surfaces.Add((renderer, materialIndex)));
        return surfaces;
    }

    /// <summary>
    /// The screens a wall-wide announcement covers. With <paramref name="assignableOnly"/> only
    /// screens GeneralImprovements leaves unassigned, which an overlay may take without hiding a
    /// monitor the player set up.
    /// </summary>
    internal static List<(MeshRenderer, int)> EnumerateAnnouncementSurfaces(bool assignableOnly)
    {
        var surfaces = new List<(MeshRenderer, int)>();
        Walk((renderer, materialIndex, unassigned) =>
        {
            if (!assignableOnly || unassigned) surfaces.Add((renderer, materialIndex));
        });
        return surfaces;
    }

    /// <summary>The screen object names ("Screen1", ...), for telling the user what exists.</summary>
    internal static IEnumerable<string> EnumerateScreenNames()
    {
        var names = new List<string>();
        Walk((renderer, materialIndex, unassigned) => names.Add(renderer.gameObject.name));
        return names;
    }

    /// <summary>
    /// Says once per feature that it leaves the monitors to GeneralImprovements; callers may
    /// ask on every tick while standing down.
    /// </summary>
    internal static void LogStandDown(ManualLogSource log, string feature, string reason)
    {
        if (log == null || !StandDownsLogged.Add(feature ?? string.Empty)) return;
        log.LogInfo($"[Compat.GeneralImprovements] {feature} stands down: {reason}.");
    }

    private static void Walk(Action<MeshRenderer, int, bool> visit)
    {
        if (!BetterMonitorsActive) return;
        try
        {
            for (int index = 0; index < MaxMonitors; index++)
            {
                object info = _getMonitorAtIndex.Invoke(null, new object[] { index });
                if (info == null) break;
                if (!(Read(_meshRenderer, info) is MeshRenderer renderer) || renderer == null) continue;
                int materialIndex = Read(_materialIndex, info) is int slot && slot >= 0 ? slot : 0;
                object assignment = Read(_assignment, info);
                // An enum value of 0 ("None") or no assignment member means the screen is free.
                bool unassigned = assignment == null || (assignment is Enum && Convert.ToInt32(assignment) == 0);
                visit(renderer, materialIndex, unassigned);
            }
        }
        catch (Exception)
        {
            // A host that changed under us yields what was gathered so far.
        }
    }

    private static void Resolve()
    {
        if (_resolved) return;
        // Set first, so a failed lookup is not retried on every frame.
        _resolved = true;
        try
        {
            if (Chainloader.PluginInfos == null || !Chainloader.PluginInfos.ContainsKey(GeneralImprovementsGuid)) return;
            Type api = Type.GetType(MonitorsApiTypeName, throwOnError: false);
            _getMonitorAtIndex = api?.GetMethod("GetMonitorAtIndex", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int) }, null);
            if (_getMonitorAtIndex == null) return;
            Type infoType = _getMonitorAtIndex.ReturnType;
            _meshRenderer = Member(infoType, "MeshRenderer");
            _materialIndex = Member(infoType, "ScreenMaterialIndex");
            _assignment = Member(infoType, "Assignment");
            if (_meshRenderer == null) return;

            Type plugin = Type.GetType(PluginTypeName, throwOnError: false);
            MemberInfo setting = plugin?.GetProperty("UseBetterMonitors", BindingFlags.Public | BindingFlags.Static) as MemberInfo
                ?? plugin?.GetField("UseBetterMonitors", BindingFlags.Public | BindingFlags.Static);
            _active = ReadSetting(setting) ?? true;
        }
        catch (Exception)
        {
            _active = false;
        }
    }

    // A bool, or a ConfigEntry<bool> read through its Value; null when it cannot be read.
    private static bool? ReadSetting(MemberInfo member)
    {
        object holder = member is PropertyInfo property ? property.GetValue(null)
            : member is FieldInfo field ? field.GetValue(null) : null;
        if (holder is bool flag) return flag;
        if (holder?.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance)?.GetValue(holder) is bool bound) return bound;
        return null;
    }

    private static MemberInfo Member(Type type, string name) =>
        type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance) as MemberInfo
        ?? type.GetField(name, BindingFlags.Public | BindingFlags.Instance);

    private static object Read(MemberInfo member, object instance) =>
        member is PropertyInfo property ? property.GetValue(instance)
        : member is FieldInfo field ? field.GetValue(instance) : null;
}
