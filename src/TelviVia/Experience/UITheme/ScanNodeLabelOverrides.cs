using System.Runtime.CompilerServices;
using ZENRIRIXCore.Modules;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Writers put the label they want for a scan node here instead of fighting over the node's own
/// text; a HUD theme that draws scan markers reads it. Such a reader announces itself in the
/// capability registry, and while one is there writers leave the stock markers alone.
/// </summary>
internal static class ScanNodeLabelOverrides
{
    internal const string ReaderCapabilityId = "zenririx.ui.scan_label_reader";

    // Weak keys: a destroyed node's override goes with it even if nobody clears it.
    private static readonly ConditionalWeakTable<ScanNodeProperties, Entry> Labels = new ConditionalWeakTable<ScanNodeProperties, Entry>();

    private sealed class Entry
    {
        internal ScanNodeLabel Label;
    }

    /// <summary>Another component draws the scan markers from this table.</summary>
    internal static bool HasReader => ModuleCapabilityRegistry.TryGet(ReaderCapabilityId, out object reader) && reader != null;

    internal static void Set(ScanNodeProperties node, ScanNodeLabel label)
    {
        if (ReferenceEquals(node, null)) return;
        Labels.GetValue(node, _ => new Entry()).Label = label;
    }

    internal static bool TryGet(ScanNodeProperties node, out ScanNodeLabel label)
    {
        if (!ReferenceEquals(node, null) && Labels.TryGetValue(node, out Entry entry))
        {
            label = entry.Label;
            return true;
        }
        label = default;
        return false;
    }

    /// <summary>Null is accepted, since owners clear whatever node they last had.</summary>
    internal static void Clear(ScanNodeProperties node)
    {
        if (!ReferenceEquals(node, null)) Labels.Remove(node);
    }
}
