/*
 * Finds screens on the GeneralImprovements monitor wall by mesh name and writes text to them
 * through reflection, so nothing links to that mod at compile time. Resolve caches the monitors
 * API accessor, the monitor-info members and QueueRender once. TryResolveSlot scans the monitors
 * by index to build a Slot, and TrySetText uses that Slot to push text after installing the tank
 * sprites. ResolveStyle combines the quota monitor's font and sprites, the host colors that
 * ProbeColors looks up once, and the wall's own background image. Each probe sets its flag before
 * doing any work, so a failed probe is not retried, and reflective reads that throw give false or
 * defaults.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using DunGen;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.ShipSystems.Fuel;

// Optional bridge into GeneralImprovements through its public monitors API, read by reflection
// so the mod runs without it.
internal static class FuelMonitorHost
{
    internal const string GeneralImprovementsGuid = "ShaosilGaming.GeneralImprovements";
    private const string MonitorsApiTypeName = "GeneralImprovements.API.MonitorsAPI, GeneralImprovements";
    private const string GiPluginTypeName = "GeneralImprovements.Plugin, GeneralImprovements";
    /// <summary>
    /// Set at the start of Resolve, so resolution is tried once; if the host type is missing, every
    /// member below stays null for the rest of the run.
    /// </summary>
    private static bool _resolved;
    private static MethodInfo _getMonitorAtIndex;
    private static MethodInfo _queueRender;
    private static MemberInfo _meshRendererMember;
    private static MemberInfo _textCanvasMember;
    private static MemberInfo _assignmentMember;
    private static MemberInfo _screenMaterialIndexMember;
    /// <summary>
    /// With _foreignWallPresent, caches the answer of ForeignMonitorWallPresent after its first
    /// read.
    /// </summary>
    private static bool _foreignWallProbed;
    private static bool _foreignWallPresent;
    private static bool _colorsProbed;
    private static MemberInfo _textColorMember;
    private static MemberInfo _backgroundColorMember;
    private static MemberInfo _moreTextColorsMember;
    private static MemberInfo _centerAlignMember;

    // True when a loaded monitor-enhancing mod provides the monitor wall. Probed once.
    internal static bool ForeignMonitorWallPresent
    {
        get
        {
            if (_foreignWallProbed)
            {
                return _foreignWallPresent;
            }

            // The flag is set before probing, so the first answer is kept even when it came from a
            // null plugin table or an exception, which leaves it false.
            _foreignWallProbed = true;
            try
            {
                if (Chainloader.PluginInfos == null)
                {
                    return _foreignWallPresent = false;
                }

                if (Chainloader.PluginInfos.ContainsKey(GeneralImprovementsGuid))
                {
                    return _foreignWallPresent = true;
                }

                // Any plugin whose guid names a better-monitor mod also counts as a wall source.
                foreach (string guid in Chainloader.PluginInfos.Keys)
                {
                    // Case-insensitive substring match, so a guid containing "BetterMonitors"
                    // counts.
                    if (guid != null && guid.IndexOf("bettermonitor", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return _foreignWallPresent = true;
                    }
                }
            }
            catch
            {
                // Probing never blocks; assume absent.
            }

            return _foreignWallPresent;
        }
    }

    internal static bool TryResolveSlot(string screenName, out Slot slot)
    {
        slot = default;
        // A name that is empty after normalizing ends the lookup before any reflection is done.
        string normalized = NormalizeScreenName(screenName);
        if (normalized.Length == 0)
        {
            return false;
        }

        Resolve();
        // Without the index accessor or the renderer member no monitor can be matched by name.
        if (_getMonitorAtIndex == null || _meshRendererMember == null)
        {
            return false;
        }

        // A plain number ("5") resolves as the mesh name Screen5 for the exact lookup.
        try
        {
            // Scans at most 64 indexes and stops at the first null info; the first monitor whose
            // mesh object name matches, ignoring case, wins.
            for (int index = 0; index < 64; index++)
            {
                object info = _getMonitorAtIndex.Invoke(null, new object[] { index });
                if (info == null)
                {
                    break;
                }

                MeshRenderer renderer = ReadMember(_meshRendererMember, info) as MeshRenderer;
                if (renderer == null
                    || !string.Equals(renderer.gameObject.name, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                TextMeshProUGUI text = ReadMember(_textCanvasMember, info) as TextMeshProUGUI;
                object assignment = ReadMember(_assignmentMember, info);
                // A monitor counts as unassigned when it has no assignment or its enum assignment
                // has underlying value zero.
                bool unassigned = assignment == null
                                  || (assignment is Enum && Convert.ToInt32(assignment) == 0);
                int materialIndex = 0;
                // A missing member, a value that is not an int, or a negative value all leave
                // material index 0.
                if (ReadMember(_screenMaterialIndexMember, info) is int materialSlot && materialSlot >= 0)
                {
                    materialIndex = materialSlot;
                }

                Material[] shared = renderer.sharedMaterials;
                // A matching screen with no shared materials ends the search with false; later
                // monitors are not tried.
                if (shared == null || shared.Length == 0)
                {
                    return false;
                }

                // Out-of-range indexes fall back to the first material, e.g. index 2 on a renderer
                // with 2 materials becomes 0.
                if (materialIndex >= shared.Length)
                {
                    materialIndex = 0;
                }

                slot = new Slot(info, renderer, materialIndex, text, unassigned);
                return true;
            }
        }
        catch
        {
            // After an exception the slot is reset, so the final check returns false.
            slot = default;
        }

        // Reached when the scan ends without a match or after an exception; in both cases Renderer
        // is null and the result is false.
        return slot.Renderer != null;
    }

    private static string NormalizeScreenName(string screenName)
    {
        if (string.IsNullOrWhiteSpace(screenName))
        {
            return string.Empty;
        }

        // Spaces and underscores are removed anywhere, e.g. "Screen 3" becomes "Screen3" and " 1_2
        // " becomes "12".
        string trimmed = screenName.Trim().Replace(" ", string.Empty).Replace("_", string.Empty);
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // Only all-digit input gets the prefix, e.g. "12" becomes "Screen12"; any other character
        // returns the string unchanged.
        for (int index = 0; index < trimmed.Length; index++)
        {
            if (trimmed[index] < '0' || trimmed[index] > '9')
            {
                return trimmed; // already a caller-supplied mesh name ("Screen3", "Screen30")
            }
        }

        return "Screen" + trimmed;
    }

    internal static bool TrySetText(in Slot slot, string text)
    {
        // Runs before the null checks, so the sprites are attached even when rendering is then
        // refused; it does nothing on a null text or an unbuilt asset.
        FuelMonitorTankSprite.Install(slot.Text);
        Resolve();
        if (_queueRender == null || slot.MonitorInfo == null || slot.Text == null)
        {
            return false;
        }

        try
        {
            if (string.IsNullOrEmpty(text))
            {
                // Clearing empties the text and queues an empty render.
                slot.Text.text = string.Empty;
                // The local text is cleared as well, so the equality check below will not skip the
                // next non-empty write.
                _queueRender.Invoke(slot.MonitorInfo, new object[] { string.Empty });
                return true;
            }

            // Already showing this text.
            if (string.Equals(slot.Text.text, text, StringComparison.Ordinal))
            {
                // Compares against the text component's current contents, so a matching string
                // skips the QueueRender call.
                return true;
            }

            object result = _queueRender.Invoke(slot.MonitorInfo, new object[] { text });
            // A bool false from QueueRender is the only failing result; null or any other value
            // counts as queued.
            return result is not bool queued || queued;
        }
        catch
        {
            return false;
        }
    }

    // Font and sprites from the vanilla quota monitor, colors and alignment from the host's
    // settings when readable; otherwise the vanilla look.
    internal static Style ResolveStyle(MeshRenderer nearScreen)
    {
        // Precedence, lowest first: vanilla fallbacks, then host config values, then the wall's
        // background image for the background color.
        TMP_FontAsset font = null;
        TMP_SpriteAsset sprites = null;

        // Vanilla monitor colors unless the host overrides them.
        Color textColor = FallbackTextColor;
        Color backgroundColor = FallbackBackgroundColor;
        bool centered = true;

        try
        {
            // Font and sprites come from the profit quota monitor text; without a round instance
            // both stay null.
            TextMeshProUGUI quotaMonitorText = StartOfRound.Instance != null
                ? StartOfRound.Instance.profitQuotaMonitorText
                : null;
            if (quotaMonitorText != null)
            {
                font = quotaMonitorText.font;
                sprites = quotaMonitorText.spriteAsset;
            }
        }
        catch
        {
            // An exception leaves font null; sprites keeps whatever was already read.
            font = null;
        }

        ProbeColors();
        if (TryReadStaticColor(_textColorMember, out Color hostText))
        {
            textColor = hostText;
        }

        if (TryReadStaticColor(_backgroundColorMember, out Color hostBackground))
        {
            backgroundColor = hostBackground;
        }

        if (TryReadStaticBool(_centerAlignMember, out bool hostCentered))
        {
            centered = hostCentered;
        }

        // The wall's own background image, when findable, wins over the host setting.
        Image wallBackground = FindMonitorGroupBackground(nearScreen);
        if (wallBackground != null)
        {
            // The image color is used as-is, alpha included, unlike host config colors, which are
            // made opaque.
            backgroundColor = wallBackground.color;
        }

        return new Style(font, sprites, textColor, backgroundColor, centered);
    }

    // The host's "more monitor text colors" option. Absent host or unreadable setting means on.
    internal static bool UseMoreMonitorTextColors
    {
        get
        {
            ProbeColors();
            // A host value that cannot be read gives true; only a readable false turns the option
            // off.
            return !TryReadStaticBool(_moreTextColorsMember, out bool on) || on;
        }
    }

    // ConfigEntry<bool> or bool; unreadable answers false.
    private static bool TryReadStaticBool(MemberInfo member, out bool value)
    {
        value = false;
        if (member == null)
        {
            return false;
        }

        try
        {
            object holder = ReadStaticMember(member);
            if (holder is bool flag)
            {
                value = flag;
                return true;
            }

            if (holder == null)
            {
                return false;
            }

            // Handles a config wrapper by reading its public instance Value property; a Value that
            // is not a bool falls through to false.
            PropertyInfo valueProperty = holder.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
            if (valueProperty?.GetValue(holder) is bool bound)
            {
                value = bound;
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    // Walks up from the screen to the nearest "MonitorGroup*" object and returns its
    // "Canvas/Background" Image.
    private static Image FindMonitorGroupBackground(MeshRenderer nearScreen)
    {
        if (nearScreen == null)
        {
            return null;
        }

        try
        {
            // Starts at the renderer's own transform; the first ancestor named with the ordinal,
            // case-sensitive prefix "MonitorGroup" decides, even when it has no background child.
            for (Transform current = nearScreen.transform; current != null; current = current.parent)
            {
                if (current.name != null && current.name.StartsWith("MonitorGroup", StringComparison.Ordinal))
                {
                    Transform background = current.Find("Canvas/Background");
                    return background != null ? background.GetComponent<Image>() : null;
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static void Resolve()
    {
        if (_resolved)
        {
            return;
        }

        _resolved = true;

        try
        {
            // Assembly-qualified name, so this resolves only when the GeneralImprovements assembly
            // is loaded; otherwise it is null and nothing is cached.
            Type api = Type.GetType(MonitorsApiTypeName, throwOnError: false);
            if (api == null)
            {
                return;
            }

            // Needs the exact public static signature taking one int; any other overload leaves it
            // null.
            _getMonitorAtIndex = api.GetMethod(
                "GetMonitorAtIndex",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(int) },
                null);
            if (_getMonitorAtIndex == null)
            {
                return;
            }

            // Members are looked up on the declared return type of GetMonitorAtIndex, by property
            // first and then by field.
            Type infoType = _getMonitorAtIndex.ReturnType;
            _meshRendererMember = FindMember(infoType, "MeshRenderer");
            _textCanvasMember = FindMember(infoType, "TextCanvas");
            _assignmentMember = FindMember(infoType, "Assignment");
            _screenMaterialIndexMember = FindMember(infoType, "ScreenMaterialIndex");
            // Needs a public instance QueueRender(string); TrySetText refuses to write when it is
            // missing.
            _queueRender = infoType.GetMethod(
                "QueueRender",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(string) },
                null);
        }
        catch
        {
            // Any exception clears all cached members, so callers never work with a partial set.
            _getMonitorAtIndex = null;
            _queueRender = null;
            _meshRendererMember = null;
            _textCanvasMember = null;
            _assignmentMember = null;
            _screenMaterialIndexMember = null;
        }
    }

    // Absent host or a missing accessor leaves those settings probed-and-null forever; the
    // per-read try/catch covers a host whose config object was unloaded meanwhile.
    private static void ProbeColors()
    {
        if (_colorsProbed)
        {
            return;
        }

        _colorsProbed = true;
        try
        {
            // Same one-shot pattern as Resolve; if the plugin type is absent, all four setting
            // members stay null.
            Type plugin = Type.GetType(GiPluginTypeName, throwOnError: false);
            if (plugin == null)
            {
                return;
            }

            // Each setting may be a property or a field; a name that is not found gives null, and
            // reads of it report unset.
            _textColorMember = FindStaticMember(plugin, "MonitorTextColorVal");
            _backgroundColorMember = FindStaticMember(plugin, "MonitorBackgroundColorVal");
            _moreTextColorsMember = FindStaticMember(plugin, "UseMoreMonitorTextColors");
            _centerAlignMember = FindStaticMember(plugin, "CenterAlignMonitorText");
        }
        catch
        {
            _textColorMember = null;
            _backgroundColorMember = null;
            _moreTextColorsMember = null;
            _centerAlignMember = null;
        }
    }

    // Reads a bare Color static. Zero alpha counts as unset; a read color is made opaque.
    private static bool TryReadStaticColor(MemberInfo member, out Color color)
    {
        color = default;
        if (member == null)
        {
            return false;
        }

        try
        {
            object holder = ReadStaticMember(member);
            Color value;
            // Only a bare Color is accepted; a wrapped value, such as a config entry, is treated
            // as unset.
            if (holder is Color bare)
            {
                value = bare;
            }
            else
            {
                return false;
            }

            // Zero alpha means unset. Otherwise alpha is forced to 1, e.g. (0.2, 0.4, 0.6, 0.5) is
            // returned as (0.2, 0.4, 0.6, 1).
            if (value.a <= 0f)
            {
                return false;
            }

            color = new Color(value.r, value.g, value.b, 1f);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static MemberInfo FindMember(Type type, string name)
    {
        if (type == null)
        {
            return null;
        }

        // A public instance property is preferred over a field of the same name.
        MemberInfo member = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public) as MemberInfo;
        return member ?? type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
    }

    private static MemberInfo FindStaticMember(Type type, string name)
    {
        if (type == null)
        {
            return null;
        }

        // Static counterpart of FindMember, again preferring a property over a field.
        MemberInfo member = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static) as MemberInfo;
        return member ?? type.GetField(name, BindingFlags.Public | BindingFlags.Static);
    }

    /// <summary>
    /// Any MemberInfo that is neither a property nor a field, including null, reads as null.
    /// </summary>
    private static object ReadMember(MemberInfo member, object instance) =>
        member is PropertyInfo property
            ? property.GetValue(instance)
            : member is FieldInfo field
                ? field.GetValue(instance)
                : null;

    private static object ReadStaticMember(MemberInfo member) =>
        member is PropertyInfo property
            ? property.GetValue(null)
            : member is FieldInfo field
                ? field.GetValue(null)
                : null;

    /// <summary>
    /// Scales 0–255 components to Unity's 0–1 range with full alpha, e.g. 255 becomes 1.
    /// </summary>
    private static Color HexColor(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1f);

    // Vanilla monitor text and background colors.
    private static readonly Color FallbackTextColor = HexColor(0, 255, 44);
    private static readonly Color FallbackBackgroundColor = HexColor(22, 9, 89);

    /// <summary>
    /// Snapshot of one matched monitor: the host's info object, its renderer, the chosen material
    /// index, its text canvas and whether it was unassigned at lookup time.
    /// </summary>
    internal readonly struct Slot
    {
        internal Slot(
            object monitorInfo,
            MeshRenderer renderer,
            int materialIndex,
            TextMeshProUGUI text,
            bool unassigned)
        {
            MonitorInfo = monitorInfo;
            Renderer = renderer;
            MaterialIndex = materialIndex;
            Text = text;
            Unassigned = unassigned;
        }

        internal object MonitorInfo { get; }

        internal MeshRenderer Renderer { get; }

        internal int MaterialIndex { get; }

        internal TextMeshProUGUI Text { get; }

        internal bool Unassigned { get; }

        /// <summary>
        /// Text may only be placed when the monitor has both an info object and a text canvas and
        /// was unassigned when looked up.
        /// </summary>
        internal bool CanHostText => MonitorInfo != null && Text != null && Unassigned;
    }

    // Font, sprites, colors and alignment for text drawn on a host screen.
    internal readonly struct Style
    {
        internal Style(TMP_FontAsset font, TMP_SpriteAsset sprites, Color text, Color background, bool centered)
        {
            Font = font;
            Sprites = sprites;
            TextColor = text;
            BackgroundColor = background;
            Centered = centered;
        }

        internal TMP_FontAsset Font { get; }

        internal TMP_SpriteAsset Sprites { get; }

        internal Color TextColor { get; }

        internal Color BackgroundColor { get; }

        internal bool Centered { get; }
    }
}
