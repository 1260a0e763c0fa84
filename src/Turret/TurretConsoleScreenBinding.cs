/*
 * Material and renderer setup for the console screen, applied through small material and renderer
 * interfaces. ChooseShader picks the unlit shader when it was found and a lit clone otherwise.
 * ApplySurface then runs the shared recipe, the material's own Validate and the draw-path
 * settings, in that order. The recipe zeroes emission and sets a white tint. For the unlit shader
 * it also writes opaque, double-sided surface values and keyword states. Properties the material
 * lacks are skipped throughout. BindTextureMaps calls SetTextureMap for each known texture slot
 * the material has and reports which ones as bits.
 */
namespace TelviVia.ShipSystems.Turret
{
    internal static class TurretConsoleScreenBinding
    {
        internal const string UnlitShaderName = "HDRP/Unlit";

        internal const string EmissionKeyword = "_EMISSION";

        internal const string EmissiveColorMapKeyword = "_EMISSIVE_COLOR_MAP";

        internal const string BaseColorMapProperty = "_BaseColorMap";

        internal const string EmissiveColorMapProperty = "_EmissiveColorMap";

        internal const string EmissiveColorProperty = "_EmissiveColor";

        internal const string UnlitColorMapProperty = "_UnlitColorMap";

        internal const string BaseMapProperty = "_BaseMap";

        internal const string MainTexProperty = "_MainTex";

        /// <summary>
        /// Written to every RGB channel of each emissive colour property the material has, which
        /// turns emission off.
        /// </summary>
        internal const float EmissiveLevel = 0f;

        internal const float DisplayTint = 1f;

        internal const string LitTintProperty = "_BaseColor";

        internal const string DepthPrepassLightMode = "DepthForwardOnly";

        internal const string MotionVectorsLightMode = "MotionVectors";

        internal const string OpaqueZTestProperty = "_ZTestDepthEqualForOpaque";

        /// <summary>
        /// 4 is less-or-equal in the engine's depth-comparison enum.
        /// </summary>
        internal const float ZTestLessEqual = 4f;

        internal const string FogOnTransparentKeyword = "_ENABLE_FOG_ON_TRANSPARENT";

        /// <summary>
        /// The array order defines the bit positions in the mask returned by BindTextureMaps, so
        /// reordering it changes what callers decode.
        /// </summary>
        internal static readonly string[] TextureProperties =
            { UnlitColorMapProperty, BaseColorMapProperty, BaseMapProperty, MainTexProperty };

        internal static readonly string[] UnlitTintProperties = { "_UnlitColor", "_BaseColor", "_Color" };

        internal static readonly string[] EmissiveColorProperties = { "_EmissiveColor", "_EmissiveColorLDR" };

        /// <summary>
        /// Name and value pairs written only when the property exists. The values select the opaque
        /// surface type, depth writes on and double-sided rendering with culling off.
        /// </summary>
        internal static readonly (string Name, float Value)[] UnlitSurfaceFloats =
        {
            ("_SurfaceType", 0f),
            ("_BlendMode", 0f),
            ("_ZWrite", 1f),
            ("_TransparentZWrite", 0f),
            ("_AlphaCutoffEnable", 0f),
            ("_DoubleSidedEnable", 1f),
            ("_CullMode", 0f),
        };

        internal static readonly string[] UnlitDisabledKeywords =
            { "_SURFACE_TYPE_TRANSPARENT", "_BLENDMODE_ALPHA", EmissionKeyword, EmissiveColorMapKeyword };

        internal static readonly string[] UnlitEnabledKeywords = { "_DOUBLESIDED_ON" };

        internal static readonly string[] LitDisabledKeywords = { EmissionKeyword, EmissiveColorMapKeyword };

        internal static TurretConsoleScreenShader ChooseShader(bool unlitFound)
        {
            return unlitFound ? TurretConsoleScreenShader.Unlit : TurretConsoleScreenShader.LitClone;
        }

        internal static TurretConsoleScreenSource ResolveScreenSource(bool hasView, bool viewCreated)
        {
            return hasView && viewCreated ? TurretConsoleScreenSource.View : TurretConsoleScreenSource.Card;
        }

        /// <summary>
        /// Emission is cleared for both shader kinds. The unlit branch returns early, so lit-only
        /// tinting and keywords never touch an unlit material.
        /// </summary>
        internal static void ApplyRecipe<M>(M material, TurretConsoleScreenShader shader) where M : ITurretConsoleScreenMaterial
        {
            for (int i = 0; i < EmissiveColorProperties.Length; i++)
            {
                if (material.HasProperty(EmissiveColorProperties[i]))
                {
                    material.SetColor(EmissiveColorProperties[i], EmissiveLevel, EmissiveLevel, EmissiveLevel);
                }
            }

            if (shader == TurretConsoleScreenShader.Unlit)
            {
                for (int i = 0; i < UnlitTintProperties.Length; i++)
                {
                    if (material.HasProperty(UnlitTintProperties[i]))
                    {
                        material.SetColor(UnlitTintProperties[i], DisplayTint, DisplayTint, DisplayTint);
                    }
                }
                for (int i = 0; i < UnlitSurfaceFloats.Length; i++)
                {
                    if (material.HasProperty(UnlitSurfaceFloats[i].Name))
                    {
                        material.SetFloat(UnlitSurfaceFloats[i].Name, UnlitSurfaceFloats[i].Value);
                    }
                }
                for (int i = 0; i < UnlitDisabledKeywords.Length; i++)
                {
                    material.SetKeyword(UnlitDisabledKeywords[i], false);
                }
                for (int i = 0; i < UnlitEnabledKeywords.Length; i++)
                {
                    material.SetKeyword(UnlitEnabledKeywords[i], true);
                }
                return;
            }

            if (material.HasProperty(LitTintProperty))
            {
                material.SetColor(LitTintProperty, DisplayTint, DisplayTint, DisplayTint);
            }
            for (int i = 0; i < LitDisabledKeywords.Length; i++)
            {
                material.SetKeyword(LitDisabledKeywords[i], false);
            }
        }

        /// <summary>
        /// The draw-path step runs after Validate, so its pass and depth-test settings are the last
        /// values written to the material.
        /// </summary>
        internal static void ApplySurface<M>(M material, TurretConsoleScreenShader shader) where M : ITurretConsoleScreenMaterial
        {
            ApplyRecipe(material, shader);
            material.Validate();
            ApplyDrawPath(material);
        }

        /// <summary>
        /// Turns off the depth prepass and motion-vector passes. When the shader exposes the opaque
        /// depth-test property, that test is set to less-or-equal instead of depending on depth
        /// written by the disabled prepass.
        /// </summary>
        internal static void ApplyDrawPath<M>(M material) where M : ITurretConsoleScreenMaterial
        {
            material.SetShaderPassEnabled(DepthPrepassLightMode, false);
            material.SetShaderPassEnabled(MotionVectorsLightMode, false);
            if (material.HasProperty(OpaqueZTestProperty))
            {
                material.SetFloat(OpaqueZTestProperty, ZTestLessEqual);
            }
        }

        /// <summary>
        /// Turns off shadow, per-object motion and probe flags on the screen renderer. It is kept
        /// separate from the material calls.
        /// </summary>
        internal static void ApplyRendererRecipe<R>(R renderer) where R : ITurretConsoleScreenRenderer
        {
            renderer.SetShadows(false, false);
            renderer.SetPerObjectMotion(false);
            renderer.SetProbes(false, false);
        }

        internal static int BindTextureMaps<M>(M material) where M : ITurretConsoleScreenMaterial
        {
            int bound = 0;
            for (int i = 0; i < TextureProperties.Length; i++)
            {
                if (material.HasProperty(TextureProperties[i]))
                {
                    material.SetTextureMap(TextureProperties[i]);
                    // Bit i marks TextureProperties[i]. For example, a material with only
                    // _BaseColorMap and _MainTex returns bits 1 and 3, which is 10.
                    bound |= 1 << i;
                }
            }
            return bound;
        }
    }
}
