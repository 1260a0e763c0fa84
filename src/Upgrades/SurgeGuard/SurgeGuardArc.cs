/*
 * Plays a short electric arc, point-light flash and zap sound between a world socket and a target
 * transform, drawn as three jittering line strands. SurgeGuardArc holds static state: one root
 * GameObject carrying a SurgeGuardArcView, one cached additive material, and an ItemCharger whose
 * zap clip and mixer group are borrowed. Prepare builds and warms the view and probes for the
 * charger. Play starts the view, or parks one bolt when the view is missing. Tick expires or
 * replays that bolt, rebuilds a lost view and retries the charger search. Teardown destroys the
 * root and material and resets the state.
 */
namespace TelviVia.ShipSystems.Upgrades.SurgeGuard;

using System.Collections.Generic;

using ZENRIRIXCore.Diagnostics;

using HarmonyLib;

using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

// The arc and its flash replay the vanilla ItemCharger jolt for a Surge Guard hit. The host
// names the socket, the target, and the body fallback. This view owns every Unity object,
// including the HDRP additional-light data for the flash intensity. It plays the charger's own
// zap AudioClip through the charger's mixer group. Nothing stays parented to the target.
internal static class SurgeGuardArc
{
    const string RootName = "ZENRIRIX_SurgeGuardArc";
    const string LogPrefix = "[ShipSystems.SurgeGuard] ";
    const string HdrpUnlitShader = "HDRP/Unlit";

    /// <summary>
    /// The root and its view are rebuilt together by EnsureView; if either is null, the arc counts
    /// as cold.
    /// </summary>
    static GameObject s_root;
    static SurgeGuardArcView s_view;
    static Material s_material;
    static bool s_materialWarned;
    /// <summary>
    /// True only when the material came from the HDRP unlit shader; in that case the view also
    /// drives its colours through a property block.
    /// </summary>
    static bool s_materialHdrp;

    /// <summary>
    /// Used only for its zapAudio clip and mixer group. While this is null, the arc plays silent
    /// until a later search finds a charger.
    /// </summary>
    static ItemCharger s_charger;
    static float s_pendingAt;
    static bool s_audioWarned;
    static bool s_coldWarned;
    static bool s_wanted;
    static float s_nextChargerSearch;
    static bool s_pending;
    static Vector3 s_pendingSocket;
    static Transform s_pendingTarget;
    static Vector3 s_pendingFallback;

    const float ChargerRetrySeconds = 5f;
    const float PendingMaxSeconds = 1f;

    // Set while a Surge Guard is fitted, so the warm-up and the charger probe run at round load
    // rather than on the first fire.
    internal static bool Wanted { get => s_wanted; set => s_wanted = value; }

    /// <summary>
    /// Each step returns early when its object already exists, so repeated calls build only the
    /// missing pieces. The return value of ResolveMaterial is ignored because it caches the
    /// material in s_material.
    /// </summary>
    internal static void Prepare()
    {
        EnsureView();
        ResolveMaterial();
        if (s_charger == null)
        {
            SearchCharger(Time.unscaledTime);
        }
    }

    internal static void Play(Vector3 socketWorld, Transform target, Vector3 targetFallbackWorld)
    {
        if (s_root == null || s_view == null)
        {
            // A cold bolt parks and replays from the presentation tick rather than vanishing.
            // Only while the Surge Guard is wanted.
            if (!s_wanted)
            {
                return;
            }

            // Only one bolt is parked, so a second cold Play before the replay overwrites the
            // first.
            s_pending = true;
            s_pendingAt = Time.unscaledTime;
            s_pendingSocket = socketWorld;
            s_pendingTarget = target;
            s_pendingFallback = targetFallbackWorld;
            return;
        }

        Begin(socketWorld, target, targetFallbackWorld);
    }

    // Replays a parked bolt, rebuilds a cold arc and retries the charger probe. Called from the
    // presentation tick.
    internal static void Tick(float unscaledNow)
    {
        // Too late to replay a jolt once the moment has passed.
        if (s_wanted && s_pending && unscaledNow - s_pendingAt > PendingMaxSeconds)
        {
            // Expiry runs before the rebuild, so a bolt older than one second is dropped instead
            // of replayed.
            s_pending = false;
            s_pendingTarget = null;
        }

        if (!s_wanted)
        {
            return;
        }

        if (s_root == null || s_view == null)
        {
            Prepare();
            // Nothing clears s_coldWarned, Teardown included, so this warning appears only once
            // while these statics live.
            if (s_pending && !s_coldWarned)
            {
                s_coldWarned = true;
                ModuleLog.ShipSystems.LogWarning(
                    $"{LogPrefix}Arc was cold; rebuilt on the presentation tick.");
            }
        }
        else if (s_charger == null && unscaledNow >= s_nextChargerSearch)
        {
            // This branch runs only when the view is built. SearchCharger moves the next search
            // five seconds ahead, so a missing charger is looked for at most every five seconds.
            SearchCharger(unscaledNow);
        }

        if (s_pending && s_root != null && s_view != null)
        {
            s_pending = false;
            // Copies the target into a local and clears the slot before replaying, so the static
            // keeps no reference once the bolt goes to the view.
            Transform replayTarget = s_pendingTarget;
            s_pendingTarget = null;
            Begin(s_pendingSocket, replayTarget, s_pendingFallback);
        }
    }

    internal static void Teardown()
    {
        s_pendingAt = 0f;
        s_wanted = false;
        s_pending = false;
        s_pendingTarget = null;
        if (s_root != null)
        {
            UnityEngine.Object.Destroy(s_root);
        }

        if (s_material != null)
        {
            // The material was created with HideAndDontSave, which keeps it out of scene
            // unloading, so it is destroyed here.
            UnityEngine.Object.Destroy(s_material);
        }

        s_root = null;
        s_view = null;
        s_material = null;
        s_materialWarned = false;
        s_materialHdrp = false;
        s_charger = null;
        s_nextChargerSearch = 0f;
    }

    static void Begin(Vector3 socketWorld, Transform target, Vector3 targetFallbackWorld)
    {
        // Any link can be missing. No charger, no source or no clip leaves clip null, and the
        // mixer is read only when a clip exists, so the view then skips audio.
        AudioSource source = s_charger != null ? s_charger.zapAudio : null;
        AudioClip clip = source != null ? source.clip : null;
        AudioMixerGroup mixer = clip != null ? source.outputAudioMixerGroup : null;
        // The root must be active before the view starts, or its Update would not run to age the
        // bolt and end it.
        s_root.SetActive(true);
        s_view.Begin(socketWorld, target, targetFallbackWorld, s_material, s_materialHdrp, clip, mixer);
    }

    static void EnsureView()
    {
        if (s_root != null && s_view != null)
        {
            return;
        }

        // A root that has lost its view component is destroyed and replaced rather than repaired.
        if (s_root != null)
        {
            UnityEngine.Object.Destroy(s_root);
        }

        s_root = new GameObject(RootName);
        s_root.SetActive(false);
        s_view = s_root.AddComponent<SurgeGuardArcView>();
        s_view.Build();
        s_view.Warm();
    }

    static void SearchCharger(float unscaledNow)
    {
        // The next attempt time is set before the search, so a failed search waits
        // ChargerRetrySeconds before Tick tries again.
        s_nextChargerSearch = unscaledNow + ChargerRetrySeconds;
        // Takes the first active loaded ItemCharger. A charger with no zap clip is still kept, so
        // Begin finds no clip and plays without sound.
        s_charger = UnityEngine.Object.FindObjectOfType<ItemCharger>();
        AudioSource source = s_charger != null ? s_charger.zapAudio : null;
        if (source == null || source.clip == null)
        {
            // Nothing clears s_audioWarned, so this warning fires once however many retries fail.
            if (!s_audioWarned)
            {
                // Discoverability: a missing clip would otherwise fail silently and look broken.
                s_audioWarned = true;
                ModuleLog.ShipSystems.LogWarning(
                    $"{LogPrefix}No ItemCharger zapAudio clip found; the arc plays silent.");
            }
        }
    }

    static Material ResolveMaterial()
    {
        if (s_material != null)
        {
            return s_material;
        }

        // Tries the HDRP unlit shader first, then the fallbacks in the listed order, and takes the
        // first one Shader.Find resolves.
        Shader shader = Shader.Find(HdrpUnlitShader)
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Unlit/Color")
            ?? Shader.Find("Standard");
        if (shader == null)
        {
            if (!s_materialWarned)
            {
                s_materialWarned = true;
                ModuleLog.ShipSystems.LogWarning(
                    $"{LogPrefix}No unlit shader found; the arc plays without beams.");
            }

            // With a null material the view disables the beam lines, but the flash and sound still
            // play. Teardown resets s_materialWarned, so this warning can repeat after a new
            // Prepare.
            return null;
        }

        Material material = new Material(shader)
        {
            name = RootName,
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = 3100
        };
        // Some shaders lack the properties named below. The IfPresent helpers skip any missing
        // property, so the same setup serves every fallback shader.
        SetColorIfPresent(material, "_UnlitColor", SurgeGuardArcView.ArcColor);
        SetColorIfPresent(material, "_BaseColor", SurgeGuardArcView.ArcColor);
        SetColorIfPresent(material, "_Color", SurgeGuardArcView.ArcColor);
        SetColorIfPresent(material, "_EmissiveColor", SurgeGuardArcView.ArcColor * SurgeGuardArcView.Emission);
        SetFloatIfPresent(material, "_SurfaceType", 1f);
        SetFloatIfPresent(material, "_BlendMode", 1f);
        SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
        SetFloatIfPresent(material, "_ZWrite", 0f);
        SetFloatIfPresent(material, "_TransparentZWrite", 0f);
        // SrcAlpha with One is additive blending: the arc brightens what lies behind it and never
        // darkens it.
        SetFloatIfPresent(material, "_SrcBlend", (float)BlendMode.SrcAlpha);
        SetFloatIfPresent(material, "_DstBlend", (float)BlendMode.One);
        SetFloatIfPresent(material, "_AlphaSrcBlend", (float)BlendMode.SrcAlpha);
        SetFloatIfPresent(material, "_AlphaDstBlend", (float)BlendMode.One);
        SetFloatIfPresent(material, "_CullMode", (float)CullMode.Off);
        SetFloatIfPresent(material, "_TransparentCullMode", (float)CullMode.Off);
        SetFloatIfPresent(material, "_DoubleSidedEnable", 1f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_BLENDMODE_ADD");
        material.DisableKeyword("_BLENDMODE_ALPHA");
        material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // The shader name must match exactly, so any fallback shader leaves s_materialHdrp false.
        s_materialHdrp = shader.name == HdrpUnlitShader;
        if (s_materialHdrp)
        {
            try
            {
                // A validation failure is only logged, and the material is still cached and used.
                HDMaterial.ValidateMaterial(material);
            }
            catch (System.Exception exception)
            {
                ModuleLog.ShipSystems.LogWarning(
                    $"{LogPrefix}Arc material validation skipped: {exception.Message}");
            }
        }

        s_material = material;
        return material;
    }

    static void SetColorIfPresent(Material material, string property, Color value)
    {
        if (material.HasProperty(property))
        {
            material.SetColor(property, value);
        }
    }

    static void SetFloatIfPresent(Material material, string property, float value)
    {
        if (material.HasProperty(property))
        {
            material.SetFloat(property, value);
        }
    }
}

/// <summary>
/// Plays one bolt at a time on the shared root. A new Begin during a running bolt restarts the
/// timers from zero, while a clip already started keeps playing.
/// </summary>
internal sealed class SurgeGuardArcView : MonoBehaviour
{
    internal static readonly Color ArcColor = new(0.6f, 0.85f, 1f, 1f);
    internal const float Emission = 4f;

    const int Strands = 3;
    const int MainPoints = 10;
    const int BranchPoints = 8;
    const float ArcSeconds = 0.45f;
    const float JitterInterval = 0.035f;
    const float MainWidth = 0.07f;
    const float BranchWidth = 0.035f;
    const float MainJitterMetres = 0.22f;
    const float BranchJitterMetres = 0.12f;
    const float FlashSeconds = 0.2f;
    const float FlashRise = 0.15f;
    const float FlashPeakLumens = 3000f;
    const float FlashRange = 6f;
    const float AudioMinDistance = 4f;
    const float AudioMaxDistance = 30f;
    const float FallbackBodyHeight = 1f;

    static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
    static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    /// <summary>
    /// Every ResolveBodyLocal call shares this list; it is cleared before and after each use, so it
    /// holds no collider between calls.
    /// </summary>
    static readonly List<Collider> ColliderBuffer = new(16);

    readonly LineRenderer[] _lines = new LineRenderer[Strands];
    readonly Vector3[][] _points = new Vector3[Strands][];
    readonly Vector2[][] _offsets = new Vector2[Strands][];
    readonly int[] _branchIndex = new int[2];
    readonly float[] _branchForward = new float[2];
    readonly Vector2[] _branchSide = new Vector2[2];
    MaterialPropertyBlock _block;
    Light _light;
    HDAdditionalLightData _lightData;
    AudioSource _audio;
    Vector3 _socket;
    Transform _target;
    Vector3 _bodyLocal;
    Vector3 _fallback;
    bool _hdrp;
    bool _beams;
    bool _arcLive;
    bool _flashLive;
    float _age;
    float _nextJitter;
    float _flicker = 1f;

    // Keeps the arc GameObject alive past the beam timer so the zap clip still finishes.
    float _busyUntil;

    internal void Build()
    {
        _block = new MaterialPropertyBlock();
        for (int strand = 0; strand < Strands; strand++)
        {
            // Strand 0 is the main trunk with 10 points; strands 1 and 2 are branches with 8
            // points each.
            int pointCount = strand == 0 ? MainPoints : BranchPoints;
            _points[strand] = new Vector3[pointCount];
            _offsets[strand] = new Vector2[pointCount];
            var lineObject = new GameObject(strand == 0 ? "ArcMain" : "ArcBranch" + strand);
            lineObject.transform.SetParent(transform, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = pointCount;
            line.numCapVertices = 2;
            line.numCornerVertices = 1;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.widthMultiplier = strand == 0 ? MainWidth : BranchWidth;
            line.startColor = ArcColor;
            line.endColor = ArcColor;
            line.enabled = false;
            _lines[strand] = line;
        }

        var lightObject = new GameObject("ArcFlash");
        lightObject.transform.SetParent(transform, false);
        _light = lightObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = ArcColor;
        _light.range = FlashRange;
        _light.shadows = LightShadows.None;
        // Reuses any HDRP light data already on the object and adds one only when none is there.
        _lightData = lightObject.GetComponent<HDAdditionalLightData>();
        if (_lightData == null)
        {
            _lightData = lightObject.AddComponent<HDAdditionalLightData>();
        }

        _light.enabled = false;

        _audio = gameObject.AddComponent<AudioSource>();
        _audio.playOnAwake = false;
        _audio.loop = false;
        // Fully 3D with linear rolloff: full volume within 4 m, silent at 30 m, and no pitch shift
        // from motion.
        _audio.spatialBlend = 1f;
        _audio.dopplerLevel = 0f;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = AudioMinDistance;
        _audio.maxDistance = AudioMaxDistance;
    }

    // Pay the HDRP additional-light and shader-variant costs once at round load instead of on
    // the first fire.
    internal void Warm()
    {
        gameObject.SetActive(true);
        for (int i = 0; i < Strands; i++)
        {
            _lines[i].enabled = true;
        }

        // Sets the light to zero lumens first, so enabling it briefly adds no visible flash.
        _lightData.SetIntensity(0f, LightUnit.Lumen);
        _light.enabled = true;

        for (int i = 0; i < Strands; i++)
        {
            _lines[i].enabled = false;
        }

        _light.enabled = false;
        gameObject.SetActive(false);
    }

    internal void Begin(
        Vector3 socketWorld,
        Transform target,
        Vector3 fallbackWorld,
        Material material,
        bool hdrp,
        AudioClip clip,
        AudioMixerGroup mixer)
    {
        _socket = socketWorld;
        _fallback = fallbackWorld;
        _target = target;
        // Stored once per bolt in the target's local space, so DrawArc follows the target if it
        // moves during the arc.
        _bodyLocal = target != null ? ResolveBodyLocal(target) : Vector3.zero;
        _hdrp = hdrp;
        _beams = material != null;
        _age = 0f;
        _nextJitter = 0f;
        _arcLive = true;
        _flashLive = true;
        // Moving the root places the flash light and the audio source at the socket.
        transform.position = socketWorld;

        for (int strand = 0; strand < Strands; strand++)
        {
            LineRenderer line = _lines[strand];
            line.sharedMaterial = material;
            line.enabled = _beams;
        }

        _light.enabled = true;

        float busySeconds = ArcSeconds;
        if (clip != null)
        {
            _audio.outputAudioMixerGroup = mixer;
            _audio.PlayOneShot(clip);
            if (clip.length > busySeconds)
            {
                busySeconds = clip.length;
            }
        }

        // Busy time is the longer of the beam time and the clip length, plus 0.1 s. A 1.2 s clip
        // gives 1.3 s; no clip gives 0.55 s.
        _busyUntil = busySeconds + 0.1f;
        // Draws the first frame at age zero right away instead of waiting for the next Update.
        Tick();
    }

    void Update()
    {
        _age += Time.deltaTime;
        Tick();
    }

    void Tick()
    {
        if (_arcLive)
        {
            // Beams and flash end on separate timers: the flash stops at 0.2 s and the beams at
            // 0.45 s.
            if (_age >= ArcSeconds)
            {
                _arcLive = false;
                for (int i = 0; i < Strands; i++)
                {
                    _lines[i].enabled = false;
                }
            }
            else if (_beams)
            {
                DrawArc(_age / ArcSeconds);
            }
        }

        if (_flashLive)
        {
            if (_age >= FlashSeconds)
            {
                _flashLive = false;
                _lightData.SetIntensity(0f, LightUnit.Lumen);
                _light.enabled = false;
            }
            else
            {
                float flashT = _age / FlashSeconds;
                // The light rises linearly over the first 15% of the flash and falls linearly
                // after that; squaring the ramp sharpens the peak. At age 0.1 s, flashT is 0.5 and
                // ramp is 0.5/0.85 ≈ 0.588, so the intensity is about 3000 × 0.346 ≈ 1038 lumens.
                float ramp = flashT < FlashRise
                    ? flashT / FlashRise
                    : (1f - flashT) / (1f - FlashRise);
                _lightData.SetIntensity(FlashPeakLumens * ramp * ramp, LightUnit.Lumen);
            }
        }

        if (!_arcLive && !_flashLive && _age >= _busyUntil)
        {
            // Beam, flash and clip have finished; the arc parks until the next bolt.
            gameObject.SetActive(false);
        }
    }

    // One jagged lightning polyline per strand, re-jittered every JitterInterval. Main strand
    // runs socket → target; two forking branches snake off the trunk.
    void DrawArc(float t)
    {
        if (_age >= _nextJitter)
        {
            _nextJitter = _age + JitterInterval;
            Rejitter();
        }

        Vector3 target = _target != null
            ? _target.TransformPoint(_bodyLocal)
            : _fallback;
        Vector3 delta = target - _socket;
        float length = delta.magnitude;
        // A zero-length arc points straight down instead, which avoids dividing by zero.
        Vector3 axis = length > 0.0001f ? delta / length : Vector3.down;
        Vector3 naxis = Vector3.Cross(axis, Vector3.up);
        // When the arc is nearly vertical, crossing it with up gives almost nothing, so right is
        // used to build the perpendicular.
        if (naxis.sqrMagnitude < 0.0001f)
        {
            naxis = Vector3.Cross(axis, Vector3.right);
        }

        naxis.Normalize();
        // naxis and axis are unit length and perpendicular, so baxis is also unit length; the
        // three vectors form a frame for sideways offsets.
        Vector3 baxis = Vector3.Cross(naxis, axis);

        Vector3[] main = _points[0];
        Vector2[] mainOffsets = _offsets[0];
        // The deflection is capped at 0.22 m but shrinks on short arcs: 1 m gives 0.15 m, and 2 m
        // or more gives 0.22 m.
        float mainDeflect = Mathf.Min(MainJitterMetres, length * FlashRise);
        int mainLast = MainPoints - 1;
        for (int i = 0; i < MainPoints; i++)
        {
            float fraction = i / (float)mainLast;
            // The sine envelope is zero at both ends and largest mid-span, so the strand bulges in
            // the middle.
            float envelope = Mathf.Sin(fraction * Mathf.PI) * mainDeflect;
            main[i] = _socket + delta * fraction
                + naxis * (mainOffsets[i].x * envelope)
                + baxis * (mainOffsets[i].y * envelope);
        }

        main[0] = _socket;
        main[mainLast] = target;
        _lines[0].SetPositions(main);

        float branchDeflect = Mathf.Min(BranchJitterMetres, length * 0.1f);
        for (int i = 0; i < 2; i++)
        {
            Vector3[] branch = _points[i + 1];
            Vector2[] offsets = _offsets[i + 1];
            Vector3 fork = main[_branchIndex[i]];
            Vector2 side = _branchSide[i];
            // Each branch starts at its fork point and runs forward along the arc by 12–25% of its
            // length and sideways by 0.35–0.8 m.
            Vector3 stepOut = axis * (length * _branchForward[i])
                + naxis * side.x + baxis * side.y;
            int branchLast = BranchPoints - 1;
            for (int k = 0; k < BranchPoints; k++)
            {
                float fraction = k / (float)branchLast;
                float envelope = Mathf.Sin(fraction * Mathf.PI) * branchDeflect;
                branch[k] = fork + stepOut * fraction
                    + naxis * (offsets[k].x * envelope)
                    + baxis * (offsets[k].y * envelope);
            }

            _lines[i + 1].SetPositions(branch);
        }

        // Decay from full brightness and width to a thin, nearly invisible strand at the end.
        float life = 1f - t * t;
        // At t = 0.5, life is 0.75, so the width is 0.35 + 0.65 × 0.75 ≈ 0.84 of full and alpha is
        // 0.75 times the flicker.
        float alpha = life * _flicker;
        float taper = 0.35f + 0.65f * life;
        Color color = new(ArcColor.r, ArcColor.g, ArcColor.b, alpha);
        // The property block is filled and applied only for the HDRP unlit material; with a
        // fallback shader, only the lines' start and end colours change.
        if (_hdrp)
        {
            _block.SetColor(UnlitColorId, color);
            _block.SetColor(EmissiveColorId, ArcColor * (Emission * alpha));
        }

        for (int i = 0; i < Strands; i++)
        {
            LineRenderer line = _lines[i];
            line.widthMultiplier = (i == 0 ? MainWidth : BranchWidth) * taper;
            line.startColor = color;
            line.endColor = color;
            if (_hdrp)
            {
                line.SetPropertyBlock(_block);
            }
        }
    }

    void Rejitter()
    {
        for (int strand = 0; strand < Strands; strand++)
        {
            Vector2[] offsets = _offsets[strand];
            for (int i = 0; i < offsets.Length; i++)
            {
                offsets[i] = UnityEngine.Random.insideUnitCircle;
            }
        }

        for (int i = 0; i < 2; i++)
        {
            // The fork is drawn from a main-strand point, which sits between these bounds.
            _branchIndex[i] = UnityEngine.Random.Range(2, MainPoints - 3);
            _branchForward[i] = UnityEngine.Random.Range(0.12f, 0.25f);
            _branchSide[i] = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.35f, 0.8f);
        }

        _flicker = UnityEngine.Random.Range(0.7f, 1f);
    }

    // The centre of the target's enabled solid colliders, in the target's local space, so the
    // arc aims at the body rather than the pivot. Falls back to the pivot plus a nominal body
    // height when no collider qualifies.
    static Vector3 ResolveBodyLocal(Transform target)
    {
        ColliderBuffer.Clear();
        target.GetComponentsInChildren(false, ColliderBuffer);
        bool found = false;
        Bounds bounds = default;
        for (int i = 0; i < ColliderBuffer.Count; i++)
        {
            Collider candidate = ColliderBuffer[i];
            // Disabled and trigger colliders are skipped, so only solid volumes shape the aim
            // point.
            if (candidate == null || !candidate.enabled || candidate.isTrigger)
            {
                continue;
            }

            if (found)
            {
                bounds.Encapsulate(candidate.bounds);
            }
            else
            {
                bounds = candidate.bounds;
                found = true;
            }
        }

        ColliderBuffer.Clear();
        Vector3 bodyWorld = found
            ? bounds.center
            : target.position + Vector3.up * FallbackBodyHeight;
        return target.InverseTransformPoint(bodyWorld);
    }
}
