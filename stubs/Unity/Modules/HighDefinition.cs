// Stand-in for Unity HDRP (UnityEngine.Rendering.HighDefinition): camera/light data, custom passes and the volume
// components the project reads. Nothing renders: passes are held but never executed, settings keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition
{
    public struct BitArray128
    {
        private ulong _low;
        private ulong _high;

        public bool this[uint index]
        {
            get => index < 64 ? (_low & (1UL << (int)index)) != 0 : index < 128 && (_high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) _low = value ? _low | (1UL << (int)index) : _low & ~(1UL << (int)index);
                else if (index < 128) _high = value ? _high | (1UL << (int)(index - 64)) : _high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public enum FrameSettingsField
    {
        None = -1,
        Postprocess = 15,
        CustomPass = 6,
        ExposureControl = 32
    }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;

        public bool IsEnabled(FrameSettingsField field) => field >= 0 && bitDatas[(uint)field];
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public enum LightUnit
    {
        Lumen,
        Candela,
        Lux,
        Nits,
        Ev100
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode
        {
            Sky,
            Color,
            None
        }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public LayerMask volumeLayerMask = -1;
        public Transform volumeAnchorOverride;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; private set; }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            this.intensity = intensity;
            lightUnit = unit;
        }
    }

    // One per camera, like HDRP's; its volume stack holds defaults because nothing renders.
    public class HDCamera
    {
        private static readonly Dictionary<Camera, HDCamera> Cameras = new Dictionary<Camera, HDCamera>();

        private HDCamera(Camera camera)
        {
            this.camera = camera;
        }

        public Camera camera { get; }
        public VolumeStack volumeStack { get; } = new VolumeStack();
        /// <summary>
        /// Fixed 0 in this stub; HDRP gives the size the camera actually renders at.
        /// </summary>
        public int actualWidth => 0;
        public int actualHeight => 0;

        /// <summary>
        /// xrMultipassId is ignored here, so each camera gets one HDCamera; HDRP keeps a separate
        /// one per camera and XR multipass id.
        /// </summary>
        public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
        {
            if (!Cameras.TryGetValue(camera, out HDCamera hdCamera))
            {
                hdCamera = new HDCamera(camera);
                Cameras[camera] = hdCamera;
            }
            return hdCamera;
        }
    }

    public static class HDMaterial
    {
        // Keywords and passes would be set up for HDRP here; nothing renders, so there is nothing to set.
        public static void ValidateMaterial(Material material)
        {
        }
    }

    public enum CustomPassInjectionPoint
    {
        BeforeRendering = 0,
        AfterOpaqueDepthAndNormal = 5,
        AfterOpaqueColor = 7,
        BeforePreRefraction = 4,
        BeforeTransparent = 1,
        BeforePostProcess = 2,
        AfterPostProcess = 3
    }

    public struct CustomPassContext
    {
        public ScriptableRenderContext renderContext;
        public CommandBuffer cmd;
        public HDCamera hdCamera;
        public CullingResults cullingResults;
    }

    [Serializable]
    public abstract class CustomPass
    {
        public string name = "Custom Pass";
        public bool enabled = true;

        // Public so the project's override (declared public) matches; no pass is ever executed here.
        public virtual void Execute(CustomPassContext ctx)
        {
        }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public List<CustomPass> customPasses = new List<CustomPass>();
    }

    public enum ExposureMode
    {
        Fixed = 0,
        Automatic = 1,
        AutomaticHistogram = 4,
        CurveMapping = 2,
        UsePhysicalCamera = 3
    }

    public class ExposureModeParameter : VolumeParameter<ExposureMode>
    {
        public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
    }

    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
    }

    public class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
    }

    public class VolumetricClouds : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
    }
}
