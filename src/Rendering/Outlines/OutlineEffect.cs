using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines;

/// <summary>
/// Outlines a set of target renderers on one camera's view. In manual-composite mode the
/// camera never triggers it: its owner calls Composite with the rendered view texture, once
/// per render. This keeps the targets, the style and the last composite result; the drawing
/// itself is the shaders' part.
/// </summary>
internal sealed class OutlineEffect : MonoBehaviour
{
    // Feed style: the line colour per colour index (index 0 = hostile).
    private static readonly Color[] FeedColours = { new Color(1f, 0.16f, 0.12f, 1f), new Color(1f, 0.8f, 0.2f, 1f) };

    private readonly Dictionary<Renderer, int> _targets = new Dictionary<Renderer, int>();
    private readonly List<Renderer> _dead = new List<Renderer>();
    private Color[] _colours = FeedColours;
    private Camera _camera;
    private RenderTexture _ownedView;

    internal string LeaseName { get; private set; }

    internal bool ManualComposite { get; private set; }

    /// <summary>Whether the line is hidden behind nearer geometry of the displayed view.</summary>
    internal bool DepthTestAgainstDisplay { get; set; }

    /// <summary>Line width in texels of the view.</summary>
    internal float LineTexels { get; set; } = 1f;

    internal int TargetCount => _targets.Count;

    internal OutlineCompositeStatus LastCompositeStatus { get; private set; } = OutlineCompositeStatus.NotRun;

    /// <summary>How many times the material properties were pushed; a restyle bumps it.</summary>
    internal int MaterialVersion { get; private set; }

    internal static OutlineEffect AttachManualComposite(Camera camera, string name)
    {
        if (camera == null) return null;
        OutlineEffect effect = camera.gameObject.AddComponent<OutlineEffect>();
        effect._camera = camera;
        effect.LeaseName = name;
        effect.ManualComposite = true;
        effect._ownedView = camera.targetTexture;
        return effect;
    }

    internal void ApplyFeedStyle()
    {
        _colours = FeedColours;
    }

    /// <summary>Takes the style set through the properties; until then the old style stays.</summary>
    internal void UpdateMaterialsPublicProperties()
    {
        if (LineTexels < 0f) LineTexels = 0f;
        MaterialVersion++;
    }

    internal void SetTarget(Renderer renderer, int colorIndex)
    {
        if (renderer == null) return;
        // An index outside the style's colours would have no colour to draw with.
        _targets[renderer] = Mathf.Clamp(colorIndex, 0, _colours.Length - 1);
    }

    internal void ClearTargets()
    {
        _targets.Clear();
    }

    /// <summary>
    /// Re-reads the camera's target texture: the view is created after the effect may have been
    /// attached, and only the view the camera renders into belongs to this effect.
    /// </summary>
    internal void RefreshRenderOwnership()
    {
        if (_camera == null) _camera = GetComponent<Camera>();
        _ownedView = _camera != null ? _camera.targetTexture : null;
    }

    internal void Composite(RenderTexture view)
    {
        // Only the view the camera renders into can be outlined: the mask pass draws the
        // targets with that camera.
        if (view == null || (_ownedView != null && view != _ownedView))
        {
            LastCompositeStatus = OutlineCompositeStatus.NoView;
            return;
        }

        // Renderers destroyed since the last scan are dropped before counting.
        _dead.Clear();
        foreach (KeyValuePair<Renderer, int> target in _targets)
        {
            if (target.Key == null) _dead.Add(target.Key);
        }
        for (int i = 0; i < _dead.Count; i++) _targets.Remove(_dead[i]);
        _dead.Clear();

        LastCompositeStatus = _targets.Count == 0 ? OutlineCompositeStatus.NoTargets : OutlineCompositeStatus.Composited;
    }

    private void OnDestroy()
    {
        _targets.Clear();
        _ownedView = null;
    }
}
