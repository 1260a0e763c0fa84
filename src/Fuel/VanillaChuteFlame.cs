/*
 * Redraws the landing-chute thruster flame by cloning its sprite, material and animator controller
 * onto a private child object, then fading it with a 0–1 strength envelope. Initialize must run
 * first, because every other entry point returns early until IsInitialized holds. SetEnvelope
 * scales the cloned material's colours, the rim light's intensity and the transform's size from
 * that strength. While the strength is above zero, LateUpdate turns the flame toward the local
 * player's camera and advances the animator by hand. An HDRP custom pass draws only this clone
 * before transparents, and FrameChanges and DrawCalls expose counts for diagnostics.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.ShipSystems.Fuel;

/// <summary>
/// Remounts the ACTUAL landing-chute flame assets without disabling the chute's stock
/// Animator/renderer. The script controls a private body carrying the same material,
/// animator controller and sprite. The HDRP pass is restricted to the owner's renderer
/// on a dedicated rendering layer with a stencil test.
/// </summary>
internal sealed class VanillaChuteFlame : MonoBehaviour
{
    internal const uint FlameRenderingLayer = 0x80000000u;

    private int _ownerInstanceId;
    private Animator _animator;
    private SpriteRenderer _sprite;
    private Material _material;
    private Sprite _lastSprite;
    private Color _nativeEmission;
    private Color _nativeColor;
    private bool _hasEmission;
    private bool _hasColor;
    private Light _rimLight;
    private HDAdditionalLightData _rimLightData;
    private CustomPassVolume _volume;
    private NativeFlamePass _pass;
    private float _strength;
    private float _baseHeight;
    private float _baseWidth;

    /// <summary>
    /// The instance id starts at zero and is set only in Initialize, so a component that never ran
    /// Initialize, or whose Initialize threw, reports false.
    /// </summary>
    internal bool IsInitialized => _ownerInstanceId == GetInstanceID() && _animator != null && _sprite != null;
    internal int FrameChanges { get; private set; }
    internal int DrawCalls => _pass?.DrawCalls ?? 0;
    internal bool IsVisible => _sprite != null && _sprite.enabled;

    /// <summary>
    /// Diagnostic accessor for the shader name of the private cloned material.
    /// </summary>
    internal string NativeShader => _material?.shader?.name ?? "missing";

    internal void Initialize(Transform source)
    {
        _ownerInstanceId = GetInstanceID();
        var sourceSprite = source.GetComponent<SpriteRenderer>();
        var sourceAnimator = source.GetComponent<Animator>();
        // This throws after _ownerInstanceId is set but before _animator exists, so the component
        // stays uninitialized.
        if (sourceSprite?.sprite == null || sourceSprite.sharedMaterial == null ||
            sourceAnimator?.runtimeAnimatorController == null)
            throw new InvalidOperationException("Ship thruster has no sprite/material/controller");

        // The private copy lets SetEnvelope recolour the flame without touching the stock chute's
        // shared material, and OnDestroy releases it.
        _material = new Material(sourceSprite.sharedMaterial)
        {
            name = "FuelAcceptance_" + sourceSprite.sharedMaterial.name
        };
        // The native colours are captured once as a baseline, so each SetEnvelope call scales from
        // them and repeated calls do not compound.
        _hasEmission = _material.HasProperty("_EmissiveColor");
        _hasColor = _material.HasProperty("_UnlitColor");
        if (_hasEmission) _nativeEmission = _material.GetColor("_EmissiveColor");
        if (_hasColor) _nativeColor = _material.GetColor("_UnlitColor");

        var child = new GameObject("NativeThrusterAnimation");
        child.transform.SetParent(transform, false);
        child.layer = 6;
        _sprite = child.AddComponent<SpriteRenderer>();
        _sprite.sprite = sourceSprite.sprite;
        _sprite.sharedMaterial = _material;
        _sprite.color = sourceSprite.color;
        _sprite.flipX = sourceSprite.flipX;
        _sprite.flipY = sourceSprite.flipY;
        _sprite.shadowCastingMode = ShadowCastingMode.Off;
        _sprite.receiveShadows = false;
        _sprite.allowOcclusionWhenDynamic = false;
        // The flame layer bit here is what NativeFlamePass filters on.
        _sprite.renderingLayerMask = FlameRenderingLayer | 1u;
        _sprite.enabled = false;

        _animator = child.AddComponent<Animator>();
        _animator.runtimeAnimatorController = sourceAnimator.runtimeAnimatorController;
        _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        _animator.fireEvents = false;
        // With the animator disabled, it advances only through the explicit Update calls in
        // Restart and Tick.
        _animator.enabled = false;

        // The sprite's own size is stored so SetEnvelope can normalise the plume to 1.35 by 1.10
        // local units at full strength, whatever the sprite's size.
        _baseHeight = sourceSprite.sprite.bounds.size.y;
        _baseWidth = sourceSprite.sprite.bounds.size.x;
        var rimLight = new GameObject("FuelAcceptanceRimLight");
        rimLight.transform.SetParent(transform, false);
        _rimLight = rimLight.AddComponent<Light>();
        _rimLight.type = LightType.Point;
        _rimLight.color = new Color(1.0f, 0.35f, 0.065f);
        _rimLight.range = 1.15f;
        _rimLight.shadows = LightShadows.None;
        _rimLightData = rimLight.AddComponent<HDAdditionalLightData>();

        _volume = gameObject.AddComponent<CustomPassVolume>();
        _volume.isGlobal = true;
        _volume.injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        _pass = new NativeFlamePass
        {
            name = "Fuel chute native thruster",
            Owner = this
        };
        _volume.customPasses.Add(_pass);
        // The flame starts hidden, with its sprite, pass volume and rim light all off.
        SetEnvelope(0);
    }

    internal void SetEnvelope(float strength)
    {
        if (!IsInitialized)
            return;

        // Example: strength 0.25 multiplies the emission and RGB by 0.25, sets the light to 10
        // lumens and gives a scale of Lerp(0.28, 1, 0.5) = 0.64. Any strength at or below 0.001
        // hides everything.
        _strength = Mathf.Clamp01(strength);
        var hidden = _strength <= 0.001f;
        _sprite.enabled = !hidden;
        _volume.enabled = !hidden;
        if (_hasEmission) _material.SetColor("_EmissiveColor", _nativeEmission * _strength);
        // Alpha stays at its native value, so only brightness fades.
        if (_hasColor)
            _material.SetColor("_UnlitColor", new Color(_nativeColor.r * _strength, _nativeColor.g * _strength,
                                                        _nativeColor.b * _strength, _nativeColor.a));
        _rimLight.enabled = !hidden;
        _rimLightData.SetIntensity(40f * _strength, LightUnit.Lumen);
        // Slightly compress the visible plume only; the variation animation and the sprite palette
        // still come unchanged from the game.
        var scale = Mathf.Lerp(0.28f, 1f, Mathf.Sqrt(_strength));
        // Mathf.Max(0.01) keeps a zero-size sprite bound from causing a division by zero.
        transform.localScale = new Vector3(1.35f / Mathf.Max(0.01f, _baseWidth), 1.10f / Mathf.Max(0.01f, _baseHeight), 1f)
                               * scale;
    }

    internal void Restart()
    {
        if (!IsInitialized)
            return;
        // Rebind resets the animator to its default state, and Update(0) applies that first pose
        // without advancing time.
        _animator.Rebind();
        _animator.Update(0f);
        // Clearing _lastSprite makes CountFrame count the first pose, so FrameChanges restarts at
        // 1.
        _lastSprite = null;
        FrameChanges = 0;
        _pass.DrawCalls = 0;
        CountFrame();
    }

    private void LateUpdate()
    {
        // The camera may be missing, for example when there is no local player; FaceCamera then
        // leaves the rotation unchanged.
        var observer = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;
        Tick(Time.deltaTime, observer);
    }

    internal void Tick(float deltaTime, Camera observer)
    {
        // While the flame is hidden, neither the animation nor the light position advances.
        if (!IsInitialized || _strength <= 0.001f)
            return;

        FaceCamera(observer);
        var rimDirection = transform.parent != null ? transform.parent.up : Vector3.up;
        _rimLight.transform.position = transform.position + rimDirection * 0.30f;
        _animator.Update(Mathf.Max(0f, deltaTime)); // every frame; do not touch chute gameplay state
        CountFrame();
    }

    private void FaceCamera(Camera observer)
    {
        if (observer == null)
            return;

        // The sprite's forward axis points from the camera toward the flame, and the distance
        // check avoids LookRotation getting a zero vector.
        var toCamera = transform.position - observer.transform.position;
        if (toCamera.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(toCamera, observer.transform.up);
    }

    private void CountFrame()
    {
        // Counts sprite swaps made by the animator, not ticks.
        if (_sprite.sprite != null && _sprite.sprite != _lastSprite)
        {
            _lastSprite = _sprite.sprite;
            FrameChanges++;
        }
    }

    private void OnDisable()
    {
        // The _volume check skips components that never built their parts, and SetEnvelope(0)
        // hides the sprite, volume and light.
        if (_volume != null)
            SetEnvelope(0f);
    }

    private void OnDestroy()
    {
        // Only the instance that created the cloned material destroys it.
        if (_ownerInstanceId != GetInstanceID())
            return;
        if (_material != null) UnityEngine.Object.Destroy(_material);
    }

    /// <summary>
    /// Draws only the owner's flame renderer: the clone's layer and the dedicated flame rendering
    /// layer filter the renderer list, and a stencil test limits where it is drawn.
    /// </summary>
    [Serializable]
    internal sealed class NativeFlamePass : CustomPass
    {
        internal VanillaChuteFlame Owner;
        internal int DrawCalls;

        private static readonly ShaderTagId[] Passes =
        {
            new("ForwardOnly"), new("Forward"), new("SRPDefaultUnlit")
        };

        public override void Execute(CustomPassContext ctx)
        {
            // The pass does nothing while the flame is hidden, so DrawCalls counts only frames in
            // which the flame is drawn.
            if (Owner == null || !Owner.IsInitialized || !Owner.IsVisible)
                return;

            // Depth is ignored and culling is off so both faces draw over the scene. Pixels pass
            // only where the stencil bits in mask 64 equal 64, and the stencil is never written.
            var stateBlock = new RenderStateBlock(RenderStateMask.Depth | RenderStateMask.Stencil | RenderStateMask.Raster)
            {
                depthState = new DepthState(false, CompareFunction.Always),
                rasterState = new RasterState(CullMode.Off),
                stencilReference = 64,
                stencilState = new StencilState(true, 64, 0, CompareFunction.Equal, StencilOp.Keep,
                    StencilOp.Keep, StencilOp.Keep)
            };
            // Only renderers that are on layer 6 and carry the flame rendering layer, with one of
            // the three listed shader passes, are drawn.
            var listDesc = new RendererUtils.RendererListDesc(Passes, ctx.cullingResults, ctx.hdCamera.camera)
            {
                renderQueueRange = RenderQueueRange.all,
                sortingCriteria = SortingCriteria.CommonOpaque,
                layerMask = 1 << 6, // the clone's layer only
                renderingLayerMask = FlameRenderingLayer,
                stateBlock = stateBlock
            };

            CoreUtils.DrawRendererList(ctx.renderContext, ctx.cmd, ctx.renderContext.CreateRendererList(listDesc));
            DrawCalls++;
        }
    }
}
