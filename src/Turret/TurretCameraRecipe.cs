using System;

namespace TelviVia.ShipSystems.Turret
{
    /// <summary>
    /// Pure values for the HDRP camera built at the turret's <c>Camera</c> node: cull mask,
    /// render-path switches and volume-layer fallback.
    /// </summary>
    internal static class TurretCameraRecipe
    {
        /// <summary>
        /// The player camera's cull mask baseline.
        /// </summary>
        internal const int PlayerCameraMask = 591075327;

        /// <summary>Unity "UI" layer.</summary>
        internal const int UiLayer = 5;

        /// <summary>"HelmetVisor" layer.</summary>
        internal const int HelmetVisorLayer = 7;

        /// <summary>ScanNode layer.</summary>
        internal const int ScanNodeLayer = 22;

        /// <summary>
        /// Render-path switches turned on for the turret camera.
        /// </summary>
        internal const bool ShadowMaps = true;

        internal const bool AmbientOcclusion = true;

        internal const bool Volumetrics = true;

        /// <summary>The UI, visor and ScanNode layers combined (4,194,464).</summary>
        private const int ExcludedLayers = (1 << UiLayer) | (1 << HelmetVisorLayer) | (1 << ScanNodeLayer);

        /// <summary>
        /// Volume layer mask used when the gameplay camera has no usable HDRP camera data.
        /// </summary>
        internal const int DefaultVolumeLayerMask = 1;

        /// <summary>
        /// Layers added on top of PlayerCameraMask when the project defines them.
        /// </summary>
        private static readonly string[] NamedLayers =
        {
            "Enemies", "Enemy", "PhysicsProp", "Props", "MapHazards",
        };

        /// <summary>
        /// The final cull mask: <see cref="PlayerCameraMask"/> plus the named enemy and prop
        /// layers, minus the UI, visor and ScanNode layers. Layers absent from the project are
        /// skipped.
        /// </summary>
        internal static int CullingMask(Func<string, int> nameToLayer)
        {
            var mask = PlayerCameraMask;
            if (nameToLayer != null)
            {
                for (var i = 0; i < NamedLayers.Length; i++)
                {
                    var layer = nameToLayer(NamedLayers[i]);
                    // Unity returns -1 for an unknown layer name. The 0..31 check skips that, and
                    // bit 31 makes the mask negative, which is still a valid mask.
                    if (layer >= 0 && layer <= 31)
                    {
                        mask |= 1 << layer;
                    }
                }
            }

            // Exclusion comes after the additions, so no named layer can switch the UI, visor or
            // ScanNode layer back on.
            return mask & ~ExcludedLayers;
        }

        /// <summary>
        /// The mask to feed <c>HDAdditionalCameraData.volumeLayerMask</c>: the gameplay camera's
        /// own mask, or <see cref="DefaultVolumeLayerMask"/> when its data is unusable.
        /// </summary>
        internal static int FeedVolumeLayerMask(bool gameplayHasHdrpData, int gameplayVolumeLayerMask)
        {
            // Without HDRP data, the gameplay mask is ignored even when it is nonzero.
            if (!gameplayHasHdrpData)
            {
                return DefaultVolumeLayerMask;
            }

            return gameplayVolumeLayerMask;
        }
    }
}
