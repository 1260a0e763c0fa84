/*
 * Runs the ship's local power-loss effects, the battery audio and the vanilla monitor-wall
 * blackout. A battery failure runs as a coroutine of stages: cue, surge, an optional lights-list
 * refresh, flicker, then a timed blackout cadence. Each stage waits for a slot from the shared
 * `_failureStages` gate and rechecks `_batteryBroken` and `_shipPowerOnline` before it acts. Power
 * visuals go through either a local-only setter or a deduplicated setter that uses a server RPC on
 * the host. Both setters defer while a monitor takeover is active, and both swap cached screen
 * materials to a black material. Audio uses procedural fallback clips until disk clips load, one
 * file at a time.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using TelviVia.Bootstrap;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Power;
using ZENRIRIXCore.Modules.ShipSystems;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Ship power state, battery hit/fail effects, audio and monitor visuals.
    /// </summary>
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// `startedAt` must be on the `Time.realtimeSinceStartup` clock, because the cadence end
        /// times are built from it and compared against that clock. A stale check after each wait
        /// can end the sequence early.
        /// </summary>
        private IEnumerator RunBatteryFailureLocalEffects(float startedAt)
        {
            // The cue, surge, flicker and dim run one per frame, each under the shared stage lock,
            // so no single frame pays for the whole sequence.
            long stageStarted;
            // The loop yields one frame at a time until the gate grants a stage. `stageStarted`
            // comes back from `TryBegin` and is handed to `End` together with the stage name.
            while (!_failureStages.TryBegin(out stageStarted)) { yield return null; }
            // The battery may have been repaired, or power reported down, during the frames spent
            // waiting. Every stage therefore rechecks staleness before doing any visible work.
            if (EndFailureSequenceIfStale())
            {
                yield break;
            }

            // The procedural clips are created here on first use. If `ShipPowerDown.mp3` has not
            // finished its staged load yet, the cue below falls back to the synthesized fault
            // clip.
            EnsureBatteryAudioClips();
            _batteryStation?.ShowBrokenState();
            _batteryWarnings.Pulse(true);
            SetShipAlarmAnimation(true);
            PlayShipAudibleOneShot(_batteryPowerDownClip != null ? _batteryPowerDownClip : _batteryFaultClip, 0.85f);
            _failureStages.End("Cue", stageStarted);

            while (!_failureStages.TryBegin(out stageStarted)) { yield return null; }
            if (EndFailureSequenceIfStale())
            {
                yield break;
            }

            SurgeShipPowerLocal();
            _failureStages.End("Surge", stageStarted);

            // This stage seeds the flicker with a fresh allPoweredLightsAnimators list. If that refresh is
            // impossible, skip the flicker instead of flickering a stale list.
            bool refreshedLights = true;
            // When `RoundManager.Instance` is null this returns false, so `refreshedLights` stays
            // true. The flicker stage then still runs, but `FlickerPoweredLights` does nothing.
            if (PoweredLightsListMissing())
            {
                while (!_failureStages.TryBegin(out stageStarted)) { yield return null; }
                if (EndFailureSequenceIfStale())
                {
                    yield break;
                }

                // This returns false only when `RefreshLightsList` throws. In that case the
                // flicker stage is skipped entirely.
                refreshedLights = RefreshPoweredLightsList();
                _failureStages.End("LightsList", stageStarted);
            }

            if (refreshedLights)
            {
                while (!_failureStages.TryBegin(out stageStarted)) { yield return null; }
                if (EndFailureSequenceIfStale())
                {
                    yield break;
                }

                FlickerPoweredLights();
                _failureStages.End("Flicker", stageStarted);
            }

            // One stage owns the whole cadence.
            while (!_failureStages.TryBegin(out stageStarted)) { yield return null; }
            // Each entry is a step length in seconds, summed into absolute end times. With
            // `startedAt` = 10.00, step 0 ends at 10.08 and step 2 ends at 10.15 +
            // `SlowTickIntervalSeconds`.
            float[] flickerCadence = { 0.08f, SlowTickIntervalSeconds, 0.07f, 0.16f, 0.09f, 0.13f, 0.18f, 0.12f };
            float stepEndsAt = startedAt;
            bool stageLogged = false;
            for (int step = 0; step < flickerCadence.Length; step++)
            {
                // If the earlier stages finished at 10.10, step 0 (ending 10.08) is already past
                // and is skipped. Step 1 then waits only until 10.08 + `SlowTickIntervalSeconds`.
                stepEndsAt += flickerCadence[step];
                // Measured against wall time rather than accumulated WaitForSecondsRealtime calls, so the
                // frames the early stages spent on their own are subtracted instead of added to the tail.
                float remaining = stepEndsAt - Time.realtimeSinceStartup;
                // A skipped step never applies its visual state. The lights go straight to the
                // on/off parity of the first step whose end is still ahead.
                if (remaining <= 0f)
                {
                    continue;
                }

                if (EndFailureSequenceIfStale())
                {
                    yield break;
                }

                // Even steps turn visuals off and odd steps turn them on. So step 0 is dark, step
                // 1 lit, and so on up to step 7, which is lit until the final off below.
                SetShipPowerVisualStateLocal((step & 1) == 1);
                if (!stageLogged)
                {
                    stageLogged = true;
                    // Here `step` is the index of the first step actually shown, which equals the
                    // number of steps skipped before it. The `stageLogged` flag keeps this to one
                    // `End` per sequence.
                    _failureStages.End("Blackout", stageStarted, $"skippedSteps={step}");
                }

                // Only the time left in this step is waited. A step that is already partly
                // consumed is shortened, not restarted.
                yield return new WaitForSecondsRealtime(remaining);
            }

            if (EndFailureSequenceIfStale())
            {
                yield break;
            }

            // The cadence ends on a lit step (index 7), so this forces the ship dark as the
            // sequence's final state.
            SetShipPowerVisualStateLocal(false);
            if (!stageLogged)
            {
                // The last cadence step can land entirely under the early stages; the stage still happened.
                _failureStages.End("Blackout", stageStarted, $"skippedSteps={flickerCadence.Length}");
            }

            SetShipAlarmAnimation(false);
            // Clearing the handle on normal completion matches what `EndFailureSequenceIfStale`
            // does on an early exit.
            _batteryFailureLocalEffectsCoroutine = null;
        }

        /// <summary>
        /// Returns false, meaning carry on, only while the battery is broken and power is still
        /// reported online. Any other combination ends the sequence and clears the coroutine
        /// handle.
        /// </summary>
        private bool EndFailureSequenceIfStale()
        {
            if (_batteryBroken && _shipPowerOnline)
            {
                return false;
            }

            // Broken with power down: visuals are forced dark and the alarm is stopped. Repaired
            // battery: the visuals and alarm are left as they are.
            if (_batteryBroken)
            {
                SetShipPowerVisualStateLocal(false);
                SetShipAlarmAnimation(false);
            }

            _batteryFailureLocalEffectsCoroutine = null;
            return true;
        }

        /// <summary>
        /// An exception escaping a coroutine would stop it. The game call is therefore wrapped, and
        /// a failed surge only logs, so the later stages still run.
        /// </summary>
        private static void SurgeShipPowerLocal()
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                if (round != null)
                {
                    round.PowerSurgeShip();
                }
            }
            catch (Exception exception)
            {
                LogVerbose("Ship power surge effect skipped: " + exception.Message);
            }
        }

        /// <summary>
        /// True only when a `RoundManager` exists and its powered-lights list is null or empty. A
        /// missing manager counts as not missing.
        /// </summary>
        private static bool PoweredLightsListMissing()
        {
            RoundManager roundManager = RoundManager.Instance;
            return roundManager != null
                && (roundManager.allPoweredLightsAnimators == null
                    || roundManager.allPoweredLightsAnimators.Count == 0);
        }

        /// <summary>
        /// A missing `RoundManager` still returns true. Only an exception from `RefreshLightsList`
        /// makes the caller skip the flicker.
        /// </summary>
        private static bool RefreshPoweredLightsList()
        {
            try
            {
                RoundManager roundManager = RoundManager.Instance;
                if (roundManager != null)
                {
                    roundManager.RefreshLightsList();
                }

                return true;
            }
            catch (Exception exception)
            {
                LogVerbose("Powered light flicker skipped: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Wrapped like the surge, so a throwing `FlickerLights` call leaves the blackout stage
        /// free to run.
        /// </summary>
        private static void FlickerPoweredLights()
        {
            try
            {
                RoundManager roundManager = RoundManager.Instance;
                if (roundManager != null)
                {
                    roundManager.FlickerLights(true, false);
                }
            }
            catch (Exception exception)
            {
                LogVerbose("Powered light flicker skipped: " + exception.Message);
            }

        }

        /// <summary>
        /// Used for every flicker step. It affects only this client, never checks
        /// `_appliedPowerVisualOnline` and never updates it, so repeated toggles within a sequence
        /// each take effect.
        /// </summary>
        private void SetShipPowerVisualStateLocal(bool powerOnline)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return;
            }

            // The takeover check comes before any visual change, so a deferred state is only
            // recorded and nothing is switched.
            if (DeferPowerVisualDuringTakeover(powerOnline))
            {
                return;
            }

            try
            {
                ApplyPrimaryMapScreenPower(sor, powerOnline);
                // Local-only lights keep the rapid cadence toggles off the network. The
                // deduplicated path below uses the server RPC instead.
                sor.shipRoomLights?.SetShipLightsOnLocalClientOnly(powerOnline);

                ShipStatusSignals.PublishPowerVisual(powerOnline);
                SetVanillaShipScreensPoweredLocal(powerOnline);
            }
            catch (Exception exception)
            {
                LogVerbose("Local ship power visual sync failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Drives the `AlarmRinging` bool on the ship animator. A missing `StartOfRound`, ship
        /// object or `Animator` returns silently, and exceptions are only logged.
        /// </summary>
        private static void SetShipAlarmAnimation(bool active)
        {
            try
            {
                NetworkObject shipObj = StartOfRound.Instance?.shipAnimatorObject;
                Animator shipAnimator = shipObj != null ? shipObj.GetComponent<Animator>() : null;
                if (shipAnimator == null)
                {
                    return;
                }

                shipAnimator.SetBool("AlarmRinging", active);
            }
            catch (Exception exception)
            {
                LogVerbose("Ship alarm animation sync failed: " + exception.Message);
            }
        }

        /// <summary>
        /// The flag is set before the request goes out, so calls made before the loader's callback
        /// fires do not queue a second load.
        /// </summary>
        internal void PrewarmObjectiveChime()
        {
            if (_objectiveChimeRequested)
            {
                return;
            }

            _objectiveChimeRequested = true;
            global::TelviVia.Facility.Shared.FacilityAudioClipLoader.Request(
                this,
                ObjectiveChimeClipFile,
                clip => _objectiveChimeClip = clip);
        }

        /// <summary>
        /// Until the loader has assigned `_objectiveChimeClip`, the clip is null and
        /// `PlayShipAudibleOneShot` returns without sound.
        /// </summary>
        internal void PlayObjectiveChime()
        {
            PrewarmObjectiveChime();
            PlayShipAudibleOneShot(_objectiveChimeClip, 0.85f);
        }

        /// <summary>
        /// The synthesized clips give the cues something to play immediately. The disk load starts
        /// only once per controller, guarded by `_batteryAudioLoadStarted`.
        /// </summary>
        private void EnsureBatteryAudioClips()
        {
            if (_batteryThudClip == null)
            {
                // If `BatteryHit.mp3` resolves later, the staged loader overwrites this
                // synthesized thud.
                _batteryThudClip = CreateImpactThudClip();
            }

            if (_batteryFaultClip == null)
            {
                // No entry in the staged load list assigns `_batteryFaultClip`, so this
                // synthesized clip stays as the fault sound and as the fallback for the power-down
                // cue.
                _batteryFaultClip = CreateElectricalFaultClip();
            }

            if (!_batteryAudioLoadStarted)
            {
                _batteryAudioLoadStarted = true;
                // StartCoroutine is MonoBehaviour instance work and must stay on the Unity thread.
                StartCoroutine(LoadBatteryAudioClipsStaged());
            }
        }

        /// <summary>
        /// These properties are null until their file resolves. They stay null if the file is
        /// missing or fails to load.
        /// </summary>
        internal AudioClip BatteryWorkingLoopClip => _batteryWorkingLoopClip;
        internal AudioClip BatteryBrokenLoopClip => _batteryBrokenLoopClip;
        internal AudioClip BatteryAlarmClip => _batteryAlarmClip;

        /// <summary>Requests the battery station audio decode. Call from the round's first restore.</summary>
        internal void RequestBatteryAudioClips()
        {
            EnsureBatteryAudioClips();
        }

        /// <summary>
        /// Creates the station on first access and returns the same instance afterwards.
        /// </summary>
        private ExternalBatteryStation GetBatteryAudioStation()
        {
            if (_batteryStation == null)
            {
                _batteryStation = new ExternalBatteryStation(this);
            }

            return _batteryStation;
        }

        /// <summary>
        /// The battery station audio is seven WAV and MP3 files. They are decoded one per frame, each with
        /// a yield after the request is sent and one more after it resolves, so no frame contains more than
        /// one request or one clip destruction.
        /// </summary>
        private IEnumerator LoadBatteryAudioClipsStaged()
        {
            // Start a frame after the file write and any other startup work already in flight, so this
            // chain owns its own frames instead of stacking onto a busier one.
            yield return null;

            (string file, Action<AudioClip> assign)[] loads =
            {
                ("alarm_distant_1.wav", clip => _batteryAlarmClip = clip),
                ("WorkingBatteryLoop.mp3", clip => _batteryWorkingLoopClip = clip),
                ("BatteryHit.mp3", clip => _batteryThudClip = clip),
                ("BrokenBatteryLoop.mp3", clip => _batteryBrokenLoopClip = clip),
                ("ShipPowerDown.mp3", clip => _batteryPowerDownClip = clip),
                ("BatteryDock.mp3", clip => _batteryDockClip = clip),
                ("BatteryHitMonster.mp3", clip => _batteryHitMonsterClip = clip),
            };

            // `resolved` counts only the clips actually assigned through the wrapper callback, so
            // missing, failed or null clips are left out. A full success logs "7/7".
            int resolved = 0;
            // The first frame belongs to the yield above.
            int frames = 1;
            // Sums only the time spent inside `MoveNext`, not the frames spent waiting on yields.
            // This reflects main-thread cost rather than elapsed time.
            double cpuMilliseconds = 0;
            double maxStepMilliseconds = 0;
            string maxStepFile = "none";
            // Each yield is counted as one frame. On full success that is the 1 initial frame,
            // plus 6 frames between files, plus 4 loader yields per file: 35. A send that spans
            // several real frames still counts once.
            for (int load = 0; load < loads.Length; load++)
            {
                // Every file after the first begins a new frame.
                if (load > 0)
                {
                    yield return null;
                    frames++;
                }

                string file = loads[load].file;
                Action<AudioClip> assign = loads[load].assign;
                // Manual drive so each MoveNext is timed on its own. A try/catch around a `yield return`
                // is not allowed in iterator methods, so the move is wrapped instead and the failure flag
                // stands in for the throw.
                IEnumerator loader = LoadBatteryAudioClipFromDisk(file, clip =>
                {
                    // Wraps the per-file setter so that `resolved` rises only when the loader
                    // actually produces a clip.
                    assign(clip);
                    resolved++;
                });
                while (true)
                {
                    long moveStarted = Stopwatch.GetTimestamp();
                    bool more;
                    try
                    {
                        more = loader.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        ShipSystemsBootstrap.Log.LogWarning(
                            $"[MITEZOShipSystems] Battery audio load threw for {file}; retaining existing clip: {exception.Message}");
                        // A throw is treated as the loader finishing. The driver moves on to the
                        // next file, and the field keeps its previous value, for example the
                        // synthesized thud.
                        more = false;
                    }

                    double stepMilliseconds = SlowTickElapsedMilliseconds(moveStarted);
                    // `_batteryAudioLoadStage` is set by the loader during the step just timed.
                    // The log line therefore names the stage (`ResolvePath`, `Request`, `Send`,
                    // `ClipReady`, `Release`) whose work took that time.
                    ShipSystemsBootstrap.Log.LogInfo(
                        $"[MITEZOShipSystems.Perf] Battery.AudioStage.{_batteryAudioLoadStage} frame={Time.frameCount} took {stepMilliseconds:0.00}ms ({file}).");
                    cpuMilliseconds += stepMilliseconds;
                    if (stepMilliseconds > maxStepMilliseconds)
                    {
                        maxStepMilliseconds = stepMilliseconds;
                        maxStepFile = $"{file} {_batteryAudioLoadStage}";
                    }

                    if (!more)
                    {
                        break;
                    }

                    // Passes the loader's yielded value, null or the web request operation, up to
                    // Unity. Unity then waits on it as if the loader were running as its own
                    // coroutine.
                    yield return loader.Current;
                    frames++;
                }
            }

            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.Perf] Battery audio staged: {resolved}/{loads.Length} clip(s) over {frames} frame(s), " +
                $"mainThreadCpu={cpuMilliseconds:0.00}ms, maxStep={maxStepMilliseconds:0.00}ms ({maxStepFile}).");
        }

        /// <summary>
        /// On success this yields four times: after resolving the path, after creating the request,
        /// on the send, and after assigning the clip. The fifth `MoveNext` disposes the request and
        /// returns false.
        /// </summary>
        private IEnumerator LoadBatteryAudioClipFromDisk(string fileName, Action<AudioClip> assign)
        {
            _batteryAudioLoadStage = "ResolvePath";
            string path = ResolveBatteryAudioPath(fileName);
            // A missing file ends before the first yield. The driver then sees `MoveNext` return
            // false on its first call and logs a single step.
            if (string.IsNullOrEmpty(path))
            {
                ShipSystemsBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems] Battery audio missing: {fileName}; retaining existing clip if available.");
                yield break;
            }

            yield return null;

            _batteryAudioLoadStage = "Request";
            // `AbsoluteUri` turns the local path into a file URI. Any name not ending in `.wav` is
            // decoded as MPEG, and streaming is enabled only for `.mp3` names.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                new Uri(path).AbsoluteUri,
                fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.MPEG))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio =
                    fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
                yield return null;

                _batteryAudioLoadStage = "Send";
                yield return request.SendWebRequest();
                _batteryAudioLoadStage = "ClipReady";
                // A failed request logs and ends without calling `assign`, so the existing clip is
                // kept.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    ShipSystemsBootstrap.Log.LogInfo(
                        $"[MITEZOShipSystems] Failed loading battery audio '{path}': {request.error}");
                    yield break;
                }

                // A null clip also ends silently, with no `assign` call and no log.
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    yield break;
                }

                clip.name = $"MITEZOShipSystems_{fileName}";
                assign(clip);
                // Yielding after the assignment puts the request's disposal, on leaving the
                // `using` block, into a later frame of its own.
                yield return null;
                _batteryAudioLoadStage = "Release";
            }
        }

        /// <summary>
        /// Checks, in order: beside the plugin assembly, three named folders under the BepInEx
        /// plugin path, then `Audio` directly under it. The first existing file wins, and null is
        /// returned if none exists.
        /// </summary>
        internal static string ResolveBatteryAudioPath(string fileName)
        {
            // An empty assembly location makes the first candidate null, and the existence check
            // skips it.
            string assemblyDirectory = System.IO.Path.GetDirectoryName(typeof(ShipSystemsBootstrap).Assembly.Location) ?? string.Empty;
            string[] candidates =
            {
                string.IsNullOrWhiteSpace(assemblyDirectory)
                    ? null
                    : System.IO.Path.Combine(assemblyDirectory, "Audio", fileName),
                System.IO.Path.Combine(BepInEx.Paths.PluginPath, "PririVia", "Audio", fileName),
                System.IO.Path.Combine(BepInEx.Paths.PluginPath, "zenririx-PririVia", "Audio", fileName),
                System.IO.Path.Combine(BepInEx.Paths.PluginPath, "zenririx-TelviVia", "Audio", fileName),
                System.IO.Path.Combine(BepInEx.Paths.PluginPath, "Audio", fileName)
            };

            for (int index = 0; index < candidates.Length; index++)
            {
                string candidate = candidates[index];
                if (!string.IsNullOrWhiteSpace(candidate) && System.IO.File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// A null clip returns before anything else happens. No source is created or moved.
        /// </summary>
        private void PlayShipAudibleOneShot(AudioClip clip, float volume)
        {
            if (clip == null)
            {
                return;
            }

            // The station's audio root is preferred. The elevator transform is used only when the
            // station is missing or has no root.
            Transform shipAudioRoot = _batteryStation != null ? _batteryStation.AudioRoot : null;
            StartOfRound round = StartOfRound.Instance;
            if (shipAudioRoot == null && round != null)
            {
                shipAudioRoot = round.elevatorTransform;
            }

            // Battery cues are gameplay audio, not a trigger for building the custom ship room.
            if (shipAudioRoot == null || !shipAudioRoot.gameObject.activeInHierarchy)
            {
                return;
            }

            // One cue source is created lazily and reused. `loop` and `volume` are set after
            // `ConfigureShipCueSource`, so these two values win over whatever it sets.
            if (_shipCueSource == null)
            {
                GameObject sourceObject = new GameObject("MITEZOShipSystems_ShipCueAudio");
                _shipCueSource = sourceObject.AddComponent<AudioSource>();
                ExternalBatteryStation.ConfigureShipCueSource(_shipCueSource);
                _shipCueSource.loop = false;
                _shipCueSource.volume = 1f;
            }

            // The source is reparented whenever the chosen root changes. Passing false keeps its
            // local transform relative to the new parent.
            if (_shipCueSource.transform.parent != shipAudioRoot)
            {
                _shipCueSource.transform.SetParent(shipAudioRoot, false);
            }

            if (!_shipCueSource.gameObject.activeSelf)
            {
                _shipCueSource.gameObject.SetActive(true);
            }

            // `PlayOneShot` layers on top of any cue still playing on the same source. A volume of
            // 1.3 is clamped to 1.
            _shipCueSource.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        /// <summary>
        /// Destroys the cue source outright. The next `PlayShipAudibleOneShot` then builds a fresh
        /// one.
        /// </summary>
        private void StopShipAudio()
        {
            if (_shipCueSource == null)
            {
                return;
            }

            _shipCueSource.Stop();
            Object.Destroy(_shipCueSource.gameObject);
            _shipCueSource = null;
        }

        /// <summary>
        /// Creates a new 3D source for each call, so overlapping impacts at different positions
        /// each keep their own position and falloff.
        /// </summary>
        private void PlayWorldOneShot(AudioClip clip, Vector3 position, float volume, float maxDistance)
        {
            if (clip == null)
            {
                return;
            }

            GameObject sourceObject = new GameObject("MITEZOShipSystems_BatteryImpactAudio");
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.elevatorTransform != null)
            {
                sourceObject.transform.SetParent(round.elevatorTransform, false);
            }

            // The position is set after parenting, so it is in world space, not relative to the
            // elevator.
            sourceObject.transform.position = position;
            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            // The range is floored at 12, so a requested `maxDistance` of 5 becomes 12.
            source.maxDistance = Mathf.Max(12f, maxDistance);
            source.volume = Mathf.Clamp01(volume);
            source.PlayOneShot(clip);
            // The object is destroyed 0.25 s after the clip's length. For the 0.34 s thud that is
            // 0.59 s after creation.
            Object.Destroy(sourceObject, clip.length + 0.25f);
        }

        private bool DeferPowerVisualDuringTakeover(bool powerOnline)
        {
            if (!ExternalMonitorTakeoverActive)
            {
                return false;
            }

            _powerVisualDeferred = true;
            _deferredPowerVisualOnline = powerOnline;
            // Clearing the applied value makes the next `ApplyShipPowerVisualState` after the
            // takeover run, even if its state matches the last one applied.
            _appliedPowerVisualOnline = null;
            LogVerbose($"Ship power visual deferred during external monitor takeover (online={powerOnline}).");
            return true;
        }

        private void ApplyPrimaryMapScreenPower(StartOfRound sor, bool powerOnline)
        {
            // Switching the map screen power also rewires the map render camera's target texture,
            // regardless of which screen the camera is plugged into, so it is held back while the
            // primary monitor is taken over.
            if (PrimaryMonitorTakeoverActiveScope)
            {
                _primaryMapScreenPowerDeferred = true;
                _deferredPrimaryMapScreenPowerOnline = powerOnline;
                LogVerbose($"Primary map-screen power deferred during monitor takeover (online={powerOnline}).");
                return;
            }

            sor?.mapScreen?.SwitchScreenOn(powerOnline);
        }

        /// <summary>
        /// The networked power setter. It is skipped when the state is unchanged, and it requests
        /// the monitor census on the off edge.
        /// </summary>
        private void ApplyShipPowerVisualState(bool powerOnline)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return;
            }

            if (DeferPowerVisualDuringTakeover(powerOnline))
            {
                return;
            }

            // `_appliedPowerVisualOnline` is a nullable bool, so null never equals true or false
            // and the first call after a reset always applies.
            if (_appliedPowerVisualOnline == powerOnline)
            {
                return;
            }

            _appliedPowerVisualOnline = powerOnline;
            try
            {
                ApplyPrimaryMapScreenPower(sor, powerOnline);
                // The host pushes the lights state through the server RPC. Other clients change
                // only their own lights.
                if (sor.IsServer)
                {
                    sor.shipRoomLights?.SetShipLightsServerRpc(powerOnline);
                }
                else
                {
                    sor.shipRoomLights?.SetShipLightsOnLocalClientOnly(powerOnline);
                }

                ShipStatusSignals.PublishPowerVisual(powerOnline);
                SetVanillaShipScreensPoweredLocal(powerOnline);
                // The off edge queues the one-time census for a later frame. The on edge clears
                // any census still pending.
                if (!powerOnline)
                {
                    RequestMonitorWallCensus();
                }
                else
                {
                    _monitorWallCensusPending = false;
                }
            }
            catch (Exception exception)
            {
                LogVerbose("Ship power visual sync failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Deduplicated on `_shipScreenPowerOff`, so repeated calls with the same state do no work.
        /// </summary>
        private void SetVanillaShipScreensPoweredLocal(bool powerOnline)
        {
            bool powerOff = !powerOnline;
            if (_shipScreenPowerOff == powerOff)
            {
                return;
            }

            _shipScreenPowerOff = powerOff;
            try
            {
                if (powerOff)
                {
                    // The cache is built only on the off edge. Turning back on restores the stored
                    // original arrays.
                    BuildShipScreenPowerCacheIfNeeded();
                }

                for (int index = 0; index < _shipScreenRenderers.Count; index++)
                {
                    MeshRenderer renderer = _shipScreenRenderers[index];
                    if (renderer == null)
                    {
                        continue;
                    }

                    // `_shipScreenRenderers`, `_shipScreenBlackMaterials` and
                    // `_shipScreenOriginalMaterials` are parallel lists that share one index per
                    // renderer.
                    renderer.sharedMaterials = powerOff
                        ? _shipScreenBlackMaterials[index]
                        : _shipScreenOriginalMaterials[index];
                }
            }
            catch (Exception exception)
            {
                LogVerbose("Vanilla ship screen power swap failed: " + exception.Message);
            }
        }

        private void BuildShipScreenPowerCacheIfNeeded()
        {
            // The cache is valid only when it is non-empty and none of its renderers has been
            // destroyed, since Unity's `==` treats destroyed objects as null.
            bool cacheValid = _shipScreenRenderers.Count > 0;
            for (int index = 0; cacheValid && index < _shipScreenRenderers.Count; index++)
            {
                if (_shipScreenRenderers[index] == null)
                {
                    cacheValid = false;
                }
            }

            if (cacheValid)
            {
                return;
            }

            // All three lists are cleared together so their indices stay aligned.
            _shipScreenRenderers.Clear();
            _shipScreenOriginalMaterials.Clear();
            _shipScreenBlackMaterials.Clear();

            // GI's monitor pipeline disables vanilla screen meshes and owns power for its own screens.
            if (GeneralImprovementsMonitors.BetterMonitorsActive)
            {
                // With `BetterMonitorsActive` the cache stays empty, so the swap loop finds
                // nothing to change.
                GeneralImprovementsMonitors.LogStandDown(
                    ShipSystemsBootstrap.Log,
                    "the ship-screen power blackout",
                    "GI disabled the vanilla screen meshes and owns monitor power for its own; a sharedMaterial swap onto GI screens would be adopted permanently");
                return;
            }

            EnsureShipScreenBlackMaterial();
            MeshRenderer[] renderers = GetMonitorWallRenderers();
            // With no wall root the cache stays empty. An empty cache counts as invalid, so a
            // later off edge searches again.
            if (_monitorWallRoot == null)
            {
                return;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                MeshRenderer renderer = renderers[index];
                // Only renderers on objects named `Cube` or `SingleScreen` are considered.
                if (renderer == null || (renderer.gameObject.name != "Cube" && renderer.gameObject.name != "SingleScreen"))
                {
                    continue;
                }

                Material[] originals = renderer.sharedMaterials;
                // The clone keeps the original array untouched, so power-on can restore it
                // exactly.
                Material[] blacks = (Material[])originals.Clone();
                bool changed = false;
                for (int materialIndex = 0; materialIndex < blacks.Length; materialIndex++)
                {
                    string materialName = blacks[materialIndex] != null ? blacks[materialIndex].name ?? string.Empty : string.Empty;
                    // Only slots whose material name starts with `ShipScreen`, case-insensitively,
                    // are blacked out. Other slots keep their own material.
                    if (materialName.StartsWith("ShipScreen", StringComparison.OrdinalIgnoreCase))
                    {
                        blacks[materialIndex] = _shipScreenBlackMaterial;
                        changed = true;
                    }
                }

                // Renderers without a matching slot are not stored at all.
                if (!changed)
                {
                    continue;
                }

                _shipScreenRenderers.Add(renderer);
                _shipScreenOriginalMaterials.Add(originals);
                _shipScreenBlackMaterials.Add(blacks);
            }
        }

        private void EnsureShipScreenBlackMaterial()
        {
            if (_shipScreenBlackMaterial != null)
            {
                return;
            }

            // `HDRP/Unlit` is tried first, then `Standard`.
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
            _shipScreenBlackMaterial = new Material(shader)
            {
                name = "MITEZOShipSystems_ScreenOffBlack",
                color = Color.black
            };
            // `color` sets `_Color`. `_UnlitColor` and `_BaseColor` are also set when present, so
            // the material is black whichever of these properties the shader reads.
            if (_shipScreenBlackMaterial.HasProperty("_UnlitColor"))
            {
                _shipScreenBlackMaterial.SetColor("_UnlitColor", Color.black);
            }

            if (_shipScreenBlackMaterial.HasProperty("_BaseColor"))
            {
                _shipScreenBlackMaterial.SetColor("_BaseColor", Color.black);
            }
        }

        /// <summary>
        /// Returns the cached snapshot while it is intact. Otherwise it searches again and replaces
        /// both the root and the renderer array.
        /// </summary>
        private MeshRenderer[] GetMonitorWallRenderers()
        {
            if (MonitorWallSnapshotValid())
            {
                return _monitorWallRenderers;
            }

            // `GameObject.Find` matches only active objects. Children are collected including
            // inactive ones, so screens that are switched off later are still captured.
            GameObject wall = GameObject.Find(MonitorWallPath);
            _monitorWallRoot = wall != null ? wall.transform : null;
            _monitorWallRenderers = wall != null ? wall.GetComponentsInChildren<MeshRenderer>(true) : Array.Empty<MeshRenderer>();
            return _monitorWallRenderers;
        }

        /// <summary>
        /// A null root makes the snapshot invalid even when the renderer array is empty.
        /// </summary>
        private bool MonitorWallSnapshotValid()
        {
            if (_monitorWallRoot == null)
            {
                return false;
            }

            for (int index = 0; index < _monitorWallRenderers.Length; index++)
            {
                if (_monitorWallRenderers[index] == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the MonitorWall find and the black material creation off the blackout edge, at most every
        /// two seconds, and holds off while the battery is broken, power is down, or a battery station
        /// build or world-work frame owns the frame budget.
        /// </summary>
        private void TickMonitorWallPrewarm()
        {
            if (_batteryBroken ||
                !_shipPowerOnline ||
                _firstTimeWorldWorkThisFrame ||
                (_batteryStation != null && _batteryStation.IsBuilding) ||
                Time.unscaledTime < _nextMonitorWallPrewarmAt)
            {
                return;
            }

            // The next prewarm time is set before the work, so a throw still waits the full
            // interval before retrying.
            _nextMonitorWallPrewarmAt = Time.unscaledTime + MonitorWallPrewarmIntervalSeconds;
            try
            {
                // Skipped under `BetterMonitorsActive`, matching the stand-down in the cache
                // builder.
                if (!GeneralImprovementsMonitors.BetterMonitorsActive)
                {
                    EnsureShipScreenBlackMaterial();
                }

                GetMonitorWallRenderers();
            }
            catch (Exception exception)
            {
                LogVerbose("Monitor wall prewarm failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Defers the monitor-wall census to TickMonitorWallCensus, one log line per round.
        /// </summary>
        private void RequestMonitorWallCensus()
        {
            // Once the census has been logged, later requests are ignored.
            if (_loggedMonitorWallState)
            {
                return;
            }

            _monitorWallCensusPending = true;
            _failureStages.DeferThisFrame(); // GetMonitorWallRenderers on a cold cache is a whole-scene search
        }

        /// <summary>
        /// Runs the pending census one frame after the blackout with its lock free, so the blackout seen
        /// by the client is not charged with a whole-scene renderer search. On a suppressed frame the
        /// request stays pending and the next frame retries.
        /// </summary>
        private void TickMonitorWallCensus()
        {
            // If power came back first, `ApplyShipPowerVisualState` has already cleared the
            // pending flag. A gate refusal leaves the flag set for the next tick.
            if (!_monitorWallCensusPending
                || !_shipScreenPowerOff
                || !_failureStages.TryBegin(out long censusStarted))
            {
                return;
            }

            // Cleared before the census runs, so one request produces at most one attempt.
            _monitorWallCensusPending = false;
            int censusRendererCount = LogMonitorWallStateOnce();
            _failureStages.End("Census", censusStarted, $"renderers={censusRendererCount}");
        }

        private int LogMonitorWallStateOnce()
        {
            if (_loggedMonitorWallState)
            {
                return 0;
            }

            // The flag is set before the work, so a missing wall or an exception still uses up the
            // single census.
            _loggedMonitorWallState = true;
            int censused = 0;
            try
            {
                MeshRenderer[] renderers = GetMonitorWallRenderers();
                if (_monitorWallRoot == null || !_monitorWallRoot.gameObject.activeInHierarchy)
                {
                    ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.PowerOff] MonitorWall not found for census.");
                    return 0;
                }

                for (int index = 0; index < renderers.Length; index++)
                {
                    MeshRenderer renderer = renderers[index];
                    // Disabled renderers and inactive objects are left out of both the log and the
                    // returned count.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Material[] materials = renderer.sharedMaterials;
                    string detail = string.Empty;
                    for (int mi = 0; mi < materials.Length; mi++)
                    {
                        Material material = materials[mi];
                        if (material == null)
                        {
                            continue;
                        }

                        // A material counts as emissive only if it has `_EmissiveColor` and that
                        // colour's largest component is above 0.01.
                        bool emissive = material.HasProperty("_EmissiveColor") && material.GetColor("_EmissiveColor").maxColorComponent > 0.01f;
                        detail += $"{material.name}(emissive={emissive}); ";
                    }

                    ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.PowerOff] MonitorWall renderer '{renderer.gameObject.name}': {detail}");
                    censused++;
                }
            }
            catch (Exception exception)
            {
                LogVerbose("Monitor wall census failed: " + exception.Message);
            }

            return censused;
        }

        /// <summary>
        /// Builds a 0.34 s mono clip at 44100 Hz, which is 14994 samples. It combines a sine that
        /// falls from 78 Hz to 38 Hz with smoothed noise, under a fast decay.
        /// </summary>
        private static AudioClip CreateImpactThudClip()
        {
            const int sampleRate = 44100;
            const float durationSeconds = 0.34f;
            int sampleCount = Mathf.Max(1, Mathf.RoundToInt(durationSeconds * sampleRate));
            float[] samples = new float[sampleCount];
            float thudPhase = 0f;
            float noiseSmooth = 0f;

            for (int index = 0; index < sampleCount; index++)
            {
                float normalized = index / (float)sampleCount;
                float thudFrequency = Mathf.Lerp(78f, 38f, normalized);
                // Phase is accumulated in cycles rather than computed from frequency times time.
                // This keeps the falling sweep continuous, without jumps in the waveform.
                thudPhase += thudFrequency / sampleRate;
                // At the last sample the envelope is about e^-10.5, so the tail is effectively
                // silent.
                float envelope = Mathf.Exp(-normalized * 10.5f);
                // A one-pole low-pass over random values in [-1, 1). A coefficient of 0.12 moves
                // 12% toward each new value.
                noiseSmooth += (UnityEngine.Random.value * 2f - 1f - noiseSmooth) * 0.12f;
                float thud = Mathf.Sin(thudPhase * Mathf.PI * 2f) * 0.95f;
                samples[index] = (thud + noiseSmooth * 0.35f) * envelope * 0.9f;
            }

            AudioClip clip = AudioClip.Create("MITEZOShipSystems_BatteryImpact", sampleCount, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 1.35 s mono clip of 59535 samples. It layers smoothed noise with a decaying 45
        /// Hz tone under a `1 - normalized²` fade.
        /// </summary>
        private static AudioClip CreateElectricalFaultClip()
        {
            const int sampleRate = 44100;
            const float durationSeconds = 1.35f;
            int sampleCount = Mathf.Max(1, Mathf.RoundToInt(durationSeconds * sampleRate));
            float[] samples = new float[sampleCount];
            float noiseSmooth = 0f;
            float arcPhase = 0f;

            for (int index = 0; index < sampleCount; index++)
            {
                float normalized = index / (float)sampleCount;
                float noise = UnityEngine.Random.value * 2f - 1f;
                noiseSmooth += (noise - noiseSmooth) * 0.06f;
                arcPhase += 45f / sampleRate;
                float arc = Mathf.Sin(arcPhase * Mathf.PI * 2f) * Mathf.Exp(-normalized * 7.5f) * 0.62f;
                // `sin(normalized * 36π)` completes 18 cycles across the clip, making the noise
                // level wobble by ±0.2 around 1.2.
                float shaped = noiseSmooth * (1.2f + Mathf.Sin(normalized * Mathf.PI * 36f) * 0.2f);
                // At the halfway point (`normalized` = 0.5) the fade is 0.75. It reaches 0 at the
                // end.
                float fade = Mathf.Clamp01(1f - normalized * normalized);
                samples[index] = (shaped * 0.45f + arc) * fade * 0.68f;
            }

            AudioClip clip = AudioClip.Create("MITEZOShipSystems_BatteryFailure", sampleCount, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
