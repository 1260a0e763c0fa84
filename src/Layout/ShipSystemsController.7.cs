/*
 * Keeps the ship's visuals in step with ship power, cleans up battery and outage state when a
 * round ends, and stages the turret console. ApplyShipPowerVisualState is the entry point for a
 * power flip. It switches the primary map screen, the room lights and the status signal, swaps the
 * vanilla ship-screen materials through a cache of parallel lists, and arms a one-time diagnostic
 * census of the monitor wall. _firstTimeWorldWorkThisFrame is a per-frame budget shared by the
 * monitor-wall prewarm and turret console staging, so at most one of them does its first-time work
 * in a frame. Departure and crew-loss handlers clear the outage flags, refill power and despawn
 * spare batteries on the host, then broadcast the healthy state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelviVia.Bootstrap;
using TelviVia.Core.Compat;
using GameNetcodeStuff;
using TelviVia.ShipSystems.Power;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.ShipSystems;
using TelviVia.ShipSystems.Turret;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /*
         * ===================================================================
         * PRIMARY MAP SCREEN PAIRING WITH SHIP POWER
         * ===================================================================
         */
        private void ApplyPrimaryMapScreenPower(StartOfRound sor, bool powerOnline)
        {
            if (PrimaryMonitorTakeoverActiveScope)
            {
                // Coalesced: one defer covers every call inside a takeover step.
                _primaryMapScreenPowerDeferred = true;
                // A later call in the same takeover scope overwrites this value, so the last
                // requested state is the one that survives.
                _deferredPrimaryMapScreenPowerOnline = powerOnline;
                LogVerbose($"Primary map-screen power deferred during monitor takeover (online={powerOnline}).");
                return;
            }

            // The null-conditional chain makes this a silent no-op when there is no round or no
            // map screen.
            sor?.mapScreen?.SwitchScreenOn(powerOnline);
        }

        /// <summary>
        /// Pushes one power state to every visual that follows it. _appliedPowerVisualOnline turns
        /// a repeat call with an already applied value into a cheap no-op.
        /// </summary>
        private void ApplyShipPowerVisualState(bool powerOnline)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                // no round on screen. the cached value was never applied, so a later
                // in-round flip to the same value must still reach the rooms.
                return;
            }

            // When a takeover is running, the request is handed to DeferPowerVisualDuringTakeover
            // and nothing below runs. Because this check comes before the dedupe, a deferred value
            // is never recorded as applied.
            if (DeferPowerVisualDuringTakeover(powerOnline))
            {
                return;
            }

            // _appliedPowerVisualOnline is reset to null in ResetRunState. The first call after a
            // reset therefore always passes, because null differs from both true and false.
            if (_appliedPowerVisualOnline == powerOnline)
            {
                return;
            }

            // The value is recorded before the try block. If a step below throws, a later call
            // with the same value is skipped rather than retried.
            _appliedPowerVisualOnline = powerOnline;

            try
            {
                ApplyPrimaryMapScreenPower(sor, powerOnline);

                // the single shared room light entry point: the host writes the synced
                // value, clients reapply it locally.
                if (sor.IsServer)
                {
                    sor.shipRoomLights?.SetShipLightsServerRpc(powerOnline);
                }
                else
                {
                    sor.shipRoomLights?.SetShipLightsOnLocalClientOnly(powerOnline);
                }

                ShipStatusSignals.PublishPowerVisual(powerOnline);

                // the vanilla ship screens follow the same power state locally.
                SetVanillaShipScreensPoweredLocal(powerOnline);

                // Losing power only arms the one-time wall census. The dump itself runs later, in
                // TickMonitorWallCensus.
                if (!powerOnline)
                {
                    RequestMonitorWallCensus();
                }
                else
                {
                    // a repower before the (deferred) census ran has nothing left to dump.
                    _monitorWallCensusPending = false;
                }
            }
            catch (Exception ex)
            {
                // The warning goes through LogGate.Once under a fixed key, while the full
                // exception is always written at debug level.
                if (LogGate.Once("ShipSystems.Power.visualSync"))
                {
                    ShipSystemsBootstrap.Log.LogWarning(
                        "[MITEZOShipSystems] The ship power visual could not be applied; the ship lights and screens may not follow the power state this round; check the log at debug level for the detail.");
                }
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Ship power visual sync failed: {ex}");
            }
        }

        /// <summary>
        /// Swaps each cached renderer's shared material array between its originals and its blacked
        /// copy. _shipScreenPowerOff holds the last state applied, so a repeat of that state is
        /// skipped.
        /// </summary>
        private void SetVanillaShipScreensPoweredLocal(bool powerOnline)
        {
            // the screens show nothing while the ship has no power.
            bool screenPowerOff = !powerOnline;
            if (_shipScreenPowerOff == screenPowerOff)
            {
                return;
            }
            _shipScreenPowerOff = screenPowerOff;

            try
            {
                // The cache is built only on the way to power-off. A power-on before any power-off
                // walks an empty list and changes nothing.
                if (screenPowerOff)
                {
                    BuildShipScreenPowerCacheIfNeeded();
                }

                // The three lists are parallel: index i of the renderer list matches index i of
                // both material lists. That is why they are only ever cleared and added to
                // together.
                for (int i = 0; i < _shipScreenRenderers.Count; i++)
                {
                    MeshRenderer renderer = _shipScreenRenderers[i];
                    // A renderer destroyed since caching is skipped here. The next power-off
                    // rebuilds the cache, because BuildShipScreenPowerCacheIfNeeded refuses to
                    // keep a cache with a dead entry.
                    if (renderer == null)
                    {
                        continue;
                    }
                    // sharedMaterials replaces the material array on the renderer itself, so no
                    // per-renderer material instances are created.
                    renderer.sharedMaterials = screenPowerOff
                        ? _shipScreenBlackMaterials[i]
                        : _shipScreenOriginalMaterials[i];
                }
            }
            catch (Exception ex)
            {
                if (LogGate.Once("ShipSystems.Power.screenBlackout"))
                {
                    ShipSystemsBootstrap.Log.LogWarning(
                        "[MITEZOShipSystems] The vanilla ship screens could not be swapped to their power-off material; they may stay lit during an outage this round; check the log at debug level for the detail.");
                }
                ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Vanilla ship screen power swap failed: {ex}");
            }
        }

        /// <summary>
        /// Fills the parallel cache lists from the monitor wall. It keeps the existing cache only
        /// when the cache is non-empty and every cached renderer is alive. An empty cache, or one
        /// dead renderer, causes a full clear and rebuild.
        /// </summary>
        private void BuildShipScreenPowerCacheIfNeeded()
        {
            // Despite its name, true here means the current cache can be kept. The loop turns it
            // false at the first dead renderer, and the loop condition then stops it.
            bool rebuild = _shipScreenRenderers.Count > 0;
            for (int i = 0; rebuild && i < _shipScreenRenderers.Count; i++)
            {
                if (_shipScreenRenderers[i] == null)
                {
                    rebuild = false;
                }
            }
            if (rebuild)
            {
                return;
            }

            // All three lists are cleared together so their indices stay aligned.
            _shipScreenRenderers.Clear();
            _shipScreenOriginalMaterials.Clear();
            _shipScreenBlackMaterials.Clear();

            // GI present: it disables the vanilla screen meshes and owns monitor
            // power for its own screens, so the sharedMaterial swap is skipped.
            if (GeneralImprovementsMonitors.BetterMonitorsActive)
            {
                GeneralImprovementsMonitors.LogStandDown(
                    ShipSystemsBootstrap.Log,
                    "the ship-screen power blackout",
                    "GI disabled the vanilla screen meshes and owns monitor power for its own; a sharedMaterial swap onto GI screens would be adopted permanently");
                return;
            }

            // The black material is created before the wall walk so every blacked array below can
            // point at the same shared instance.
            EnsureShipScreenBlackMaterial();

            MeshRenderer[] wallRenderers = GetMonitorWallRenderers();
            // GetMonitorWallRenderers sets _monitorWallRoot as a side effect. A null root means
            // the wall was not found, and the cache stays empty.
            if (_monitorWallRoot == null)
            {
                return;
            }

            // adopt the ShipScreen materials of the Cube and SingleScreen renderers only.
            foreach (MeshRenderer renderer in wallRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                string owner = renderer.gameObject.name;
                if (owner != "Cube" && owner != "SingleScreen")
                {
                    continue;
                }

                Material[] originals = renderer.sharedMaterials;
                // Clone yields a separate array, so replacing slots here leaves intact the
                // originals array kept for power-on.
                Material[] blacked = (Material[])originals.Clone();
                bool changed = false;
                for (int m = 0; m < blacked.Length; m++)
                {
                    // A null material or null name becomes an empty string, which never matches
                    // the prefix below.
                    string matName = blacked[m] != null ? blacked[m].name ?? string.Empty : string.Empty;
                    // This is a case-insensitive prefix test, so a name such as "shipscreen
                    // (Instance)" also matches. Slots that do not match keep their own material in
                    // the blacked copy.
                    if (matName.StartsWith("ShipScreen", StringComparison.OrdinalIgnoreCase))
                    {
                        blacked[m] = _shipScreenBlackMaterial;
                        changed = true;
                    }
                }

                // A renderer with no matching slot is not cached, so the power swap never touches
                // it.
                if (!changed)
                {
                    continue;
                }

                _shipScreenRenderers.Add(renderer);
                _shipScreenOriginalMaterials.Add(originals);
                _shipScreenBlackMaterials.Add(blacked);
            }
        }

        /// <summary>
        /// Creates the shared black material once and returns early on every later call.
        /// </summary>
        private void EnsureShipScreenBlackMaterial()
        {
            if (_shipScreenBlackMaterial != null)
            {
                return;
            }

            // Uses "Standard" when Shader.Find returns null for "HDRP/Unlit".
            Shader shipScreenUnlitShader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
            _shipScreenBlackMaterial = new Material(shipScreenUnlitShader)
            {
                name = "MITEZOShipSystems_ScreenOffBlack"
            };
            // color sets the shader's main colour. The two HasProperty checks then also blacken
            // whichever of _UnlitColor or _BaseColor the chosen shader exposes.
            _shipScreenBlackMaterial.color = Color.black;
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
        /// Returns the cached array while MonitorWallSnapshotValid holds. Otherwise it finds the
        /// wall by MonitorWallPath, collects renderers including inactive children, and stores both
        /// root and array. When the wall is missing, the root becomes null and the array empty, so
        /// each later call searches the scene again.
        /// </summary>
        private MeshRenderer[] GetMonitorWallRenderers()
        {
            if (MonitorWallSnapshotValid())
            {
                return _monitorWallRenderers;
            }

            GameObject wall = GameObject.Find(MonitorWallPath);
            _monitorWallRoot = wall != null ? wall.transform : null;
            _monitorWallRenderers = wall != null
                ? wall.GetComponentsInChildren<MeshRenderer>(true)
                : Array.Empty<MeshRenderer>();
            return _monitorWallRenderers;
        }

        // Returns true only while the cached wall root and every cached renderer are still alive.
        private bool MonitorWallSnapshotValid()
        {
            if (_monitorWallRoot == null)
            {
                return false;
            }

            // A live root with an empty renderer array counts as valid.
            for (int i = 0; i < _monitorWallRenderers.Length; i++)
            {
                if (_monitorWallRenderers[i] == null)
                {
                    return false;
                }
            }

            return true;
        }

        /*
         * ===================================================================
         * FIRST-TIME MONITOR WALL PREWARM AND CENSUS
         * ===================================================================
         */
        private void TickMonitorWallPrewarm()
        {
            // Does one first-time monitor-wall step per call and times it. It skips while the
            // battery is broken, power is off, another first-time job already ran this frame, the
            // battery station is building, or the next attempt time has not come.
            if (_batteryBroken || !_shipPowerOnline ||
                _firstTimeWorldWorkThisFrame ||
                (_batteryStation != null && _batteryStation.IsBuilding) ||
                Time.unscaledTime < _nextMonitorWallPrewarmAt)
            {
                return;
            }

            // The timestamp is taken before the step so SlowTickElapsedMilliseconds measures only
            // the prewarm work.
            long prewarmStart = System.Diagnostics.Stopwatch.GetTimestamp();
            string prewarmStep = null;
            try
            {
                // GI does not own the ship-screen materials, so the black material is
                // built here in GI setups too.
                if (!GeneralImprovementsMonitors.BetterMonitorsActive &&
                    _shipScreenBlackMaterial == null)
                {
                    prewarmStep = "BlackMaterial";
                    EnsureShipScreenBlackMaterial();
                }
                else if (!MonitorWallSnapshotValid())
                {
                    prewarmStep = "WallWalk";
                    GetMonitorWallRenderers();
                }
            }
            catch (Exception ex)
            {
                // A step that throws is treated as no step run. It is retried after the two-second
                // wait and produces no perf line.
                prewarmStep = null;
                LogVerbose($"Monitor wall prewarm failed: {ex.Message}");
            }
            if (prewarmStep == null)
            {
                // Nothing to do yet; look again in two seconds.
                _nextMonitorWallPrewarmAt = Time.unscaledTime + 2f;
                return;
            }

            // After the black material, the next step may run right away; after a
            // wall walk, wait two seconds.
            _nextMonitorWallPrewarmAt = prewarmStep == "BlackMaterial"
                ? 0f
                : Time.unscaledTime + 2f;

            // Claims this frame's first-time budget, so turret console staging holds off until a
            // later frame.
            _firstTimeWorldWorkThisFrame = true;
            double prewarmMs = SlowTickElapsedMilliseconds(prewarmStart);
            // Bit 1 marks the black-material step and bit 2 the wall walk.
            // _monitorWallPrewarmLoggedSteps remembers which steps have already logged.
            int prewarmMask = prewarmStep == "BlackMaterial" ? 1 : 2;
            bool prewarmFirst = (_monitorWallPrewarmLoggedSteps & prewarmMask) == 0;
            _monitorWallPrewarmLoggedSteps |= prewarmMask;

            string prewarmLine = $"[MITEZOShipSystems.Perf] MonitorWall.Prewarm.{prewarmStep} frame={Time.frameCount} took {prewarmMs:0.00}ms.";
            // A step taking 8 ms or more is always logged as a warning. A faster step logs at info
            // only the first time that step runs; for example, a second wall walk of 3 ms writes
            // nothing.
            if (prewarmMs >= 8d)
            {
                ShipSystemsBootstrap.Log.LogWarning(prewarmLine);
            }
            else if (prewarmFirst)
            {
                ShipSystemsBootstrap.Log.LogInfo(prewarmLine);
            }
        }

        /*
         * Single-census diagnostic of the MonitorWall renderers. No gameplay effect.
         * Answers one question: is the wall's emissive actually going away?
         */
        // Request side: arms the deferred dump, which later runs under the failure
        // stage budget.
        private void RequestMonitorWallCensus()
        {
            // Once the census has logged, later outages do not arm it again.
            if (_loggedMonitorWallState)
            {
                return;
            }
            _monitorWallCensusPending = true;
            // Asks _failureStages to defer this frame. The dump itself happens in
            // TickMonitorWallCensus.
            _failureStages.DeferThisFrame();
        }

        private void TickMonitorWallCensus()
        {
            long censusStart;
            // Runs only when a census is pending, the vanilla screens are still powered off, and
            // _failureStages grants a start. If power returned first, ApplyShipPowerVisualState
            // has already cleared the pending flag.
            if (!_monitorWallCensusPending ||
                !_shipScreenPowerOff ||
                !_failureStages.TryBegin(out censusStart))
            {
                return;
            }

            // The pending flag is cleared before the dump. Together with _loggedMonitorWallState,
            // this keeps the census to a single run.
            _monitorWallCensusPending = false;
            int inactiveAndDisabled = LogMonitorWallStateOnce();
            // The detail passed to End is the number of renderers the census logged.
            _failureStages.End("Census", censusStart, $"renderers={inactiveAndDisabled}");
        }

        /// <summary>
        /// _loggedMonitorWallState is set before any work, so a census that finds no wall, or
        /// throws, is never repeated.
        /// </summary>
        private int LogMonitorWallStateOnce()
        {
            if (_loggedMonitorWallState)
            {
                return 0;
            }
            _loggedMonitorWallState = true;

            int inactiveAndDisabled = 0;
            try
            {
                MeshRenderer[] renderers = GetMonitorWallRenderers();
                // A missing or inactive wall writes one info line and reports zero.
                if (_monitorWallRoot == null || !_monitorWallRoot.gameObject.activeInHierarchy)
                {
                    ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.PowerOff] MonitorWall not found for census.");
                    return 0;
                }

                foreach (MeshRenderer renderer in renderers)
                {
                    // Only enabled renderers on active objects are reported.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Material[] mats = renderer.sharedMaterials;
                    string emissiveSummary = string.Empty;
                    foreach (Material mat in mats)
                    {
                        if (mat == null)
                        {
                            continue;
                        }
                        // Emissive counts as on when the material has _EmissiveColor and its
                        // largest channel exceeds 0.01. For example, (0.005, 0, 0) reads false.
                        bool hasEm = mat.HasProperty("_EmissiveColor") && mat.GetColor("_EmissiveColor").maxColorComponent > 0.01f;
                        emissiveSummary += $"{mat.name}(emissive={hasEm}); ";
                    }
                    ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.PowerOff] MonitorWall renderer '{renderer.gameObject.name}': {emissiveSummary}");
                    // Every renderer written to the log is counted, whatever its emissive result.
                    inactiveAndDisabled++;
                }
            }
            catch (Exception ex)
            {
                LogVerbose($"Monitor wall census failed: {ex.Message}");
            }
            return inactiveAndDisabled;
        }
        /// <summary>
        /// Builds a 0.34 s mono thud at 44100 Hz, which is 0.34 × 44100 = 14994 samples. The Max
        /// keeps at least one sample.
        /// </summary>
        private static AudioClip CreateImpactThudClip()
        {
            const int SampleRate = 44100;
            const float Duration = 0.34f;
            int count = Mathf.Max(1, Mathf.RoundToInt(Duration * SampleRate));
            float[] samples = new float[count];
            float phase = 0f;
            float noise = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)count;
                // Pitch sweeps linearly from 78 Hz at the start to 38 Hz at the end. Accumulating
                // phase per sample keeps the sine continuous while its frequency changes.
                float frequency = Mathf.Lerp(78f, 38f, t);
                phase += frequency / SampleRate;
                // Exponential decay: at t = 0.5 the envelope is e^-5.25, about 0.005, so nearly
                // all of the sound lies in the first half.
                float envelope = Mathf.Exp(-t * 10.5f);
                // This is a one-pole low-pass on white noise. Each sample moves noise 12% of the
                // way toward a fresh random value in [-1, 1], which dulls it into a rumble under
                // the sine.
                noise += 0.12f * ((UnityEngine.Random.value * 2f - 1f) - noise);
                float body = Mathf.Sin(phase * Mathf.PI * 2f) * 0.95f;
                samples[i] = (body + noise * 0.35f) * envelope * 0.90f;
            }

            // The false argument makes the clip non-streamed, so SetData can fill the whole buffer
            // from offset 0.
            AudioClip clip = AudioClip.Create("MITEZOShipSystems_BatteryImpact", count, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 1.35 s mono fault sound at 44100 Hz: 1.35 × 44100 = 59535 samples of filtered
        /// buzz over a fading hum.
        /// </summary>
        private static AudioClip CreateElectricalFaultClip()
        {
            const int SampleRate = 44100;
            const float Duration = 1.35f;
            int count = Mathf.Max(1, Mathf.RoundToInt(Duration * SampleRate));
            float[] samples = new float[count];
            float noise = 0f;
            float phase = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)count;
                float rawNoise = (UnityEngine.Random.value * 2f - 1f);
                // Smoothing is heavier than in the thud, at 6% per sample, giving a softer hiss.
                noise += (0.06f * (rawNoise - noise));
                // The phase step is fixed, so the hum stays at a steady 45 Hz.
                phase += (45f / SampleRate);
                // The hum decays exponentially: at t = 0.2 it is e^-1.5, about 0.22 of its
                // starting level.
                float hum = Mathf.Sin(phase * Mathf.PI * 2f) * Mathf.Exp(-t * 7.5f) * 0.62f;
                // The buzz gain wobbles between 1.0 and 1.4. sin(t·36π) completes 18 cycles over
                // the clip.
                float buzz = noise * (1.2f + Mathf.Sin(t * Mathf.PI * 36f) * 0.2f);
                // 1 − t² holds the level early and fades it late: 0.75 at t = 0.5, and close to 0
                // by the last sample.
                float envelope = Mathf.Clamp01(1f - (t * t));
                samples[i] = (buzz * 0.45f + hum) * envelope * 0.68f;
            }

            AudioClip clip = AudioClip.Create("MITEZOShipSystems_BatteryFailure", count, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /*
         * ===================================================================
         * SPARE BATTERY RESTORE ITEM USE
         *
         * The local holder destroys the item through DestroyItemInSlotAndSync.
         * For a remote holder the host sends the consumed notification and the
         * slot destroy RPC.
         * ===================================================================
         */
        private bool ConsumeRestoreItem(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item)
        {
            // Returns true when the item was removed by any of the three routes below. It returns
            // false only on null input or an exception, and DespawnEverySpareBattery counts a
            // spare only on true.
            if (player == null || item == null)
            {
                return false;
            }

            try
            {
                int slot = FindItemSlot(player, item);
                if (slot < 0)
                {
                    // Not in any of the holder's hotbar slots: despawn it so the item
                    // cannot stay spawned and carryable.
                    DespawnUnslottedRestoreItem(item);
                    return true;
                }

                var networkManager = GameNetworkManager.Instance;
                // The local holder removes the item itself through the synced destroy.
                if (networkManager != null && player == networkManager.localPlayerController)
                {
                    player.DestroyItemInSlotAndSync(slot);
                    RefreshControlTips(player);
                    return true;
                }

                // For another holder, the consumed message carries the slot and network object id,
                // which ApplyRestoreItemConsumedLocal checks against the slot before destroying.
                // The slot destroy RPC follows.
                SendRestoreItemConsumed(player.actualClientId, slot, item.NetworkObjectId);
                player.DestroyItemInSlotClientRpc(slot);
                return true;
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems] Could not consume the docked restore item: {ex.Message}");
                return false;
            }
        }

        private void ApplyRestoreItemConsumedLocal(int slot, ulong networkObjectId)
        {
            // Removes the item only when the slot index is in range and the slot still matches the
            // consumed id. A stale message after the slot has changed leaves the new contents
            // alone.
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB player = networkManager != null ? networkManager.localPlayerController : null;
            if (player == null)
            {
                return;
            }

            var slots = player.ItemSlots;
            if (slots != null && slot >= 0 && slot < slots.Length && IsConsumedRestoreItem(slots[slot], networkObjectId))
            {
                try
                {
                    // Uses the local, non-synced destroy on this client.
                    player.DestroyItemInSlot(slot);
                }
                catch (Exception ex)
                {
                    // The slot may already have changed on this client.
                    ShipSystemsBootstrap.Log.LogWarning(
                        $"[MITEZOShipSystems] Could not clear the docked restore item from slot {slot}: {ex.Message}");
                }
            }

            // Refreshed unconditionally: the hand may have changed either way.
            RefreshControlTips(player);
        }

        private static bool IsConsumedRestoreItem(GrabbableObject item, ulong networkObjectId)
        {
            // is null bypasses Unity's overloaded equality, so only a truly empty slot returns
            // here. The == null below then matches a destroyed object still referenced in the
            // slot.
            if (item is null)
            {
                // Empty slot: nothing to match.
                return false;
            }

            // A destroyed item still referenced in the slot counts as the consumed one.
            return item == null || item.NetworkObjectId == networkObjectId;
        }

        private static int FindItemSlot(GameNetcodeStuff.PlayerControllerB player, GrabbableObject item)
        {
            // Checks the selected slot first, then scans every slot. It returns -1 when there are
            // no slots or no match. If the same item sits in several slots, the selected slot
            // wins, otherwise the lowest index.
            var slots = player.ItemSlots;
            if (slots == null)
            {
                return -1;
            }

            int held = player.currentItemSlot;
            if (held >= 0 && held < slots.Length && slots[held] == item)
            {
                return held;
            }

            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == item)
                {
                    return i;
                }
            }

            return -1;
        }

        private static void DespawnUnslottedRestoreItem(GrabbableObject item)
        {
            ModuleDiagnostics.WarnOnce(
                "shipsystems.battery.restoreItemNotSlotted",
                "[MITEZOShipSystems] A docked restore item was in no hotbar slot of its holder; the host despawned it directly.");

            NetworkObject networkObject = item.NetworkObject;
            // A spawned network object is despawned with destroy set to true. Otherwise the plain
            // GameObject is destroyed locally.
            if (networkObject != null && networkObject.IsSpawned)
            {
                networkObject.Despawn(true);
            }
            else if (item.gameObject != null)
            {
                UnityEngine.Object.Destroy(item.gameObject);
            }
        }

        /// <summary>
        /// Shows the held item's control tips when the player holds one, and clears the HUD tips
        /// otherwise. It does nothing without a HUD.
        /// </summary>
        private static void RefreshControlTips(GameNetcodeStuff.PlayerControllerB player)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            GrabbableObject held = player.currentlyHeldObjectServer;
            if (player.isHoldingObject && held != null)
            {
                held.SetControlTipsForItem();
                return;
            }

            hud.ClearControlTips();
        }

        private void ServerTickBatteryTargetLifecycle()
        {
            // Runs the landing check and the break-count sync every tick, then compares with the
            // previous tick to catch the landed-to-departed edge.
            bool landed = IsLandedOnMoon();
            SyncBatteryBreakCountWithLanding();

            // Edge-triggered cleanup: leaving the moon resets the sabotage targets.
            if (_batteryTargetsLandedLastTick && !landed)
            {
                // Passes true, the value ResetRunState passes only when handBackToVanilla is
                // requested.
                BatterySabotageDirector.OnRoundReset(true);
            }
            _batteryTargetsLandedLastTick = landed;
        }

        internal void OnShipHasLeft()
        {
            // Host and clients both run the bag sweep and the outage reset. Only the host despawns
            // spares, broadcasts and logs.
            bool server = NetworkRole.IsListeningServer();

            // One snapshot for the belt-bag sweep and the spare despawn.
            GrabbableObject[] landingItems = GetRestoreItemCandidates(true);

            // The round is ending; leftover spare batteries have no continuing use.
            RemoveSpareBatteriesFromBeltBags(landingItems);
            int spareDespawned = server ? DespawnEverySpareBattery(landingItems) : 0;

            // Restore whatever state the outage changed before the end-of-round save.
            bool hadBrokenBattery = _batteryBroken;
            bool hadLowPower = !_shipPowerOnline;
            bool hadRestore = _restoreObjectiveActive;
            bool hadSpare = _restoreUsesSpareBattery;
            bool hadAnyState = hadBrokenBattery || hadLowPower || hadRestore || hadSpare;
            // _outageEmergencyApplied on its own also triggers the reset, but not the broadcast
            // below, since hadAnyState stays false.
            if (hadAnyState || _outageEmergencyApplied)
            {
                // Power is set to full capacity before the outage is cleared, so the cleared state
                // starts from a full battery.
                _power = GetPowerCapacity();
                ClearBatteryOutage();
                _batteryStation?.ResetStation();
            }

            if (!server)
            {
                return;
            }

            if (spareDespawned > 0)
            {
                ShipSystemsBootstrap.Log?.LogInfo(
                    $"[MITEZOShipSystems.SpareBattery] Ship left the moon: despawned {spareDespawned} spare " +
                    (spareDespawned == 1 ? "battery." : "batteries."));
            }

            if (!hadAnyState)
            {
                return;
            }

            // Sends the cleared state to clients after the host has reset locally.
            BroadcastPowerState();
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Battery] Ship left the moon: outage cleared, power restored to full " +
                $"(broken={hadBrokenBattery} online={!hadLowPower} objective={hadRestore} spare={hadSpare})");
        }

        /*
         * HOST-SIDE sweep at moon departure: despawns every ShipSystems spare
         * battery, held copies included. Items carried by enemies are skipped.
         * Returns how many were despawned.
         */
        private int DespawnEverySpareBattery(GrabbableObject[] items)
        {
            // Counts only spares actually removed. Enemy-carried items and items whose network
            // object is not spawned and alive are left out.
            int released = 0;
            for (int i = 0; i < items.Length; i++)
            {
                GrabbableObject item = items[i];
                if (!IsShipSystemsSpareBattery(item) || IsCarriedByEnemy(item))
                {
                    continue;
                }

                NetworkObject networkObject = item.NetworkObject;
                if (!IsSpawnedObjectAlive(networkObject))
                {
                    continue;
                }

                try
                {
                    // A loose spare is despawned directly. A held one goes through
                    // ConsumeRestoreItem so the holder's slot is cleared too, and a false result
                    // leaves it uncounted.
                    GameNetcodeStuff.PlayerControllerB holder = item.isHeld ? item.playerHeldBy : null;
                    if (holder == null)
                    {
                        networkObject.Despawn(true);
                    }
                    else if (!ConsumeRestoreItem(holder, item))
                    {
                        continue;
                    }

                    released++;
                }
                catch (Exception ex)
                {
                    if (LogGate.Once("ShipSystems.Battery.spareDespawnAtDeparture"))
                    {
                        ShipSystemsBootstrap.Log?.LogWarning(
                            "[MITEZOShipSystems.SpareBattery] Despawning a spare battery as the ship left the moon failed; " +
                            "it stays in the world and may be saved with the ship; turn on General > Verbose Logging for the detail.");
                    }
                    LogVerbose($"Could not despawn a spare battery as the ship left the moon: {ex.Message}");
                }
            }

            // A stale id must not block a replacement spawn in a later emergency.
            _spawnedSpareBatteryNetworkObject = null;
            _spareBatterySpawnedForEmergency = false;
            return released;
        }

        /// <summary>
        /// A spare is identified by reference to the registered item properties. With no registered
        /// properties, nothing counts as a spare.
        /// </summary>
        private static bool IsShipSystemsSpareBattery(GrabbableObject item)
        {
            return item != null &&
                   SpareBatteryItemRegistry.ItemProperties != null &&
                   item.itemProperties == SpareBatteryItemRegistry.ItemProperties;
        }

        private static bool IsCarriedByEnemy(GrabbableObject item)
        {
            // Also true when the item's parent object sits under an EnemyAI. The item is not
            // null-checked, since callers pass only items already accepted by
            // IsShipSystemsSpareBattery.
            if (item.isHeldByEnemy)
            {
                return true;
            }

            return item.parentObject != null && item.parentObject.GetComponentInParent<EnemyAI>() != null;
        }

        // Spare batteries can end up inside a belt bag; remove them (and dead
        // entries) from every bag's contents at moon departure.
        private static void RemoveSpareBatteriesFromBeltBags(GrabbableObject[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                BeltBagItem bag = items[i] as BeltBagItem;
                if (bag == null || bag.objectsInBag == null)
                {
                    continue;
                }

                List<GrabbableObject> objectsInBag = bag.objectsInBag;
                // Walks backwards so RemoveAt never shifts an entry still to be visited. For
                // example, removing index 3 of 5 leaves indices 0 to 2 unchanged. Null entries are
                // removed along with spares.
                for (int j = objectsInBag.Count - 1; j >= 0; j--)
                {
                    GrabbableObject inBag = objectsInBag[j];
                    if (inBag == null || IsShipSystemsSpareBattery(inBag))
                    {
                        objectsInBag.RemoveAt(j);
                    }
                }
            }
        }

        internal void OnEndOfGame(bool allPlayersDead)
        {
            // Only a wipe of the whole crew resets the battery state here.
            if (!allPlayersDead)
            {
                return;
            }

            ResetAfterCrewLoss(CrewLossReason.AllPlayersDead);
        }

        internal void OnCrewFired()
        {
            // Fuel is reset for the quota on the host only, before the shared crew-loss reset runs
            // on every peer.
            if (NetworkRole.IsListeningServer())
            {
                ResetFuelForQuota();
            }
            ResetAfterCrewLoss(CrewLossReason.CrewFired);
        }

        private void ResetAfterCrewLoss(CrewLossReason reason)
        {
            // Nothing happens while the systems are disabled.
            if (!SystemsEnabled)
            {
                return;
            }

            // The break count and sabotage alarm are reset even when there is no outage to clear.
            ResetBatteryBreaksThisRound();
            _batteryStation?.EndSabotageAlarm("crew-loss");

            // Only actual outage state needs clearing.
            bool hadBrokenBattery = _batteryBroken;
            bool hadLowPower = !_shipPowerOnline;
            bool hadRestoreObjective = _restoreObjectiveActive;
            bool hadSpareBatteryRestore = _restoreUsesSpareBattery;
            if (!hadBrokenBattery && !hadLowPower && !hadRestoreObjective && !hadSpareBatteryRestore)
            {
                return;
            }
            bool server = NetworkRole.IsListeningServer();

            // The host despawns whichever spare is tracked.
            if (server && _spawnedSpareBatteryNetworkObject != null)
            {
                DespawnTrackedSpareBattery();
            }

            // Forces full power. The tracked spare reference is also dropped through
            // ClearBatteryOutage.
            ResetRunState(true);

            if (!server)
            {
                return;
            }

            BroadcastPowerState();
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Battery] {(reason == CrewLossReason.CrewFired ? "Crew fired" : "Crew lost")}: " +
                $"outage cleared (broken={hadBrokenBattery} online={!hadLowPower} objective={hadRestoreObjective} spare={hadSpareBatteryRestore}) -> healthy");
        }

        private void ResetRunState(bool fullPower, bool handBackToVanilla = false)
        {
            // Stops audio, warnings and feedback first, nulls the applied and received caches, and
            // then refills power and clears the outage.
            StopShipAudio();
            _batteryWarnings.Stop();
            _lastPlayerBatteryHit.Clear();
            ResetBatteryNoiseState();
            // Nulling this means the next ApplyShipPowerVisualState call applies even when it
            // repeats the last value.
            _appliedPowerVisualOnline = null;
            _appliedEmergencyProtocolActive = null;
            // Drop dedupe state so the first applied sync after an outage is never skipped.
            _lastReceivedPowerOnline = null;
            _lastReceivedBatteryBroken = null;
            _nextPowerDeltaBroadcastAt = 0f;
            ResetBatteryBreaksThisRound();
            InvalidateRestoreItemCandidates();
            _lastBatteryFeedbackAt = 0f;

            // Without fullPower, power is refilled only when it is zero or below. For example, a
            // battery at 40 stays at 40.
            if (fullPower || _power <= 0f)
            {
                _power = GetPowerCapacity();
            }

            ClearBatteryOutage();
            // handBackToVanilla defaults to false, so a caller must pass true explicitly to
            // request it.
            BatterySabotageDirector.OnRoundReset(handBackToVanilla);
            _batteryStation?.ResetStation();
        }

        private void ClearBatteryOutage()
        {
            // Returns every outage flag to its healthy value and drops the tracked spare, then
            // stops the failure sequences and the alarm animation and turns the emergency protocol
            // off. _power is not touched, so callers refill it themselves.
            _batteryBroken = false;
            _shipPowerOnline = true;
            _restoreObjectiveActive = false;
            _restoreUsesSpareBattery = false;
            _restoreRecoveryActionableInOrbit = false;
            _spareBatterySpawnedForEmergency = false;
            _spawnedSpareBatteryNetworkObject = null;
            _nextRestoreItemFallbackCheckAt = 0f;
            _outageEmergencyApplied = false;
            ClearBatteryRecoveryOutageState();
            StopBatteryFailureSequences();
            SetShipAlarmAnimation(false);
            MarkPowerDisplayDirty();
            ApplyEmergencyProtocol(false);
        }

        /*
         * The turret console: while a stage is active it runs once per frame when
         * no other first-time work ran this frame; otherwise the console is probed
         * every 0.4s.
         */
        private void TickTurretConsoleStaging()
        {
            if (_turretConsoleStageActive)
            {
                // _turretConsoleStageLastFrame keeps a second stage from running in the same
                // frame.
                if (_firstTimeWorldWorkThisFrame || _turretConsoleStageLastFrame == Time.frameCount)
                {
                    return;
                }

                // Only a stage that reports work claims the frame's budget. A stage returning
                // false leaves the frame free for other first-time work.
                if (RunTurretConsoleStage())
                {
                    _firstTimeWorldWorkThisFrame = true;
                }
                return;
            }

            if (Time.unscaledTime < _turretConsoleNextProbeAt)
            {
                return;
            }
            // The next probe time is set before probing, so even a probe that throws waits 0.4 s
            // before the next one.
            _turretConsoleNextProbeAt = Time.unscaledTime + 0.4f;
            ProbeTurretConsole();
        }

        /*
         * ===================================================================
         * THE LIFECYCLE AND THE PRESENCE GATE
         *
         * The placement rules decide whether the console is spawned, despawned,
         * or placed at its default again; otherwise the host keeps the configured
         * console following its default.
         * ===================================================================
         */
        private void ProbeTurretConsole()
        {
            // Gathers the inputs for the placement rules, applies the chosen action, and otherwise
            // keeps the host's configured console on its default.
            bool isHost = NetworkRole.IsListeningServer();
            bool shipWorldReady = IsShipWorldReady();
            bool unlocked = ShipTurretApi.IsUnlocked;
            TurretConsole console = null;
            // Only the host in a ready ship world looks up a spawned console. Elsewhere, console
            // stays null and spawned stays false.
            bool spawned = isHost && shipWorldReady &&
                           TurretConsoleFurnitureRegistry.TryFindSpawnedConsole(out console);
            StartOfRound sor = StartOfRound.Instance;
            Transform ship = sor != null ? sor.elevatorTransform : null;
            // configured needs the same console object, the same ship transform it was configured
            // against, and a cleared saved pose. A new ship transform or a different console makes
            // it false.
            bool configured = spawned && ship != null && ReferenceEquals(console, _turretConsoleConfigured) &&
                              _turretConsoleDefaultShip == ship &&
                              TurretConsoleFurnitureRegistry.IsSavedPoseCleared();
            // console.IsLocallyPlacing is called only when spawned is true, so console is never
            // null there.
            TurretConsoleSpawnAction action = TurretConsolePlacement.ResolveSpawnAction(
                isHost,
                shipWorldReady,
                unlocked,
                spawned,
                configured,
                sor != null && sor.shipIsLeaving,
                sor != null && sor.suckingFurnitureOutOfShip,
                ExternalBatteryStation.IsShipAtRest(),
                spawned && console.IsLocallyPlacing());

            switch (action)
            {
                case TurretConsoleSpawnAction.Spawn:
                    BeginTurretConsoleStaging();
                    return;
                case TurretConsoleSpawnAction.Despawn:
                    TurretConsoleFurnitureRegistry.DespawnHostConsole(console);
                    _turretConsoleConfigured = null;
                    ShipSystemsBootstrap.Log.LogInfo(
                        "[MITEZOShipSystems.TurretConsole] Turret console despawned: TURRET is not installed.");
                    return;
                case TurretConsoleSpawnAction.Repose:
                    ReposeTurretConsoleAtDefault(console, ship);
                    return;
            }

            // No placement action: only the host with a spawned, unlocked console goes on.
            if (!isHost || !shipWorldReady || !unlocked || !spawned)
            {
                return;
            }

            // A different console than the configured one is staged again.
            if (!ReferenceEquals(console, _turretConsoleConfigured))
            {
                BeginTurretConsoleStaging();
                return;
            }

            FollowTurretConsoleDefault(console);
        }

        private void ReposeTurretConsoleAtDefault(TurretConsole console, Transform ship)
        {
            // Resolves the default pose from the ship and the console's transform. When placement
            // fails, _turretConsoleDefault is left unchanged and nothing is logged.
            TurretConsoleDefaultPose pose = TurretConsoleFurnitureRegistry.ResolveDefaultPose(
                ship,
                console.transform);
            if (!TurretConsoleFurnitureRegistry.PlaceAtDefault(console, pose))
            {
                return;
            }

            _turretConsoleDefault = pose;
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.TurretConsole] Turret console placed at the default again: vanilla cleared its saved pose ({pose}).");
        }

    }
}
