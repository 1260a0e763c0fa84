using TelviVia.ShipSystems.Upgrades.PaintJobs;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// The paint look a turret material takes: its base colour and the minimums of its metallic
/// and smoothness remaps.
/// </summary>
internal readonly struct ShipTurretPaintLook
{
    /// <summary>The hull steel a level without a tint uses: 0x7C7D7E.</summary>
    internal static readonly ShipTurretPaintLook Steel = new(
        new ShipPaintScheme.Rgb(124, 125, 126),
        0.628f,
        0.194f);
    /// <summary>
    /// The plain colour the material is given; Steel is 124, 125, 126.
    /// </summary>
    internal readonly ShipPaintScheme.Rgb BaseColor;

    /// <summary>
    /// Minimum of the metallic remap.
    /// </summary>
    internal readonly float MetallicRemapMin;

    /// <summary>Minimum of the smoothness remap.</summary>
    internal readonly float SmoothnessRemapMin;

    /// <summary>The remap minimums a painted look uses.</summary>
    internal const float AuthoredMetallicRemapMin = 0f;
    /// <summary>
    /// A tint uses zero remap minimums, unlike Steel's 0.628 and 0.194.
    /// </summary>
    internal const float AuthoredSmoothnessRemapMin = 0f;

    internal ShipTurretPaintLook(
        ShipPaintScheme.Rgb baseColor, float metallicRemapMin, float smoothnessRemapMin)
    {
        BaseColor = baseColor;
        MetallicRemapMin = metallicRemapMin;
        SmoothnessRemapMin = smoothnessRemapMin;
    }

    /// <summary>
    /// The authored remap minimums always go with a tint, so only the colour differs between
    /// levels.
    /// </summary>
    internal static ShipTurretPaintLook Painted(ShipPaintScheme.Rgb tint) => new ShipTurretPaintLook(
        tint,
        AuthoredMetallicRemapMin,
        AuthoredSmoothnessRemapMin);

    /// <summary>The look a level gives this turret: painted with the level's tint when it has
    /// one, <see cref="Steel"/> otherwise.</summary>
    internal static ShipTurretPaintLook ForLevel(int level)
        => ShipPaintScheme.TryGetTint(level, out ShipPaintScheme.Rgb tint)
            ? Painted(tint)
            : Steel;
}

/// <summary>
/// Per-renderer bookkeeping for the turret's paintable materials: it records each renderer's
/// authored materials, swaps paintable ones for owned clones wearing a level's look, and
/// restores the authored materials on release.
/// </summary>
/// <remarks>
/// PAINTABLE MATERIALS ARE CLONED BEFORE THEY ARE WRITTEN: the shared material is a project
/// asset, and writing a look through it would repaint every user of it for the rest of the
/// session.
/// </remarks>
internal sealed class ShipTurretPaintSlots<TMaterial> where TMaterial : class
{
    private readonly System.Func<TMaterial, string> _nameOf;
    private readonly System.Func<TMaterial, TMaterial> _clone;
    private readonly System.Action<TMaterial, ShipTurretPaintLook> _setLook;
    private readonly System.Action<TMaterial> _destroy;
    private readonly System.Collections.Generic.List<Entry> _entries = new();
    private readonly System.Collections.Generic.Dictionary<TMaterial, TMaterial> _clones = new();

    internal ShipTurretPaintSlots(
        System.Func<TMaterial, string> nameOf,
        System.Func<TMaterial, TMaterial> clone,
        System.Action<TMaterial, ShipTurretPaintLook> setLook,
        System.Action<TMaterial> destroy)
    {
        _nameOf = nameOf;
        _clone = clone;
        _setLook = setLook;
        _destroy = destroy;
    }

    /// <summary>Clones this instance owns.</summary>
    internal int CloneCount => _clones.Count;

    /// <summary>Renderers wearing a paintable material.</summary>
    internal int RendererCount => _entries.Count;

    /// <summary>
    /// Record <paramref name="authored"/> as a renderer's authored materials, written back
    /// through <paramref name="write"/>. Returns false, and records nothing, when either is null
    /// or the renderer wears no paintable material.
    /// </summary>
    internal bool Register(TMaterial[] authored, System.Action<TMaterial[]> write)
    {
        if (authored == null || write == null)
            return false;

        // Flags are fixed here at register time; a slot is paintable only if its authored
        // material's name matches.
        bool[] isPaint = new bool[authored.Length];
        bool any = false;
        for (int i = 0; i < authored.Length; i++)
        {
            TMaterial material = authored[i];
            if (material is not null && ShipTurretRigContract.IsPaintMaterialName(_nameOf(material)))
            {
                isPaint[i] = true;
                any = true;
            }
        }

        if (!any)
            return false;

        // Both arrays are copies, so a later change to the caller's array does not reach the
        // stored authored set.
        _entries.Add(new Entry
        {
            Authored = (TMaterial[])authored.Clone(),
            Current = (TMaterial[])authored.Clone(),
            IsPaint = isPaint,
            Write = write,
        });
        return true;
    }

    /// <summary>
    /// Put one level's look on every paintable surface: every owned clone takes the look first,
    /// then each renderer whose materials changed is written once.
    /// </summary>
    internal void Apply(int level)
    {
        // Clones that already exist are repainted in place; a level change swaps no material, so
        // renderers are only written when a slot first moves to its clone.
        ShipTurretPaintLook look = ShipTurretPaintLook.ForLevel(level);
        foreach (TMaterial clone in _clones.Values)
            _setLook(clone, look);

        for (int r = 0; r < _entries.Count; r++)
        {
            Entry entry = _entries[r];
            TMaterial[] next = entry.Current;
            bool changed = false;
            for (int i = 0; i < next.Length; i++)
            {
                TMaterial source = entry.Authored[i];
                if (entry.IsPaint[i] && source is not null)
                    source = CloneFor(source, look);

                // Reference equality is used, so a renderer whose slots already hold these
                // materials is not written again.
                if (!ReferenceEquals(source, next[i]))
                {
                    // Writes into Current itself, so the array handed to Write is the stored one,
                    // reused on later calls.
                    next[i] = source;
                    changed = true;
                }
            }

            if (changed)
                entry.Write(next);
        }
    }

    /// <summary>Restore every renderer's authored materials, then destroy the clones this
    /// instance owns.</summary>
    internal void Release()
    {
        // Each renderer is given a fresh copy, so the stored authored array is not shared with the
        // renderer.
        for (int r = 0; r < _entries.Count; r++)
            _entries[r].Write((TMaterial[])_entries[r].Authored.Clone());

        // Clones are destroyed only after every renderer is back on its authored materials, so no
        // renderer still points at a destroyed clone.
        foreach (TMaterial clone in _clones.Values)
            _destroy(clone);

        _clones.Clear();
        _entries.Clear();
    }

    private TMaterial CloneFor(TMaterial authored, ShipTurretPaintLook look)
    {
        // One clone per authored material, shared by every renderer that wears it.
        if (_clones.TryGetValue(authored, out TMaterial clone))
            return clone;

        // Stored under the authored material, so restoring and destroying can find it later.
        clone = _clone(authored);
        _setLook(clone, look); // the clone starts out wearing the current look
        _clones[authored] = clone;
        return clone;
    }

    private sealed class Entry
    {
        internal TMaterial[] Authored;
        internal TMaterial[] Current;
        internal bool[] IsPaint;
        internal System.Action<TMaterial[]> Write;
    }
}
