using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines;

/// <summary>
/// The outline pass needs its mask and composite shaders, which ship in a separately loaded
/// asset bundle. The turret asks once and stays without outlines when they are missing.
/// </summary>
internal static class OutlineRuntimeAssets
{
    internal const string MaskShaderName = "Hidden/ShipSystems/OutlineMask";
    internal const string CompositeShaderName = "Hidden/ShipSystems/OutlineComposite";

    private static Shader _mask;
    private static Shader _composite;

    internal static bool HasShaders()
    {
        // A found shader is kept; a miss is looked up again, since the bundle may load later.
        if (_mask == null) _mask = Shader.Find(MaskShaderName);
        if (_composite == null) _composite = Shader.Find(CompositeShaderName);
        return _mask != null && _composite != null;
    }
}
