/*
 * Sets up the ship-systems module at plugin load and keeps it running through a registered tick.
 * Initialize first removes retired settings from the config file and then binds every setting into
 * static fields. Other code reads those fields directly, and looks up per-upgrade price and enable
 * entries through two dictionaries keyed by upgrade id. After binding, Initialize registers the
 * item and furniture prefabs, applies each Harmony patch class and creates the controller. From
 * then on, Tick makes sure the controller exists and advances it on every call.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.Bootstrap
{
    /// <summary>
    /// Static holder for every setting this module binds, plus the startup, per-tick and shutdown
    /// entry points the host plugin calls. Any field here is null until Initialize has run
    /// BindConfig.
    /// </summary>
    internal static class ShipSystemsBootstrap
    {
        /// <summary>
        /// Light, Dense and Natural are the Fuel Can (5 L), Fuel Can (10 L) and Fuel Drum (20 L)
        /// items, as the setting descriptions say. Each kind has its own fuel yield, sale value and
        /// spawn weight.
        /// </summary>
        internal static ConfigEntry<float> LightFuelUnits, DenseFuelUnits, NaturalFuelUnits;
        internal static ConfigEntry<int> LightFuelSale, DenseFuelSale, NaturalFuelSale;
        internal static ConfigEntry<int> LightFuelWeight, DenseFuelWeight, NaturalFuelWeight;
        /// <summary>
        /// Raw comma-separated class names exactly as typed; this class does not split or check
        /// them.
        /// </summary>
        internal static ConfigEntry<string> AdditionalBatteryAttackers;
        internal static ConfigEntry<float> FuelMonitorSoundVolume;
        /// <summary>
        /// Limited to 1 or 2 by its range: the upper-left small wall screen or the one to its
        /// right.
        /// </summary>
        internal static ConfigEntry<int> VanillaFuelMonitorSlot;
        internal static ConfigEntry<bool> EnableCustomTerminal;
        internal static ConfigEntry<string> TerminalMenuTitle;
        internal static ConfigEntry<int> TerminalVisibleRows;
        internal static ConfigEntry<string> TerminalSpecialMoons;
        internal static ConfigEntry<string> UpgradeClassificationOverrides;
        /// <summary>
        /// Also used as the tick registration key, as the fallback Harmony id and as the base name
        /// of the config file that ShipSystemsConfigPrune rewrites.
        /// </summary>
        internal const string PluginGuid = "com.zenririx.company.shipsystems";
        internal const string PluginName = "ShipSystems";
        internal const string PluginVersion = "1.0.2";

        /// <summary>
        /// Enabled is the host master switch, and FuelSystemEnabled only switches fuel off beneath
        /// it, so fuel needs both of them on.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, VerboseLogging, FuelSystemEnabled;
        internal static ConfigEntry<float> FuelTankSize;
        internal static ConfigEntry<string> MoonFuelCostByTier;
        internal static ConfigEntry<float> DefaultConstellationEntryFuelCost;
        internal static ConfigEntry<string> EmergencyMoonNameContains;
        internal static ConfigEntry<float> EmergencyMoonFuelCost;
        internal static ConfigEntry<string> FuelBlacklistedMoons;
        internal static ConfigEntry<bool> FuelOnlyTravel;
        internal static ConfigEntry<bool> ShowFuelInMoonCatalogue;
        internal static ConfigEntry<bool> EnableFuelLootSpawnInjection;
        internal static ConfigEntry<bool> FuelMonitorEnabled;
        internal static ConfigEntry<string> FuelMonitorGeneralImprovementsSlot;
        internal static ConfigEntry<int> BatteryHitsToBreak;
        /// <summary>
        /// Tuning values for battery durability, repair and sabotage. Each is bound through Float,
        /// so its value is held inside the min-max range passed at bind time.
        /// </summary>
        internal static ConfigEntry<float> BatteryHitIntervalSeconds, BatterySabotageRadius, BatteryRestoreHoldSeconds, TechnicianRepairHoldSeconds,
            BatteryMaxPlacementDistance, BatteryDoorClosedTargetChanceMultiplier, BatteryDoorClosedRetargetChancePercent,
            BatterySabotageTargetChancePercent, BatterySabotageInterruptRange, BatterySabotageReleaseDistance, BatteryNoiseHearingRange, BatteryNoiseTriggerCooldown;
        internal static ConfigEntry<string> StartingUpgrades;
        /// <summary>
        /// The instance that every patch class is applied through; it is kept after Initialize
        /// returns.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Filled by BindShipUpgradeKeys with one entry per catalogue upgrade, and emptied first
        /// each time that method runs.
        /// </summary>
        private static readonly Dictionary<ShipUpgradeId, ConfigEntry<bool>> RefitEnabledEntries = new();
        private static readonly Dictionary<ShipUpgradeId, ConfigEntry<int>> RefitPriceEntries = new();

        /// <summary>
        /// Returns null for an id that is not in the catalogue, and for any id before config has
        /// been bound, so callers must handle null.
        /// </summary>
        internal static ConfigEntry<bool> GetRefitEnabledEntry(ShipUpgradeId id)
            => RefitEnabledEntries.TryGetValue(id, out ConfigEntry<bool> entry) ? entry : null;

        internal static ConfigEntry<int> GetRefitPriceEntry(ShipUpgradeId id)
            => RefitPriceEntries.TryGetValue(id, out ConfigEntry<int> entry) ? entry : null;

        /// <summary>
        /// Assigned only in Initialize, so it is null until then.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        internal static ConfigFile ConfigFile { get; private set; }

        private static void BindConfig(ConfigFile config)
        {
            // Kept so other code can reach the same ConfigFile after binding.
            ConfigFile = config;
            Enabled = config.Bind("General", "Enabled", true,
                "Host master switch for fuel and breakable-battery gameplay; clients wait for the host's fuel-state snapshot rather than using their own toggle. Terminal, layout registration and ship upgrades still initialize when off.");
            VerboseLogging = config.Bind("General", "Verbose Logging", false,
                "Log extra fuel, battery and ship-system diagnostics on this machine; leave off unless troubleshooting.");
            EnableCustomTerminal = config.Bind("Terminal", "Enable Custom Terminal", true,
                "Locally replace the vanilla terminal screen with the arrow-key ship terminal (moons, store, ship upgrades). When false, use the vanilla terminal or another terminal mod: type upgrades to list the ship upgrades and buy <upgrade> to buy one. Does not change host gameplay. Turns itself off while ClickableTerminal is installed; the saved value is kept.");
            TerminalMenuTitle = config.Bind("Terminal", "Menu Title", "FORTUNE-93 // MAIN TERMINAL", "Title on this machine's custom terminal home menu; only visible when Enable Custom Terminal is on.");
            // Int and Float attach an AcceptableValueRange. BepInEx clamps a stored or assigned
            // value to it, so a saved 40 here reads back as 24.
            TerminalVisibleRows = Int(config, "Terminal", "Visible Rows", 14, 8, 24,
                "Maximum selectable rows on this machine's custom terminal menu before scrolling (8-24).");
            TerminalSpecialMoons = config.Bind("Terminal", "Special Moons",
                "Gordion, Galetry, Oxyde",
                "Local special-moon group in MOONS. A routable moon is included automatically when it spawns no enemies or scrap (spawnEnemiesAndScrap=false), has no interior that can generate (it lists dungeon flows and every rarity is 0; an empty list is not special), or has a scrap drop-off desk (seen while the ship is landed there, remembered for the session); comma-separated moon names add others in listed order. A leading planet number followed by whitespace is ignored (71 Gordion matches Gordion); planet names, display names and route noun aliases then match case-insensitively, keeping only letters, digits and '/'. Prefix a name with '-' to exclude it; exclusions override automatic and named inclusion. Does not change routes; with Contracted installed, the host's list also decides which moons never get a contract.");
            // Removing the handler before adding it keeps one subscription if BindConfig runs
            // again. Removing a handler that was never added does nothing.
            TerminalSpecialMoons.SettingChanged -= OnTerminalSpecialMoonsChanged;
            TerminalSpecialMoons.SettingChanged += OnTerminalSpecialMoonsChanged;
            // SettingChanged fires only on later edits, so the value loaded at startup is pushed
            // into the rule here once.
            TelviVia.Core.SpecialMoonRule.Configure(TerminalSpecialMoons.Value);
            ShowFuelInMoonCatalogue = config.Bind("Terminal", "Show Fuel Costs", true,
                "Locally show the fuel icon and quoted route cost in terminal moon lists and planet information when fuel is enabled; the host still decides actual charges.");
            UpgradeClassificationOverrides = config.Bind("Terminal", "Upgrade Classification Overrides", "",
                "Local to this machine: comma-separated Name=Upgrade|Furniture|Hide entries override how the custom terminal sorts store entries. Without an override every buy entry is sorted into one of four kinds: Upgrade (SHIP UPGRADES; the game's own under SYSTEMS, other mods' under SHIP), Furniture (SHIP UPGRADES / FURNITURE), Item (STORE / ITEMS) or Vehicle (STORE / VEHICLES). Upgrade lists an entry under SHIP UPGRADES / SYSTEMS and Furniture under SHIP UPGRADES / FURNITURE; Hide removes it from the custom terminal's lists. Names match the store name or buy word, case-insensitive; does not change what the host sells.");
            // Binds the per-upgrade keys and fills the refit dictionaries, so GetRefitEnabledEntry
            // and GetRefitPriceEntry can return entries from this point on.
            BindShipUpgradeKeys(config);
            StartingUpgrades = config.Bind("Ship Upgrades", "Starting Upgrades", "",
                "Host setting. Ship upgrades every save starts with, for free. Comma-separated upgrade names as shown in the terminal or in this section's Enabled keys, for example: Wider Ship, Fuel Efficiency:2. Case, spaces and punctuation do not matter. A name alone gives the highest level; Name:N gives level N, capped at the highest. Paint Jobs alone gives the first color scheme (Company Standard) and Paint Jobs:N gives scheme N, but only while the ship has no paint job; a scheme the crew already owns is never changed. Applied each time the host loads a save, new or existing; when the crew is fired, the ship starts over with just this list. It only adds: an upgrade the save already has at the same or a higher level is left as it is, and nothing is lowered, refunded or charged. Upgrades turned off with their Enabled setting, and upgrades whose required mod is not installed, are skipped. Quota locks do not apply. Unknown names, and levels that are not a whole number of 1 or more, are logged and skipped. Clients follow the host's list; their own value has no effect.");
            FuelSystemEnabled = config.Bind("Fuel", "Enabled", true,
                "Host fuel-only sub-switch for charges, pickups and chute; battery remains active if General Enabled is on. Clients wait for the host's fuel-state snapshot, never using this local value.");
            // Float binds with a help text and a min-max range; here the capacity stays within
            // 25-300.
            FuelTankSize = Float(config, "Fuel", "Tank Capacity", 100f, 25f, 300f, "Host maximum tank capacity in fuel units (25-300); landing deducts the quoted route cost once.");
            DefaultConstellationEntryFuelCost = Float(config, "Fuel Pricing", "Default Constellation Entry Fee", 14f, 0f, 100f,
                "Host fallback fuel units spent crossing into a real constellation (0-100). Ungrouped moons have no entry fee; detected groups get their own Fuel Constellations entries.");
            EmergencyMoonNameContains = config.Bind("Fuel Pricing", "Emergency Moons", "Experimentation,Assurance,Vow",
                "Host comma-separated partial moon names eligible for the emergency landing price; these defaults provide free escape routes unless a moon has an explicit override.");
            EmergencyMoonFuelCost = Float(config, "Fuel Pricing", "Emergency Moon Price", 0f, 0f, 20f,
                "Host landing price in fuel units for Emergency Moons on every visit (0-20), not only when the tank is empty; explicit moon overrides take priority.");
            FuelBlacklistedMoons = config.Bind("Fuel Pricing", "Free Travel Moons", "",
                "Host comma-separated partial moon names whose routes cost no fuel, including constellation entry; explicitly edited moon prices take priority.");
            FuelOnlyTravel = config.Bind("Fuel Pricing", "Fuel Only Travel", false,
                "Host setting. When true, routing the ship to any moon costs no credits but still costs fuel. Covers every moon, modded moons included, in both the custom terminal and the vanilla terminal. Needs the fuel system: while General Enabled or Fuel Enabled is off this setting does nothing. Clients use the host's value; their own value has no effect. Set it back to false to restore the normal route prices.");
            // Each item is a tier name, '=' and a fuel amount, separated by commas. This method
            // stores the string only, without parsing it.
            MoonFuelCostByTier = config.Bind("Fuel Pricing", "Moon Prices by Risk", "Company=0,D=6,C=10,B=18,A=26,S=34,Unknown=12",
                "Host default moon landing prices in fuel units by risk tier for newly detected moons. Edit Fuel Moon Prices for a particular moon; persisted overrides are kept.");
            // Only a flag is bound here. The loot registry called from
            // EnsureFuelRuntimePrefabsRegistered is a separate step.
            EnableFuelLootSpawnInjection = config.Bind("Fuel Items", "Spawn Fuel Items", true,
                "Host: add fuel items to each moon's scrap pool. Spawn weights below are relative to all scrap, not percentages or guaranteed counts. Restart after changing item settings.");
            LightFuelUnits = Float(config, "Fuel Items", "Light Fuel - Fuel Units", 4f, 0f, 300f, "Host fuel units added by one Fuel Can (5 L) (0-300); its label does not change with the configured yield.");
            DenseFuelUnits = Float(config, "Fuel Items", "Dense Fuel - Fuel Units", 7f, 0f, 300f, "Host fuel units added by one Fuel Can (10 L) (0-300); its label does not change with the configured yield.");
            NaturalFuelUnits = Float(config, "Fuel Items", "Natural Fuel - Fuel Units", 12f, 0f, 300f, "Host fuel units added by one Fuel Drum (20 L) (0-300); its label does not change with the configured yield.");
            LightFuelSale = Int(config, "Fuel Items", "Light Fuel - Sell Value", 18, 0, 1000, "Host base scrap sale value in credits of Fuel Can (5 L), before the Company's buying rate (0-1000).");
            DenseFuelSale = Int(config, "Fuel Items", "Dense Fuel - Sell Value", 32, 0, 1000, "Host base scrap sale value in credits of Fuel Can (10 L), before the Company's buying rate (0-1000).");
            NaturalFuelSale = Int(config, "Fuel Items", "Natural Fuel - Sell Value", 55, 0, 1000, "Host base scrap sale value in credits of Fuel Drum (20 L), before the Company's buying rate (0-1000).");
            LightFuelWeight = Int(config, "Fuel Items", "Light Fuel - Spawn Weight", 12, 0, 1000, "Host relative scrap spawn weight of Fuel Can (5 L) (0-1000); zero prevents natural spawning.");
            DenseFuelWeight = Int(config, "Fuel Items", "Dense Fuel - Spawn Weight", 7, 0, 1000, "Host relative scrap spawn weight of Fuel Can (10 L) (0-1000); zero prevents natural spawning.");
            NaturalFuelWeight = Int(config, "Fuel Items", "Natural Fuel - Spawn Weight", 3, 0, 1000, "Host relative scrap spawn weight of Fuel Drum (20 L) (0-1000); zero prevents natural spawning.");
            FuelMonitorEnabled = config.Bind("Fuel Display", "Monitor Enabled", true,
                "Locally show a live ship fuel monitor. Uses GeneralImprovements with Better Monitors enabled or a spare stock screen; does not overwrite GI with Better Monitors off or unknown replacement walls.");
            FuelMonitorGeneralImprovementsSlot = config.Bind("Fuel Display", "Better Monitors Screen", "Screen9",
                "Local GeneralImprovements Better Monitors screen name, Screen1-Screen12 (or number), dedicated to fuel; default Screen9. Set that GI screen to None; stock walls use Vanilla Screen instead.");
            // The description asks for a restart after a change. Nothing in this file reacts to a
            // change of this value while running.
            VanillaFuelMonitorSlot = Int(config, "Fuel Display", "Vanilla Screen", 1, 1, 2,
                "Local stock wall monitor: 1 is upper-left small screen, 2 the next small screen right. Quota, deadline and camera screens stay untouched. Restart after changing this setting.");
            FuelMonitorSoundVolume = Float(config, "Fuel Display", "Countdown Sound Volume", 0.35f, 0f, 1f, "Local fuel-countdown bleep volume at the monitor when landing doors open (0-1); zero mutes it.");
            // Player hits and monster attacks both draw on this one durability pool.
            BatteryHitsToBreak = Int(config, "Battery", "Hits to Break", 6, 1, 30, "Host battery durability in damage units (1-30); player hits and supported monster attacks share it.");
            BatteryHitIntervalSeconds = Float(config, "Battery", "Monster Hit Interval", 1.6f, 0.8f, 6f, "Host seconds between monster damage pulses while in contact (0.8-6); multiple monsters do not multiply this rate.");
            BatteryRestoreHoldSeconds = Float(config, "Battery", "Apparatus Dock Time", 2f, 0.5f, 12f, "Local seconds to hold interact to request a host-controlled power restore with an apparatus or spare battery (0.5-12).");
            TechnicianRepairHoldSeconds = Float(config, "Battery", "Technician Repair Time", 6f, 1f, 30f,
                "Local seconds a player holds interact to repair the battery without an item: anyone on the first break each landing, a Field Mechanic III on later breaks (1-30).");
            BatteryMaxPlacementDistance = Float(config, "Battery", "Max Placement Distance", 30f, 2f, 60f,
                "Host maximum distance in metres a moved exterior battery may sit from its default hull mount (2-60). The battery must also stay on the hull and face outside the ship room. This machine's value also colours its own build-mode ghost.");
            BatterySabotageTargetChancePercent = Float(config, "Battery Sabotage", "Sabotage Chance Percent", 25f, 0f, 100f, "Host initial percent chance Masked, Bundy, Eyeless Dog or Baboon Hawk targets the battery (0-100). Zero prevents random selection; noise and Bundy's scripted closed-ship siege can still apply.");
            AdditionalBatteryAttackers = config.Bind("Battery Sabotage", "Additional Nearby Attackers", "",
                "Host comma-separated exact enemy or AI class names that may damage the battery within reach (e.g. Nutcracker). Built-in attackers are Masked, Bundy, Eyeless Dog and Baboon Hawk; this list only adds contact damage. Does not add navigation or animations.");
            BatteryDoorClosedTargetChanceMultiplier = Float(config, "Battery Sabotage", "Closed Door Chance Multiplier", 2f, 1f, 6f, "Host multiplier on initial sabotage chance when a living player shelters behind the closed ship door (1-6).");
            // This value is already a percent, not a fraction: the default 0.35 is a 0.35 percent
            // chance per 1.5-second retry.
            BatteryDoorClosedRetargetChancePercent = Float(config, "Battery Sabotage", "Closed Door Retry Chance Percent", 0.35f, 0f, 10f, "Host percent chance every 1.5 seconds to retry a failed sabotage roll while a player shelters behind the closed door (0-10); 0.35 means 0.35 percent.");
            BatterySabotageRadius = Float(config, "Battery Sabotage", "Approach Radius", 4.2f, 1f, 12f, "Host radius in metres used to identify a nearby saboteur (1-12); contact and obstruction checks still gate damage.");
            BatterySabotageInterruptRange = Float(config, "Battery Sabotage", "Player Distraction Range", 5f, 1f, 30f, "Host distance in metres within which a visible player distracts an approaching saboteur, including one inside the ship while the hangar doors are open (1-30); Bundy is capped at 5 metres.");
            BatterySabotageReleaseDistance = Float(config, "Battery Sabotage", "Resume Sabotage Distance", 15f, 2f, 60f, "Host distance in metres at which a distracted saboteur resumes approaching the battery, or sooner when the player becomes untargetable or the hangar doors close between them (2-60).");
            BatteryNoiseHearingRange = Float(config, "Battery Sabotage", "Noise Hearing Range", 30f, 5f, 80f, "Host range in metres for ship voice/door noise to draw one Masked, Bundy or Baboon Hawk (5-80); Eyeless Dogs use vanilla hearing.");
            BatteryNoiseTriggerCooldown = Float(config, "Battery Sabotage", "Noise Trigger Cooldown", 20f, 5f, 120f, "Host seconds between successful ship-noise battery targets, also the per-player voice-message throttle (5-120).");
        }

        // Applies a changed Special Moons value to the rule this machine's terminal reads
        private static void OnTerminalSpecialMoonsChanged(object sender, EventArgs e)
            => TelviVia.Core.SpecialMoonRule.Configure(TerminalSpecialMoons?.Value);

        // Refit price and enable settings for each upgrade in the catalogue, plus the
        // tuning sections of the upgrades that carry their own
        private static void BindShipUpgradeKeys(ConfigFile config)
        {
            // Clearing first means a second bind never keeps entries for ids that have since left
            // the catalogue.
            RefitEnabledEntries.Clear();
            RefitPriceEntries.Clear();
            // The catalogue decides how many Enabled/Price key pairs appear under Ship Upgrades;
            // each definition adds one pair.
            IReadOnlyList<ShipUpgradeDefinition> upgrades = ShipUpgradeCatalog.All;
            for (int i = 0; i < upgrades.Count; i++)
            {
                // If two definitions share an Id, the indexer assignments below keep the later
                // one's entries.
                ShipUpgradeDefinition u = upgrades[i];
                // Holds a suffix for both descriptions rather than a category. A RequiredModName
                // of X gives "; requires X"; a null or empty name gives an empty string.
                string category = string.IsNullOrEmpty(u.RequiredModName) ? string.Empty : $"; requires {u.RequiredModName}";
                // The key is the upgrade's ConfigName plus " Enabled". A ConfigName of Wider Ship,
                // for example, gives the key "Wider Ship Enabled".
                RefitEnabledEntries[u.Id] = config.Bind("Ship Upgrades", $"{u.ConfigName} Enabled", u.DefaultEnabled,
                    $"Host setting for whether the {u.ConfigName} upgrade is offered for purchase{category}. The host controls upgrade ownership.");
                // The price is clamped to 0-5000, and the definition's DefaultPrice is used when
                // the file has no value.
                RefitPriceEntries[u.Id] = Int(config, "Ship Upgrades", $"{u.ConfigName} Price", u.DefaultPrice, 0, 5000,
                    $"Host credit price of the {u.ConfigName} upgrade when offered in the ship-upgrade catalogue (0-5000){category}.");
            }
            // These four upgrade and turret settings groups bind into the same ConfigFile after
            // the common refit keys.
            TelviVia.ShipSystems.Upgrades.BatteryShield.BatteryShieldConfig.Bind(config);
            TelviVia.ShipSystems.Upgrades.FlashlightShelf.FlashlightShelfConfig.Bind(config);
            TelviVia.ShipSystems.Upgrades.Beacon.BeaconConfig.Bind(config);
            TelviVia.ShipSystems.Turret.ShipTurretConfig.Bind(config);
        }

        /// <summary>
        /// Binds a float setting whose ConfigDescription carries the help text and an inclusive
        /// min-max range.
        /// </summary>
        private static ConfigEntry<float> Float(ConfigFile c, string section, string key, float value, float min, float max, string help)
            => c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
        /// <summary>
        /// The int counterpart of Float, with the same help text and inclusive range handling.
        /// </summary>
        private static ConfigEntry<int> Int(ConfigFile c, string section, string key, int value, int min, int max, string help)
            => c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<int>(min, max)));

        /// <summary>
        /// Runs the whole startup in a fixed order. Parameter names follow the host plugin's own
        /// Config and Logger members.
        /// </summary>
        internal static void Initialize(ConfigFile Config, ManualLogSource Logger, Harmony harmony)
        {
            // Log is set first, so the steps below, including the prune warning, can write to it.
            Log = Logger;
            // Tick is registered under the plugin guid and this class name. The 300 is passed
            // through unchanged.
            ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTick(
                PluginGuid,
                300,
                nameof(ShipSystemsBootstrap),
                Tick);
            // Pruning runs before binding. When Prune rewrites the file, PruneSafely reloads the
            // ConfigFile, so the binds below read the pruned contents. A failure inside it is
            // logged and startup carries on.
            ShipSystemsConfigPrune.PruneSafely(Config);
            BindConfig(Config);
            // When the host passes no Harmony instance, one is created with PluginGuid as its id.
            _harmony = harmony ?? new Harmony(PluginGuid);
            // The item and furniture prefabs are registered before any patch class below is
            // applied.
            EnsureFuelRuntimePrefabsRegistered();
            // Patches is applied first. Its round-event subscription follows on the next line,
            // once the patches are in place.
            _harmony.PatchAll(typeof(Patches));
            Patches.SubscribeRoundEvents();
            // These three helpers apply their patches themselves through the same Harmony
            // instance, instead of going through PatchAll on a single type.
            TelviVia.ShipSystems.Fuel.MoonFuelOptionalTerminalCompatibility.Initialize(_harmony);
            TelviVia.ShipSystems.Fuel.MoonsPlusFuelLabelPatch.Apply(_harmony);
            ConstellationsModBridge.InstallPagePatch(_harmony);
            // One PatchAll call per patch class: each call applies only the class it names.
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Power.BatterySabotagePatches));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Power.BatterySabotageRoutePatches));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Power.BatteryNoisePatches));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Power.BatteryDamagePatches));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Fuel.FuelChuteGrabPatch));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Fuel.FuelScanDisplayPatch));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Power.BatteryFurnitureBuildModePatch));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Turret.TurretConsoleInputPatches));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Turret.TurretConsoleBuildModePatch));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Turret.TurretConsoleSpawnPatch));
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Fuel.FuelChuteFurniturePatches));
            // The chute furniture patches subscribe their own round events, separately from the
            // Patches subscription above.
            TelviVia.ShipSystems.Fuel.FuelChuteFurniturePatches.SubscribeRoundEvents();
            _harmony.PatchAll(typeof(TelviVia.ShipSystems.Turret.ShipTurretBlastPatches));
            // The controller is created before the probe below points at its static method.
            ShipSystemsController.EnsureInstance();
            // A method group is assigned rather than a value, so every read of the probe calls
            // IsFuelSystemEnabled again and sees the current state.
            ZENRIRIXCore.Modules.ShipSystems.ShipPresentationScopes.FuelSystemEnabledProbe = ShipSystemsController.IsFuelSystemEnabled;
            ShipSystemsModuleProviders.EnsureRegistered();
            // Logged only after every step above has finished without throwing.
            Log.LogInfo($"ShipSystems v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Shuts down the HUD fallback first, then the controller. The controller is skipped when
        /// no instance exists.
        /// </summary>
        internal static void Shutdown()
        {
            TelviVia.ShipSystems.Turret.TurretFocusStockHudFallback.Shutdown();
            // Instance may be null, for example when no controller was ever created, so the call
            // is guarded.
            ShipSystemsController.Instance?.Shutdown();
        }

        /// <summary>
        /// Called through the tick registry. EnsureInstance runs on every call, so a missing
        /// controller is created before it is ticked.
        /// </summary>
        internal static void Tick()
        {
            ShipSystemsController.EnsureInstance();
            // The null guard covers the case where EnsureInstance still leaves no instance.
            ShipSystemsController.Instance?.Tick();
            // The HUD fallback is ticked even when the controller is null.
            TelviVia.ShipSystems.Turret.TurretFocusStockHudFallback.Tick();
        }

        /// <summary>
        /// Registers the spare battery item, the fuel loot and the chute, battery and turret
        /// console furniture, not only fuel prefabs. Initialize calls it before applying its
        /// patches.
        /// </summary>
        internal static void EnsureFuelRuntimePrefabsRegistered()
        {
            TelviVia.ShipSystems.Power.SpareBatteryItemRegistry.EnsureRegistered();
            TelviVia.ShipSystems.Fuel.FuelLootRegistry.EnsureRegistered();
            TelviVia.ShipSystems.Fuel.FuelChuteFurnitureRegistry.EnsureRegistered();
            TelviVia.ShipSystems.Power.BatteryFurnitureRegistry.EnsureRegistered();
            TelviVia.ShipSystems.Turret.TurretConsoleFurnitureRegistry.EnsureRegistered();
        }
    }
}
