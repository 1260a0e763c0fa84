// Stand-in for Unity (UnityEngine.Rendering): render-state values, volumes and the renderer-list calls the
// project makes. Nothing is drawn; values set are kept and volume stacks hold default components.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum StencilOp
    {
        Keep = 0,
        Zero = 1,
        Replace = 2,
        IncrementSaturate = 3,
        DecrementSaturate = 4,
        Invert = 5,
        IncrementWrap = 6,
        DecrementWrap = 7
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3
    }

    [Flags]
    public enum SortingCriteria
    {
        None = 0,
        SortingLayer = 1,
        RenderQueue = 2,
        BackToFront = 4,
        QuantizedFrontToBack = 8,
        OptimizeStateChanges = 16,
        CanvasOrder = 32,
        RendererPriority = 64,
        CommonOpaque = SortingLayer | RenderQueue | QuantizedFrontToBack | OptimizeStateChanges | CanvasOrder,
        CommonTransparent = SortingLayer | RenderQueue | BackToFront | OptimizeStateChanges
    }

    [Flags]
    public enum RenderStateMask
    {
        Nothing = 0,
        Blend = 1,
        Raster = 2,
        Depth = 4,
        Stencil = 8,
        Everything = Blend | Raster | Depth | Stencil
    }

    public struct DepthState
    {
        public DepthState(bool writeEnabled = true, CompareFunction compareFunction = CompareFunction.Less)
        {
            this.writeEnabled = writeEnabled;
            this.compareFunction = compareFunction;
        }

        public bool writeEnabled { get; set; }
        public CompareFunction compareFunction { get; set; }
    }

    public struct RasterState
    {
        public RasterState(CullMode cullingMode = CullMode.Back, int offsetUnits = 0, float offsetFactor = 0f, bool depthClip = true)
        {
            this.cullingMode = cullingMode;
            this.offsetUnits = offsetUnits;
            this.offsetFactor = offsetFactor;
            this.depthClip = depthClip;
        }

        public CullMode cullingMode { get; set; }
        public int offsetUnits { get; set; }
        public float offsetFactor { get; set; }
        public bool depthClip { get; set; }
    }

    public struct StencilState
    {
        public StencilState(bool enabled = true, byte readMask = 255, byte writeMask = 255,
            CompareFunction compareFunction = CompareFunction.Always, StencilOp passOperation = StencilOp.Keep,
            StencilOp failOperation = StencilOp.Keep, StencilOp zFailOperation = StencilOp.Keep)
        {
            this.enabled = enabled;
            this.readMask = readMask;
            this.writeMask = writeMask;
            this.compareFunction = compareFunction;
            this.passOperation = passOperation;
            this.failOperation = failOperation;
            this.zFailOperation = zFailOperation;
        }

        public bool enabled { get; set; }
        public byte readMask { get; set; }
        public byte writeMask { get; set; }
        public CompareFunction compareFunction { get; set; }
        public StencilOp passOperation { get; set; }
        public StencilOp failOperation { get; set; }
        public StencilOp zFailOperation { get; set; }
    }

    public struct RenderStateBlock
    {
        public RenderStateBlock(RenderStateMask mask)
        {
            this.mask = mask;
            depthState = new DepthState(true, CompareFunction.Less);
            rasterState = new RasterState(CullMode.Back);
            stencilState = new StencilState(false);
            stencilReference = 0;
        }

        public RenderStateMask mask { get; set; }
        public DepthState depthState { get; set; }
        public RasterState rasterState { get; set; }
        public StencilState stencilState { get; set; }
        public int stencilReference { get; set; }
    }

    public struct RenderQueueRange
    {
        public RenderQueueRange(int lowerBound, int upperBound)
        {
            this.lowerBound = lowerBound;
            this.upperBound = upperBound;
        }

        public int lowerBound { get; set; }
        public int upperBound { get; set; }

        public static RenderQueueRange all => new RenderQueueRange(0, 5000);
    }

    public struct ShaderTagId
    {
        public ShaderTagId(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    // The host never culls anything, so culling results are empty.
    public struct CullingResults
    {
    }

    public struct RendererList
    {
        /// <summary>
        /// Always false in this stub, whereas Unity reports true for a list the render context has
        /// built, so code that checks validity before drawing skips every draw here.
        /// </summary>
        public bool isValid => false;
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }

        public void Clear()
        {
        }

        public void Dispose()
        {
        }
    }

    public struct ScriptableRenderContext
    {
        /// <summary>
        /// The description is ignored and a default, invalid list is returned; Unity builds the
        /// list from the renderers in the culling results, filtered and sorted as the description
        /// sets.
        /// </summary>
        public RendererList CreateRendererList(RendererUtils.RendererListDesc desc) => default;
    }

    // A type, not a namespace: the project writes RendererUtils.RendererListDesc under `using UnityEngine.Rendering`.
    public static class RendererUtils
    {
        public struct RendererListDesc
        {
            public RendererListDesc(ShaderTagId[] passNames, CullingResults cullingResult, Camera camera)
            {
                this.passNames = passNames;
                this.cullingResult = cullingResult;
                this.camera = camera;
                renderQueueRange = RenderQueueRange.all;
                stateBlock = null;
                sortingCriteria = SortingCriteria.None;
                layerMask = -1;
                renderingLayerMask = uint.MaxValue;
            }

            public ShaderTagId[] passNames { get; }
            public CullingResults cullingResult { get; }
            public Camera camera { get; }
            public RenderQueueRange renderQueueRange { get; set; }
            public RenderStateBlock? stateBlock { get; set; }
            public SortingCriteria sortingCriteria { get; set; }
            public int layerMask { get; set; }
            public uint renderingLayerMask { get; set; }
        }
    }

    public static class CoreUtils
    {
        /// <summary>
        /// Adds nothing to cmd; Unity's helper records a draw of the renderer list into the command
        /// buffer.
        /// </summary>
        public static void DrawRendererList(ScriptableRenderContext renderContext, CommandBuffer cmd, RendererList rendererList)
        {
        }
    }

    public struct RTHandleProperties
    {
        public Vector2Int currentViewportSize;
        public Vector2Int currentRenderTargetSize;
        public Vector4 rtHandleScale;
    }

    public static class RTHandles
    {
        // Nothing is rendered, so no render targets have been sized.
        public static RTHandleProperties rtHandleProperties => default;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value = default, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get; set; }

        public static implicit operator T(VolumeParameter<T> parameter) => parameter.value;
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
    }

    // Like Unity's stack: one component of every type, holding defaults because no volume blends into it.
    public class VolumeStack
    {
        private readonly Dictionary<Type, VolumeComponent> _components = new Dictionary<Type, VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!_components.TryGetValue(typeof(T), out VolumeComponent component))
            {
                component = ScriptableObject.CreateInstance<T>();
                _components[typeof(T)] = component;
            }
            return (T)component;
        }
    }

    public class VolumeManager
    {
        private static VolumeManager _instance;

        public static VolumeManager instance => _instance ??= new VolumeManager();

        public VolumeStack stack { get; set; } = new VolumeStack();
    }
}
