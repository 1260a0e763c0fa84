using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering;

/// <summary>
/// Lends one material slot of a monitor renderer to an owner, who shows a texture there. Several
/// displays may paint the same screens (fuel readout, battery warning); the slot shows the
/// latest Apply, and a Release only frees it when the releasing owner still holds it, so one
/// display never blanks a screen another has taken over. The texture, scale and offset go on the
/// slot through the renderer's MaterialPropertyBlock, so the shared screen material is untouched.
/// </summary>
internal sealed class GeneralImprovementsMonitorPropertyBlock
{
    private struct SlotKey
    {
        internal MeshRenderer Renderer;
        internal int MaterialIndex;
    }

    private sealed class SlotKeyComparer : IEqualityComparer<SlotKey>
    {
        public bool Equals(SlotKey a, SlotKey b) =>
            ReferenceEquals(a.Renderer, b.Renderer) && a.MaterialIndex == b.MaterialIndex;

        public int GetHashCode(SlotKey key) =>
            (key.Renderer is null ? 0 : key.Renderer.GetHashCode()) * 31 + key.MaterialIndex;
    }

    // The owner token of the lease that applied last to each slot.
    private static readonly Dictionary<SlotKey, int> Holders = new Dictionary<SlotKey, int>(new SlotKeyComparer());
    private static int _lastOwnerToken;
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

    private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

    private readonly int _ownerToken;
    private bool _released;

    internal GeneralImprovementsMonitorPropertyBlock(MeshRenderer renderer, int materialIndex, int ownerToken)
    {
        Renderer = renderer;
        MaterialIndex = materialIndex;
        _ownerToken = ownerToken;
    }

    /// <summary>A token per display, so its leases can be told from every other display's.</summary>
    internal static int NextOwnerToken()
    {
        return ++_lastOwnerToken;
    }

    internal MeshRenderer Renderer { get; }

    internal int MaterialIndex { get; }

    /// <summary>
    /// The lease is unreleased, the renderer still exists and the slot index is inside its
    /// materials. Being overwritten by another owner does not end it: its owner re-applies on
    /// its own cadence to take the screen back.
    /// </summary>
    internal bool IsAlive
    {
        get
        {
            if (_released || Renderer == null) return false;
            Material[] materials = Renderer.sharedMaterials;
            return materials != null && MaterialIndex >= 0 && MaterialIndex < materials.Length;
        }
    }

    internal void Apply(Texture texture, Vector2 scale, Vector2 offset)
    {
        if (Renderer == null) return;
        _released = false;
        Renderer.GetPropertyBlock(_block, MaterialIndex);
        if (texture != null) _block.SetTexture(MainTexId, texture);
        _block.SetVector(MainTexStId, new Vector4(scale.x, scale.y, offset.x, offset.y));
        Renderer.SetPropertyBlock(_block, MaterialIndex);
        Holders[Key] = _ownerToken;
    }

    internal void Release()
    {
        _released = true;
        // Only the current holder frees the slot; a newer owner's texture stays.
        if (Holders.TryGetValue(Key, out int holder) && holder == _ownerToken)
        {
            Holders.Remove(Key);
            // Clearing the block brings back what the screen material showed before.
            if (Renderer != null) Renderer.SetPropertyBlock(null, MaterialIndex);
        }
    }

    private SlotKey Key => new SlotKey { Renderer = Renderer, MaterialIndex = MaterialIndex };
}
