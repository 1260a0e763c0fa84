/*
 * Declares the console screen's source and shader choices, its camera actions, and the material
 * and renderer contracts that screen setup writes through.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Turret;

internal enum TurretConsoleScreenSource : byte { Card, View }
internal enum TurretConsoleScreenShader : byte { Unlit, LitClone }

internal interface ITurretConsoleScreenMaterial
{
    bool HasProperty(string property);
    /// <summary>
    /// Colours are set as three channels with no alpha. Properties, keywords and pass light modes
    /// are named by strings.
    /// </summary>
    void SetColor(string property, float r, float g, float b);
    void SetFloat(string property, float value);
    void SetKeyword(string keyword, bool enabled);
    void SetTextureMap(string property);
    void SetShaderPassEnabled(string lightMode, bool enabled);
    void Validate();
}

internal interface ITurretConsoleScreenRenderer
{
    void SetShadows(bool cast, bool receive);
    void SetPerObjectMotion(bool perObject);
    void SetProbes(bool light, bool reflection);
}

internal enum TurretConsoleCameraAction : byte { None, Blend, Restore }
