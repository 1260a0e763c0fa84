using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using ZENRIRIXCore.Diagnostics;
using Debug = UnityEngine.Debug;

namespace TelviVia.ShipSystems.Upgrades.BatteryShield
{
    // Ship-side presentation for the Battery Shield upgrade. While the upgrade is present and the battery
    // visual stands, a shield emitter with a field renderer is placed beside the battery visual, and a hum
    // loops on the emitter. The emitter instance and its hum audio source are presentation clones that are
    // destroyed with the presenter.
    // The shield prefab and hum clip come from the sidecar bundle "zenririx-ship-shield.bundle"; the hum
    // mixer group is taken from a loaded donor item.
    internal sealed class BatteryShieldPresenter : MonoBehaviour
    {
        /// <summary>
        /// Hosts the presenter; Create names its new object with this, and InstanceName names the
        /// emitter clone.
        /// </summary>
        private const string PresenterName = "ZENRIRIX_"
            + nameof(BatteryShieldPresenter);
        private const string InstanceName = "ZENRIRIX_BatteryShield";
        private const string StationRootName = "MITEZOShipSystems_ExteriorBattery";
        private const string BatteryVisualName = "BatteryCoreVisual";
        private const string BatteryVisualPath = StationRootName + "/" + BatteryVisualName;

        // The authored battery visual carries a Bay part; the fallback cube does not, so its absence marks
        // the missing battery bundle and the shield stays unavailable.
        private const string AuthoredBayPartName = "Bay";

        private const string BundleFileName = "zenririx-ship-shield.bundle";
        private const string PrefabAddress = "assets/zenririx/shipsystems/shield/shieldemitter.prefab";
        private const string HumClipAddress = "assets/zenririx/shipsystems/shield/shieldhum.wav";
        private const string EmitterChildName = "Emitter";
        private const string FieldChildName = "Field";
        private const string MixerDonorItemName = "BigBolt";

        /// <summary>
        /// The attach probe retries no more than once per this many unscaled seconds while nothing
        /// is attached.
        /// </summary>
        private const float AttachIntervalSeconds = 0.5f;

        // The battery hum is a world voice: 3d spatial blend with linear near/far distances.
        private const float HumMinDistance = 1.5f;
        private const float HumMaxDistance = 14f;

        /// <summary>
        /// The pulse window is measured in unscaled time, so it runs at the same speed whatever the
        /// time scale.
        /// </summary>
        private const float PulseSeconds = 0.6f;
        private const float PulseMaxAlpha = 0.6f;
        private const float PulseAlphaGain = 4f;
        private const float PulseEmissiveGain = 8f;

        // A frame over this slow an attach stage gets into the MITEZOShipSystems.Perf report.
        private const double SlowAttachStepMilliseconds = 8.0;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

        /// <summary>
        /// Static state lives for the whole process. The prefab, hum clip and mixer group stay
        /// cached across presenters, and _attachUnavailable stays set once tripped, so a later
        /// presenter never probes again.
        /// </summary>
        private static BatteryShieldPresenter _presenter;
        private static bool _attachUnavailable;
        private static bool _humClipWarned;
        private static GameObject _prefab;
        private static AudioClip _humClip;
        private static AudioMixerGroup _humMixerGroup;
        private static bool _humMixerResolved;

        private bool _attached;
        private Transform _stationRoot;
        private Transform _visual;
        private GameObject _instance;
        private Transform _emitter;
        private Renderer _field;
        private AudioSource _hum;
        private float _nextAttachAt;
        private bool _fieldShown;
        private bool _humPlaying;

        /// <summary>
        /// Pulses write through a property block so the shared material asset is never changed;
        /// clearing the block restores the material's own values.
        /// </summary>
        private MaterialPropertyBlock _block;
        private bool _hasBaseColor;
        private bool _hasEmissive;
        private Color _baseColor;
        private Color _baseEmissive;
        private float _pulseAlpha;
        private float _pulseStartedAt;
        private bool _pulsing;
        private bool _removed;

        // Attach runs across several frames, one stage per Update: open the sidecar bundle, request and
        // await the prefab, instantiate it beside the battery visual, then request and await the hum clip.
        // Each stage's frame time is reported through MITEZOShipSystems.Perf when it runs slow.
        private AttachStage _attachStage;
        private AssetBundle _bundle;
        private Transform _stagedStationRoot;
        private AssetBundleRequest _prefabRequest;
        private AssetBundleRequest _humRequest;

        // Presentation is toggled here with the upgrade.
        internal static void Apply(bool present)
        {
            if (present)
            {
                if (_presenter == null)
                {
                    Create();
                }

                return;
            }

            // The static slot is cleared before Remove and Destroy run, so an Apply(true) that
            // comes in during teardown builds a new presenter rather than reusing the dying one.
            BatteryShieldPresenter presenter = _presenter;
            _presenter = null;
            if (presenter == null)
            {
                return;
            }

            // Remove runs here and again from OnDestroy; its _removed guard makes the second call
            // a no-op.
            presenter.Remove();
            Destroy(presenter.gameObject);
        }

        private static void Create()
        {
            GameObject host = new(PresenterName);
            StartOfRound round = StartOfRound.Instance;
            // The host moves into the round's scene so that it is unloaded along with that scene
            // rather than with whichever scene is active.
            if (round != null && round.gameObject.scene.IsValid() && host.scene != round.gameObject.scene)
            {
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                    host, round.gameObject.scene);
            }

            _presenter = host.AddComponent<BatteryShieldPresenter>();
        }

        private void Awake()
        {
            // The event is static, so Remove must unsubscribe it; otherwise the station would keep
            // calling into a destroyed presenter.
            ExternalBatteryStation.HitPresented += OnHitPresented;
        }

        private void OnDestroy()
        {
            Remove();
        }

        private void Update()
        {
            if (_removed)
            {
                return;
            }

            // Unity's overloaded null check reports a destroyed instance as null. This check must
            // run before the field and hum ticks so that they never touch a dead renderer or
            // source.
            if (_attached && _instance == null)
            {
                // The emitter was destroyed outside Remove (scene teardown); never act on dead objects.
                LoseAttachment();
            }

            if (_attachStage != AttachStage.None)
            {
                RunAttachStage();
            }
            else if (!_attached && !_attachUnavailable && Time.unscaledTime >= _nextAttachAt)
            {
                _nextAttachAt = Time.unscaledTime + AttachIntervalSeconds;
                _attachStage = AttachStage.LoadBundle;
                RunAttachStage();
            }

            if (!_attached)
            {
                return;
            }

            ShipSystemsController controller = ShipSystemsController.Instance;
            bool broken = controller != null && controller.BatteryBroken;
            TickField(broken);
            TickHum(broken);
        }

        // One bounded attach step per frame; the next Update resumes where this one left off.
        private void RunAttachStage()
        {
            AttachStage stage = _attachStage;
            long start = Stopwatch.GetTimestamp();
            try
            {
                switch (stage)
                {
                    case AttachStage.LoadBundle: LoadBundle(); break;
                    case AttachStage.RequestPrefab: RequestPrefab(); break;
                    case AttachStage.WaitPrefab: WaitPrefab(); break;
                    case AttachStage.Instantiate: InstantiateEmitter(); break;
                    case AttachStage.RequestHum: RequestHum(); break;
                    case AttachStage.WaitHum: WaitHum(); break;
                    case AttachStage.CreateHum: CreateHum(); break;
                }
            }
            catch
            {
                ResetAttachStaging();
                throw;
            }
            finally
            {
                ReportAttachStage(stage, start);
            }
        }

        private void LoadBundle()
        {
            Transform visual = FindFinishedBatteryVisual();
            if (visual == null)
            {
                _attachStage = AttachStage.None;
                return;
            }

            // A fallback cube sets _attachUnavailable, so the probe stops for the session and not
            // just for this frame.
            if (IsFallbackCube(visual))
            {
                return;
            }

            if (!SidecarBundle.TryLoad(BundleFileName, out _bundle))
            {
                Unavailable($"{BundleFileName} did not load");
                return;
            }

            // The parent is remembered so that later stages can detect a station that was
            // destroyed or swapped while the loads were pending.
            _stagedStationRoot = visual.parent;

            // The prefab is loaded once per process; later attaches go straight to instantiation.
            _attachStage = (_prefab != null ? AttachStage.Instantiate : AttachStage.RequestPrefab);
        }

        private void RequestPrefab()
        {
            // A destroyed station root compares equal to null through Unity's overload, which
            // cancels the attach between frames.
            if (!StagedStationStands())
            {
                return;
            }

            _prefabRequest = _bundle.LoadAssetAsync<GameObject>(PrefabAddress);
            _attachStage = AttachStage.WaitPrefab;
        }

        private void WaitPrefab()
        {
            if (!StagedStationStands() || !_prefabRequest.isDone)
            {
                return;
            }

            // A wrong asset type also yields null here and is treated the same as a missing asset.
            _prefab = _prefabRequest.asset as GameObject;
            _prefabRequest = null;
            if (_prefab == null)
            {
                Unavailable($"{BundleFileName} lacks {PrefabAddress}");
                return;
            }

            _attachStage = AttachStage.Instantiate;
        }

        private void InstantiateEmitter()
        {
            Transform visual = FindFinishedBatteryVisual();
            // A different parent means the station was rebuilt after LoadBundle, so the staged
            // loads may belong to a station that is gone.
            if (visual == null || visual.parent != _stagedStationRoot)
            {
                CancelAttach("battery station replaced");
                return;
            }

            if (IsFallbackCube(visual))
            {
                return;
            }

            Transform stationRoot = visual.parent;
            // Placed under the same parent with the visual's local pose, the emitter occupies the
            // battery's spot and moves with the station.
            GameObject instance = Instantiate(_prefab, stationRoot, false);
            bool complete = false;
            try
            {
                instance.name = InstanceName;
                Transform instanceTransform = instance.transform;
                instanceTransform.localPosition = visual.localPosition;
                instanceTransform.localRotation = visual.localRotation;
                instanceTransform.localScale = visual.localScale;
                // The layer is copied down the whole clone so it renders and culls like the
                // battery visual.
                SetLayer(instanceTransform, visual.gameObject.layer);

                Transform emitter = instanceTransform.Find(EmitterChildName);
                Transform fieldTransform = instanceTransform.Find(FieldChildName);
                Renderer field = fieldTransform != null ? fieldTransform.GetComponent<Renderer>() : null;
                if (emitter == null || field == null)
                {
                    Unavailable($"{PrefabAddress} lacks its {EmitterChildName} child or a rendered "
                        + $"{FieldChildName} child");
                    // Returning inside the try still runs the finally block, which destroys the
                    // incomplete clone; Unavailable has already reset staging.
                    return;
                }

                ReadFieldBaselines(field.sharedMaterial);

                _attached = true;
                _stationRoot = stationRoot;
                _visual = visual;
                _instance = instance;
                _emitter = emitter;
                _field = field;
                _fieldShown = field.enabled;
                complete = true;
            }
            finally
            {
                if (!complete)
                {
                    Destroy(instance);
                }
            }

            _stagedStationRoot = null;
            // Attachment is already complete here, so a hum failure leaves the emitter and field
            // working without sound.
            _attachStage = (_humClip != null ? AttachStage.CreateHum : AttachStage.RequestHum);
            ModuleLog.ShipSystems.LogInfo(
                $"[ShipSystems.BatteryShield] Emitter attached under {PathOf(stationRoot)} beside {BatteryVisualName} (field visible {BatteryShieldSettings.FieldVisible.Invoke()}, hum volume {BatteryShieldSettings.HumVolume.Invoke():0.00}).");
        }

        private void RequestHum()
        {
            // This stage is reached only from InstantiateEmitter in the same attach, while _bundle
            // still holds the bundle opened by LoadBundle.
            _humRequest = _bundle.LoadAssetAsync<AudioClip>(HumClipAddress);
            _attachStage = AttachStage.WaitHum;
        }

        private void WaitHum()
        {
            if (!_humRequest.isDone)
            {
                return;
            }

            _humClip = _humRequest.asset as AudioClip;
            _humRequest = null;
            if (_humClip != null)
            {
                _attachStage = AttachStage.CreateHum;
                return;
            }

            // The presenter stays attached with _hum null, and TickHum skips it. The warning is
            // logged once per process, but the clip is requested again on each later attach,
            // because _humClip stays null.
            ResetAttachStaging();
            if (!_humClipWarned)
            {
                _humClipWarned = true;
                ModuleLog.ShipSystems.LogWarning(
                    $"[ShipSystems.BatteryShield] {BundleFileName} lacks {HumClipAddress}; the shield emitter stays silent.");
            }
        }

        private void CreateHum()
        {
            ResetAttachStaging();
            _hum = CreateHumSource(_emitter.gameObject);
        }

        private static Transform FindFinishedBatteryVisual()
        {
            // The battery visual counts only once it stands under the ship's elevator transform and its
            // station root is active.
            StartOfRound round = StartOfRound.Instance;
            Transform elevator = round != null ? round.elevatorTransform : null;
            Transform visual = elevator != null ? elevator.Find(BatteryVisualPath) : null;
            // Only activeSelf of the station root is tested here, while BatteryVisible later
            // requires both objects to be active in the hierarchy.
            if (visual == null || !visual.parent.gameObject.activeSelf)
            {
                return null;
            }

            return visual;
        }

        // A battery visual without the authored Bay part is the fallback cube, so the attach stops for
        // the session.
        private bool IsFallbackCube(Transform visual)
        {
            if (visual.Find(AuthoredBayPartName) != null)
            {
                return false;
            }

            _attachUnavailable = true;
            ResetAttachStaging();
            ModuleLog.ShipSystems.LogInfo(
                $"[ShipSystems.BatteryShield] {BatteryVisualName} is the fallback cube (battery bundle unavailable); no shield emitter, field or hum this session.");
            return true;
        }

        private bool StagedStationStands()
        {
            if (_stagedStationRoot != null)
            {
                return true;
            }

            CancelAttach("battery station removed");
            return false;
        }

        private void CancelAttach(string reason)
        {
            ModuleLog.ShipSystems.LogInfo(
                $"[ShipSystems.BatteryShield] Attach stopped at {_attachStage} ({reason}); the next probe starts over.");
            ResetAttachStaging();
        }

        private void ResetAttachStaging()
        {
            _attachStage = AttachStage.None;
            _bundle = null;
            _stagedStationRoot = null;
            _prefabRequest = null;
            _humRequest = null;
        }

        private void Unavailable(string reason)
        {
            _attachUnavailable = true;
            ResetAttachStaging();
            ModuleLog.ShipSystems.LogWarning(
                $"[ShipSystems.BatteryShield] {reason}; no shield emitter, field or hum this session.");
        }

        // One line per attach stage whose frame exceeds the slow-step budget.
        private static void ReportAttachStage(AttachStage stage, long start)
        {
            // Converts stopwatch ticks to milliseconds. For example, 80,000 ticks at 10,000,000
            // ticks per second is 8.0 ms, which meets the threshold and is logged.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (ms >= SlowAttachStepMilliseconds)
            {
                ModuleLog.ShipSystems.LogWarning(
                    $"[MITEZOShipSystems.Perf] BatteryShield.Attach.{stage} frame={Time.frameCount} took {ms:0.00}ms.");
            }
        }

        // The battery counts as visible only while both the station root and the battery visual are active
        // in the hierarchy.
        private bool BatteryVisible
        {
            get
            {
                // Both references are non-null whenever this is read, because callers run only
                // while _attached is true, after Update's destroyed-instance check.
                return _stationRoot.gameObject.activeInHierarchy
                    && _visual.gameObject.activeInHierarchy;
            }
        }

        private void ReadFieldBaselines(Material material)
        {
            // A missing material or property turns off that half of the pulse; with both off, hits
            // never pulse.
            _hasBaseColor = material != null && material.HasProperty(BaseColorId);
            _hasEmissive = material != null && material.HasProperty(EmissiveColorId);
            _baseColor = _hasBaseColor ? material.GetColor(BaseColorId) : Color.clear;
            _baseEmissive = _hasEmissive ? material.GetColor(EmissiveColorId) : Color.black;
            // The pulse peak is four times the base alpha, capped at 0.6. A base alpha of 0.1
            // peaks at 0.4; a base alpha of 0.2 would reach 0.8 and is held at 0.6.
            _pulseAlpha = Mathf.Min(PulseMaxAlpha, _baseColor.a * PulseAlphaGain);
            // The block is created once and reused by later attaches.
            _block ??= new MaterialPropertyBlock();
        }

        // The hum loops on the emitter as a 3d source with linear rolloff, routed to the donor item's
        // mixer group.
        private static AudioSource CreateHumSource(GameObject emitter)
        {
            AudioSource source = emitter.AddComponent<AudioSource>();
            // Playback is left to TickHum, which starts and stops the source through its gate.
            source.playOnAwake = false;
            source.clip = _humClip;
            source.loop = true;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = HumMinDistance;
            source.maxDistance = HumMaxDistance;
            source.volume = BatteryShieldSettings.HumVolume.Invoke();
            source.outputAudioMixerGroup = ResolveHumMixerGroup();
            return source;
        }

        // Taken from the first donor item prefab that carries an audio source and kept once found; a miss
        // plays ungrouped rather than failing the attach.
        private static AudioMixerGroup ResolveHumMixerGroup()
        {
            if (_humMixerResolved)
            {
                return _humMixerGroup;
            }

            StartOfRound round = StartOfRound.Instance;
            // A null round or item list returns without marking the group resolved, so a later
            // call searches again.
            List<Item> donors = round != null && round.allItemsList != null
                ? round.allItemsList.itemsList : null;
            if (donors == null)
            {
                return null;
            }

            for (int index = 0; index < donors.Count; index++)
            {
                Item item = donors[index];
                // Only the donor named by MixerDonorItemName is considered; if none has an audio
                // source, nothing is cached and each new hum source repeats the search.
                if (item == null || item.name != MixerDonorItemName || item.spawnPrefab == null)
                {
                    continue;
                }

                AudioSource donor = item.spawnPrefab.GetComponent<AudioSource>();
                if (donor != null)
                {
                    _humMixerGroup = donor.outputAudioMixerGroup;
                    _humMixerResolved = true;
                    break;
                }
            }

            return _humMixerGroup;
        }

        // The field is shown only while the battery is intact and visible and the setting allows it; the
        // property block is released when the field hides so a later show resumes from the base color.
        private void TickField(bool broken)
        {
            bool show = !broken && BatteryVisible && BatteryShieldSettings.FieldVisible.Invoke();
            // Renderer state changes only on a transition, so the per-frame poll does not touch
            // the renderer while the state holds.
            if (show != _fieldShown)
            {
                _fieldShown = show;
                _field.enabled = show;
                if (!show)
                {
                    EndPulse();
                }
            }

            if (_pulsing)
            {
                TickPulse();
            }
        }

        // Raised by the battery station for each presented hit; the pulse is skipped while the field is
        // hidden.
        private void OnHitPresented()
        {
            // Pulses are dropped, not queued, while the field is hidden. A hit during a running
            // pulse restarts the window from full strength.
            if (!_attached || _instance == null || !_fieldShown || (!_hasBaseColor && !_hasEmissive))
            {
                return;
            }

            _pulseStartedAt = Time.unscaledTime;
            _pulsing = true;
            if (ShipSystemsBootstrap.VerboseLogging?.Value ?? false)
            {
                ModuleLog.ShipSystems.LogInfo("[ShipSystems.BatteryShield] Field pulse.");
            }
        }

        // Over a fixed realtime window the field starts at the capped pulse alpha and boosted emissive,
        // then eases back to the baseline read from the material.
        private void TickPulse()
        {
            float progress = (Time.unscaledTime - _pulseStartedAt) / PulseSeconds;
            if (progress >= 1f)
            {
                EndPulse();
                return;
            }

            // A quadratic ease-out from 1 to 0. At progress = 0.5 the ease is 0.25: alpha has covered a
            // quarter of the way from base toward the pulse peak, and emissive is the base times 1
            // + 8 × 0.25 = 3.
            float ease = (1f - progress) * (1f - progress);
            if (_hasBaseColor)
            {
                Color color = _baseColor;
                color.a = Mathf.Lerp(_baseColor.a, _pulseAlpha, ease);
                _block.SetColor(BaseColorId, color);
            }

            if (_hasEmissive)
            {
                _block.SetColor(EmissiveColorId, _baseEmissive * (1f + (PulseEmissiveGain * ease)));
            }

            _field.SetPropertyBlock(_block);
        }

        private void EndPulse()
        {
            if (!_pulsing)
            {
                return;
            }

            _pulsing = false;
            if (_field != null)
            {
                // Passing null clears all overrides, so the renderer returns to its material
                // values.
                _field.SetPropertyBlock(null);
            }
        }

        // The hum plays only while the ship has landed outside the ship phase, the battery is intact and
        // visible, and the volume is above silence; the gate is polled every frame.
        private void TickHum(bool broken)
        {
            if (_hum == null)
            {
                return;
            }

            float volume = BatteryShieldSettings.HumVolume.Invoke();
            string reason = HumStopReason(broken, volume);
            bool shouldPlay = reason == null;
            // The volume setting is applied only while the gate is open; a change made while
            // stopped takes effect at the next Play.
            if (shouldPlay && _hum.volume != volume)
            {
                _hum.volume = volume;
            }

            // Play and Stop are issued, and logged, only when the gate changes, so a looping
            // source is never restarted every frame.
            if (shouldPlay == _humPlaying)
            {
                return;
            }

            _humPlaying = shouldPlay;
            if (shouldPlay)
            {
                _hum.Play();
                ModuleLog.ShipSystems.LogInfo(
                    $"[ShipSystems.BatteryShield] Hum playing (clip {_hum.clip.name}, volume {volume:0.00}, linear {HumMinDistance:0.#}-{HumMaxDistance:0.#} m).");
            }
            else
            {
                _hum.Stop();
                ModuleLog.ShipSystems.LogInfo(
                    $"[ShipSystems.BatteryShield] Hum stopped ({reason}).");
            }
        }

        private string HumStopReason(bool broken, float volume)
        {
            StartOfRound round = StartOfRound.Instance;
            // The order of these checks sets which reason is logged when several apply at once;
            // not being landed wins.
            if (round == null || !round.shipHasLanded || round.inShipPhase)
            {
                return "ship not landed";
            }
            if (broken)
            {
                return "battery broken";
            }
            if (!BatteryVisible)
            {
                return "battery hidden";
            }
            if (volume <= 0f)
            {
                return "volume 0";
            }

            return null;
        }

        // The clones die with the station object, so a lost attachment returns to the probe state with
        // the source cold.
        private void LoseAttachment()
        {
            // No Stop call is needed, because the source was destroyed along with the emitter.
            if (_humPlaying)
            {
                ModuleLog.ShipSystems.LogInfo("[ShipSystems.BatteryShield] Hum stopped (battery station removed).");
            }

            ClearAttachment();
        }

        private void ClearAttachment()
        {
            ResetAttachStaging();
            _attached = false;
            _stationRoot = null;
            _visual = null;
            _instance = null;
            _emitter = null;
            _field = null;
            _hum = null;
            _fieldShown = false;
            _humPlaying = false;
            _pulsing = false;
        }

        private void Remove()
        {
            if (_removed)
            {
                return;
            }

            _removed = true;
            ExternalBatteryStation.HitPresented -= OnHitPresented;

            // Stop is called before Destroy so the hum ends this frame rather than when the
            // deferred destroy runs.
            if (_hum != null)
            {
                _hum.Stop();
            }
            if (_humPlaying)
            {
                ModuleLog.ShipSystems.LogInfo("[ShipSystems.BatteryShield] Hum stopped (presentation removed).");
            }

            if (_instance != null)
            {
                Destroy(_instance);
            }

            ClearAttachment();
            // Apply has already cleared the slot; this covers a presenter destroyed another way,
            // such as a scene unload.
            if (_presenter == this)
            {
                _presenter = null;
            }

            ModuleLog.ShipSystems.LogInfo("[ShipSystems.BatteryShield] Presentation removed.");
        }

        private static void SetLayer(Transform transform, int layer)
        {
            transform.gameObject.layer = layer;
            for (int index = 0; index < transform.childCount; index++)
            {
                SetLayer(transform.GetChild(index), layer);
            }
        }

        private static string PathOf(Transform transform)
        {
            StringBuilder builder = new StringBuilder(transform.name);
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
            {
                // Each ancestor is prepended, so a root A holding B holding C yields "A/B/C".
                builder.Insert(0, '/').Insert(0, parent.name);
            }

            return builder.ToString();
        }

        private enum AttachStage
        {
            None,
            LoadBundle,
            RequestPrefab,
            WaitPrefab,
            Instantiate,
            RequestHum,
            WaitHum,
            CreateHum,
        }
    }
}
