using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines;

/// <summary>
/// Bound to one enemy at a time; Collect lists the renderers of that enemy the camera would
/// draw. One selector is reused for every enemy, so its buffer is allocated once.
/// </summary>
internal sealed class OutlineRendererSelector
{
    private readonly List<Renderer> _buffer = new List<Renderer>();
    private GameObject _root;

    /// <summary>Binds the enemy to collect from; null unbinds, so no enemy stays referenced.</summary>
    internal void Bind(GameObject enemyOrNull)
    {
        _root = enemyOrNull;
    }

    /// <summary>
    /// Replaces the contents of <paramref name="into"/> with the bound enemy's enabled renderers
    /// on layers the camera draws. Inactive parts are skipped unless asked for.
    /// </summary>
    internal void Collect(Camera camera, bool includeInactive, List<Renderer> into)
    {
        into.Clear();
        if (_root == null || camera == null) return;

        _buffer.Clear();
        _buffer.AddRange(_root.GetComponentsInChildren<Renderer>(includeInactive));
        int mask = camera.cullingMask;
        for (int i = 0; i < _buffer.Count; i++)
        {
            Renderer renderer = _buffer[i];
            if (renderer == null || !renderer.enabled) continue;
            if (!includeInactive && !renderer.gameObject.activeInHierarchy) continue;
            int layer = renderer.gameObject.layer;
            if (layer < 0 || layer > 31 || (mask & (1 << layer)) == 0) continue;
            into.Add(renderer);
        }
        _buffer.Clear();
    }
}
