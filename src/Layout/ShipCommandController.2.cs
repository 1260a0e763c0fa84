/*
 * Runs as one persistent Unity component that keeps the owned-refit ledger on the host, mirrors it
 * to clients over named network messages, and turns a due layout change into a blackout refit
 * gated by the start lever. The host loads the ledger from the save, changes it through purchases,
 * grants or a fired-crew reset, persists it, reruns refit effects and broadcasts a full state
 * snapshot. Clients replace their ledger from that snapshot and apply the host's layout once in
 * orbit. A throttled slow tick ties the paths together: it registers handlers, reloads the save,
 * watches the return to orbit, resolves a held departure on the host and drives the join request
 * on clients. Most methods split on IsServerRuntime, which counts a game with no listening network
 * as the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Turret;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Central runtime coordinator for server-owned ship refits.
    ///
    /// Responsibilities:
    /// - track per-save owned refits;
    /// - replicate owned refits and purchase availability to the company terminal;
    /// - funnel ledger changes through the reusable refit effect lifecycle;
    /// - turn the vanilla start lever into the refit trigger: the host runs a
    ///   due refit under blackout and holds the departure until it finishes,
    ///   then resumes the departure or resets the lever;
    /// - apply the owned layout on a clean ship load.
    ///
    /// Replicated state sync is intentionally a first-class restore path:
    /// late joiners may miss saveloaded events, Terminal RPCs, or ship-state RPCs.
    /// The host pushes its owned-refit ledger and terminal availability to clients,
    /// and clients request that state once when joining/connecting.
    /// </summary>
    internal sealed class ShipCommandController : MonoBehaviour
    {
        /// <summary>
        /// Names of the five custom named messages; BuildNetworkHandlers registers these same
        /// strings on every peer, so sender and receiver always agree on them.
        /// </summary>
        private const string MsgRefitStateRequest = "PririVia.RefitStateRequest";
        private const string MsgRefitState = "PririVia.RefitState";
        private const string MsgRefitPurchaseRequest = "PririVia.RefitPurchaseRequest";
        private const string MsgRefitPurchaseResult = "PririVia.RefitPurchaseResult";
        private const string MsgRefitTransition = "PririVia.RefitTransition";
        /// <summary>
        /// Throttle for Tick, so at most one reconciliation pass runs per 0.1 s of unscaled time;
        /// RunLocalRefit also waits this long before applying a layout.
        /// </summary>
        private const float SlowTickIntervalSeconds = 0.1f;
        /// <summary>
        /// Tip text shared by each refit failure path: a transition that does not start, a held
        /// refit lost without an outcome, and a layout apply that fails.
        /// </summary>
        private const string RefitFailedTip = "Structural retrofit failed. The previous layout remains active.";

        /// <summary>
        /// Set in Awake and cleared by Shutdown; EnsureInstance creates a new component only while
        /// this is null.
        /// </summary>
        internal static ShipCommandController Instance { get; private set; }

        // Per-save ledger of owned refits. The single source of truth for
        // pricing, effect levels, and persistence.
        private readonly RefitLedger _owned = new RefitLedger();
        /// <summary>
        /// Built lazily through the Effects property, so the lifecycle is created on first use.
        /// </summary>
        private RefitEffectLifecycle _effects;
        /// <summary>
        /// Lazily built named-message registration; the bootstrap cleanup action nulls it when that
        /// action runs against this same registration.
        /// </summary>
        private NamedMessageRegistration _networkHandlers;
        /// <summary>
        /// Together with the save name below, this caches which save the host ledger came from;
        /// LoadOwnedRefits skips reloading while both match unless forced.
        /// </summary>
        private bool _loadedSaveThisSession;
        private string _loadedSaveName;
        // Full-state joins can atomically replace the ledger with equal counts but different
        // identities, so full-state selectors monitor this token as well as value/levels.
        private static int _refitLedgerGeneration;

        // ---- tick / play-mode state ------------------------------------------
        private float _nextSlowTickAt;
        /// <summary>
        /// Layout this peer has actually applied since the last clean ship load; compared with the
        /// computed target to decide whether a refit is due, and sent to clients as the host's
        /// applied layout.
        /// </summary>
        private ShipLayoutType _appliedLayoutThisSession = ShipLayoutType.Vanilla;
        /// <summary>
        /// Set when the Awake apply could not run or failed; ApplyOwnedLayoutAtStart consumes it
        /// for exactly one retry.
        /// </summary>
        private bool _deferLayoutApply;
        // True while a local refit transition is starting or running.
        private bool _refitTransitionQueued;
        // Set when a refit transition is started or received; cleared on the
        // return to orbit or when the lever start is cancelled.
        private bool _refitLeverArmed;
        /// <summary>
        /// Layout whose refit failed on the host; RefitLayoutRules uses it so the same target is
        /// not retried until ApplyOwnedLayoutAtAwake resets it to Vanilla on a clean load.
        /// </summary>
        private ShipLayoutType _failedRefitTarget;
        /// <summary>
        /// RefitActive value of the last full broadcast; BroadcastRefitActiveEdge rebroadcasts when
        /// the local value differs from it. Replies sent to a single client do not update it.
        /// </summary>
        private bool _lastBroadcastRefitActive;
        // Host's state as last received; nulls the offers until the first message.
        private RefitStateMessage _hostState;
        /// <summary>
        /// Realtime stamp before which a client does not retry applying the replicated layout: 2 s
        /// after finding the ship not ready, 5 s after any attempt.
        /// </summary>
        private float _nextReplicatedLayoutApplyAt;
        /// <summary>
        /// Host layout a client could not apply because the ship was out of orbit; applied on the
        /// next return to orbit, and Vanilla when nothing waits.
        /// </summary>
        private ShipLayoutType _deferredReplicatedLayout = ShipLayoutType.Vanilla;
        /// <summary>
        /// Last host layout reported as needing an absent mod, so that warning is logged once per
        /// layout rather than on every tick.
        /// </summary>
        private ShipLayoutType _replicatedLayoutBlockedByMissingMod = ShipLayoutType.Vanilla;
        /// <summary>
        /// Static one-shot flags: the missing-mod warnings in GetComputedLayout fire at most once
        /// while the type stays loaded, across disconnects and reloads.
        /// </summary>
        private static bool _widerShipModMissingWarned;
        private static bool _twoStoryShipModMissingWarned;
        /// <summary>
        /// Raised on clients when the host's purchase reply arrives, with the upgrade, the
        /// requested level and the formatted message shown in the tip.
        /// </summary>
        internal static event Action<ShipUpgradeId, int, string> RefitPurchaseResultReceived;
        // Join-sync machine: see RefitJoinSync. It owns the one-shot request,
        // the bounded retry, and the loading handoff.
        private readonly RefitJoinSync _joinSync = new RefitJoinSync();
        /// <summary>
        /// Enabled-config entries the host is subscribed to; a non-empty list means the
        /// subscription is in place, which makes EnsureEnabledWatch return early on repeats.
        /// </summary>
        private readonly List<ConfigEntry<bool>> _watchedEnabledEntries = new List<ConfigEntry<bool>>();
        /// <summary>
        /// Previous inShipPhase value for edge detection; starting at true keeps the first observed
        /// orbit from counting as a return to orbit.
        /// </summary>
        private bool _lastInShipPhase = true;
        /// <summary>
        /// Host-side departure hold: remembers which layout's refit the lever start waits for and
        /// decides, once the refit ends, whether to resume or reset the lever.
        /// </summary>
        private readonly RefitDepartureHold _hold = new RefitDepartureHold();

        /// <summary>
        /// Idempotent creator: the new object survives scene loads, and Awake on the added
        /// component registers it as Instance.
        /// </summary>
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
            // A second copy destroys its own GameObject, so a single controller owns the refit
            // state.
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            Instance = this;
            // Clears the layout manager's refit scope state so a fresh instance starts without a
            // leftover scope.
            ResetRunState();
        }

        /// <summary>
        /// Detaches message handlers and config watches; Instance is released only if it still
        /// points here, so calling this on a stale copy leaves the current Instance in place.
        /// </summary>
        internal void Shutdown()
        {
            UnregisterNetworkHandlers();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Clears refit scope state that DelayedLayoutObjectRefresh opens, so disabling the
        /// component does not leave that state set.
        /// </summary>
        private void OnDisable()
        {
            ShipLayoutManager.ResetRefitScopeState();
        }

        private void OnDestroy()
        {
            ShipLayoutManager.ResetRefitScopeState();
            // Also drops the config subscriptions, which hold a delegate bound to this instance.
            ReleaseEnabledWatch();
        }

        // Bounded to one pass per SlowTickIntervalSeconds. Event- and patch-driven
        // checks cover the normal paths; this is the reconciliation pass for late joiners and
        // host cache changes.
        internal void Tick()
        {
            // Example: a call at unscaled time 12.03 runs a pass and sets the next allowed time to
            // 12.13; calls before that return at once. Unscaled time keeps the throttle working
            // while the time scale is zero.
            if (Time.unscaledTime < _nextSlowTickAt)
            {
                return;
            }

            _nextSlowTickAt = Time.unscaledTime + SlowTickIntervalSeconds;
            RunSlowTick();
        }

        /// <summary>
        /// Fixed order: handlers and the save load come first so the later steps see a registered
        /// channel and a current ledger, then the orbit edge, then role-specific work.
        /// </summary>
        private void RunSlowTick()
        {
            EnsureNetworkHandlers();
            EnsureSaveLoaded();
            TrackShipPhaseReset();

            // Clears the queued flag once ShipRefitTransition has stopped, whatever stopped it, so
            // IsLocalRefitActive cannot stay true after the transition is gone.
            if (_refitTransitionQueued && !ShipRefitTransition.IsRunning)
            {
                _refitTransitionQueued = false;
            }

            // Also runs offline, since IsServerRuntime is true without a listening network.
            if (IsServerRuntime())
            {
                ResolveDepartureHold();
            }

            // Only a listening host broadcasts; it returns here so the client-only steps below
            // never run on it.
            if (IsServer())
            {
                BroadcastRefitActiveEdge();
                return;
            }

            // Clients only: ask for the host snapshot until one arrives, then try the replicated
            // layout on each pass; ApplyReplicatedLayout has its own timers and returns early when
            // nothing needs doing.
            if (!IsServerRuntime())
            {
                // RequestHostRefitState consults its own machine: a host state snapshot
                // ends the handshake, retries are interval-gated and bounded.
                RequestHostRefitState();
                ApplyReplicatedLayout();
            }
        }

        /// <summary>
        /// The host re-checks the save without forcing a reload and rebroadcasts once the effect
        /// lifecycle has processed the ledger; then any peer with a due refit is told it applies at
        /// the next departure.
        /// </summary>
        internal void OnShipReadyToLand()
        {
            ResetRunState();

            if (IsServerRuntime())
            {
                Effects.AfterLedgerChange(() =>
                {
                    LoadOwnedRefits(false);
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

        /// <summary>
        /// Returns every session-bound piece to its start state: handlers, join sync, save cache
        /// with a new ledger generation, failure marker, running transition, hold, lever arm, host
        /// mirror and turret session. Listeners are notified only if ClearLedger reports a change.
        /// </summary>
        internal void OnDisconnected()
        {
            ShipLayoutManager.ResetRefitScopeState();
            UnregisterNetworkHandlers();
            _joinSync.Reset();
            _loadedSaveThisSession = false;
            AdvanceRefitLedgerGeneration();
            _loadedSaveName = null;
            _failedRefitTarget = ShipLayoutType.Vanilla;
            ShipRefitTransition.Cancel();
            _refitTransitionQueued = false;
            _hold.Clear();
            _refitLeverArmed = false;
            ClearHostMirror();
            ShipTurret.ResetSession();
            if (Effects.ClearLedger())
            {
                NotifyLevelsChanged();
            }
        }

        internal void OnSavedGameValuesReset()
        {
            // Clients ignore the reset; they receive the emptied ledger through the broadcast
            // below.
            if (!IsServerRuntime())
            {
                return;
            }

            // The ledger is reset to the starting upgrades, persisted, announced and re-broadcast in
            // that order, so a firing wipes refits from the save as well as from every client.
            StartingUpgrades.ResetLedgerForFiredCrew(
                _owned, ConfiguredStartingUpgrades(), StartingUpgradeGateOf, ReportStartingUpgrade);
            // A new generation because the ledger contents were replaced wholesale rather than
            // edited level by level.
            AdvanceRefitLedgerGeneration();
            SaveOwnedRefits();
            NotifyLevelsChanged();

            Effects.AfterLedgerChange(null);
            BroadcastRefitState();
            ShipLayoutBootstrap.Log.LogInfo("[MITEZOShipSystems] Crew fired; owned ship refits reset.");
        }

        /// <summary>
        /// Host-side lever gate; clients always get Proceed here. The save is reloaded first so the
        /// target reflects the current ledger. BeginRefit starts the transition and a hold;
        /// HoldActive with no hold yet starts a hold for the target without a new transition, and a
        /// hold already in place is left as it was.
        /// </summary>
        internal LeverStartDecision DecideShipStart(StartOfRound sor, bool vanillaWouldStart)
        {
            if (!IsServerRuntime())
            {
                return LeverStartDecision.Proceed;
            }

            EnsureSaveLoaded();
            ShipLayoutType target = GetComputedLayout();
            // Decide receives, in order: a constant true, whether the ship waits in orbit (ship
            // phase and no level load begun), vanilla's own verdict, whether a refit or hold is
            // already active, and whether the target is due.
            LeverStartDecision decision = RefitDepartureRules.Decide(
                true,
                sor != null && sor.inShipPhase && !sor.beganLoadingNewLevel,
                vanillaWouldStart,
                IsRefitInProgress(),
                IsHostRefitDue(target));

            if (decision == LeverStartDecision.BeginRefit)
            {
                BeginLeverRefit(target);
            }
            else if (decision == LeverStartDecision.HoldActive && !_hold.IsHolding)
            {
                _hold.Begin(target);
                _refitLeverArmed = true;
            }

            return decision;
        }

        /// <summary>
        /// On clients this is the host's RefitActive flag; on the host it is also true while a
        /// departure hold is unresolved.
        /// </summary>
        internal bool HasReplicatedShipStartHold()
        {
            return IsRefitInProgress();
        }

        /// <summary>
        /// The text depends only on whether a refit is in progress; any other lock gets the generic
        /// text.
        /// </summary>
        internal string GetShipLockReason()
        {
            if (!IsRefitInProgress())
            {
                return "Ship systems are not cleared.";
            }

            return "Ship refit is in progress. Structural systems are rebooting.";
        }

        /// <summary>
        /// Acts only after this controller armed the lever for a refit, and clears the flag first
        /// so a repeated cancel does nothing. The trigger is made usable again only while the ship
        /// is still in orbit and not travelling: always on the host, and on a client once the game
        /// has started.
        /// </summary>
        internal void OnLeverStartCancelled(StartMatchLever lever)
        {
            if (!_refitLeverArmed)
            {
                return;
            }

            _refitLeverArmed = false;
            StartOfRound sor = lever != null ? lever.playersManager : null;
            if (sor == null || !sor.inShipPhase || sor.travellingToNewLevel || lever.triggerScript == null)
            {
                return;
            }

            lever.triggerScript.interactable = lever.IsServer ||
                (GameNetworkManager.Instance != null && GameNetworkManager.Instance.gameHasStarted);
        }

        internal int GetUpgradeLevel(ShipUpgradeId upgrade)
        {
            return _owned.LevelOf(upgrade);
        }

        /// <summary>
        /// Asks the ledger for the layout its owned upgrades produce given which layout mods are
        /// installed; an owned layout upgrade whose mod is absent logs one warning and is computed
        /// with that mod reported as false.
        /// </summary>
        internal ShipLayoutType GetComputedLayout()
        {
            bool widerShip = ShipLayoutModIntegration.WiderShipInstalled;
            bool twoStory = ShipLayoutModIntegration.TwoStoryShipInstalled;
            if (!widerShip && !_widerShipModMissingWarned && _owned.Owns(ShipUpgradeId.WiderShip))
            {
                _widerShipModMissingWarned = true;
                ShipLayoutBootstrap.Log.LogWarning(
                    "[MITEZOShipSystems] Wider Ship upgrade purchased but Wider Ship Mod is not installed; layout degraded to vanilla.");
            }

            if (!twoStory && !_twoStoryShipModMissingWarned && _owned.Owns(ShipUpgradeId.TwoStoryShip))
            {
                _twoStoryShipModMissingWarned = true;
                ShipLayoutBootstrap.Log.LogWarning(
                    "[MITEZOShipSystems] 2-Story Ship upgrade purchased but 2 Story Ship is not installed; layout degraded to vanilla.");
            }

            return _owned.ComputeLayout(widerShip, twoStory);
        }

        /// <summary>
        /// Terminal entry point: makes sure handlers, the host's config watch and the host save are
        /// current before the terminal reads prices and levels.
        /// </summary>
        internal void RefreshUpgradeStateForTerminal()
        {
            EnsureNetworkHandlers();
            EnsureSaveLoaded();
        }

        /// <summary>
        /// Price for moving from the currently owned level to the requested level, built from the
        /// level-one price; an upgrade missing from the catalog costs 0.
        /// </summary>
        internal int GetUpgradePurchaseCost(ShipUpgradeId upgrade, int level)
        {
            if (!ShipUpgradeCatalog.TryGet(upgrade, out var def))
            {
                return 0;
            }

            int baseCost = GetLevelOnePrice(upgrade);
            return RefitPricing.PriceFor(def, baseCost, _owned.LevelOf(upgrade), level);
        }

        /// <summary>
        /// Level-one price: the configured entry when present, else the catalog default, clamped so
        /// a negative value yields 0. Example: a config value of -50 gives 0.
        /// </summary>
        private static int GetLevelOnePrice(ShipUpgradeId upgrade)
        {
            if (!ShipUpgradeCatalog.TryGet(upgrade, out var def))
            {
                return 0;
            }

            return Mathf.Max(0, ShipSystemsBootstrap.GetRefitPriceEntry(upgrade)?.Value ?? def.DefaultPrice);
        }

        /// <summary>
        /// Scans levels from 1 upward and evaluates the lowest one RefitPurchaseRules accepts as
        /// requestable, with a terminal assumed present and zero cost and credits rather than the
        /// real ones; if no level is requestable the upgrade is NotAvailable.
        /// </summary>
        internal ShipUpgradePurchaseResult GetUpgradeAvailability(ShipUpgradeId upgrade)
        {
            EnsureSaveLoaded();
            if (!ShipUpgradeCatalog.TryGet(upgrade, out var def))
            {
                return ShipUpgradePurchaseResult.NotAvailable;
            }

            int current = _owned.LevelOf(upgrade);
            for (int requested = 1; requested <= def.MaxLevel; requested++)
            {
                if (RefitPurchaseRules.IsRequestableLevel(def, current, requested))
                {
                    return EvaluatePurchase(upgrade, requested, terminalPresent: true, 0, 0);
                }
            }

            return ShipUpgradePurchaseResult.NotAvailable;
        }

        // True once any host refit state is in hand (host: always). Client terminals show no price until
        // the join sync lands; the server re-decides authoritatively on the request, so a stale client can
        // only be shown a tag.
        internal bool HasHostRefitState =>
            NetworkRole.IsServerOrNotListening() || _hostState != null;

        /// <summary>
        /// Fails, leaving price at 0, when the upgrade is unknown or not currently offered; on a
        /// client that includes the time before the first host snapshot arrives.
        /// </summary>
        internal bool TryGetRefitPrice(ShipUpgradeId upgrade, int level, out int price)
        {
            price = 0;
            if (!ShipUpgradeCatalog.TryGet(upgrade, out var def) ||
                !TryGetOfferedLevelOnePrice(upgrade, out int baseCost))
            {
                return false;
            }

            price = RefitPricing.PriceFor(def, baseCost, _owned.LevelOf(upgrade), level);
            return true;
        }

        /// <summary>
        /// Hosts build the offer list live from config and mod presence; clients read offers from
        /// the last host snapshot. Either way an upgrade absent from the offers has no price.
        /// </summary>
        private bool TryGetOfferedLevelOnePrice(ShipUpgradeId upgrade, out int levelOnePrice)
        {
            levelOnePrice = 0;
            if (!IsServerRuntime())
            {
                return _hostState != null && _hostState.TryGetOffer(upgrade, out levelOnePrice);
            }

            IReadOnlyList<RefitOffer> offers = BuildHostOffers();
            for (int i = 0; i < offers.Count; i++)
            {
                if (offers[i].Id != upgrade)
                {
                    continue;
                }

                levelOnePrice = offers[i].Price;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The first cost is only the locally shown price: the host path overwrites it with its own
        /// computation, while a client keeps it and learns the real outcome from the host's reply
        /// message.
        /// </summary>
        internal ShipUpgradePurchaseResult TryPurchaseUpgradeFromTerminal(
            ShipUpgradeId upgrade,
            int level,
            Terminal terminal,
            out int cost)
        {
            TryGetRefitPrice(upgrade, level, out cost);
            EnsureNetworkHandlers();

            if (IsServer())
            {
                return ServerPurchaseUpgrade(upgrade, level, terminal, out cost);
            }

            // A client needs a listening connection and the custom messaging manager to reach the
            // host; otherwise nothing is sent.
            var manager = NetworkManager.Singleton;
            if (manager == null ||
                manager.CustomMessagingManager == null ||
                !manager.IsClient ||
                !manager.IsListening)
            {
                return ShipUpgradePurchaseResult.NetworkUnavailable;
            }

            SendRefitPurchaseRequest(upgrade, level);
            return ShipUpgradePurchaseResult.RequestSent;
        }

        /// <summary>
        /// Gathers every gate into one context and lets RefitPurchaseRules decide; callers supply
        /// terminal presence, cost and credits.
        /// </summary>
        private ShipUpgradePurchaseResult EvaluatePurchase(
            ShipUpgradeId upgrade,
            int requestedLevel,
            bool terminalPresent,
            int cost,
            int credits)
        {
            // On the host the enabled flag is the synced config entry itself;
            // clients go by the host's replicated offers.
            bool offered = IsServerRuntime()
                ? IsRefitEnabled(upgrade)
                : _hostState != null && _hostState.TryGetOffer(upgrade, out _);
            var context = new RefitPurchaseContext(
                upgrade,
                offered,
                IsQuotaUnlocked(upgrade),
                IsInOrbit(),
                RefitModPresence.IsRequiredModPresent(upgrade),
                _owned.LevelOf(upgrade),
                requestedLevel,
                terminalPresent,
                cost,
                credits);
            return RefitPurchaseRules.Evaluate(context);
        }

        /// <summary>
        /// Same gates as a purchase minus terminal, cost and credits; the rules also choose the
        /// level to grant.
        /// </summary>
        private ShipUpgradeGrantResult EvaluateGrant(ShipUpgradeId upgrade, out int grantLevel)
        {
            var context = new RefitGrantContext(
                upgrade,
                IsRefitEnabled(upgrade),
                IsQuotaUnlocked(upgrade),
                IsInOrbit(),
                RefitModPresence.IsRequiredModPresent(upgrade),
                _owned.LevelOf(upgrade));
            return RefitPurchaseRules.EvaluateGrant(context, out grantLevel);
        }

        /// <summary>
        /// Fulfilled quotas, floored at 0 and taken as 0 without TimeOfDay, are checked against the
        /// unlock gates under the ship-upgrade feature type and the upgrade's enum name.
        /// </summary>
        private static bool IsQuotaUnlocked(ShipUpgradeId upgrade)
        {
            int quotas = TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.timesFulfilledQuota)
                : 0;
            return QuotaUnlockGates.IsFeatureUnlocked("ship_upgrade", upgrade.ToString(), quotas);
        }

        /// <summary>
        /// Enabled when the catalog knows the upgrade and its config entry is true, or, with no
        /// entry, its catalog default is true.
        /// </summary>
        private static bool IsRefitEnabled(ShipUpgradeId upgrade)
        {
            return ShipUpgradeCatalog.TryGet(upgrade, out var def) &&
                   (ShipSystemsBootstrap.GetRefitEnabledEntry(upgrade)?.Value ?? def.DefaultEnabled);
        }

        /// <summary>
        /// Offer list that clients render; it takes the same enabled, mod-presence and price
        /// functions the rest of the host logic uses, so offers and prices come from one source.
        /// </summary>
        private IReadOnlyList<RefitOffer> BuildHostOffers()
        {
            return RefitPurchaseRules.BuildOffers(
                IsRefitEnabled,
                RefitModPresence.IsRequiredModPresent,
                GetLevelOnePrice);
        }

        /// <summary>
        /// Host-side ledger write. When SetLevel reports no change nothing else happens; otherwise
        /// the level is saved, announced and run through the effect lifecycle before the layout
        /// check, so the due test sees the new ledger. A newly due layout only prompts the player;
        /// the refit itself waits for the lever.
        /// </summary>
        private void SetRefitLevel(ShipUpgradeId upgrade, int level)
        {
            if (!_owned.SetLevel(upgrade, level))
            {
                return;
            }

            SaveOwnedRefits();
            NotifyLevelsChanged();
            Effects.AfterLedgerChange(null);

            ShipLayoutType target = GetComputedLayout();
            if (IsHostRefitDue(target))
            {
                ShipLayoutBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems] Layout upgrade {upgrade} level {level} purchased; layout {target} applies at the next start-lever pull or clean ship load.");
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT AUTHORISED",
                    "Pull the start lever to refit the ship and depart.",
                    isWarning: false,
                    useSave: false,
                    prefsKey: "LC_Tip1");
            }

            BroadcastRefitState();
        }

        /// <summary>
        /// Authoritative purchase: loads the save, prices the request, finds a terminal if none was
        /// passed and validates against that terminal's credits. Only a Success validation leads to
        /// credits being taken and the level written.
        /// </summary>
        private ShipUpgradePurchaseResult ServerPurchaseUpgrade(
            ShipUpgradeId upgrade,
            int requestedLevel,
            Terminal terminal,
            out int cost)
        {
            cost = 0;
            if (!IsServer())
            {
                return ShipUpgradePurchaseResult.NetworkUnavailable;
            }

            EnsureSaveLoaded();
            cost = GetUpgradePurchaseCost(upgrade, requestedLevel);

            if (terminal == null)
            {
                terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            }

            ShipUpgradePurchaseResult validation = EvaluatePurchase(
                upgrade,
                requestedLevel,
                terminal != null,
                cost,
                terminal != null ? terminal.groupCredits : 0);
            if (validation != ShipUpgradePurchaseResult.Success)
            {
                return validation;
            }

            try
            {
                // Credits are deducted and clamped at 0 before the ledger write.
                terminal.groupCredits = Mathf.Max(0, terminal.groupCredits - cost);
                // A failed credit sync is logged only in verbose mode and does not stop the
                // purchase.
                try
                {
                    var manager = NetworkManager.Singleton;
                    // The ClientRpc is sent only when the terminal is spawned on a listening
                    // server, which excludes offline play.
                    if (terminal.IsSpawned &&
                        manager != null &&
                        manager.IsListening &&
                        manager.IsServer)
                    {
                        terminal.SyncGroupCreditsClientRpc(
                            terminal.groupCredits,
                            terminal.numberOfItemsInDropship);
                    }
                }
                catch (Exception ex)
                {
                    LogVerbose("Credit sync after ship upgrade purchase failed: " + ex.Message);
                }

                SetRefitLevel(upgrade, requestedLevel);
                ShipLayoutBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems] Purchased ship upgrade {upgrade} level {requestedLevel} for ${cost}.");
                return ShipUpgradePurchaseResult.Success;
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Upgrade purchase failed: " + ex.Message);
                return ShipUpgradePurchaseResult.UnknownError;
            }
        }

        internal ShipUpgradeGrantResult ServerGrantUpgrade(string upgradeId)
        {
            // Host-only grant path. Mirrors the purchase flow, but without a
            // terminal, credits, or a price, and with a named failure result so
            // the caller can report the reason instead of implying success.
            if (!IsServer())
            {
                LogVerbose("Ship upgrade grant '" + upgradeId + "' ignored: not the host.");
                return ShipUpgradeGrantResult.NotHost;
            }

            EnsureSaveLoaded();

            // A name that does not resolve short-circuits to UnknownUpgrade before any rule runs;
            // grantLevel then stays 0.
            int grantLevel = 0;
            ShipUpgradeGrantResult result =
                !RefitPurchaseRules.TryResolveUpgradeName(upgradeId, out ShipUpgradeId upgrade)
                    ? ShipUpgradeGrantResult.UnknownUpgrade
                    : EvaluateGrant(upgrade, out grantLevel);
            if (result == ShipUpgradeGrantResult.Granted)
            {
                // A throw here is logged; the level check below decides the result.
                try
                {
                    SetRefitLevel(upgrade, grantLevel);
                }
                catch (Exception ex)
                {
                    ShipLayoutBootstrap.Log.LogWarning(
                        $"[MITEZOShipSystems] Ship upgrade grant {upgrade} level {grantLevel} failed after the ledger write: {ex.Message}");
                }

                // Reading the ledger back confirms the write: a throw before SetLevel took effect,
                // or a level the ledger did not take, reports Unavailable.
                if (_owned.LevelOf(upgrade) != grantLevel)
                {
                    result = ShipUpgradeGrantResult.Unavailable;
                }
            }

            ShipLayoutBootstrap.Log.LogInfo(
                result == ShipUpgradeGrantResult.Granted
                    ? $"[MITEZOShipSystems] Granted ship upgrade {upgrade} level {grantLevel} for free."
                    : $"[MITEZOShipSystems] Ship upgrade grant '{upgradeId}' not granted: {result}.");
            return result;
        }

        private void ResetRunState()
        {
            ShipLayoutManager.ResetRefitScopeState();
        }

        /// <summary>
        /// Detects the false-to-true edge of inShipPhase, the ship's return to orbit. On that edge
        /// the refit scope resets, a client's deferred host layout is applied and the lever arm is
        /// dropped.
        /// </summary>
        private void TrackShipPhaseReset()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return;
            }

            bool inShip = sor.inShipPhase;
            if (inShip && !_lastInShipPhase)
            {
                ResetRunState();
                ApplyDeferredReplicatedLayout();
                _refitLeverArmed = false;
            }

            _lastInShipPhase = inShip;
        }

        /// <summary>
        /// Runs the effect lifecycle only when LoadOwnedRefits actually loaded, so repeated calls
        /// on the same save are cheap.
        /// </summary>
        private void EnsureSaveLoaded()
        {
            if (LoadOwnedRefits(false))
            {
                Effects.AfterLedgerChange(null);
            }
        }

        /// <summary>
        /// Host-only load of the ledger for the current save name. Returns true when a load or
        /// clear took place; false for clients, for an unchanged save without force, and when
        /// reading throws. A null or empty save name empties the ledger instead of reading, and
        /// listeners and clients hear about it only when the contents changed.
        /// </summary>
        private bool LoadOwnedRefits(bool force)
        {
            if (!IsServerRuntime())
            {
                return false;
            }

            string saveName = CurrentSaveFileName();
            if (!force && _loadedSaveThisSession && _loadedSaveName == saveName)
            {
                return false;
            }

            // The cache is marked before reading, so a save that fails to load is not re-read on
            // every tick; a forced call or a different save name tries again.
            _loadedSaveThisSession = true;
            AdvanceRefitLedgerGeneration();
            _loadedSaveName = saveName;
            bool changed;
            if (string.IsNullOrEmpty(saveName))
            {
                changed = _owned.Clear();
            }
            else
            {
                try
                {
                    // The stored value is a codec string under the codec's key; ReplaceWith
                    // reports whether the decoded ledger differs from the current one.
                    string serialized = ES3.Load<string>(RefitSaveCodec.SaveKey, saveName, string.Empty);
                    changed = _owned.ReplaceWith(RefitSaveCodec.Decode(serialized));
                    ShipLayoutBootstrap.Log.LogInfo(
                        "[ShipSystems.Refit] Loaded OwnedRefits '" + serialized + "' from " + saveName +
                        " as '" + RefitSaveCodec.Encode(_owned) + "'.");
                }
                catch (Exception ex)
                {
                    ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Failed to load owned refits: " + ex.Message);
                    return false;
                }

                // Configured starting upgrades may then raise levels in the loaded ledger, under
                // the same gates the fired-crew reset uses.
                if (StartingUpgrades.Raise(
                        _owned,
                        ConfiguredStartingUpgrades(),
                        StartingUpgradeGateOf,
                        ReportStartingUpgrade))
                {
                    changed = true;
                    // A save that already carries the game's version key gets the raised levels
                    // written back right away.
                    if (ES3.KeyExists("FileGameVers", saveName))
                    {
                        SaveOwnedRefits();
                    }
                }
            }

            if (changed)
            {
                NotifyLevelsChanged();
                BroadcastRefitState();
            }

            return true;
        }

        /// <summary>
        /// Parses the starting-upgrades config text; parse problems are logged as warnings through
        /// WarnStartingUpgrade.
        /// </summary>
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

        /// <summary>
        /// Host-only write of the encoded ledger under the current save; nothing is written without
        /// a save name, and a write failure is logged and not rethrown, so callers carry on.
        /// </summary>
        private void SaveOwnedRefits()
        {
            if (!IsServerRuntime())
            {
                return;
            }

            string saveName = CurrentSaveFileName();
            if (string.IsNullOrEmpty(saveName))
            {
                return;
            }

            try
            {
                string serialized = RefitSaveCodec.Encode(_owned);
                ES3.Save<string>(RefitSaveCodec.SaveKey, serialized, saveName);
                ShipLayoutBootstrap.Log.LogInfo(
                    "[ShipSystems.Refit] Saved OwnedRefits '" + serialized + "' to " + saveName + ".");
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Failed to save owned refits: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the departure hold and the local transition. If the transition cannot start, the
        /// hold gets a failed outcome and the target is marked failed, so it is not due again until
        /// a clean load. On success clients get the transition message first and then state with
        /// RefitActive set.
        /// </summary>
        private void BeginLeverRefit(ShipLayoutType target)
        {
            _hold.Begin(target);
            _refitLeverArmed = true;
            if (!StartLocalRefitTransition(target))
            {
                MarkHostRefitFailed(target);
                _hold.ReportOutcome(target, false);
                BroadcastRefitState();
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT FAILED",
                    RefitFailedTip,
                    isWarning: true,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                ShipLayoutBootstrap.Log.LogWarning(
                    $"[ShipRefit] Refit transition for layout {target} did not start; it is not retried before the next clean ship load.");
                return;
            }

            ShipLayoutBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems] Started ship refit transition for layout {target}; the departure waits for it.");
            BroadcastRefitTransition(target);
            BroadcastRefitState();
        }

        /// <summary>
        /// Host tick step that ends a held departure. Resolve sees whether the transition still
        /// runs and whether the ship still waits in orbit; while it keeps holding nothing happens.
        /// Once released, None means the ship left the waiting state, ResetLeverAfterLostRefit
        /// means the transition stopped without reporting, and the rest resume or reset the lever.
        /// </summary>
        private void ResolveDepartureHold()
        {
            if (!_hold.IsHolding)
            {
                return;
            }

            StartOfRound sor = StartOfRound.Instance;
            // The layout is read before Resolve, which may clear the hold.
            ShipLayoutType layout = _hold.Layout;
            bool waitingInOrbit = sor != null && sor.inShipPhase && !sor.beganLoadingNewLevel;
            RefitHoldAction action = _hold.Resolve(ShipRefitTransition.IsRunning, waitingInOrbit);
            if (_hold.IsHolding)
            {
                return;
            }

            if (action == RefitHoldAction.None)
            {
                ShipLayoutBootstrap.Log.LogInfo(
                    $"[ShipRefit] Refit {layout} hold released: the ship is no longer waiting in orbit.");
                return;
            }

            if (action == RefitHoldAction.ResetLeverAfterLostRefit)
            {
                // A refit lost without an outcome counts as failed; if that layout was in fact
                // installed the case is only logged, otherwise players also see the failure tip.
                MarkHostRefitFailed(layout);
                try
                {
                    BroadcastRefitState();
                    if (_appliedLayoutThisSession == layout)
                    {
                        ShipLayoutBootstrap.Log.LogWarning(
                            $"[ShipRefit] Refit {layout} installed but ended without an outcome; start lever reset.");
                    }
                    else
                    {
                        HUDManager.Instance?.DisplayTip(
                            "SHIP REFIT FAILED",
                            RefitFailedTip,
                            isWarning: true,
                            useSave: false,
                            prefsKey: "LC_Tip1");
                        ShipLayoutBootstrap.Log.LogWarning(
                            $"[ShipRefit] Refit {layout} ended without an outcome; it is not retried before the next clean ship load.");
                    }
                }
                catch (Exception ex)
                {
                    ShipLayoutBootstrap.Log.LogWarning(
                        $"[ShipRefit] Lost refit {layout} bookkeeping failed: {ex.Message}");
                }
            }

            // The lever lookup comes after the bookkeeping, so a missing lever still leaves the
            // failure marked and the state broadcast.
            StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (lever == null)
            {
                string verb = action == RefitHoldAction.ResumeDeparture ? "resume" : "reset";
                ShipLayoutBootstrap.Log.LogWarning(
                    $"[ShipRefit] Refit {layout} hold released with no start lever to {verb}.");
                return;
            }

            if (action == RefitHoldAction.ResumeDeparture)
            {
                // A throw from StartGame is kept as text for the log and does not end the method,
                // so the AfterResume check still runs.
                string failure = string.Empty;
                try
                {
                    lever.StartGame();
                }
                catch (Exception ex)
                {
                    failure = " (" + ex.GetType().Name + ": " + ex.Message + ")";
                }

                // A None decision means either vanilla began loading the level or a new hold
                // has taken over the departure. Either way the lever must not be reset here.
                if (RefitDepartureRules.AfterResume(sor.beganLoadingNewLevel, _hold.IsHolding) == RefitHoldAction.None)
                {
                    ShipLayoutBootstrap.Log.LogInfo(
                        _hold.IsHolding
                            ? $"[ShipRefit] Refit {layout} installed; refit {_hold.Layout} now holds the departure{failure}."
                            : $"[ShipRefit] Refit {layout} installed; departure resumed{failure}.");
                    return;
                }

                ShipLayoutBootstrap.Log.LogWarning(
                    $"[ShipRefit] Refit {layout} installed but vanilla refused the departure{failure}; start lever reset.");
            }
            else
            {
                ShipLayoutBootstrap.Log.LogInfo($"[ShipRefit] Refit {layout} did not install; start lever reset.");
            }

            // Reached for a refused resume and for a refit that did not install: the lever is
            // reset for everyone through its client RPC.
            try
            {
                lever.CancelStartGameClientRpc();
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning("[ShipRefit] Start lever reset failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clean ship load entry: every session field returns to its start value, including the
        /// failure marker, so an earlier failed refit becomes due again. Clients also drop the host
        /// mirror and join sync and empty their ledger until a fresh snapshot. The host
        /// force-reloads the save and applies the owned layout, deferring to Start if StartOfRound
        /// is not ready or the apply fails.
        /// </summary>
        internal void ApplyOwnedLayoutAtAwake(StartOfRound sor)
        {
            _appliedLayoutThisSession = ShipLayoutType.Vanilla;
            _failedRefitTarget = ShipLayoutType.Vanilla;
            _deferLayoutApply = false;
            _refitTransitionQueued = false;
            _hold.Clear();
            _refitLeverArmed = false;
            _nextReplicatedLayoutApplyAt = 0f;
            _deferredReplicatedLayout = ShipLayoutType.Vanilla;
            _replicatedLayoutBlockedByMissingMod = ShipLayoutType.Vanilla;
            ShipLayoutManager.CurrentLayout = ShipLayoutType.Vanilla;

            if (!IsServerRuntime())
            {
                ClearHostMirror();
                _joinSync.Reset();
                if (Effects.ClearLedger())
                {
                    NotifyLevelsChanged();
                }

                return;
            }

            LoadOwnedRefits(true);
            if (sor == null || sor.elevatorTransform == null)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] StartOfRound not ready at Awake; will retry at Start.");
                _deferLayoutApply = true;
                return;
            }

            Effects.AfterLedgerChange(() =>
            {
                if (!TryApplyOwnedLayoutAtCleanLoad(sor, "Awake"))
                {
                    ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Owned layout apply failed at Awake; will retry at Start.");
                    _deferLayoutApply = true;
                }
            });
        }

        /// <summary>
        /// Second and last clean-load attempt, only when Awake deferred; the flag is cleared first
        /// so this runs once. If it cannot apply, the due refit is left to the lever path.
        /// </summary>
        internal void ApplyOwnedLayoutAtStart(StartOfRound sor)
        {
            if (!_deferLayoutApply)
            {
                return;
            }

            _deferLayoutApply = false;
            if (!IsServerRuntime())
            {
                return;
            }

            Effects.AfterLedgerChange(() =>
            {
                if (sor == null || sor.elevatorTransform == null)
                {
                    ShipLayoutBootstrap.Log.LogWarning(
                        "[MITEZOShipSystems] StartOfRound not ready at Start; the owned layout waits for the start-lever refit.");
                    return;
                }

                if (!TryApplyOwnedLayoutAtCleanLoad(sor, "Start"))
                {
                    ShipLayoutBootstrap.Log.LogWarning(
                        "[MITEZOShipSystems] Owned layout apply failed at Start; the start-lever refit will retry it.");
                }
            });
        }

        /// <summary>
        /// Vanilla needs no work and counts as success. Otherwise the layout is applied inside the
        /// effect lifecycle's layout operation; on success it becomes the applied layout, object
        /// placements are refreshed over the following seconds and clients get the new state.
        /// </summary>
        private bool TryApplyOwnedLayoutAtCleanLoad(StartOfRound sor, string phase)
        {
            ShipLayoutType target = GetComputedLayout();
            if (target == ShipLayoutType.Vanilla)
            {
                return true;
            }

            ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Applying owned layout {target} at {phase}.");
            if (!Effects.RunLayoutOperation(() => ShipLayoutManager.TryApplyLayoutWithSafeguards(target, sor)))
            {
                return false;
            }

            _appliedLayoutThisSession = target;
            StartCoroutine(DelayedLayoutObjectRefresh(target));
            BroadcastRefitState();
            return true;
        }

        /// <summary>
        /// The five refit messages and the turret's handlers share one registration. Its teardown
        /// goes on the bootstrap cleanup list, which unhooks the log callback, detaches it and
        /// clears the cached field only if it still holds this registration.
        /// </summary>
        private NamedMessageRegistration BuildNetworkHandlers()
        {
            var handlers = new List<NamedMessageHandler>
            {
                new NamedMessageHandler(MsgRefitStateRequest, OnReceiveRefitStateRequest),
                new NamedMessageHandler(MsgRefitState, OnReceiveRefitState),
                new NamedMessageHandler(MsgRefitPurchaseRequest, OnReceiveRefitPurchaseRequest),
                new NamedMessageHandler(MsgRefitPurchaseResult, OnReceiveRefitPurchaseResult),
                new NamedMessageHandler(MsgRefitTransition, OnReceiveRefitTransition),
            };
            handlers.AddRange(ShipTurret.NetworkHandlers);

            var registration = new NamedMessageRegistration("ship command", handlers.ToArray());
            Action<NetworkManager> onRegistered = _ => LogVerbose("Network handlers registered.");
            registration.Registered += onRegistered;
            ShipLayoutBootstrap.Registrations.Add("ship refit named messages", () =>
            {
                registration.Registered -= onRegistered;
                registration.Detach();
                if (_networkHandlers == registration)
                {
                    _networkHandlers = null;
                }
            });
            return registration;
        }

        /// <summary>
        /// Lazy accessor, so the registration and its cleanup entry are created once, and again
        /// only after cleanup has nulled the field.
        /// </summary>
        private NamedMessageRegistration NetworkHandlers =>
            _networkHandlers ?? (_networkHandlers = BuildNetworkHandlers());

        /// <summary>
        /// Called on every slow tick; EnsureEnabledWatch returns early once subscribed.
        /// </summary>
        private void EnsureNetworkHandlers()
        {
            NetworkHandlers.EnsureRegistered();
            EnsureEnabledWatch();
        }

        /// <summary>
        /// Detaches but keeps the cached registration, so a later EnsureNetworkHandlers registers
        /// the same handlers again.
        /// </summary>
        private void UnregisterNetworkHandlers()
        {
            _networkHandlers?.Detach();
            ReleaseEnabledWatch();
        }

        /// <summary>
        /// Host-only subscription to each catalog upgrade's enabled entry; a peer that is now a
        /// client drops any subscription it held.
        /// </summary>
        private void EnsureEnabledWatch()
        {
            if (!IsServerRuntime())
            {
                ReleaseEnabledWatch();
                return;
            }

            if (_watchedEnabledEntries.Count > 0)
            {
                return;
            }

            IReadOnlyList<ShipUpgradeDefinition> definitions = ShipUpgradeCatalog.All;
            for (int i = 0; i < definitions.Count; i++)
            {
                ConfigEntry<bool> entry = ShipSystemsBootstrap.GetRefitEnabledEntry(definitions[i].Id);
                if (entry != null)
                {
                    entry.SettingChanged += OnRefitEnabledChanged;
                    _watchedEnabledEntries.Add(entry);
                }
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

        /// <summary>
        /// Toggling an upgrade's enabled setting changes the offers, so the host reruns the effect
        /// lifecycle and rebroadcasts.
        /// </summary>
        private void OnRefitEnabledChanged(object sender, EventArgs args)
        {
            if (!IsServerRuntime())
            {
                return;
            }

            Effects.AfterLedgerChange(null);
            BroadcastRefitState();
        }

        private void BroadcastRefitState()
        {
            SendRefitState(null);
        }

        /// <summary>
        /// Builds one snapshot from the ledger, live offers, applied and target layouts, the local
        /// active flag and the due flag, flattens it to ints and sends it length-prefixed. With a
        /// client id it goes only to that client; otherwise it goes to all and the active flag is
        /// recorded for edge detection.
        /// </summary>
        private void SendRefitState(ulong? targetClientId)
        {
            if (!IsServer())
            {
                return;
            }

            ShipLayoutType target = GetComputedLayout();
            RefitStateMessage state = RefitStateMessage.FromHost(
                _owned,
                BuildHostOffers(),
                _appliedLayoutThisSession,
                target,
                IsLocalRefitActive(),
                IsHostRefitDue(target));
            int[] wire = state.ToWire();

            // Capacity counts the prefix plus one int per value. Example: 9 values need 4 × 10 =
            // 40 bytes.
            using (var writer = new FastBufferWriter(sizeof(int) * (wire.Length + 1), Allocator.Temp))
            {
                int count = wire.Length;
                writer.WriteValueSafe(count);
                for (int i = 0; i < wire.Length; i++)
                {
                    writer.WriteValueSafe(wire[i]);
                }

                if (targetClientId.HasValue)
                {
                    SendToClient(MsgRefitState, targetClientId.Value, writer);
                    return;
                }

                _lastBroadcastRefitActive = state.RefitActive;
                SendToAll(MsgRefitState, writer);
            }
        }

        /// <summary>
        /// Turns a change in the local transition state into a broadcast within one slow tick,
        /// covering starts and ends that had no explicit broadcast.
        /// </summary>
        private void BroadcastRefitActiveEdge()
        {
            if (IsLocalRefitActive() != _lastBroadcastRefitActive)
            {
                BroadcastRefitState();
            }
        }

        private void BroadcastRefitTransition(ShipLayoutType layout)
        {
            if (!IsServer())
            {
                return;
            }

            // Only the layout as one int; clients check it against the enum before using it.
            using (var writer = new FastBufferWriter(sizeof(int), Allocator.Temp))
            {
                int layoutValue = (int)layout;
                writer.WriteValueSafe(layoutValue);
                SendToAll(MsgRefitTransition, writer);
            }
        }

        /// <summary>
        /// Client join request. Nothing is sent once a snapshot has arrived, while this peer is the
        /// server, not listening or not connected, or before the handlers are registered to receive
        /// the reply. RefitJoinSync decides whether this moment is due for a send or retry.
        /// </summary>
        private void RequestHostRefitState()
        {
            if (_joinSync.HasHostState)
            {
                return;
            }

            var manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer || !manager.IsListening || !manager.IsConnectedClient)
            {
                return;
            }

            if (!NetworkHandlers.IsRegistered)
            {
                return;
            }

            if (!_joinSync.ShouldRequest(Time.unscaledTime))
            {
                return;
            }

            // The request carries no payload; the message name alone carries the meaning.
            using (var writer = new FastBufferWriter(1, Allocator.Temp))
            {
                SendToServer(MsgRefitStateRequest, writer);
            }
        }

        /// <summary>
        /// Eight bytes: the upgrade's enum value, then the requested level, in the order
        /// OnReceiveRefitPurchaseRequest reads them.
        /// </summary>
        private void SendRefitPurchaseRequest(ShipUpgradeId upgrade, int requestedLevel)
        {
            using (var writer = new FastBufferWriter(sizeof(int) * 2, Allocator.Temp))
            {
                int upgradeValue = (int)upgrade;
                writer.WriteValueSafe(upgradeValue);
                writer.WriteValueSafe(requestedLevel);
                SendToServer(MsgRefitPurchaseRequest, writer);
            }
        }

        private void SendRefitPurchaseResult(
            ulong targetClientId,
            ShipUpgradePurchaseResult result,
            int upgradeId,
            int level,
            int cost,
            int credits)
        {
            // Twenty bytes: result, upgrade, level, cost and credits, in the order
            // OnReceiveRefitPurchaseResult reads them.
            using (var writer = new FastBufferWriter(sizeof(int) * 5, Allocator.Temp))
            {
                int resultValue = (int)result;
                writer.WriteValueSafe(resultValue);
                writer.WriteValueSafe(upgradeId);
                writer.WriteValueSafe(level);
                writer.WriteValueSafe(cost);
                writer.WriteValueSafe(credits);
                SendToClient(MsgRefitPurchaseResult, targetClientId, writer);
            }
        }

        /// <summary>
        /// Sending to everyone requires the server role; every refit message uses reliable
        /// sequenced delivery.
        /// </summary>
        private void SendToAll(string messageName, FastBufferWriter writer)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null || !manager.IsServer)
            {
                return;
            }

            manager.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Clients address the host through the fixed server client id.
        /// </summary>
        private void SendToServer(string messageName, FastBufferWriter writer)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null || !manager.IsClient)
            {
                return;
            }

            manager.CustomMessagingManager.SendNamedMessage(
                messageName,
                NetworkManager.ServerClientId,
                writer,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Direct replies, such as state for a joining client or a purchase result, also require
        /// the server role.
        /// </summary>
        private void SendToClient(string messageName, ulong targetClientId, FastBufferWriter writer)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null || !manager.IsServer)
            {
                return;
            }

            manager.CustomMessagingManager.SendNamedMessage(
                messageName,
                targetClientId,
                writer,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// The host first makes sure its ledger matches the current save, then answers only the
        /// requesting client with refit state and turret state.
        /// </summary>
        private void OnReceiveRefitStateRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer())
            {
                return;
            }

            EnsureSaveLoaded();
            SendRefitState(senderClientId);
            ShipTurret.SendStateTo(senderClientId);
        }

        /// <summary>
        /// Client-side snapshot handler. Only messages from the server id are taken, and a host
        /// ignores its own broadcast. The decoded snapshot replaces the ledger, becomes the host
        /// mirror and ends the join handshake; the replicated layout is applied after the effect
        /// lifecycle has processed the new ledger.
        /// </summary>
        private void OnReceiveRefitState(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServerMessage(senderClientId) || IsServerRuntime())
            {
                return;
            }

            int[] wire;
            try
            {
                reader.ReadValueSafe(out int count);
                // Checking the prefix before allocating keeps a corrupt count from creating an
                // oversized array.
                if (count < 0 || count > RefitStateMessage.MaxWireLength)
                {
                    ShipLayoutBootstrap.Log.LogWarning($"[MITEZOShipSystems] Ignored refit state with {count} values.");
                    return;
                }

                wire = new int[count];
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out wire[i]);
                }
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed refit state: " + ex.Message);
                return;
            }

            if (!RefitStateMessage.TryFromWire(wire, out RefitStateMessage state))
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] Ignored invalid refit state.");
                return;
            }

            bool changed = _owned.ReplaceWith(state.Owned);
            _hostState = state;
            _joinSync.OnHostState();
            if (changed)
            {
                NotifyLevelsChanged();
            }

            Effects.AfterLedgerChange(ApplyReplicatedLayout);
        }

        /// <summary>
        /// Client catch-up to the host's applied layout. It returns when the host runs Vanilla or
        /// this client already matches, waits while a refit is active on either side, warns once
        /// per layout when a required mod is absent, defers while out of orbit, and otherwise
        /// applies under retry timers.
        /// </summary>
        private void ApplyReplicatedLayout()
        {
            if (IsServerRuntime())
            {
                return;
            }

            ShipLayoutType hostApplied = _hostState != null ? _hostState.Applied : ShipLayoutType.Vanilla;
            // A matching or vanilla host layout makes any deferred layout stale, so it is dropped.
            if (hostApplied == ShipLayoutType.Vanilla || hostApplied == _appliedLayoutThisSession)
            {
                _deferredReplicatedLayout = ShipLayoutType.Vanilla;
                return;
            }

            if ((_hostState != null && _hostState.RefitActive) || IsLocalRefitActive())
            {
                return;
            }

            if (ShipLayoutManager.TryGetMissingLayoutMod(hostApplied, out string missingMod))
            {
                WarnHostLayoutNeedsMissingMod(hostApplied, missingMod);
                return;
            }

            // The mod check passed, so a later block for this layout would warn anew.
            _replicatedLayoutBlockedByMissingMod = ShipLayoutType.Vanilla;
            if (!IsInOrbit())
            {
                if (_deferredReplicatedLayout != hostApplied)
                {
                    _deferredReplicatedLayout = hostApplied;
                    ShipLayoutBootstrap.Log.LogInfo(
                        $"[MITEZOShipSystems] Replicated host layout {hostApplied} deferred: the ship is not in orbit. " +
                        "It will be applied when the ship next returns to orbit.");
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
                // Ship not ready yet: retry in 2 s.
                _nextReplicatedLayoutApplyAt = Time.realtimeSinceStartup + 2f;
                return;
            }

            // The next attempt is pushed 5 s out before trying, so a failed apply retries no
            // sooner; after success the layouts match and the early return takes over.
            _deferredReplicatedLayout = ShipLayoutType.Vanilla;
            _nextReplicatedLayoutApplyAt = Time.realtimeSinceStartup + 5f;
            ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Applying replicated host layout {hostApplied} on this client.");
            if (Effects.RunLayoutOperation(() => ShipLayoutManager.TryApplyLayoutWithSafeguards(hostApplied, sor)))
            {
                _appliedLayoutThisSession = hostApplied;
                // Clients set the manager's current layout and refresh references just as the
                // refit path does.
                ShipLayoutManager.CurrentLayout = hostApplied;
                ShipLayoutRefresh.RefreshAllMitezoReferences();
                StartCoroutine(DelayedLayoutObjectRefresh(hostApplied));
                ShipLayoutBootstrap.Log.LogInfo($"[MITEZOShipSystems] Replicated layout {hostApplied} applied.");
                return;
            }

            ShipLayoutBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems] Replicated layout {hostApplied} failed to apply; retrying in 5 s.");
        }

        /// <summary>
        /// Called on the return to orbit; clearing the timer lets the deferred layout apply at once
        /// instead of waiting out an earlier retry delay.
        /// </summary>
        private void ApplyDeferredReplicatedLayout()
        {
            if (IsServerRuntime())
            {
                return;
            }

            if (_deferredReplicatedLayout == ShipLayoutType.Vanilla)
            {
                return;
            }

            ShipLayoutBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems] Ship reached orbit; applying deferred host layout {_deferredReplicatedLayout}.");
            _nextReplicatedLayoutApplyAt = 0f;
            ApplyReplicatedLayout();
        }

        /// <summary>
        /// Warns once per host layout; ApplyReplicatedLayout resets the marker when the mod check
        /// passes.
        /// </summary>
        private void WarnHostLayoutNeedsMissingMod(ShipLayoutType hostLayout, string missingModName)
        {
            if (_replicatedLayoutBlockedByMissingMod == hostLayout)
            {
                return;
            }

            _replicatedLayoutBlockedByMissingMod = hostLayout;
            ShipLayoutBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems] The host is running ship layout {hostLayout}, which requires \"{missingModName}\". " +
                "That mod is not installed on this client, so the vanilla ship layout is kept here. Install " +
                missingModName + " to match the host's ship.");
        }

        /// <summary>
        /// Host handler for a client purchase: the request goes through the same
        /// ServerPurchaseUpgrade checks as a host purchase, and the reply carries the result, the
        /// computed cost and the credits after the attempt.
        /// </summary>
        private void OnReceiveRefitPurchaseRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer())
            {
                return;
            }

            int upgradeValue = 0;
            int requestedLevel = 0;
            try
            {
                reader.ReadValueSafe(out upgradeValue);
                reader.ReadValueSafe(out requestedLevel);
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems] malformed purchase request from client {senderClientId}: {ex.Message}");
            }

            // The host's own terminal and credits are used for the purchase.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            ShipUpgradePurchaseResult result = ServerPurchaseUpgrade(
                (ShipUpgradeId)upgradeValue,
                requestedLevel,
                terminal,
                out int cost);
            int credits = terminal != null ? terminal.groupCredits : 0;
            SendRefitPurchaseResult(senderClientId, result, upgradeValue, requestedLevel, cost, credits);
        }

        /// <summary>
        /// Client handler for the host's reply; all five ints are read before anything is shown,
        /// and a result code outside the enum is shown as UnknownError.
        /// </summary>
        private void OnReceiveRefitPurchaseResult(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServerMessage(senderClientId))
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

                ShipUpgradePurchaseResult result = Enum.IsDefined(typeof(ShipUpgradePurchaseResult), resultValue)
                    ? (ShipUpgradePurchaseResult)resultValue
                    : ShipUpgradePurchaseResult.UnknownError;
                var upgrade = (ShipUpgradeId)upgradeValue;
                bool success = result == ShipUpgradePurchaseResult.Success;
                string message = FormatPurchaseResult(result, upgrade, cost, credits);
                HUDManager.Instance?.DisplayTip(
                    success ? "UPGRADE INSTALLED" : "UPGRADE DENIED",
                    message,
                    isWarning: !success,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                // Listeners receive the level the client requested, echoed back by the host.
                RefitPurchaseResultReceived?.Invoke(upgrade, level, message);
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed purchase result: " + ex.Message);
            }
        }

        /// <summary>
        /// Client handler for the host's refit start. The lever is armed before the payload is
        /// checked, so a later lever cancel on this client restores the trigger. The transition
        /// plays only for a known layout, in orbit, with the layout's mods present; outcome marking
        /// stays host-only, so a client's own result goes nowhere.
        /// </summary>
        private void OnReceiveRefitTransition(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServerMessage(senderClientId) || IsServerRuntime())
            {
                return;
            }

            _refitLeverArmed = true;
            int layoutValue;
            try
            {
                reader.ReadValueSafe(out layoutValue);
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed refit transition message: " + ex.Message);
                return;
            }

            if (!Enum.IsDefined(typeof(ShipLayoutType), layoutValue))
            {
                ShipLayoutBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems] Ignored refit transition for unknown layout {layoutValue}.");
                return;
            }

            var layout = (ShipLayoutType)layoutValue;
            if (!IsInOrbit())
            {
                ShipLayoutBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems] Refit transition to {layout} ignored: the ship is not in orbit.");
                return;
            }

            if (ShipLayoutManager.TryGetMissingLayoutMod(layout, out string missingMod))
            {
                WarnHostLayoutNeedsMissingMod(layout, missingMod);
                return;
            }

            StartLocalRefitTransition(layout);
        }

        /// <summary>
        /// Begins a blackout transition that runs RunLocalRefit; returns false if one already runs
        /// or Begin did not leave one running. The queued flag is set before Begin so the active
        /// state is true while it starts, and it is rolled back when nothing started.
        /// </summary>
        private bool StartLocalRefitTransition(ShipLayoutType layout)
        {
            if (ShipRefitTransition.IsRunning)
            {
                return false;
            }

            _refitTransitionQueued = true;
            try
            {
                ShipRefitTransition.Begin(layout, () => RunLocalRefit(layout));
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogError("[ShipRefit] Refit transition failed to start: " + ex.Message);
            }

            if (!ShipRefitTransition.IsRunning)
            {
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

        /// <summary>
        /// Refit body the transition runs after a 0.1 s realtime pause. Host and clients both apply
        /// the layout here; failure marking and hold reports take effect only on the host. Each
        /// path ends with a realtime wait before the coroutine finishes.
        /// </summary>
        private IEnumerator RunLocalRefit(ShipLayoutType layout)
        {
            yield return new WaitForSecondsRealtime(SlowTickIntervalSeconds);

            // A vanilla target has nothing to install, so the run ends without reporting an
            // outcome.
            if (layout == ShipLayoutType.Vanilla)
            {
                ShipLayoutBootstrap.Log.LogWarning("[ShipRefit] Refit transition requested vanilla layout; nothing to apply.");
                _refitTransitionQueued = false;
                yield break;
            }

            StartOfRound sor = StartOfRound.Instance;
            // A missing ship counts as a failed refit, so on the host the hold is released with a
            // failure and the lever gets reset.
            if (sor == null || sor.elevatorTransform == null)
            {
                ShipLayoutBootstrap.Log.LogWarning("[ShipRefit] Refit aborted: StartOfRound or elevatorTransform unavailable.");
                _refitTransitionQueued = false;
                MarkHostRefitFailed(layout);
                ReportHeldRefitOutcome(layout, false);
                BroadcastRefitState();
                yield return new WaitForSecondsRealtime(1f);
                yield break;
            }

            bool applied = false;
            try
            {
                ShipLayoutBootstrap.Log.LogInfo($"[ShipRefit] Applying layout {layout} under blackout without scene reload.");
                applied = Effects.RunLayoutOperation(() => ShipLayoutManager.TryApplyLayoutWithSafeguards(layout, sor));
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log.LogError("[ShipRefit] Refit layout apply threw: " + ex.Message);
                ShipLayoutBootstrap.Log.LogError(ex.StackTrace);
            }

            // Runs on both outcomes, so player controllers and input are re-enabled even after a
            // failed or throwing apply.
            RestorePlayersAfterRefit(sor);
            _refitTransitionQueued = false;

            if (applied)
            {
                // The applied layout is updated before reporting, so the due test sees it and the
                // hold can resume the departure.
                _appliedLayoutThisSession = layout;
                ShipLayoutManager.CurrentLayout = layout;
                ShipLayoutRefresh.RefreshAllMitezoReferences();
                StartCoroutine(DelayedLayoutObjectRefresh(layout));
                ReportHeldRefitOutcome(layout, true);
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
                // Failure marks the target so it is not due again before a clean load, and tells
                // the hold to reset the lever.
                MarkHostRefitFailed(layout);
                ReportHeldRefitOutcome(layout, false);
                BroadcastRefitState();
                HUDManager.Instance?.DisplayTip(
                    "SHIP REFIT FAILED",
                    RefitFailedTip,
                    isWarning: true,
                    useSave: false,
                    prefsKey: "LC_Tip1");
                ShipLayoutBootstrap.Log.LogWarning(
                    $"[ShipRefit] Layout {layout} failed; it is not retried before the next clean ship load.");
                yield return new WaitForSecondsRealtime(1.25f);
            }
        }

        /// <summary>
        /// Repositions layout objects five times inside one refit scope: next frame, then after
        /// 0.35, 1, 2 and 3 more seconds, about 6.35 s in all. The finally closes the scope even
        /// when a refresh throws.
        /// </summary>
        private IEnumerator DelayedLayoutObjectRefresh(ShipLayoutType layout)
        {
            ShipLayoutManager.BeginRefitScope();
            try
            {
                yield return null;
                RefreshLayoutObjectPlacements(layout);
                yield return new WaitForSecondsRealtime(0.35f);
                RefreshLayoutObjectPlacements(layout);
                yield return new WaitForSecondsRealtime(1f);
                RefreshLayoutObjectPlacements(layout);
                yield return new WaitForSecondsRealtime(2f);
                RefreshLayoutObjectPlacements(layout);
                yield return new WaitForSecondsRealtime(3f);
                RefreshLayoutObjectPlacements(layout);
            }
            finally
            {
                ShipLayoutManager.EndRefitScope();
            }
        }

        /// <summary>
        /// A pass is skipped when the ship or its elevator is gone by the time the delay ends.
        /// </summary>
        private static void RefreshLayoutObjectPlacements(ShipLayoutType layout)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null)
            {
                return;
            }

            ShipLayoutManager.RefreshLayoutObjectPlacements(layout, sor);
        }

        /// <summary>
        /// For each living player, both the CharacterController found on the object and the one in
        /// thisController get collisions and enabled back; input locks are cleared only for the
        /// local or owned player. A failure for one player is logged and the loop moves on.
        /// </summary>
        private static void RestorePlayersAfterRefit(StartOfRound sor)
        {
            PlayerControllerB[] players = sor != null ? sor.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null || player.isPlayerDead)
                {
                    continue;
                }

                try
                {
                    var controller = player.GetComponent<CharacterController>();
                    if (controller != null)
                    {
                        controller.detectCollisions = true;
                        controller.enabled = true;
                    }

                    if (player.thisController != null)
                    {
                        player.thisController.detectCollisions = true;
                        player.thisController.enabled = true;
                    }

                    if (player == localPlayer || player.IsOwner)
                    {
                        player.disableMoveInput = false;
                        player.inSpecialInteractAnimation = false;
                        player.isMovementHindered = 0;
                    }
                }
                catch (Exception ex)
                {
                    ShipLayoutBootstrap.Log.LogWarning(
                        "[ShipRefit] Player restore failed for " + player.playerUsername + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// True for a transition still being started as well as one already running.
        /// </summary>
        private bool IsLocalRefitActive()
        {
            return _refitTransitionQueued || ShipRefitTransition.IsRunning;
        }

        /// <summary>
        /// Clients rely on the host's RefitActive flag; the host also counts an unresolved
        /// departure hold.
        /// </summary>
        private bool IsRefitInProgress()
        {
            if (!IsServerRuntime())
            {
                return _hostState != null && _hostState.RefitActive;
            }

            return IsLocalRefitActive() || _hold.IsHolding;
        }

        /// <summary>
        /// Whether a refit waits for the lever: clients read the host's due flag, the host computes
        /// it from the current ledger.
        /// </summary>
        private bool IsRefitQueued()
        {
            if (!IsServerRuntime())
            {
                return _hostState != null && _hostState.RefitDue;
            }

            return IsHostRefitDue(GetComputedLayout());
        }

        /// <summary>
        /// Due test from the applied layout, the target and the last failed target.
        /// </summary>
        private bool IsHostRefitDue(ShipLayoutType target)
        {
            return RefitLayoutRules.IsRefitDue(_appliedLayoutThisSession, target, _failedRefitTarget);
        }

        /// <summary>
        /// Only the host records failures; only host paths read this marker.
        /// </summary>
        private void MarkHostRefitFailed(ShipLayoutType layout)
        {
            if (IsServerRuntime())
            {
                _failedRefitTarget = layout;
            }
        }

        /// <summary>
        /// Hold outcomes are host-only, matching the hold itself.
        /// </summary>
        private void ReportHeldRefitOutcome(ShipLayoutType layout, bool succeeded)
        {
            if (IsServerRuntime())
            {
                _hold.ReportOutcome(layout, succeeded);
            }
        }

        /// <summary>
        /// Forgets the host snapshot, so offers and prices disappear until the next one, and resets
        /// the broadcast edge.
        /// </summary>
        private void ClearHostMirror()
        {
            _hostState = null;
            _lastBroadcastRefitActive = false;
        }

        private static void NotifyLevelsChanged()
        {
            ShipUpgradeState.NotifyLevelsChanged();
        }

        internal static int RefitLedgerGeneration => _refitLedgerGeneration;

        /// <summary>
        /// Bumped on each host save load, disconnect and fired-crew reset.
        /// </summary>
        private static void AdvanceRefitLedgerGeneration()
        {
            _refitLedgerGeneration++;
        }

        /// <summary>
        /// Lazily built lifecycle bound to this ledger, the offer predicate and a factory that
        /// reads the current ship each time it is called.
        /// </summary>
        private RefitEffectLifecycle Effects =>
            _effects ?? (_effects = new RefitEffectLifecycle(
                _owned,
                IsOfferedByHost,
                BuildRefitEffectContext));

        private bool IsOfferedByHost(ShipUpgradeId upgrade)
        {
            // On the host this reads the synced enabled entry: the offer set that
            // clients render is built from IsRefitEnabled, so the two questions
            // must not be able to diverge.
            return IsServerRuntime()
                ? IsRefitEnabled(upgrade) && RefitModPresence.IsRequiredModPresent(upgrade)
                : _hostState != null && _hostState.TryGetOffer(upgrade, out _);
        }

        /// <summary>
        /// With no registered effects the context stays default and the ship is not searched.
        /// Otherwise it captures the role, the ship elevator, its ShipInside child if present and
        /// the current layout.
        /// </summary>
        private static RefitEffectContext BuildRefitEffectContext()
        {
            if (RefitEffects.All.Count == 0)
            {
                return default;
            }

            StartOfRound sor = StartOfRound.Instance;
            Transform elevator = sor != null ? sor.elevatorTransform : null;
            GameObject shipInside = null;
            if (elevator != null)
            {
                Transform inside = elevator.Find("ShipInside");
                if (inside != null)
                {
                    shipInside = inside.gameObject;
                }
            }

            // Clients use this too: their replicated ledger drives local effects.
            return new RefitEffectContext(
                IsServerRuntime(),
                elevator,
                shipInside,
                ShipLayoutManager.CurrentLayout);
        }

        /// <summary>
        /// Null without a GameNetworkManager; LoadOwnedRefits treats that like an empty save name
        /// and clears the ledger.
        /// </summary>
        private static string CurrentSaveFileName()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        }

        private static bool IsServer()
        {
            var manager = NetworkManager.Singleton;
            return manager != null && manager.IsServer;
        }

        /// <summary>
        /// Any peer without a listening NetworkManager counts as the host, so offline play takes
        /// host paths; IsServer above only checks the manager's server flag.
        /// </summary>
        internal static bool IsServerRuntime()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return true;
            }

            return manager.IsServer;
        }

        private static int StableHash(string value)
        {
            int hash = 17;
            value = value ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                hash = hash * 31 + value[i];
            }

            return hash;
        }

        // Host-state messages are accepted only from the server's client id.
        private static bool IsServerMessage(ulong senderClientId)
        {
            return senderClientId == NetworkManager.ServerClientId;
        }

        private static bool IsLandedOnMoon()
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && sor.shipHasLanded && !sor.inShipPhase;
        }

        /// <summary>
        /// Orbit means the ship phase; travel and level loading are not checked here.
        /// </summary>
        private static bool IsInOrbit()
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && sor.inShipPhase;
        }

        /// <summary>
        /// Text for the purchase tip, with a fallback label for unknown upgrades. Example: Success
        /// with cost 300 and credits 120 reads as installed for $300 with $120 remaining.
        /// </summary>
        internal static string FormatPurchaseResult(ShipUpgradePurchaseResult result, ShipUpgradeId upgrade, int cost, int credits)
        {
            string label = ShipUpgradeCatalog.TryGet(upgrade, out var def)
                ? def.Title
                : "UNKNOWN UPGRADE";

            switch (result)
            {
                case ShipUpgradePurchaseResult.Success:
                    return $"{label} installed for ${cost}. Credits remaining: ${credits}.";
                case ShipUpgradePurchaseResult.RequestSent:
                    return "Purchase request sent for " + label + ".";
                case ShipUpgradePurchaseResult.NotEnoughCredits:
                    return $"Insufficient credits for {label}. Required: ${cost}.";
                case ShipUpgradePurchaseResult.NotAvailable:
                    return label + " is already installed or at maximum level.";
                case ShipUpgradePurchaseResult.NotInOrbit:
                    return label + " can only be purchased while the ship is in orbit.";
                case ShipUpgradePurchaseResult.ModNotInstalled:
                    return def != null ? def.MissingModText : "REQUIRED MOD NOT INSTALLED.";
                case ShipUpgradePurchaseResult.NoTerminal:
                    return "Terminal unavailable.";
                case ShipUpgradePurchaseResult.NetworkUnavailable:
                    return "Company purchasing relay is unavailable.";
                default:
                    return "Purchase failed for " + label + ".";
            }
        }

        /// <summary>
        /// Written only when the verbose config entry exists and is on.
        /// </summary>
        private static void LogVerbose(string message)
        {
            if (ShipSystemsBootstrap.VerboseLogging != null && ShipSystemsBootstrap.VerboseLogging.Value)
            {
                ShipLayoutBootstrap.Log.LogInfo("[MITEZOShipSystems] " + message);
            }
        }
    }
}
