using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Turret;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed class ShipCommandController : MonoBehaviour
    {
        private const string MsgRefitStateRequest = "PririVia.RefitStateRequest";
        private const string MsgRefitState = "PririVia.RefitState";
        private const string MsgRefitPurchaseRequest = "PririVia.RefitPurchaseRequest";
        private const string MsgRefitPurchaseResult = "PririVia.RefitPurchaseResult";
        private const string MsgRefitTransition = "PririVia.RefitTransition";
        private const float SlowTickIntervalSeconds = 0.1f;
        private const string RefitFailedTip = "Structural retrofit failed. The previous layout remains active.";

        internal static ShipCommandController Instance { get; private set; }

        private readonly RefitLedger _owned = new RefitLedger();

        // Replicated layout application state.
        private RefitEffectLifecycle _effects; // built lazily so the ledger and offer sources exist first

        // Registered lazily at first use below and released by Shutdown.
        private NamedMessageRegistration _networkHandlers;

        private bool _loadedSaveThisSession;
        private string _loadedSaveName;
        // Ledger generation, advanced whenever the ledger is reloaded or reset.
        private static int _refitLedgerGeneration;
        private float _nextSlowTickAt;
        private ShipLayoutType _appliedLayoutThisSession = ShipLayoutType.Vanilla;
        // The wider side actually built this session; replicated to clients in the blueprint.
        private WiderShipSide _appliedWiderSideThisSession = WiderShipSide.Both;
        private bool _twoStorySideFallbackLogged;
        private readonly RefitJoinSync _joinSync = new RefitJoinSync();

        // Enabled-flag config entries watched on the host.
        private readonly List<ConfigEntry<bool>> _watchedEnabledEntries = new List<ConfigEntry<bool>>();

        private bool _lastInShipPhase = true;
        private bool _deferLayoutApply;
        private bool _refitTransitionQueued;
        // A departure with a refit due is held here until the refit builds. Host only: the hold, its
        // bookkeeping, and both vanilla coroutines run where the authority runs.
        private readonly RefitDepartureHold _hold = new RefitDepartureHold();
        private bool _refitLeverArmed;
        private ShipLayoutType _failedRefitTarget = ShipLayoutType.Vanilla;
        // Last RefitActive the host broadcast. The refit phase flips locally on the host, so an
        // edge off this value sends exactly one refit-state update to the whole lobby.
        private bool _lastBroadcastRefitActive;
        private RefitStateMessage _hostState;
        private WiderShipSide _hostWiderSide = WiderShipSide.Both;
        private bool _replicatedSideMismatchLogged;
        private float _nextReplicatedLayoutApplyAt;
        private ShipLayoutType _deferredReplicatedLayout = ShipLayoutType.Vanilla;
        // The missing-mod client notice fires once per blocked host layout instead of every 5 seconds
        // while the layout keeps being offered.
        private ShipLayoutType _replicatedLayoutBlockedByMissingMod = ShipLayoutType.Vanilla;

        // One-shot: warn once if the ledger owns wider-ship but that mod is not installed.
        private static bool _widerShipModMissingWarned;
        // One-shot: warn once if the ledger owns 2-story-ship but that mod is not installed.
        private static bool _twoStoryShipModMissingWarned;

        // Fired on the buyer after the host decides a structural purchase; param 3 is the HUD copy.
        internal static event Action<ShipUpgradeId, int, string> RefitPurchaseResultReceived;

        internal static void EnsureInstance()
        {
            if (Instance != null)
            {
                return;
            }

            var go = new GameObject("MITEZOShipSystems_CommandController");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ShipCommandController>();
        }

        private void Awake()
        {
            // Only the first instance survives, and a duplicate destroys its own object.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            ResetRunState();
        }

        internal void Shutdown()
        {
            UnregisterNetworkHandlers();
            // Instance is cleared only if it still points here, so a newer controller is not
            // unset.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnDisable()
        {
            // A disable stops this component's coroutines, including a placement refresh that
            // holds the refit scope open, so the scope state is reset here.
            ShipLayoutManager.ResetRefitScopeState();
        }

        private void OnDestroy()
        {
            ShipLayoutManager.ResetRefitScopeState();
            ReleaseEnabledWatch();
        }

        internal void Tick()
        {
            // Lifecycle checks run at 0.1s, not every frame. The scene-dependent steps underneath are
            // self-gated and idempotent, so an early tick that finds the ship unloaded simply runs again
            // on a later one.
            if (Time.unscaledTime < _nextSlowTickAt)
            {
                return;
            }

            // The next tick is scheduled from now, so a long frame delays ticks rather than
            // causing a burst of them.
            _nextSlowTickAt = Time.unscaledTime + SlowTickIntervalSeconds;
            RunSlowTick();
        }

        private void RunSlowTick()
        {
            EnsureNetworkHandlers();
            EnsureSaveLoaded();
            TrackShipPhaseReset();
            // Clears the debounce whenever no transition is running, covering a refit that ended
            // without resetting the flag.
            if (_refitTransitionQueued && !ShipRefitTransition.IsRunning)
            {
                _refitTransitionQueued = false;
            }

            // Host only: settle a held departure once its refit resolves.
            if (NetworkRole.IsServerOrNotListening())
            {
                ResolveDepartureHold();
            }

            if (NetworkRole.IsServerFlagSet())
            {
                // One update whenever the local refit-active flag flips, for the whole lobby.
                BroadcastRefitActiveEdge();
            }
            else if (!NetworkRole.IsServerOrNotListening())
            {
                RequestHostRefitState();
                ApplyReplicatedLayout();
            }
        }

        internal void OnShipReadyToLand()
        {
            ResetRunState();

            // The host reloads the owned refits from the save and rebroadcasts them.
            if (NetworkRole.IsServerOrNotListening())
            {
                Effects.AfterLedgerChange(() =>
                {
                    LoadOwnedRefits(force: false);
                    BroadcastRefitState();
                });
            }

            if (IsRefitQueued())
            {
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT QUEUED",
                    "Structural changes will apply when you next depart for a moon.",
                    isWarning: false,
                    useSave: false,
                    prefsKey: "LC_Tip1");
            }
        }

        internal void OnDisconnected()
        {
            ShipLayoutManager.ResetRefitScopeState();
            UnregisterNetworkHandlers();
            _joinSync.Reset();

            _loadedSaveThisSession = false;
            AdvanceRefitLedgerGeneration(); // cancel any restoration issued for the run that just ended
            _loadedSaveName = null;
            _failedRefitTarget = ShipLayoutType.Vanilla;
            _twoStorySideFallbackLogged = false;
            ShipRefitTransition.Cancel();
            _refitTransitionQueued = false;
            _hold.Clear();
            _refitLeverArmed = false;
            ClearHostMirror();
            ShipTurret.ResetSession();
            TurretConsoleFurnitureRegistry.ResetSession();
            if (Effects.ClearLedger())
            {
                NotifyLevelsChanged();
            }
        }

        // Host-only. Resets the owned refits when the crew is fired.
        internal void OnSavedGameValuesReset()
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            // Order matters: reset the ledger, advance the generation, persist, notify, settle the
            // effects and only then broadcast. Clients then receive the reset ledger.
            StartingUpgrades.ResetLedgerForFiredCrew(
                _owned, ConfiguredStartingUpgrades(), StartingUpgradeGateOf, ReportStartingUpgrade);
            AdvanceRefitLedgerGeneration(); // any in-flight restoration is for the old crew
            SaveOwnedRefits();
            NotifyLevelsChanged();
            Effects.AfterLedgerChange(null);
            BroadcastRefitState();
            ShipLayoutBootstrap.Log.LogInfo("[MITEZOShipSystems] Crew fired; owned ship refits reset to '"
                + RefitSaveCodec.Encode(_owned) + "'.");
        }

        // Host-only. Called during the StartGame prefix. With a refit due the pull is HELD: the rebuild
        // runs first and the ship launches only when it succeeds. A pull with nothing pending launches
        // normally.
        internal LeverStartDecision DecideShipStart(StartOfRound sor, bool vanillaWouldStart)
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return LeverStartDecision.Proceed; // a client never decides a departure
            }

            // The current save's ledger must be in place before the due check, or a fresh host
            // could judge against an empty ledger.
            EnsureSaveLoaded();
            ShipLayoutType target = GetComputedLayout();
            // The rules see an explicit lever pull. The prior phase counts as clean only while in
            // orbit and before level loading has begun.
            LeverStartDecision decision = RefitDepartureRules.Decide(
                explicitLeverSource: true,
                priorClean: sor != null && sor.inShipPhase && !sor.beganLoadingNewLevel,
                vanillaWouldStart: vanillaWouldStart,
                refitInProgress: IsRefitInProgress(),
                refitDue: IsHostRefitDue(target));

            if (decision == LeverStartDecision.BeginRefit)
            {
                BeginLeverRefit(target);
            }
            else if (decision == LeverStartDecision.HoldActive && !_hold.IsHolding)
            {
                // Defensive: an orphaned holder fails safe by staying held.
                _hold.Begin(target);
                _refitLeverArmed = true;
            }

            return decision;
        }

        // The client side of the structural hold: reflecting the host's refit state means the launch
        // activation is absorbed instead of sent as a fresh departure RPC.
        internal bool HasReplicatedShipStartHold()
        {
            return IsRefitInProgress();
        }

        internal string GetShipLockReason()
        {
            if (!IsRefitInProgress())
            {
                return "Ship systems are not cleared.";
            }

            return "Ship refit is in progress. Structural systems are rebooting.";
        }

        internal void OnLeverStartCancelled(StartMatchLever lever)
        {
            // Each arming allows one cancel handling; the flag is consumed here.
            if (!_refitLeverArmed)
            {
                return;
            }

            _refitLeverArmed = false;
            StartOfRound sor = lever != null ? lever.playersManager : null;
            // A trigger is restored only while the ship is parked in orbit. During travel or
            // loading the lever is left as vanilla set it.
            if (sor == null || !sor.inShipPhase || sor.travellingToNewLevel || lever.triggerScript == null)
            {
                return;
            }

            // The trigger was disabled for a departure that will never happen; make it interactable
            // again on the server, or once the game has started.
            lever.triggerScript.interactable = lever.IsServer
                || (GameNetworkManager.Instance != null
                    && GameNetworkManager.Instance.gameHasStarted);
        }

        internal int GetUpgradeLevel(ShipUpgradeId upgrade)
        {
            return _owned.LevelOf(upgrade);
        }

        internal ShipLayoutType GetComputedLayout()
        {
            // Each missing-mod warning uses a static flag that is never reset here, so it appears
            // at most once per process.
            var widerInstalled = ShipLayoutModIntegration.WiderShipInstalled;
            var twoStoryInstalled = ShipLayoutModIntegration.TwoStoryShipInstalled;
            // Loud warning once if the ledger owns a side-extending upgrade but its mod is
            // missing; ComputeLayout quietly degrades the running layout, this is just the telltale.
            // Warns are per-target so a save with both owned still flags the missing half separately.
            if (!widerInstalled && !_widerShipModMissingWarned && _owned.Owns(ShipUpgradeId.WiderShip))
            {
                _widerShipModMissingWarned = true;
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Wider Ship upgrade purchased but Wider Ship Mod is not installed; layout degraded to vanilla.");
            }
            if (!twoStoryInstalled && !_twoStoryShipModMissingWarned && _owned.Owns(ShipUpgradeId.TwoStoryShip))
            {
                _twoStoryShipModMissingWarned = true;
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] 2-Story Ship upgrade purchased but 2 Story Ship is not installed; layout degraded to vanilla.");
            }
            return _owned.ComputeLayout(widerInstalled, twoStoryInstalled);
        }

        internal void RefreshUpgradeStateForTerminal()
        {
            EnsureNetworkHandlers();
            // Restore the ledger from the save before the terminal reads levels.
            EnsureSaveLoaded();
        }

        internal int GetUpgradePurchaseCost(ShipUpgradeId upgrade, int level)
        {
            if (!ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition))
            {
                return 0;
            }
            return RefitPricing.PriceFor(definition, GetLevelOnePrice(upgrade), _owned.LevelOf(upgrade), level);
        }

        // Configured price of an upgrade's level 1, falling back to its default. 0 for unknown ids.
        private static int GetLevelOnePrice(ShipUpgradeId upgrade)
        {
            if (!ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition))
            {
                return 0;
            }

            // A negative configured price becomes 0. A missing config entry falls back to the
            // catalogue default.
            return Mathf.Max(0, ShipSystemsBootstrap.GetRefitPriceEntry(upgrade)?.Value ?? definition.DefaultPrice);
        }

        internal ShipUpgradePurchaseResult GetUpgradeAvailability(ShipUpgradeId upgrade)
        {
            EnsureSaveLoaded();
            if (!ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition))
            {
                return ShipUpgradePurchaseResult.NotAvailable;
            }
            int owned = _owned.LevelOf(upgrade);
            // First requestable level; an upgrade can offer a higher level than owned-level+1.
            for (int level = 1; level <= definition.MaxLevel; level++)
            {
                if (RefitPurchaseRules.IsRequestableLevel(definition, owned, level))
                {
                    // Zero cost and zero credits are passed with a terminal assumed present, so
                    // availability is judged apart from the crew's balance.
                    return EvaluatePurchase(upgrade, level, true, 0, 0);
                }
            }
            return ShipUpgradePurchaseResult.NotAvailable;
        }

        // True once any host refit state is in hand (host: always). Client terminals show no price until
        // the join sync lands; the server re-decides authoritatively on the request, so a stale client can
        // only be shown a tag.
        internal bool HasHostRefitState =>
            NetworkRole.IsServerOrNotListening() || _hostState != null;

        internal bool TryGetRefitPrice(ShipUpgradeId upgrade, int level, out int price)
        {
            price = 0;
            if (!ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition)
                || !TryGetOfferedLevelOnePrice(upgrade, out int levelOnePrice))
            {
                return false;
            }

            price = RefitPricing.PriceFor(
                definition,
                levelOnePrice,
                _owned.LevelOf(upgrade),
                level);
            return true;
        }

        private bool TryGetOfferedLevelOnePrice(ShipUpgradeId upgrade, out int levelOnePrice)
        {
            levelOnePrice = 0;
            if (NetworkRole.IsServerOrNotListening())
            {
                var offers = BuildHostOffers();
                for (int i = 0; i < offers.Count; i++)
                {
                    if (offers[i].Id == upgrade)
                    {
                        levelOnePrice = offers[i].Price;
                        return true;
                    }
                }

                return false;
            }

            // A client prices from the host's replicated offer. Before the join sync lands it has
            // no price.
            return _hostState != null && _hostState.TryGetOffer(upgrade, out levelOnePrice);
        }

        internal ShipUpgradePurchaseResult TryPurchaseUpgradeFromTerminal(
            ShipUpgradeId upgrade,
            int level,
            Terminal terminal,
            out int cost)
        {
            // On the host the cost is recomputed by ServerPurchaseUpgrade. On a client this price
            // is only the shown estimate, and the host's reply carries the real one.
            TryGetRefitPrice(upgrade, level, out cost);
            EnsureNetworkHandlers();

            if (NetworkRole.IsServerFlagSet())
            {
                return ServerPurchaseUpgrade(upgrade, level, terminal, out cost);
            }

            if (NetworkManager.Singleton == null
                || NetworkManager.Singleton.CustomMessagingManager == null
                || !NetworkManager.Singleton.IsClient
                || !NetworkManager.Singleton.IsListening)
            {
                return ShipUpgradePurchaseResult.NetworkUnavailable;
            }

            // Pending semantics: no optimistic credit or level mutation. The host settles credits and the
            // ledger authoritatively; this client sees both only through its result and refit state.
            SendRefitPurchaseRequest(upgrade, level);
            // RequestSent means only that the message left. The real outcome arrives in
            // OnReceiveRefitPurchaseResult.
            return ShipUpgradePurchaseResult.RequestSent;
        }

        // The pure purchase gate, evaluated against this host's ledger. The offered clause follows role
        // authority so the same predicate serves the host's sale decision and its purchase validation.
        private ShipUpgradePurchaseResult EvaluatePurchase(
            ShipUpgradeId upgrade,
            int requestedLevel,
            bool terminalPresent,
            int cost,
            int credits)
        {
            var context = new RefitPurchaseContext(
                upgrade,
                offered: NetworkRole.IsServerOrNotListening()
                    ? IsRefitEnabled(upgrade)
                    : _hostState != null && _hostState.TryGetOffer(upgrade, out _),
                quotaUnlocked: IsQuotaUnlocked(upgrade),
                inOrbit: IsInOrbit(),
                modPresent: RefitModPresence.IsRequiredModPresent(upgrade),
                ownedLevel: _owned.LevelOf(upgrade),
                requestedLevel: requestedLevel,
                terminalPresent: terminalPresent,
                cost: cost,
                groupCredits: credits);

            return RefitPurchaseRules.Evaluate(in context);
        }

        private ShipUpgradeGrantResult EvaluateGrant(ShipUpgradeId upgrade, out int grantLevel)
        {
            var context = new RefitGrantContext(
                upgrade,
                IsRefitEnabled(upgrade),
                IsQuotaUnlocked(upgrade),
                IsInOrbit(),
                RefitModPresence.IsRequiredModPresent(upgrade),
                _owned.LevelOf(upgrade));

            return RefitPurchaseRules.EvaluateGrant(in context, out grantLevel);
        }

        private static bool IsQuotaUnlocked(ShipUpgradeId upgrade)
        {
            // A missing TimeOfDay counts as zero quotas fulfilled. Negative counts are floored at
            // zero.
            int fulfilled = TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.timesFulfilledQuota)
                : 0;
            // The gate key is the enum member name, so renaming a ShipUpgradeId member changes
            // which unlock rule applies.
            return QuotaUnlockGates.IsFeatureUnlocked("ship_upgrade", upgrade.ToString(), fulfilled);
        }

        private static bool IsRefitEnabled(ShipUpgradeId upgrade)
        {
            if (ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition))
            {
                return ShipSystemsBootstrap.GetRefitEnabledEntry(upgrade)?.Value ?? definition.DefaultEnabled;
            }
            return false;
        }

        private static IReadOnlyList<RefitLevel> ConfiguredStartingUpgrades()
        {
            return StartingUpgrades.Parse(
                ShipSystemsBootstrap.StartingUpgrades?.Value,
                WarnStartingUpgrade);
        }

        // Configured offer of the crew's starting upgrades, read by both the fired-crew reset and the
        // load-time raise so the two stay one implementation.
        private static StartingUpgradeGate StartingUpgradeGateOf(ShipUpgradeId upgrade)
        {
            return new StartingUpgradeGate(
                IsRefitEnabled(upgrade),
                RefitModPresence.IsRequiredModPresent(upgrade),
                IsQuotaUnlocked(upgrade));
        }

        private static void WarnStartingUpgrade(string message)
        {
            ShipLayoutBootstrap.Log.LogWarning("[ShipSystems.Refit] " + message);
        }

        private static void ReportStartingUpgrade(string message)
        {
            ShipLayoutBootstrap.Log.LogInfo("[ShipSystems.Refit] " + message);
        }

        // Offers built from host config, mod presence and host price.
        private IReadOnlyList<RefitOffer> BuildHostOffers()
        {
            return RefitPurchaseRules.BuildOffers(
                offered: IsRefitEnabled,
                modPresent: RefitModPresence.IsRequiredModPresent,
                hostPrice: GetLevelOnePrice);
        }

        private void SetRefitLevel(ShipUpgradeId upgrade, int level)
        {
            // SetLevel returning false means nothing changed. There is then no save, notification
            // or broadcast.
            if (!_owned.SetLevel(upgrade, level))
            {
                return;
            }

            SaveOwnedRefits();
            NotifyLevelsChanged();
            Effects.AfterLedgerChange(null);

            // Computed after the ledger write, so the tip reflects the layout the new level
            // produces.
            ShipLayoutType resultingLayout = GetComputedLayout();
            if (IsHostRefitDue(resultingLayout))
            {
                ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Layout upgrade {upgrade} level {level} purchased; layout {resultingLayout} applies at the next start-lever pull or clean ship load.");
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT AUTHORISED",
                    "Pull the start lever to refit the ship and depart.",
                    isWarning: false,
                    useSave: false,
                    prefsKey: "LC_Tip1");
            }

            BroadcastRefitState(); // pending/installed levels changed for every client
        }

        private ShipUpgradePurchaseResult ServerPurchaseUpgrade(
            ShipUpgradeId upgrade,
            int requestedLevel,
            Terminal terminal,
            out int cost)
        {
            cost = 0;
            if (!NetworkRole.IsServerFlagSet())
            {
                return ShipUpgradePurchaseResult.NetworkUnavailable;
            }

            EnsureSaveLoaded();
            cost = GetUpgradePurchaseCost(upgrade, requestedLevel);
            if (terminal == null)
            {
                terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            }

            ShipUpgradePurchaseResult gate = EvaluatePurchase(
                upgrade,
                requestedLevel,
                terminal != null,
                cost,
                terminal != null ? terminal.groupCredits : 0);
            if (gate != ShipUpgradePurchaseResult.Success)
            {
                return gate;
            }

            try
            {
                // Credits are floored at zero. The gate has already compared the cost against the
                // same credits.
                terminal.groupCredits = Mathf.Max(0, terminal.groupCredits - cost);
                // A failed credit sync does not undo the purchase. Credits are already deducted on
                // the host and the level is still written below.
                try
                {
                    NetworkManager networkManager = NetworkManager.Singleton;
                    if (terminal.IsSpawned
                        && networkManager != null
                        && networkManager.IsListening
                        && networkManager.IsServer)
                    {
                        terminal.SyncGroupCreditsClientRpc(
                            terminal.groupCredits,
                            terminal.numberOfItemsInDropship);
                    }
                }
                catch (Exception creditsSyncException)
                {
                    if (LogGate.Once("ShipSystems.Refit.creditsSync", LogScope.Session))
                    {
                        ShipLayoutBootstrap.Log.LogWarning(
                            "[MITEZOShipSystems] Credit sync to clients after a ship upgrade purchase failed; clients may show stale credits until the terminal updates again.");
                    }
                    ShipLayoutBootstrap.Log.LogDebug(
                        "[MITEZOShipSystems] Credit sync after ship upgrade purchase failed: "
                        + creditsSyncException.Message);
                }
                SetRefitLevel(upgrade, requestedLevel);
                ShipLayoutBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems] Purchased ship upgrade {upgrade} level {requestedLevel} for ${cost}.");
                return ShipUpgradePurchaseResult.Success;
            }
            catch (Exception exception)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Upgrade purchase failed: " + exception.Message);
                return ShipUpgradePurchaseResult.UnknownError;
            }
        }

        internal ShipUpgradeGrantResult ServerGrantUpgrade(string upgradeId)
        {
            if (!NetworkRole.IsServerFlagSet())
            {
                ShipSystemsController.LogVerbose("Ship upgrade grant '" + upgradeId + "' ignored: not the host.");
                return ShipUpgradeGrantResult.NotHost;
            }
            EnsureSaveLoaded();
            int grantLevel = 0;
            ShipUpgradeGrantResult result = RefitPurchaseRules.TryResolveUpgradeName(
                    upgradeId, out ShipUpgradeId upgrade)
                ? EvaluateGrant(upgrade, out grantLevel)
                : ShipUpgradeGrantResult.UnknownUpgrade;
            if (result == ShipUpgradeGrantResult.Success)
            {
                try
                {
                    SetRefitLevel(upgrade, grantLevel);
                }
                catch (Exception exception)
                {
                    // The ledger read-back below verifies whatever was persisted.
                    ShipLayoutBootstrap.Log.LogWarning(
                        $"[MITEZOShipSystems] Ship upgrade grant {upgrade} level {grantLevel} failed after the ledger write: {exception.Message}");
                }

                // Read the durable ledger, not a mirror: a ledger write that failed mid-call must
                // report failure, not be masked by an optimistic flag.
                if (_owned.LevelOf(upgrade) != grantLevel)
                {
                    result = ShipUpgradeGrantResult.Unavailable;
                }
            }
            ShipLayoutBootstrap.Log.LogInfo(result == ShipUpgradeGrantResult.Success
                ? $"[MITEZOShipSystems] Granted ship upgrade {upgrade} level {grantLevel} for free."
                : $"[MITEZOShipSystems] Ship upgrade grant '{upgradeId}' not granted: {result}.");
            return result;
        }

        private void ResetRunState()
        {
            ShipLayoutManager.ResetRefitScopeState();
        }

        // Clear each landing's phase-specific hold state when the ship returns to orbit.
        private void TrackShipPhaseReset()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return;
            }

            bool inShipPhase = sor.inShipPhase;
            // Only the transition into the ship phase counts. Staying in orbit does not repeat the
            // reset or clear the lever arm.
            if (inShipPhase && !_lastInShipPhase)
            {
                ResetRunState();
                // Runs only on the orbit-return edge, after the per-run scope reset.
                ApplyDeferredReplicatedLayout();
                _refitLeverArmed = false;
            }

            _lastInShipPhase = inShipPhase;
        }

        private void EnsureSaveLoaded()
        {
            if (LoadOwnedRefits(force: false))
            {
                // A save just finished loading; bring the ledger's effects in line with it.
                Effects.AfterLedgerChange(null);
            }
        }

        private bool LoadOwnedRefits(bool force)
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return false;
            }

            string saveFileName = CurrentSaveFileName();
            // The save loads once per save name. Switching saves reloads, and force reloads the
            // same save.
            if (!force && _loadedSaveThisSession && _loadedSaveName == saveFileName)
            {
                return false;
            }

            _loadedSaveThisSession = true;
            // Every reload advances the generation, so work tagged with an earlier generation can
            // tell it belongs to a replaced ledger.
            AdvanceRefitLedgerGeneration();
            _loadedSaveName = saveFileName;

            bool levelsChanged;
            // With no save name the ledger is emptied rather than kept from a previous save.
            if (string.IsNullOrEmpty(saveFileName))
            {
                levelsChanged = _owned.Clear();
            }
            else
            {
                try
                {
                    string encoded = ES3.Load<string>(
                        "PririVia.OwnedRefits",
                        saveFileName,
                        string.Empty);
                    levelsChanged = _owned.ReplaceWith(RefitSaveCodec.Decode(encoded));
                    ShipLayoutBootstrap.Log.LogInfo(
                        "[ShipSystems.Refit] Loaded OwnedRefits '" + encoded + "' from " + saveFileName
                        + " as '" + RefitSaveCodec.Encode(_owned) + "'.");
                }
                catch (Exception exception)
                {
                    ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Failed to load owned refits: " + exception.Message);
                    // The flags above are already set, so a failed read is not retried until the
                    // save name changes or a forced load runs.
                    return false;
                }

                if (StartingUpgrades.Raise(
                        _owned,
                        ConfiguredStartingUpgrades(),
                        StartingUpgradeGateOf,
                        ReportStartingUpgrade))
                {
                    levelsChanged = true;
                    // A save that already carries the game's version key gets the raised levels
                    // written back right away.
                    if (ES3.KeyExists("FileGameVers", saveFileName))
                    {
                        SaveOwnedRefits();
                    }
                }
            }

            if (levelsChanged)
            {
                NotifyLevelsChanged();
                BroadcastRefitState();
            }
            // True means a load ran, even if no level changed, so EnsureSaveLoaded then settles
            // the effects.
            return true;
        }

        private void SaveOwnedRefits()
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            string saveFileName = CurrentSaveFileName();
            // No save name means nothing is persisted. The ledger stays in memory only.
            if (string.IsNullOrEmpty(saveFileName))
            {
                return;
            }

            try
            {
                string encoded = RefitSaveCodec.Encode(_owned);
                ES3.Save<string>("PririVia.OwnedRefits", encoded, saveFileName);
                ShipLayoutBootstrap.Log.LogInfo(
                    "[ShipSystems.Refit] Saved OwnedRefits '" + encoded + "' to " + saveFileName + ".");
            }
            catch (Exception exception)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Failed to save owned refits: " + exception.Message);
            }
        }

        // Host only. The structural trigger: an explicit departure while a refit is due.
        private void BeginLeverRefit(ShipLayoutType target)
        {
            _hold.Begin(target);
            _refitLeverArmed = true;
            // The side is latched once and used for both the local build and the broadcast, so
            // every client builds the same side as the host.
            WiderShipSide leverSide = LatchHostWiderSide(target);
            if (!StartLocalRefitTransition(target, leverSide))
            {
                // Do not retry unbuilt hardware. Preserve the previous layout and remember the bad
                // target locally.
                MarkHostRefitFailed(target);
                // A transition that never started is reported at once, so the next slow tick
                // releases the hold and resets the lever.
                _hold.ReportOutcome(target, succeeded: false);
                BroadcastRefitState();
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT FAILED",
                    RefitFailedTip,
                    isWarning: true,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Refit transition for layout {target} did not start; it is not retried before the next clean ship load.");
                return;
            }

            ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Started ship refit transition for layout {target} (side {leverSide}); the departure waits for it.");
            // The transition goes out before the state update, so clients begin building before
            // they see refit-active.
            BroadcastRefitTransition(target, leverSide);
            BroadcastRefitState(); // refit-active shown on every client for the hold's lifetime
        }

        // Host only. Resolve the held departure against its build: success resumes it, failure or
        // abandonment resets the lever.
        private void ResolveDepartureHold()
        {
            if (!_hold.IsHolding)
            {
                return;
            }

            StartOfRound sor = StartOfRound.Instance;
            ShipLayoutType target = _hold.Layout;
            bool priorClean = sor != null && sor.inShipPhase && !sor.beganLoadingNewLevel;
            // Resolve can keep holding, for example while the transition is still running. Nothing
            // below may touch the lever until the hold has actually released.
            RefitHoldAction action = _hold.Resolve(ShipRefitTransition.IsRunning, priorClean);
            if (_hold.IsHolding)
            {
                return;
            }

            if (action == RefitHoldAction.None)
            {
                // The ship is no longer waiting in orbit; leave the lever alone.
                ShipLayoutBootstrap.Log.LogInfo($"[ShipRefit] Refit {target} hold released: the ship is no longer waiting in orbit.");
                return;
            }

            // Structural bookkeeping runs BEFORE any lever touch, under its own guard: if it throws, the
            // lever must still land in exactly one concluded branch below.
            if (action == RefitHoldAction.ResetLeverAfterLostRefit)
            {
                MarkHostRefitFailed(target);
                try
                {
                    BroadcastRefitState();
                    // The applied layout already equals the target, so the build finished even
                    // though no outcome was reported. Only the lever reset is needed, not the
                    // failure tip.
                    if (_appliedLayoutThisSession == target)
                    {
                        // Installed, then stalled before clearing it: the ledger already matches the ship,
                        // so do NOT raise the failure banner for an otherwise-good refit.
                        ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Refit {target} installed but ended without an outcome; start lever reset.");
                    }
                    else
                    {
                        HUDManager.Instance?.DisplayTip(
                            "SHIP REFIT FAILED",
                            RefitFailedTip,
                            isWarning: true,
                            useSave: false,
                            prefsKey: "LC_Tip1");
                        ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Refit {target} ended without an outcome; it is not retried before the next clean ship load.");
                    }
                }
                catch (Exception e)
                {
                    ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Lost refit {target} bookkeeping failed: {e.Message}");
                }
            }

            // The lever is looked up fresh because the scene may have changed during the refit.
            StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (lever == null)
            {
                ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Refit {target} hold released with no start lever to {(action == RefitHoldAction.ResumeDeparture ? "resume" : "reset")}.");
                return;
            }

            if (action == RefitHoldAction.ResumeDeparture)
            {
                // Vanilla's departure start, held for the refit.
                string startError = string.Empty;
                try
                {
                    // A throwing StartGame is caught so the outcome switch below still runs. The
                    // error text is appended to the log line.
                    lever.StartGame();
                }
                catch (Exception startException)
                {
                    startError = " (" + startException.GetType().Name + ": " + startException.Message + ")";
                }

                // This runs after StartGame whether or not it threw. The outcome depends on
                // whether loading began and whether a newer hold took over, not on the call
                // returning cleanly.
                switch (RefitDepartureRules.AfterResume(
                            arrived: sor.beganLoadingNewLevel,
                            refitHeldNow: _hold.IsHolding))
                {
                    case DepartureResumeOutcome.Departing:
                        ShipLayoutBootstrap.Log.LogInfo(_hold.IsHolding
                            ? $"[ShipRefit] Refit {target} installed; refit {_hold.Layout} now holds the departure{startError}."
                            : $"[ShipRefit] Refit {target} installed; departure resumed{startError}.");
                        break;
                    default:
                        // Vanilla said no and nothing new holds: put the lever back so a crew still
                        // parked in orbit can simply pull again.
                        ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Refit {target} installed but vanilla refused the departure{startError}; start lever reset.");
                        // Resets the lever on every client so the crew can pull again. A failure
                        // here is logged, and the hold is already released either way.
                        try { lever.CancelStartGameClientRpc(); }
                        catch (Exception ex) { ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Start lever reset failed: {ex.Message}"); }
                        break;
                }
            }
            else
            {
                ShipLayoutBootstrap.Log.LogInfo($"[ShipRefit] Refit {target} did not install; start lever reset.");
                try { lever.CancelStartGameClientRpc(); }
                catch (Exception ex) { ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Start lever reset failed: {ex.Message}"); }
            }
        }

        internal void ApplyOwnedLayoutAtAwake(StartOfRound sor)
        {
            // Reset the per-session layout state.
            _appliedLayoutThisSession = ShipLayoutType.Vanilla;
            _appliedWiderSideThisSession = WiderShipSide.Both;
            _replicatedSideMismatchLogged = false;
            _failedRefitTarget = ShipLayoutType.Vanilla;
            _deferLayoutApply = false;
            _refitTransitionQueued = false;
            _hold.Clear();
            _refitLeverArmed = false;
            _nextReplicatedLayoutApplyAt = 0f;
            _deferredReplicatedLayout = ShipLayoutType.Vanilla;
            _replicatedLayoutBlockedByMissingMod = ShipLayoutType.Vanilla;

            ShipLayoutManager.CurrentLayout = ShipLayoutType.Vanilla;
            ShipLayoutManager.CurrentWiderSide = WiderShipSide.Both;

            // Clients learn layout via blueprint replication.
            if (!NetworkRole.IsServerOrNotListening())
            {
                // The client drops the previous host's mirror and join sync, so it requests fresh
                // state for this ship.
                ClearHostMirror(); // fresh host state must be installed on the next ship load
                _joinSync.Reset();
                if (Effects.ClearLedger())
                {
                    NotifyLevelsChanged();
                }
                return;
            }

            // Load the save data and set it for the mod to be read BEFORE the scene builds, this is what allows the ship to load with the prior upgrades.
            LoadOwnedRefits(force: true);

            if (sor == null || sor.elevatorTransform == null)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] StartOfRound not ready at Awake; will retry at Start.");
                // Start retries only when this flag is set.
                _deferLayoutApply = true;
                return;
            }

            // Apply once the ledger change settles; a failure retries at Start.
            Effects.AfterLedgerChange(() =>
            {
                if (!TryApplyOwnedLayoutAtCleanLoad(sor, "Awake"))
                {
                    ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Owned layout apply failed at Awake; will retry at Start.");
                    _deferLayoutApply = true;
                }
            });
        }

        // Deferred-Awake follow-up at Start.
        internal void ApplyOwnedLayoutAtStart(StartOfRound sor)
        {
            // Runs only when Awake deferred. Without that flag Start does nothing.
            if (!_deferLayoutApply)
            {
                return;
            }

            _deferLayoutApply = false;
            if (!NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            Effects.AfterLedgerChange(() =>
            {
                if (sor == null || sor.elevatorTransform == null)
                {
                    // No later retry here. The owned layout is built by the next start-lever
                    // refit.
                    ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] StartOfRound not ready at Start; the owned layout waits for the start-lever refit.");
                    return;
                }

                if (!TryApplyOwnedLayoutAtCleanLoad(sor, "Start"))
                {
                    ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Owned layout apply failed at Start; the start-lever refit will retry it.");
                }
            });
        }

        private bool TryApplyOwnedLayoutAtCleanLoad(StartOfRound sor, string phase)
        {
            ShipLayoutType target = GetComputedLayout();
            // Vanilla needs no build and counts as success, with no broadcast or refresh.
            if (target == ShipLayoutType.Vanilla)
            {
                return true;
            }

            // The side is LATCHED: read the mod's setting now and build from that result instead of the
            // mutable config.
            WiderShipSide latched = LatchHostWiderSide(target);
            ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Applying owned layout {target} (side {latched}) at {phase}.");
            if (!Effects.RunLayoutOperation(() => ShipLayoutManager.TryApplyLayoutWithSafeguards(target, latched, sor)))
            {
                return false;
            }

            _appliedLayoutThisSession = target;
            // The side is read back from the manager, so the recorded side is what was actually
            // built, not the requested side.
            _appliedWiderSideThisSession = ShipLayoutManager.CurrentWiderSide;
            StartCoroutine(DelayedLayoutObjectRefresh(target, _appliedWiderSideThisSession));
            BroadcastRefitState(); // mirror state picks up the new installed/pending levels
            return true;
        }

        private WiderShipSide LatchHostWiderSide(ShipLayoutType layout)
        {
            switch (layout)
            {
                case ShipLayoutType.Wider:
                case ShipLayoutType.WiderAndTwoStory:
                    WiderShipSide configured = ShipLayoutModIntegration.ReadConfiguredWiderSide();
                    // Surface the combined-layout coupling once per session.
                    if (layout == ShipLayoutType.WiderAndTwoStory
                        && configured != WiderShipSide.Both
                        && !_twoStorySideFallbackLogged)
                    {
                        _twoStorySideFallbackLogged = true;
                        ShipLayoutBootstrap.Log.LogWarning($"[MITEZOShipSystems] Wider Ship's Extended Side is {configured}, but 2 Story Ship needs the hull wide on both sides; the combined refit builds Both.");
                    }
                    // For the combined layout a configured single side becomes Both, because the
                    // second story needs the hull wide on both sides.
                    return WiderShipSideRules.Effective(layout, configured);
                default:
                    return WiderShipSide.Both;
            }
        }

        private NamedMessageRegistration BuildNetworkHandlers()
        {
            var handlers = new List<NamedMessageHandler>
            {
                new NamedMessageHandler(MsgRefitStateRequest, OnReceiveRefitStateRequest),
                new NamedMessageHandler(MsgRefitState, OnReceiveRefitState),
                new NamedMessageHandler(MsgRefitPurchaseRequest, OnReceiveRefitPurchaseRequest),
                new NamedMessageHandler(MsgRefitPurchaseResult, OnReceiveRefitPurchaseResult),
                new NamedMessageHandler(MsgRefitTransition, OnReceiveRefitTransition)
            };
            handlers.AddRange(ShipTurret.NetworkHandlers);
            var registration = new NamedMessageRegistration(
                "ship command",
                handlers.ToArray());
            System.Action<NetworkManager> logRegistered =
                _ => ShipSystemsController.LogVerbose("Network handlers registered.");
            registration.Registered += logRegistered;
            // The release closure clears the field only if it still holds this registration, so a
            // newer registration is not dropped.
            ShipLayoutBootstrap.Registrations.Add("ship refit named messages", () =>
            {
                registration.Registered -= logRegistered;
                registration.Detach();
                if (_networkHandlers == registration)
                {
                    _networkHandlers = null;
                }
            });
            // The bootstrap releases this registration on shutdown.
            return registration;
        }

        private NamedMessageRegistration NetworkHandlers =>
            _networkHandlers ?? (_networkHandlers = BuildNetworkHandlers());

        private void EnsureNetworkHandlers()
        {
            NetworkHandlers.EnsureRegistered();
            EnsureEnabledWatch();
        }

        private void UnregisterNetworkHandlers()
        {
            // Release this component's message registration and config watches.
            _networkHandlers?.Detach();
            ReleaseEnabledWatch();
        }

        // Host only: an enabled-flag toggle refreshes effects and rebroadcasts the offers the way a
        // ledger purchase does.
        private void EnsureEnabledWatch()
        {
            // Watching is host-only. A client that gains the watches, for example after a role
            // change, releases them here.
            if (!NetworkRole.IsServerOrNotListening())
            {
                ReleaseEnabledWatch();
                return;
            }
            // Entries are subscribed once. Later calls return while any are held, and a release
            // empties the list.
            if (_watchedEnabledEntries.Count > 0)
            {
                return;
            }
            // Every catalogued upgrade is watched.
            var catalog = ShipUpgradeCatalog.All;
            for (int i = 0; i < catalog.Count; i++)
            {
                ConfigEntry<bool> entry =
                    ShipSystemsBootstrap.GetRefitEnabledEntry(catalog[i].Id);
                if (entry == null)
                {
                    continue;
                }
                entry.SettingChanged += OnRefitEnabledChanged;
                _watchedEnabledEntries.Add(entry);
            }
        }

        private void ReleaseEnabledWatch()
        {
            for (int i = 0; i < _watchedEnabledEntries.Count; i++)
            {
                _watchedEnabledEntries[i].SettingChanged -= OnRefitEnabledChanged;
            }
            _watchedEnabledEntries.Clear();
        }

        // Matches System.EventHandler (binds as a method group, no closure).
        private void OnRefitEnabledChanged(object sender, System.EventArgs args)
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            // Same follow-up as a purchase: effects settle and clients receive the new offer list.
            Effects.AfterLedgerChange(null); // gear on offer joins (or leaves) the company catalogue
            BroadcastRefitState();
        }

        // One blueprint to every client.
        private void BroadcastRefitState()
        {
            SendRefitState(targetClientId: null);
        }

        private void SendRefitState(ulong? targetClientId)
        {
            if (!NetworkRole.IsServerFlagSet())
            {
                return; // only the host authors ship state
            }

            ShipLayoutType resultingLayout = GetComputedLayout();
            var message = RefitStateMessage.FromHost(
                _owned,
                BuildHostOffers(),
                _appliedLayoutThisSession,
                resultingLayout,
                IsLocalRefitActive(),
                IsHostRefitDue(resultingLayout));

            int[] wire = message.ToWire();
            // Length prefix, the values, then the wider side.
            using (var writer = new FastBufferWriter(sizeof(int) * (wire.Length + 1) + sizeof(int),
                                                     Allocator.Temp))
            {
                int wireLength = wire.Length;
                writer.WriteValueSafe(wireLength);
                for (int i = 0; i < wire.Length; i++)
                {
                    int value = wire[i];
                    writer.WriteValueSafe(value);
                }

                // Side travels as a trailing value (an old client reads its fixed prefix and ignores the
                // tail).
                int sideWire = RefitSideWire.Encode(_appliedWiderSideThisSession);
                // The side follows the counted values. A reader that stops after the counted
                // values never sees it.
                writer.WriteValueSafe(sideWire);

                if (targetClientId.HasValue)
                {
                    NamedMessages.SendToClient(MsgRefitState, targetClientId.Value, writer);
                }
                else
                {
                    // Only a lobby-wide send updates this. A reply aimed at one joining client
                    // must not move it, or BroadcastRefitActiveEdge would skip the edge every
                    // other client still needs.
                    _lastBroadcastRefitActive = message.RefitActive;
                    NamedMessages.SendToAll(MsgRefitState, writer);
                }
            }
        }

        // Called each tick: carry a mid-refit flag transition to every client in its own message.
        private void BroadcastRefitActiveEdge()
        {
            // The host's refit phase changes locally (the transition starts, ends or the hold
            // clears) with no ledger change behind it. Comparing against the last broadcast value
            // turns each flip into exactly one update, not one per tick.
            if (IsLocalRefitActive() != _lastBroadcastRefitActive)
            {
                BroadcastRefitState();
            }
        }

        // Host → all. Carries (PririVia.RefitTransition). Each client builds locally - structure
        // is local-regen, never replicated.
        private void BroadcastRefitTransition(ShipLayoutType layout, WiderShipSide side)
        {
            if (!NetworkRole.IsServerFlagSet())
            {
                return;
            }

            // Two ints, 8 bytes: the layout value followed by the side.
            using (var writer = new FastBufferWriter(sizeof(int) * 2, Allocator.Temp))
            {
                int layoutValue = (int)layout;
                writer.WriteValueSafe(layoutValue);
                // Trailing side value.
                int sideValue = RefitSideWire.Encode(side);
                writer.WriteValueSafe(sideValue);
                NamedMessages.SendToAll(MsgRefitTransition, writer);
            }
        }

        // Send payload-less request to host asking for sync via (PririVia.RefitStateRequest). Host
        // replies with RefitState and the turret state.
        private void RequestHostRefitState()
        {
            if (_joinSync.HasHostState)
            {
                return;
            }

            NetworkManager networkManager = NetworkManager.Singleton;
            if (networkManager == null
                || networkManager.IsServer
                || !networkManager.IsListening
                || !networkManager.IsConnectedClient)
            {
                return;
            }
            if (!NetworkHandlers.IsRegistered)
            {
                return; // retried next tick once the runtime exists
            }
            // Join sync throttles repeat requests until host state arrives.
            if (!_joinSync.ShouldRequest(Time.unscaledTime))
            {
                return;
            }

            // The request has no payload. The 1-byte buffer is only a minimum allocation.
            using (var writer = new FastBufferWriter(1, Allocator.Temp))
            {
                NamedMessages.SendToServer(MsgRefitStateRequest, writer);
            }
        }

        // Client → host (PririVia.RefitPurchaseRequest). Pending semantics: nothing here mutates
        // credits or ownership; the host's purchase path is the sole authority.
        private void SendRefitPurchaseRequest(ShipUpgradeId upgrade, int requestedLevel)
        {
            using (var writer = new FastBufferWriter(sizeof(int) * 2, Allocator.Temp))
            {
                int upgradeValue = (int)upgrade;
                writer.WriteValueSafe(upgradeValue);
                writer.WriteValueSafe(requestedLevel);
                NamedMessages.SendToServer(MsgRefitPurchaseRequest, writer);
            }
        }

        // Host → requester (PririVia.RefitPurchaseResult).
        private void SendRefitPurchaseResult(
            ulong targetClientId,
            ShipUpgradePurchaseResult result,
            int upgradeId,
            int level,
            int cost,
            int credits)
        {
            // Five ints, 20 bytes, in the order the client reads them: result, upgrade, level,
            // cost, credits.
            using (var writer = new FastBufferWriter(sizeof(int) * 5, Allocator.Temp))
            {
                int resultValue = (int)result;
                writer.WriteValueSafe(resultValue);
                writer.WriteValueSafe(upgradeId);
                writer.WriteValueSafe(level);
                writer.WriteValueSafe(cost);
                writer.WriteValueSafe(credits);
                NamedMessages.SendToClient(MsgRefitPurchaseResult, targetClientId, writer);
            }
        }

        private void OnReceiveRefitStateRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!NetworkRole.IsServerFlagSet())
            {
                return;
            }

            // The save is loaded before replying, so a joiner never receives an unloaded ledger.
            EnsureSaveLoaded();
            SendRefitState(senderClientId);
            ShipTurret.SendStateTo(senderClientId);
        }

        private void OnReceiveRefitState(ulong senderClientId, FastBufferReader reader)
        {
            // Only the server's message is accepted, and the host ignores its own broadcast
            // because it keeps the authoritative ledger.
            if (!NamedMessages.IsServerMessage(senderClientId) || NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            int[] wire;
            WiderShipSide wireSide;
            RefitStateMessage message;
            try
            {
                reader.ReadValueSafe(out int length);
                // The count is bounded before the array is allocated, so a bad prefix cannot
                // request a huge allocation. Zero is accepted and yields an empty array.
                if (length < 0 || length > 128)
                {
                    ShipLayoutBootstrap.Log.LogWarning($"[MITEZOShipSystems] Ignored refit state with {length} values.");
                    return;
                }

                wire = new int[length];
                for (int i = 0; i < length; i++)
                {
                    reader.ReadValueSafe(out wire[i]);
                }
                // Trailing side value: absent on an old host's message.
                int sideRemaining = reader.Length - reader.Position;
                bool sidePresent = RefitSideWire.IsPresent(sideRemaining);
                int sideValue = 0;
                if (sidePresent)
                {
                    reader.ReadValueSafe(out sideValue);
                }
                wireSide = RefitSideWire.Decode(sidePresent, sideValue);
            }
            catch (Exception exception)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed refit state: " + exception.Message);
                return;
            }

            if (!RefitStateMessage.TryFromWire(wire, out message))
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Ignored invalid refit state.");
                return;
            }

            // The client ledger is replaced wholesale with the host's owned levels. Local levels
            // never merge with it.
            bool changed = _owned.ReplaceWith(message.Owned);
            _hostState = message;
            _hostWiderSide = wireSide;
            _joinSync.OnHostState();
            if (changed)
            {
                NotifyLevelsChanged();
            }
            // The replicated layout is applied only after the ledger change settles, so effects
            // see the new ledger before the hull is rebuilt.
            Effects.AfterLedgerChange(ApplyReplicatedLayout);
        }

        // Client-side replicated layout application. The host applies its own layout at the clean ship
        // load under the same safeguards.
        private void ApplyReplicatedLayout()
        {
            if (NetworkRole.IsServerOrNotListening())
            {
                return; // host owns its state; only clients apply replicated changes
            }

            ShipLayoutType hostApplied = _hostState != null
                ? (ShipLayoutType)_hostState.Applied
                : ShipLayoutType.Vanilla;
            // The side is checked against the host's own side even when the layout already matches.
            WiderShipSide hostSide = WiderShipSideRules.Effective(hostApplied, _hostWiderSide);

            // A host running vanilla never triggers a teardown here. A client that already built a
            // layout keeps it, and only a pending deferral is dropped.
            if (hostApplied == ShipLayoutType.Vanilla
                || (hostApplied == _appliedLayoutThisSession
                    && hostSide == _appliedWiderSideThisSession))
            {
                // A stale deferral cannot resurface and fire on a different layout later.
                _deferredReplicatedLayout = ShipLayoutType.Vanilla;
                return; // base game or already in sync on both layout and side
            }

            // A side change alone is not rebuilt mid-session. The mismatch is logged once and this
            // machine's hull stays as built.
            if (hostApplied == _appliedLayoutThisSession)
            {
                // Same layout, other side: keep this machine's side until its next clean load, and
                // say so.
                WarnReplicatedSideMismatch(hostApplied, hostSide);
                _deferredReplicatedLayout = ShipLayoutType.Vanilla;
                return;
            }

            // Wait while a refit is active on the host or here; the next refit state re-evaluates.
            if ((_hostState != null && _hostState.RefitActive) || IsLocalRefitActive())
            {
                return;
            }

            // The host runs a layout that needs a mod we do not have. Applying would half-build the
            // ship. Stay vanilla until the missing mod is installed.
            if (ShipLayoutManager.TryGetMissingLayoutMod(hostApplied, out string missingModName))
            {
                WarnHostLayoutNeedsMissingMod(hostApplied, missingModName);
                return;
            }

            // The blocked marker is cleared once the mod check passes, so a later block of the
            // same layout warns again.
            _replicatedLayoutBlockedByMissingMod = ShipLayoutType.Vanilla;

            if (!IsInOrbit())
            {
                // Late-join snapshot: rebuilding the hull under a landed client tears the ship apart
                // around its players. Remember the host's layout and build it back in orbit.
                if (_deferredReplicatedLayout != hostApplied)
                {
                    _deferredReplicatedLayout = hostApplied;
                    ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Replicated host layout {hostApplied} deferred: the ship is not in orbit. "
                        + "It will be applied when the ship next returns to orbit.");
                }
                return;
            }

            if (Time.realtimeSinceStartup < _nextReplicatedLayoutApplyAt)
            {
                return;
            }

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null)
            {
                // The scene is not ready, so retry after 2 s. After an actual attempt the wait is
                // 5 s, whether it succeeded or not.
                _nextReplicatedLayoutApplyAt = Time.realtimeSinceStartup + 2f;
                return;
            }

            // The deferral is consumed before the attempt. A failed build retries through the 5 s
            // timer, not through the orbit-return path.
            _deferredReplicatedLayout = ShipLayoutType.Vanilla;
            _nextReplicatedLayoutApplyAt = Time.realtimeSinceStartup + 5f;

            ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Applying replicated host layout {hostApplied} (side {hostSide}) on this client.");

            if (Effects.RunLayoutOperation(() => ShipLayoutManager.TryApplyLayoutWithSafeguards(hostApplied, hostSide, sor)))
            {
                _appliedLayoutThisSession = hostApplied;
                _appliedWiderSideThisSession = ShipLayoutManager.CurrentWiderSide;
                // CurrentLayout is set explicitly so placement refreshes and effect contexts read
                // the layout that was just built.
                ShipLayoutManager.CurrentLayout = hostApplied;
                ShipLayoutRefresh.RefreshAllMitezoReferences();
                StartCoroutine(DelayedLayoutObjectRefresh(hostApplied, _appliedWiderSideThisSession));
                ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Replicated layout {hostApplied} (side {_appliedWiderSideThisSession}) applied.");
                return;
            }

            ShipLayoutBootstrap.Log.LogWarning($"[MITEZOShipSystems] Replicated layout {hostApplied} failed to apply; retrying in 5 s.");
        }

        // Loud once per session: the host's hull side differs from the one built here.
        private void WarnReplicatedSideMismatch(ShipLayoutType layout, WiderShipSide hostSide)
        {
            if (_replicatedSideMismatchLogged)
            {
                return;
            }
            _replicatedSideMismatchLogged = true;
            ShipLayoutBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems] The host's {layout} hull extends {hostSide}, but this machine's extends "
                + $"{_appliedWiderSideThisSession}; keeping it until the next clean ship load.");
        }

        private void ApplyDeferredReplicatedLayout()
        {
            if (NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            if (_deferredReplicatedLayout == ShipLayoutType.Vanilla)
            {
                return;
            }

            ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Ship reached orbit; applying deferred host layout {_deferredReplicatedLayout}.");
            // The timer is zeroed so the deferred layout is tried on this return to orbit rather
            // than waiting out a leftover 5 s.
            _nextReplicatedLayoutApplyAt = 0f;
            ApplyReplicatedLayout();
        }

        private void WarnHostLayoutNeedsMissingMod(ShipLayoutType hostLayout, string missingModName)
        {
            // One client notice per blocked host layout instead of one every 5 seconds.
            if (_replicatedLayoutBlockedByMissingMod == hostLayout)
            {
                return;
            }

            _replicatedLayoutBlockedByMissingMod = hostLayout;
            ShipLayoutBootstrap.Log.LogWarning($"[MITEZOShipSystems] The host is running ship layout {hostLayout}, which requires \"{missingModName}\". "
                + $"That mod is not installed on this client, so the vanilla ship layout is kept here. "
                + $"Install {missingModName} to match the host's ship.");
        }

        // Host only. Decode, run the authoritative purchase, and reply with its result; no terminal
        // credit or ownership prediction exists on the requester.
        private void OnReceiveRefitPurchaseRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!NetworkRole.IsServerFlagSet())
            {
                return;
            }

            int upgrade = 0;
            int level = 0;
            try
            {
                reader.ReadValueSafe(out upgrade);
                reader.ReadValueSafe(out level);
            }
            catch (Exception exception)
            {
                ShipLayoutBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems] malformed purchase request from client {senderClientId}: {exception.Message}");
            }

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            ShipUpgradePurchaseResult result = ServerPurchaseUpgrade(
                (ShipUpgradeId)upgrade,
                level,
                terminal,
                out int cost);
            // Credits are read after the purchase, so the reply shows the remaining balance.
            int credits = terminal != null ? terminal.groupCredits : 0;
            SendRefitPurchaseResult(senderClientId, result, upgrade, level, cost, credits);
        }

        private void OnReceiveRefitPurchaseResult(ulong senderClientId, FastBufferReader reader)
        {
            if (!NamedMessages.IsServerMessage(senderClientId))
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out int resultValue);
                reader.ReadValueSafe(out int upgradeValue);
                reader.ReadValueSafe(out int level);
                reader.ReadValueSafe(out int cost);
                reader.ReadValueSafe(out int credits);

                // An unknown result code becomes UnknownError, so the formatter always gets a
                // defined value.
                ShipUpgradePurchaseResult result = Enum.IsDefined(typeof(ShipUpgradePurchaseResult), resultValue)
                    ? (ShipUpgradePurchaseResult)resultValue
                    : ShipUpgradePurchaseResult.UnknownError;
                ShipUpgradeId upgrade = (ShipUpgradeId)upgradeValue;
                bool success = result == ShipUpgradePurchaseResult.Success;
                string message = FormatPurchaseResult(result, upgrade, cost, credits);

                HUDManager.Instance?.DisplayTip(
                    success ? "UPGRADE INSTALLED" : "UPGRADE DENIED",
                    message,
                    isWarning: !success,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                RefitPurchaseResultReceived?.Invoke(upgrade, level, message);
            }
            catch (Exception exception)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed purchase result: " + exception.Message);
            }
        }

        private void OnReceiveRefitTransition(ulong senderClientId, FastBufferReader reader)
        {
            if (!NamedMessages.IsServerMessage(senderClientId) || NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            // Arm the lever before the orbit gate; it stays armed when the gate bails.
            _refitLeverArmed = true;

            int layoutValue;
            WiderShipSide broadcastSide;
            try
            {
                reader.ReadValueSafe(out layoutValue);
                // Trailing; absent when an older host sends the message.
                bool transitionSidePresent = RefitSideWire.IsPresent(reader.Length - reader.Position);
                int transitionSideValue = 0;
                if (transitionSidePresent)
                {
                    reader.ReadValueSafe(out transitionSideValue);
                }
                broadcastSide = RefitSideWire.Decode(transitionSidePresent, transitionSideValue);
            }
            catch (Exception exception)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed refit transition message: " + exception.Message);
                return;
            }

            // Unknown layout values are rejected before the cast is used.
            if (!Enum.IsDefined(typeof(ShipLayoutType), layoutValue))
            {
                ShipLayoutBootstrap.Log.LogWarning($"[MITEZOShipSystems] Ignored refit transition for unknown layout {layoutValue}.");
                return;
            }

            ShipLayoutType layout = (ShipLayoutType)layoutValue;
            // A transition that arrives after leaving orbit is dropped, not built under landed
            // players.
            if (!IsInOrbit())
            {
                // An off-site refit message is a stale arrival that raced the descent.
                ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Refit transition to {layout} ignored: the ship is not in orbit.");
                return;
            }
            if (ShipLayoutManager.TryGetMissingLayoutMod(layout, out string missingModName))
            {
                WarnHostLayoutNeedsMissingMod(layout, missingModName);
                return;
            }

            StartLocalRefitTransition(layout, broadcastSide);
        }

        private bool StartLocalRefitTransition(ShipLayoutType layout, WiderShipSide side)
        {
            // Only one transition at a time. On the host, BeginLeverRefit treats this false as a
            // failed refit and marks the target failed.
            if (ShipRefitTransition.IsRunning)
            {
                return false;
            }

            // The flag is set before Begin, so IsLocalRefitActive is already true in the window
            // before the transition reports itself running.
            _refitTransitionQueued = true;
            try
            {
                ShipRefitTransition.Begin(layout, () => RunLocalRefit(layout, side));
            }
            catch (Exception beginException)
            {
                ShipLayoutBootstrap.Log.LogError("[ShipRefit] Refit transition failed to start: " + beginException.Message);
            }

            // Success is judged by IsRunning after the call, not by the absence of an exception. A
            // Begin that returns quietly without starting still counts as not started.
            if (!ShipRefitTransition.IsRunning)
            {
                // Coroutine failed to start; release the debounce flag so a future transition can retry.
                _refitTransitionQueued = false;
                return false;
            }

            HUDManager.Instance?.DisplayTip(
                "SHIP REFIT",
                "Structural retrofit in progress. The ship departs when it is done.",
                isWarning: false,
                useSave: false,
                prefsKey: "LC_Tip1");
            return true;
        }

        private IEnumerator RunLocalRefit(ShipLayoutType layout, WiderShipSide side)
        {
            // Minimal cue so transitions feel deliberate rather than jarring.
            yield return new WaitForSecondsRealtime(SlowTickIntervalSeconds);

            if (layout == ShipLayoutType.Vanilla)
            {
                ShipLayoutBootstrap.Log.LogWarning("[ShipRefit] Refit transition requested vanilla layout; nothing to apply.");
                _refitTransitionQueued = false;
                yield break;
            }

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null)
            {
                ShipLayoutBootstrap.Log.LogWarning("[ShipRefit] Refit aborted: StartOfRound or elevatorTransform unavailable.");
                _refitTransitionQueued = false;
                MarkHostRefitFailed(layout);
                // The same coroutine runs on host and clients. MarkHostRefitFailed and
                // ReportHeldRefitOutcome do nothing off the host, and BroadcastRefitState returns
                // unless the server flag is set.
                ReportHeldRefitOutcome(layout, succeeded: false);
                BroadcastRefitState();
                yield return new WaitForSecondsRealtime(1.0f);
                yield break;
            }

            // Build the layout in place without a scene reload.
            bool applied = false;
            try
            {
                ShipLayoutBootstrap.Log.LogInfo($"[ShipRefit] Applying layout {layout} (side {side}) under blackout without scene reload.");
                applied = Effects.RunLayoutOperation(
                    () => ShipLayoutManager.TryApplyLayoutWithSafeguards(layout, side, sor));
            }
            catch (Exception applyException)
            {
                ShipLayoutBootstrap.Log.LogError("[ShipRefit] Refit layout apply threw: " + applyException.Message);
                ShipLayoutBootstrap.Log.LogError(applyException.StackTrace);
            }

            // Players are restored whether the build succeeded, failed or threw, because the
            // restore sits outside the try.
            RestorePlayersAfterRefit(sor);
            // The debounce is cleared as soon as the build returns. RunSlowTick also clears it
            // whenever the transition stops running, so an aborted coroutine cannot leave it set.
            _refitTransitionQueued = false;

            if (applied)
            {
                _appliedLayoutThisSession = layout;
                _appliedWiderSideThisSession = ShipLayoutManager.CurrentWiderSide;
                ShipLayoutManager.CurrentLayout = layout;
                ShipLayoutRefresh.RefreshAllMitezoReferences();
                StartCoroutine(DelayedLayoutObjectRefresh(layout, _appliedWiderSideThisSession));
                // The outcome is reported before the broadcast, so the state sent reflects the
                // hold's result. ResolveDepartureHold acts on that result at the next slow tick.
                ReportHeldRefitOutcome(layout, succeeded: true);
                BroadcastRefitState();
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT COMPLETE",
                    "Structural retrofit installed.",
                    isWarning: false,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                ShipLayoutBootstrap.Log.LogInfo($"[ShipRefit] Layout {layout} applied successfully without scene reload.");
                yield return new WaitForSecondsRealtime(0.75f);
            }
            else
            {
                MarkHostRefitFailed(layout);
                ReportHeldRefitOutcome(layout, succeeded: false);
                BroadcastRefitState();
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT FAILED",
                    RefitFailedTip,
                    isWarning: true,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Layout {layout} failed; it is not retried before the next clean ship load.");
                yield return new WaitForSecondsRealtime(1.25f);
            }
        }

        // Re-places layout objects a few times over several seconds as late objects spawn.
        private IEnumerator DelayedLayoutObjectRefresh(ShipLayoutType layout, WiderShipSide side)
        {
            // The whole settle window is one refit scope.
            ShipLayoutManager.BeginRefitScope();
            try
            {
                // The placement refreshes land about 0 s, 0.35 s, 1.35 s, 3.35 s and 6.35 s after
                // the start, plus one frame. This catches objects that spawn late after a rebuild.
                yield return null;
                RefreshLayoutObjectPlacements(layout, side);
                yield return new WaitForSecondsRealtime(0.35f);
                RefreshLayoutObjectPlacements(layout, side);
                yield return new WaitForSecondsRealtime(1f);
                RefreshLayoutObjectPlacements(layout, side);
                yield return new WaitForSecondsRealtime(2f);
                RefreshLayoutObjectPlacements(layout, side);
                yield return new WaitForSecondsRealtime(3f);
                RefreshLayoutObjectPlacements(layout, side);
            }
            finally
            {
                // The scope ends only here. If the coroutine is stopped by disabling or destroying
                // this component, OnDisable and OnDestroy reset the refit scope state instead.
                ShipLayoutManager.EndRefitScope();
            }
        }

        private static void RefreshLayoutObjectPlacements(ShipLayoutType layout, WiderShipSide side)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null)
            {
                return;
            }

            ShipLayoutManager.RefreshLayoutObjectPlacements(layout, side, sor);
        }

        // Re-enables living players' colliders after a refit and returns movement to locally owned
        // players.
        private static void RestorePlayersAfterRefit(StartOfRound sor)
        {
            PlayerControllerB[] players = sor != null ? sor.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }

            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null || player.isPlayerDead)
                {
                    // Dead players are skipped. Their controllers are not re-enabled.
                    continue; // corpses stay committed
                }
                try
                {
                    CharacterController cms = player.GetComponent<CharacterController>();
                    if (cms != null)
                    {
                        cms.detectCollisions = true;
                        cms.enabled = true;
                    }
                    if (player.thisController != null)
                    {
                        player.thisController.detectCollisions = true;
                        player.thisController.enabled = true;
                    }
                    // Own-body state flags are locally authoritative; remote players' flags stay
                    // owner-driven.
                    if (player == local || player.IsOwner)
                    {
                        player.disableMoveInput = false;
                        player.inSpecialInteractAnimation = false;
                        player.isMovementHindered = 0;
                    }
                }
                catch (Exception e)
                {
                    ShipLayoutBootstrap.Log.LogWarning($"[ShipRefit] Player restore failed for {player.playerUsername}: {e.Message}");
                }
            }
        }

        private bool IsLocalRefitActive()
        {
            return _refitTransitionQueued || ShipRefitTransition.IsRunning;
        }

        // Clients read the host's replicated flag; the host counts a local transition or a held
        // departure.
        private bool IsRefitInProgress()
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return _hostState != null && _hostState.RefitActive;
            }
            // The host also counts a held departure, so the lever stays locked between the build
            // ending and the hold being resolved.
            return IsLocalRefitActive() || _hold.IsHolding;
        }

        private bool IsRefitQueued()
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                // A client reports the queued refit from the host's flag, not from its own
                // replicated ledger.
                return _hostState != null && _hostState.RefitDue;
            }
            return IsHostRefitDue(GetComputedLayout());
        }

        private bool IsHostRefitDue(ShipLayoutType target)
        {
            return RefitLayoutRules.IsRefitDue(_appliedLayoutThisSession, target, _failedRefitTarget);
        }

        private void MarkHostRefitFailed(ShipLayoutType layout)
        {
            // Only the host remembers a failed target. Clients follow the host's refit-due flag.
            if (NetworkRole.IsServerOrNotListening())
            {
                _failedRefitTarget = layout;
            }
        }

        private void ReportHeldRefitOutcome(ShipLayoutType layout, bool succeeded)
        {
            if (NetworkRole.IsServerOrNotListening())
            {
                _hold.ReportOutcome(layout, succeeded);
            }
        }

        private void ClearHostMirror()
        {
            _hostState = null;
            _hostWiderSide = WiderShipSide.Both;
            // Resetting the last broadcast value means a later host session starts its edge
            // detection from false.
            _lastBroadcastRefitActive = false;
        }

        internal static int RefitLedgerGeneration =>
            _refitLedgerGeneration;

        private static void AdvanceRefitLedgerGeneration()
        {
            _refitLedgerGeneration++;
        }

        // One notification per ledger change, over every level table.
        private static void NotifyLevelsChanged()
        {
            ShipUpgradeState.NotifyLevelsChanged();
        }

        // Lazily wired to this component's ledger and offer sources.
        private RefitEffectLifecycle Effects => _effects ?? (_effects = new RefitEffectLifecycle(
            _owned,
            upgrade => IsOfferedByHost(upgrade),
            BuildRefitEffectContext));

        // Whether gear is part of this session's offer set. Host: its config and mod NOW (the host is
        // authoritative by definition). Client: replicated state.
        private bool IsOfferedByHost(ShipUpgradeId upgrade)
        {
            if (!NetworkRole.IsServerOrNotListening())
            {
                return _hostState != null && _hostState.TryGetOffer(upgrade, out _);
            }

            return IsRefitEnabled(upgrade) && RefitModPresence.IsRequiredModPresent(upgrade);
        }

        // Scene context for the refit effects; default while no effect is registered.
        private static RefitEffectContext BuildRefitEffectContext()
        {
            // With no effects registered the scene is not queried and a default context is
            // returned.
            if (RefitEffects.All.Count == 0)
            {
                return default;
            }

            StartOfRound sor = StartOfRound.Instance;
            Transform elevator = sor != null ? sor.elevatorTransform : null;
            GameObject inside = null;
            if (elevator != null)
            {
                // Missing elevator or ShipInside child leaves those context fields null.
                Transform child = elevator.Find("ShipInside");
                if (child != null)
                {
                    inside = child.gameObject;
                }
            }

            return new RefitEffectContext(
                isHost: NetworkRole.IsServerOrNotListening(),
                elevatorTransform: elevator,
                shipInsideObject: inside,
                appliedLayout: ShipLayoutManager.CurrentLayout);
        }

        private static string CurrentSaveFileName()
        {
            return GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.currentSaveFileName
                : null;
        }

        private static bool IsInOrbit()
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && sor.inShipPhase;
        }

        // The logic-layer result is data; this seam owns the upgrade display names and the sentences.
        internal static string FormatPurchaseResult(
            ShipUpgradePurchaseResult result,
            ShipUpgradeId upgrade,
            int cost,
            int credits)
        {
            string name = ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition)
                ? definition.Title
                : "UNKNOWN UPGRADE";

            switch (result)
            {
                case ShipUpgradePurchaseResult.Success:
                    return $"{name} installed for ${cost}. Credits remaining: ${credits}.";
                case ShipUpgradePurchaseResult.RequestSent:
                    return $"Purchase request sent for {name}.";
                case ShipUpgradePurchaseResult.NotEnoughCredits:
                    return $"Insufficient credits for {name}. Required: ${cost}.";
                case ShipUpgradePurchaseResult.NotAvailable:
                    return $"{name} is already installed or at maximum level.";
                case ShipUpgradePurchaseResult.NotInOrbit:
                    return $"{name} can only be purchased while the ship is in orbit.";
                case ShipUpgradePurchaseResult.ModNotInstalled:
                    // An unknown upgrade has no missing-mod text of its own, so the generic line
                    // is used.
                    return definition == null
                        ? "REQUIRED MOD NOT INSTALLED."
                        : definition.MissingModText;
                case ShipUpgradePurchaseResult.NoTerminal:
                    return "Terminal unavailable.";
                case ShipUpgradePurchaseResult.NetworkUnavailable:
                    return "Company purchasing relay is unavailable.";
                default:
                    return $"Purchase failed for {name}.";
            }
        }
    }
}
