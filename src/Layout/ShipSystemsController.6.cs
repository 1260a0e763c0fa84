/*
 * Plays the client-side half of the ship's power, battery and fuel-chute systems. Named network
 * message handlers decode what the server sends and turn it into local state, battery and fuel
 * effects, and alarm changes. Two restore handlers on the listening server pass the sender on to
 * server-side request handlers. A received power snapshot overwrites the local power fields and
 * triggers the emergency protocol only when the online/broken pair changes. A battery failure runs
 * as a coroutine in gated stages: audio cue, surge, light refresh and flicker, then a realtime
 * on/off blackout cadence. Battery audio clips are loaded from disk once, one clip per frame, and
 * each step is timed for the performance log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Netcode = Unity.Netcode;
using Unity.Collections;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Power;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using CanvasScaler = UnityEngine.UI.CanvasScaler;
using Outline = UnityEngine.UI.Outline;
using Object = UnityEngine.Object;
using Component = UnityEngine.Component;
using Image = UnityEngine.UI.Image;
using Mesh = UnityEngine.Mesh;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Character = GameNetworkManager;
using HD = UnityEngine.Rendering.HighDefinition;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        private void OnReceiveFuelChuteState(ulong senderClientId, FastBufferReader reader)
        {
            // Peers that are not the listening server accept the chute state only from the server.
            // The stored flag is set before the chute object is updated, so the state is kept even
            // when no chute exists locally.
            if (NetworkRole.IsListeningServer() || !NamedMessages.IsServerMessage(senderClientId)) return;
            try
            {
                reader.ReadValueSafe(out bool open);
                _fuelChuteOpen = open;
                // The false argument is passed through to SetOpenLocal unchanged, alongside the
                // received open flag.
                _fuelChute?.SetOpenLocal(open, false);
            }
            catch (Exception ex) { ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed chute state: {ex.Message}"); }
        }

        private void OnReceiveFuelRouteDenied(ulong senderClientId, FastBufferReader reader)
        {
            // This handler has no listening-server check, so any peer that passes the
            // server-message check shows the tip.
            if (!NamedMessages.IsServerMessage(senderClientId)) return;
            try
            {
                reader.ReadValueSafe(out FixedString128Bytes reason);
                HUDManager.Instance?.DisplayTip("SHIP FUEL LOW", reason.ToString(), true, false, "LC_Tip1");
                // Only the first Terminal found in the scene has its credits cooldown cleared, and
                // nothing happens if none exists.
                Terminal localTerminal = FindObjectOfType<Terminal>();
                if (localTerminal != null) localTerminal.useCreditsCooldown = false;
            }
            catch (Exception ex) { ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed fuel denial: {ex.Message}"); }
        }

        private void OnReceiveFuelChuteFeedback(ulong senderClientId, FastBufferReader reader)
        {
            // Swallow feedback is only replayed on peers that are not the listening server, and
            // only when the server sent it.
            if (!NamedMessages.IsServerMessage(senderClientId) || NetworkRole.IsListeningServer()) return;
            try
            {
                // Both ints are read in this order before anything plays, so a short payload
                // throws and nothing plays.
                reader.ReadValueSafe(out int source);
                reader.ReadValueSafe(out int soundEntry);
                _fuelChute?.PlaySwallowLocal(source, soundEntry);
            }
            catch (Exception ex) { ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed chute feedback: {ex.Message}"); }
        }

        private void OnReceiveAbilityEvent(ulong senderClientId, FastBufferReader reader)
        {
            // Nothing is read when systems are disabled, and an event code that matches no case
            // below does nothing.
            if (!SystemsEnabled || !NamedMessages.IsServerMessage(senderClientId)) return;
            reader.ReadValueSafe(out int abilityEvent);
            switch (abilityEvent)
            {
                // This case and the next both show the broken station. This one also starts the
                // staged local failure sequence, and the next forces the hangar door open instead.
                case 4: { _batteryStation?.ShowBrokenState(); StartBatteryFailureLocalEffects(); break; }
                case 3: { _batteryStation?.ShowBrokenState(); ForceHangarDoorOpenLocal(); break; }
                case 7: { PlayBatteryCriticalLocal(); break; }
                // Codes 8 and 6 both restore the battery locally and stop the alarm animation.
                // They differ only in the flag given to OnBatteryRestoredLocal.
                case 8: { OnBatteryRestoredLocal(false); SetShipAlarmAnimation(false); break; }
                case 5:
                {
                    // The feedback position falls back from the battery socket to the elevator
                    // transform, then to the world origin when neither is available.
                    Vector3 socketPosition = TryGetBatterySocketPosition(out Vector3 batterySocketPosition) ? batterySocketPosition : StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
                    PlayBatterySabotageFeedbackLocal(socketPosition, 1, false);
                    break;
                }
                case 6:
                {
                    OnBatteryRestoredLocal(true);
                    SetShipAlarmAnimation(false);
                    break;
                }
                case 10:
                {
                    Vector3 socketPosition = TryGetBatterySocketPosition(out Vector3 batterySocketPosition) ? batterySocketPosition : StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
                    // The same position fallback as code 5 applies, but the last argument to the
                    // feedback call is true.
                    PlayBatterySabotageFeedbackLocal(socketPosition, 1, true);
                    break;
                }
                case 11:
                    _batteryStation?.EndSabotageAlarm("host-stop");
                    break;
            }
        }

        private void OnReceiveBatteryRestore(ulong senderClientId, FastBufferReader reader)
        {
            // Only the listening server acts on this request. The payload is never read; the
            // sender's client id and the player found for it are the whole request.
            if (!NetworkRole.IsListeningServer()) return;
            ServerHandleBatteryRestoreRequest(senderClientId, FindPlayerByClientId(senderClientId));
        }

        private void OnReceiveTechnicianRepair(ulong senderClientId, FastBufferReader reader)
        {
            if (!NetworkRole.IsListeningServer()) return;
            ServerHandleTechnicianRepairRequest(senderClientId, FindPlayerByClientId(senderClientId));
        }

        private void OnReceiveRestoreItemConsumed(ulong senderClientId, FastBufferReader reader)
        {
            // Both values are read before anything is applied, so a truncated message is logged
            // and dropped rather than applied half-read.
            if (NetworkRole.IsListeningServer() || !NamedMessages.IsServerMessage(senderClientId)) return;
            int phase;
            ulong itemId;
            try
            {
                reader.ReadValueSafe(out phase);
                reader.ReadValueSafe(out itemId);
            }
            catch (Exception ex) { ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed restore item consumed: {ex.Message}"); return; }
            ApplyRestoreItemConsumedLocal(phase, itemId);
        }

        // Viewer side of a battery shock: the host names the enemy; its local instance is
        // looked up by network identity and the arc is played at it.
        private void OnReceiveBatteryShock(ulong senderClientId, FastBufferReader reader)
        {
            // Listening servers skip this because the effect is already shown there. Clients also
            // drop it when systems are off or the sender is not the server.
            if (NetworkRole.IsListeningServer() || !SystemsEnabled || !NamedMessages.IsServerMessage(senderClientId)) return;
            ulong enemyNetworkId;
            Vector3 battery;
            Vector3 enemyPoint;
            byte outcome;
            try
            {
                // The read order (id, battery position, enemy point, outcome byte) has to match
                // the order the server writes.
                reader.ReadValueSafe(out enemyNetworkId);
                reader.ReadValueSafe(out battery);
                reader.ReadValueSafe(out enemyPoint);
                reader.ReadValueSafe(out outcome);
            }
            catch (Exception exception) { ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed battery shock: {exception.Message}"); return; }

            Transform victim = null;
            NetworkManager manager = NetworkManager.Singleton;
            // A zero id means no enemy. The arc still plays with a null victim when the id is zero
            // or the enemy is not spawned on this peer, with enemyPoint given alongside.
            if (enemyNetworkId != 0 && manager != null && manager.SpawnManager != null &&
                manager.SpawnManager.SpawnedObjects.TryGetValue(enemyNetworkId, out NetworkObject enemy) && enemy != null)
                victim = enemy.transform;

            Upgrades.SurgeGuard.SurgeGuardArc.Play(battery, victim, enemyPoint);
            // The outcome byte is only cast to SurgeGuardOutcome for this log line and does not
            // change the effect.
            LogVerbose($"Battery shock from the host: {(SurgeGuardOutcome)outcome}, enemy {enemyNetworkId} {(victim != null ? "found" : "not spawned here")}.");
        }

        private ShipPowerSnapshot CapturePowerSnapshot()
        {
            // The field order here has to match the order ApplyReceivedPowerSnapshot reads from
            // the snapshot on receivers.
            return new ShipPowerSnapshot(_power, GetPowerCapacity(), _shipPowerOnline,
                _batteryBroken, _restoreObjectiveActive, _restoreUsesSpareBattery,
                BatteryFreeRepairAvailable, _batteryShockSpent);
        }

        private void ApplyReceivedPowerSnapshot(in ShipPowerSnapshot snapshot)
        {
            // Power is clamped to the received capacity, with a floor of 1. For example, power 150
            // with capacity 100 becomes 100, and with capacity 0 any power lands in 0..1.
            _power = Mathf.Clamp(snapshot.Power, 0f, Mathf.Max(1f, snapshot.Capacity));
            _shipPowerOnline = snapshot.Online;
            _batteryBroken = snapshot.Broken;
            _restoreObjectiveActive = snapshot.RestoreObjective;
            _restoreUsesSpareBattery = snapshot.UsesSpareBattery;
            // The free-repair and shock-spent values go into receiver-side fields
            // (_batteryFreeRepairThisOutage and the shock mirror), not back into the fields the
            // capture reads.
            _batteryFreeRepairThisOutage = snapshot.FreeRepair;
            _batteryShockSpentMirror = snapshot.ShockSpent;
            RefreshRestoreRecoveryActionability();
            MarkPowerDisplayDirty();

            // Routine snapshots only refresh the fields and display. The emergency protocol runs
            // only when online or broken differs from the last snapshot, so a repeat of
            // online=true, broken=false returns here.
            if (_lastReceivedPowerOnline == snapshot.Online && _lastReceivedBatteryBroken == snapshot.Broken)
                return;

            _lastReceivedPowerOnline = snapshot.Online;
            _lastReceivedBatteryBroken = snapshot.Broken;
            // The emergency protocol is on whenever power is offline or the battery is broken. For
            // example, online=true with broken=true still enables it.
            ApplyEmergencyProtocol(!snapshot.Online || snapshot.Broken);
        }

        private void StartBatteryFailureLocalEffects()
        {
            // The sabotage alarm is stopped even when a failure sequence is already running.
            // GetBatteryAudioStation creates the station if needed, so this call cannot hit null.
            GetBatteryAudioStation().StopSabotageAlarm("failure");
            // The coroutine handle guards against a second sequence running alongside the first.
            // The handle is cleared when a sequence ends, goes stale or is stopped.
            if (_batteryFailureLocalEffectsCoroutine != null)
                return;
            // The stage gate is deferred for the current frame, and the request time is captured
            // now so the blackout cadence below is timed from this moment.
            _failureStages.DeferThisFrame();
            _batteryFailureLocalEffectsCoroutine = StartCoroutine(RunBatteryFailureLocalEffects(Time.realtimeSinceStartup));
        }

        /// <summary>
        /// Stops every in-flight failure sequence and clears the pending monitor-wall census.
        /// </summary>
        private void StopBatteryFailureSequences()
        {
            // Each handle is nulled after stopping so StartBatteryFailureLocalEffects can begin a
            // fresh sequence later.
            if (_batteryFailureServerCoroutine != null)
            {
                StopCoroutine(_batteryFailureServerCoroutine);
                _batteryFailureServerCoroutine = null;
            }
            if (_batteryFailureLocalEffectsCoroutine != null)
            {
                StopCoroutine(_batteryFailureLocalEffectsCoroutine);
                _batteryFailureLocalEffectsCoroutine = null;
            }
            _monitorWallCensusPending = false;
        }

        /// <summary>
        /// Each stage waits frame by frame until the stage gate lets it begin, then checks for
        /// staleness, does its work and reports its time to the gate under a stage name.
        /// </summary>
        private IEnumerator RunBatteryFailureLocalEffects(float startedAt)
        {
            while (!_failureStages.TryBegin(out long stageStart)) yield return null;
            if (EndFailureSequenceIfStale()) { yield break; }
            EnsureBatteryAudioClips();
            _batteryStation?.ShowBrokenState();
            _batteryWarnings.Pulse(force: true);
            SetShipAlarmAnimation(true);
            // The loaded power-down clip is preferred. Otherwise the fault clip, which
            // EnsureBatteryAudioClips on the previous line always creates, is played.
            PlayShipAudibleOneShot(_batteryPowerDownClip != null ? _batteryPowerDownClip : _batteryFaultClip, 0.85f);
            _failureStages.End("Cue", stageStart);

            // The vanilla electrical surge, in its own stage.
            while (!_failureStages.TryBegin(out stageStart)) yield return null;
            if (EndFailureSequenceIfStale()) { yield break; }
            SurgeShipPowerLocal();
            _failureStages.End("Surge", stageStart);

            // The powered light list is only refreshed when it is empty, in its own stage.
            bool fillLightsThisFrame = true;
            // When there is no RoundManager this reports false, so the refresh is skipped and the
            // flicker stage still runs.
            if (PoweredLightsListMissing())
            {
                while (!_failureStages.TryBegin(out stageStart)) yield return null;
                if (EndFailureSequenceIfStale()) { yield break; }
                // The flicker is skipped only when the refresh threw.
                fillLightsThisFrame = RefreshPoweredLightsList();
                _failureStages.End("LightsList", stageStart);
            }

            if (fillLightsThisFrame)
            {
                while (!_failureStages.TryBegin(out stageStart)) yield return null;
                if (EndFailureSequenceIfStale()) { yield break; }
                FlickerPoweredLights();
                _failureStages.End("Flicker", stageStart);
            }

            while (!_failureStages.TryBegin(out stageStart)) yield return null;

            // The on/off cadence, scheduled against realtime.
            float[] flickerCadence = { 0.08f, SlowTickIntervalSeconds, 0.07f, 0.16f, 0.09f, 0.13f, 0.18f, 0.12f };
            // Step end times add up from the moment the sequence was requested. Steps whose end
            // already passed while earlier stages waited are skipped, so the blackout keeps to
            // wall-clock time even after slow frames.
            float stepEndsAt = startedAt;
            bool stageLogged = false;
            for (int i = 0; i < flickerCadence.Length; i++)
            {
                stepEndsAt += flickerCadence[i];
                float remaining = stepEndsAt - Time.realtimeSinceStartup;
                // For example, if staging took 0.1s, step 0 (ending at 0.08s) is skipped. Step 1
                // then runs with whatever remains of its own window.
                if (remaining <= 0f) continue;
                if (EndFailureSequenceIfStale()) { yield break; }
                // Even-indexed steps turn the visuals off and odd-indexed steps turn them on. The
                // eight steps therefore end on "on" before the final off below.
                SetShipPowerVisualStateLocal((i & 1) == 1);
                if (!stageLogged)
                {
                    stageLogged = true;
                    // The stage is reported once, at the first step that runs, and skippedSteps
                    // records how many steps were already past.
                    _failureStages.End("Blackout", stageStart, $"skippedSteps={i}");
                }
                yield return new WaitForSecondsRealtime(remaining);
            }

            if (EndFailureSequenceIfStale()) { yield break; }
            SetShipPowerVisualStateLocal(false);
            if (!stageLogged)
                _failureStages.End("Blackout", stageStart, $"skippedSteps={flickerCadence.Length}");
            SetShipAlarmAnimation(false);
            _batteryFailureLocalEffectsCoroutine = null;
        }


        /// <summary>
        /// The sequence keeps going only while the battery is broken and power is still marked
        /// online. Any other combination ends it.
        /// </summary>
        private bool EndFailureSequenceIfStale()
        {
            if (_batteryBroken && _shipPowerOnline) return false;
            // If the battery is still broken, the visuals are forced off and the alarm animation
            // stopped before ending. The handle is cleared in every stale case so a later start is
            // not blocked.
            if (_batteryBroken)
            {
                SetShipPowerVisualStateLocal(false);
                SetShipAlarmAnimation(false);
            }
            _batteryFailureLocalEffectsCoroutine = null;
            return true;
        }

        private static void SurgeShipPowerLocal()
        {
            try
            {
                StartOfRound startOfRound = StartOfRound.Instance;
                if (startOfRound != null) startOfRound.PowerSurgeShip();
            }
            catch (Exception exception)
            {
                // The warning is logged once per gate key, while the full exception goes to the
                // debug log on every failure. The same pattern is used by the other wrappers
                // below.
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("ShipSystems.Power.surge"))
                    ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] The ship power surge effect failed; the surge is skipped this round; check the log at debug level for the detail.");
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Ship power surge effect skipped: {exception}");
            }
        }

        private static bool PoweredLightsListMissing()
        {
            RoundManager roundManager = RoundManager.Instance;
            // A null list and an empty list both count as missing. A missing RoundManager does
            // not.
            return roundManager != null && (roundManager.allPoweredLightsAnimators == null || roundManager.allPoweredLightsAnimators.Count == 0);
        }

        private static bool RefreshPoweredLightsList()
        {
            try
            {
                RoundManager roundManager = RoundManager.Instance;
                if (roundManager != null) roundManager.RefreshLightsList();
                // This returns true even when there is no RoundManager; only an exception returns
                // false.
                return true;
            }
            catch (Exception exception)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("ShipSystems.Power.lightsRefresh"))
                    ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] Refreshing the powered light list failed; the power-failure flicker is skipped this round; check the log at debug level for the detail.");
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Powered light flicker skipped: {exception}");
                return false;
            }
        }

        private static void FlickerPoweredLights()
        {
            try
            {
                RoundManager roundManager = RoundManager.Instance;
                if (roundManager != null) roundManager.FlickerLights(true, false);
            }
            catch (Exception exception)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("ShipSystems.Power.lightFlicker"))
                    ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] The powered light flicker failed; the lights stay as they are this round; check the log at debug level for the detail.");
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Powered light flicker skipped: {exception}");
            }
        }

        private void SetShipPowerVisualStateLocal(bool powerOnline)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null) return;
            // Held back while the external monitor takeover is active.
            if (DeferPowerVisualDuringTakeover(powerOnline)) return;
            try
            {
                // An exception in any step skips the steps after it: map screen, then ship lights,
                // the published power signal and the screens, in that order.
                ApplyPrimaryMapScreenPower(startOfRound, powerOnline);
                startOfRound.shipRoomLights?.SetShipLightsOnLocalClientOnly(powerOnline);
                ZENRIRIXCore.Modules.ShipSystems.ShipStatusSignals.PublishPowerVisual(powerOnline);
                SetVanillaShipScreensPoweredLocal(powerOnline);
            }
            catch (Exception exception)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("ShipSystems.Power.localVisualSync"))
                    ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] The local ship power visual could not be applied; the ship lights and screens may not follow the power state this round; check the log at debug level for the detail.");
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Local ship power visual sync failed: {exception}");
            }
        }

        private static void SetShipAlarmAnimation(bool active)
        {
            try
            {
                NetworkObject shipAnimatorObject = StartOfRound.Instance?.shipAnimatorObject;
                // A missing ship animator object or Animator returns quietly without logging.
                Animator shipAnimator = shipAnimatorObject != null ? shipAnimatorObject.GetComponent<Animator>() : null;
                if (shipAnimator == null) return;
                shipAnimator.SetBool("AlarmRinging", active);
            }
            catch (Exception exception)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("ShipSystems.Power.alarmAnimation"))
                    ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] The ship alarm animation could not be switched; the alarm animation stays as it is this round; check the log at debug level for the detail.");
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Ship alarm animation sync failed: {exception}");
            }
        }

        private void EnsureBatteryAudioClips()
        {
            // Procedural thud and fault clips are made at once so a cue can play before any disk
            // load finishes. A later BatteryHit load replaces the thud clip.
            if (_batteryThudClip == null) _batteryThudClip = CreateImpactThudClip();
            if (_batteryFaultClip == null) _batteryFaultClip = CreateElectricalFaultClip();
            // The flag keeps the disk load to a single run for this controller. It is never reset
            // here, so clips that failed to load are not retried.
            if (_batteryAudioLoadStarted) return;
            _batteryAudioLoadStarted = true;
            StartCoroutine(LoadBatteryAudioClipsStaged());
        }

        internal AudioClip BatteryWorkingLoopClip => _batteryWorkingLoopClip;
        internal AudioClip BatteryBrokenLoopClip => _batteryBrokenLoopClip;
        internal AudioClip BatteryAlarmClip => _batteryAlarmClip;

        internal void RequestBatteryAudioClips()
        {
            EnsureBatteryAudioClips();
        }

        /// <summary>
        /// Creating the station lazily guarantees callers a non-null station. It is also stored in
        /// _batteryStation, which other code checks for null.
        /// </summary>
        private ExternalBatteryStation GetBatteryAudioStation()
        {
            if (_batteryStation == null)
                _batteryStation = new ExternalBatteryStation(this);
            return _batteryStation;
        }

        /// <summary>
        /// The inner loader is advanced by hand with MoveNext so each synchronous step can be timed
        /// and an exception can be caught for just that file.
        /// </summary>
        private IEnumerator LoadBatteryAudioClipsStaged()
        {
            // Timed stages, one clip per frame, each step's main-thread time logged.
            yield return null;
            (string file, Action<AudioClip> assign)[] loads =
            {
                ("alarm_distant_1.wav", clip => _batteryAlarmClip = clip),
                ("WorkingBatteryLoop.mp3", clip => _batteryWorkingLoopClip = clip),
                ("BatteryHit.mp3", clip => _batteryThudClip = clip),
                ("BrokenBatteryLoop.mp3", clip => _batteryBrokenLoopClip = clip),
                ("ShipPowerDown.mp3", clip => _batteryPowerDownClip = clip),
                ("BatteryDock.mp3", clip => _batteryDockClip = clip),
                ("BatteryHitMonster.mp3", clip => _batteryHitMonsterClip = clip)
            };
            int resolved = 0;
            int frames = 1;
            double cpuMilliseconds = 0d;
            double maxStepMilliseconds = 0d;
            string maxStepFile = "none";
            for (int i = 0; i < loads.Length; i++)
            {
                // Each file after the first starts on a new frame, so at most one clip begins
                // loading per frame.
                if (i > 0) { yield return null; frames++; }
                string file = loads[i].file;
                Action<AudioClip> assign = loads[i].assign;
                IEnumerator load = LoadBatteryAudioClipFromDisk(file,
                    delivered => { assign(delivered); resolved++; });
                while (true)
                {
                    long stepStarted = Stopwatch.GetTimestamp();
                    bool advanced;
                    try { advanced = load.MoveNext(); }
                    catch (Exception exception)
                    {
                        ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] Battery audio load threw for {file}; retaining existing clip: {exception.Message}");
                        // A throw ends this file's load but moves on to the next file, and the
                        // existing clip stays in place.
                        advanced = false;
                    }
                    double stepMilliseconds = SlowTickElapsedMilliseconds(stepStarted);
                    // _batteryAudioLoadStage is set by the inner loader, so this labels the step
                    // that just ran.
                    ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.Perf] Battery.AudioStage.{_batteryAudioLoadStage} frame={Time.frameCount} took {stepMilliseconds:0.00}ms ({file}).");
                    cpuMilliseconds += stepMilliseconds;
                    if (stepMilliseconds > maxStepMilliseconds) { maxStepMilliseconds = stepMilliseconds; maxStepFile = file + " " + _batteryAudioLoadStage; }
                    if (!advanced) break;
                    // Whatever the inner loader yields is passed through, including the web
                    // request operation, so this coroutine waits on it too.
                    yield return load.Current;
                    frames++;
                }
            }
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.Perf] Battery audio staged: {resolved}/{loads.Length} clip(s) over {frames} frame(s), " +
                $"mainThreadCpu={cpuMilliseconds:0.00}ms, maxStep={maxStepMilliseconds:0.00}ms ({maxStepFile}).");
        }

        private IEnumerator LoadBatteryAudioClipFromDisk(string fileName, Action<AudioClip> assign)
        {
            // The stage name is updated before each step so the staged loader can tell which step
            // took how long.
            _batteryAudioLoadStage = "ResolvePath";
            string path = ResolveBatteryAudioPath(fileName);
            if (string.IsNullOrEmpty(path))
            {
                ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Battery audio missing: {fileName}; retaining existing clip if available.");
                // A missing file ends the load without calling assign, and the field keeps its
                // current clip.
                yield break;
            }
            yield return null;
            _batteryAudioLoadStage = "Request";
            // The path is turned into an absolute file URI for the web request. A .wav name is
            // decoded as WAV and every other name as MPEG.
            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,
                fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.MPEG))
            {
                UnityEngine.Networking.DownloadHandlerAudioClip downloadHandler = (UnityEngine.Networking.DownloadHandlerAudioClip)request.downloadHandler;
                // Only .mp3 files are streamed; WAV clips are fully decoded.
                downloadHandler.streamAudio = fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
                yield return null;
                _batteryAudioLoadStage = "Send";
                yield return request.SendWebRequest();
                _batteryAudioLoadStage = "ClipReady";
                // A failed request is logged at info level and leaves the clip unassigned.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Failed loading battery audio '{path}': {request.error}");
                    yield break;
                }
                AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                if (clip == null) yield break;
                // The clip is named by prefixing the file name before it is handed to its field.
                clip.name = "MITEZOShipSystems_" + fileName;
                assign(clip);
                yield return null;
                // After this final step the using block disposes the request.
                _batteryAudioLoadStage = "Release";
            }
        }

        private static string ResolveBatteryAudioPath(string fileName)
        {
            // The assembly's own folder is tried first. When its location is empty that candidate
            // is null and gets skipped.
            string assemblyDir = Path.GetDirectoryName(typeof(ShipSystemsBootstrap).Assembly.Location) ?? string.Empty;
            string[] candidates =
            {
                !string.IsNullOrWhiteSpace(assemblyDir) ? Path.Combine(assemblyDir, "Audio", fileName) : null,
                Path.Combine(Paths.PluginPath, "PririVia", "Audio", fileName),
                Path.Combine(Paths.PluginPath, "zenririx-PririVia", "Audio", fileName),
                Path.Combine(Paths.PluginPath, "Audio", fileName)
            };
            // The first candidate that exists on disk wins. Null means none exists, and the caller
            // logs the missing file.
            foreach (string candidate in candidates)
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) return candidate;
            return null;
        }

        private void PlayShipAudibleOneShot(AudioClip clip, float volume)
        {
            if (clip == null) return;
            // Cues follow the battery station's audio root, falling back to the elevator
            // transform. An inactive root drops the cue.
            Transform root = _batteryStation != null ? _batteryStation.AudioRoot : null;
            if (root == null)
            {
                StartOfRound startOfRound = StartOfRound.Instance;
                if (startOfRound != null) root = startOfRound.elevatorTransform;
            }
            if (root == null || !root.gameObject.activeInHierarchy) return;
            // A single cue source is created on first use and then reused. It is reparented
            // whenever the chosen root changes, keeping its local offset.
            if (_shipCueSource == null)
            {
                GameObject sourceObject = new GameObject("MITEZOShipSystems_ShipCueAudio");
                _shipCueSource = sourceObject.AddComponent<AudioSource>();
                ExternalBatteryStation.ConfigureShipCueSource(_shipCueSource);
                _shipCueSource.loop = false;
                _shipCueSource.volume = 1f;
            }
            if (_shipCueSource.transform.parent != root)
            {
                _shipCueSource.transform.SetParent(root, false);
            }
            if (!_shipCueSource.gameObject.activeSelf)
            {
                _shipCueSource.gameObject.SetActive(true);
            }
            // PlayOneShot lets cues overlap on the one source. The volume is clamped to 0..1.
            _shipCueSource.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        private void StopShipAudio()
        {
            if (_shipCueSource == null) return;
            _shipCueSource.Stop();
            // The source object is destroyed, not just silenced, and the field is cleared so the
            // next cue creates a new one.
            Destroy(_shipCueSource.gameObject);
            _shipCueSource = null;
        }

        private void PlayWorldOneShot(AudioClip clip, Vector3 position, float volume, float maxDistance)
        {
            if (clip == null) return;
            // Each call makes its own temporary object, so overlapping impacts do not cut each
            // other off.
            GameObject sourceObject = new GameObject("MITEZOShipSystems_BatteryImpactAudio");
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound != null && startOfRound.elevatorTransform != null)
                sourceObject.transform.SetParent(startOfRound.elevatorTransform, false);
            // The position is set after parenting, so it is a world position. Parenting keeps the
            // sound moving with the elevator.
            sourceObject.transform.position = position;
            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            // Sound fades linearly from 4 units out to at least 12, so a smaller maxDistance such
            // as 8 is raised to 12.
            source.maxDistance = Mathf.Max(12f, maxDistance);
            source.volume = Mathf.Clamp01(volume);
            source.PlayOneShot(clip);
            // The object is destroyed a quarter second after the clip's length so the tail is not
            // cut off.
            Destroy(sourceObject, clip.length + 0.25f);
        }

        private bool DeferPowerVisualDuringTakeover(bool powerOnline)
        {
            if (!ExternalMonitorTakeoverActive) return false;
            // Only the latest requested state is kept. Clearing the applied value means no state
            // counts as applied until the takeover code applies one.
            _powerVisualDeferred = true;
            _deferredPowerVisualOnline = powerOnline;
            _appliedPowerVisualOnline = null;
            LogVerbose($"Ship power visual deferred during external monitor takeover (online={powerOnline}).");
            return true;
        }
    }
}
