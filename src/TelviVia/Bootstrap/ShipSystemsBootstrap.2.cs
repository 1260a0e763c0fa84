/*
 * Holds every ShipSystems BepInEx setting as a static ConfigEntry and starts the ship-systems
 * runtime. Initialize binds the config first, then registers the fuel, battery, chute and
 * turret-console prefab registries and applies the Harmony patch classes. After that it creates
 * ShipSystemsController and hands the fuel-enabled check to ShipPresentationScopes. Ship-upgrade
 * settings are bound once per catalogue definition into two dictionaries keyed by ShipUpgradeId,
 * which GetRefitEnabledEntry and GetRefitPriceEntry read back. A tick at order 300 drives the
 * controller and then the turret HUD fallback, and Shutdown stops them in the reverse order.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using TelviVia.Core;
using ZENRIRIXCore.Lifecycle;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using TelviVia.ShipSystems.Upgrades.BatteryShield;
using TelviVia.ShipSystems.Upgrades.FlashlightShelf;
using TelviVia.ShipSystems.Upgrades.Beacon;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.Bootstrap;

internal static class ShipSystemsBootstrap
{
    /// <summary>
    /// ShipLayoutBootstrap also uses this id, both as its tick owner and for its fallback Harmony
    /// instance, so both bootstraps register and patch under one id.
    /// </summary>
    internal const string PluginGuid = "com.zenririx.company.shipsystems";
    internal const string PluginName = "ShipSystems";
    internal const string PluginVersion = "1.0.0";

    /// <summary>
    /// Each static entry from here down is assigned in BindConfig and stays null until Initialize
    /// has run; other code reads the settings through these fields.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> VerboseLogging;
    internal static ConfigEntry<bool> BatteryPlacementDevTool;
    internal static ConfigEntry<bool> FuelSystemEnabled;
    internal static ConfigEntry<float> FuelTankSize;
    internal static ConfigEntry<string> MoonFuelCostByTier;
    internal static ConfigEntry<float> DefaultConstellationEntryFuelCost;
    internal static ConfigEntry<string> ConstellationEntryFuelCostByName;
    internal static ConfigEntry<string> EmergencyMoonNameContains;
    internal static ConfigEntry<float> EmergencyMoonFuelCost;
    internal static ConfigEntry<string> FuelBlacklistedMoons;
    internal static ConfigEntry<bool> FuelOnlyTravel;
    internal static ConfigEntry<string> StartingUpgrades;
    internal static ConfigEntry<bool> ShowFuelInMoonCatalogue;
    internal static ConfigEntry<bool> EnableFuelLootSpawnInjection;
    internal static ConfigEntry<bool> FuelMonitorEnabled;
    internal static ConfigEntry<string> FuelMonitorGeneralImprovementsSlot;
    internal static ConfigEntry<float> LightFuelUnits;
    internal static ConfigEntry<float> DenseFuelUnits;
    internal static ConfigEntry<float> NaturalFuelUnits;
    internal static ConfigEntry<int> LightFuelSale;
    internal static ConfigEntry<int> DenseFuelSale;
    internal static ConfigEntry<int> NaturalFuelSale;
    internal static ConfigEntry<int> LightFuelWeight;
    internal static ConfigEntry<int> DenseFuelWeight;
    internal static ConfigEntry<int> NaturalFuelWeight;
    internal static ConfigEntry<int> BatteryHitsToBreak;
    internal static ConfigEntry<float> BatteryHitIntervalSeconds;
    internal static ConfigEntry<float> BatterySabotageRadius;
    internal static ConfigEntry<float> BatteryRestoreHoldSeconds;
    internal static ConfigEntry<float> TechnicianRepairHoldSeconds;
    internal static ConfigEntry<float> BatteryMaxPlacementDistance;
    internal static ConfigEntry<float> BatteryDoorClosedTargetChanceMultiplier;
    internal static ConfigEntry<float> BatteryDoorClosedRetargetChancePercent;
    internal static ConfigEntry<float> BatterySabotageTargetChancePercent;
    internal static ConfigEntry<string> AdditionalBatteryAttackers;
    internal static ConfigEntry<float> BatterySabotageInterruptRange;
    internal static ConfigEntry<float> BatterySabotageReleaseDistance;
    internal static ConfigEntry<float> BatteryNoiseHearingRange;
    internal static ConfigEntry<float> BatteryNoiseTriggerCooldown;
    internal static ConfigEntry<float> FuelMonitorSoundVolume;
    internal static ConfigEntry<int> VanillaFuelMonitorSlot;
    internal static ConfigEntry<bool> EnableCustomTerminal;
    internal static ConfigEntry<string> TerminalMenuTitle;
    internal static ConfigEntry<int> TerminalVisibleRows;
    internal static ConfigEntry<string> TerminalSpecialMoons;
    internal static ConfigEntry<string> UpgradeClassificationOverrides;

    /// <summary>
    /// Holds either the Harmony instance passed to Initialize or one created under PluginGuid;
    /// every patch class in Initialize goes through it.
    /// </summary>
    private static Harmony _harmony;

    /// <summary>
    /// Returns null for an id that BindShipUpgradeKeys never bound, including every id looked up
    /// before Initialize, so callers have to handle null.
    /// </summary>
    internal static ConfigEntry<bool> GetRefitEnabledEntry(ShipUpgradeId id) =>
        RefitEnabledEntries.TryGetValue(id, out ConfigEntry<bool> e) ? e : null;

    /// <summary>
    /// Works like GetRefitEnabledEntry for the price entry and returns null under the same
    /// conditions.
    /// </summary>
    internal static ConfigEntry<int> GetRefitPriceEntry(ShipUpgradeId id) =>
        RefitPriceEntries.TryGetValue(id, out ConfigEntry<int> e) ? e : null;

    /// <summary>
    /// Filled only by BindShipUpgradeKeys, with one entry per ShipUpgradeCatalog definition; a
    /// later definition with the same Id overwrites the earlier entry.
    /// </summary>
    private static readonly Dictionary<ShipUpgradeId,
        ConfigEntry<bool>> RefitEnabledEntries = new();

    private static readonly Dictionary<ShipUpgradeId, ConfigEntry<int>>
        RefitPriceEntries = new();

    internal static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Set at the start of BindConfig, so code outside this class can reach the same file the
    /// settings were bound to.
    /// </summary>
    internal static ConfigFile ConfigFile { get; private set; }

    /// <summary>
    /// The order of steps matters: the config is bound before the prefab registries, the patches
    /// and the controller, so every static entry above is already assigned when any of them is set
    /// up.
    /// </summary>
    internal static void Initialize(ConfigFile Config, ManualLogSource Logger, Harmony harmony)
    {
        Log = Logger;
        // The tick order here is 300, while ShipLayoutBootstrap registers its own tick at 350
        // under the same PluginGuid.
        ModuleTickRegistry.RegisterTick(PluginGuid, 300, "ShipSystemsBootstrap", Tick);
        BindConfig(Config);
        // A caller that passes null still gets every patch below, applied through a new instance
        // under PluginGuid.
        _harmony = harmony ?? new Harmony(PluginGuid);
        EnsureFuelRuntimePrefabsRegistered();

        // Only the layout Patches type is applied here; ShipLayoutBootstrap separately applies
        // CommandPatches and the door-capacitor patches.
        _harmony.PatchAll(typeof(TelviVia.ShipSystems.Layout.Patches));
        // These two compatibility hooks receive the shared Harmony instance itself instead of
        // going through a PatchAll call on a type.
        MoonFuelOptionalTerminalCompatibility.Initialize(_harmony);
        MoonsPlusFuelLabelPatch.Apply(_harmony);
        // Each PatchAll(Type) call applies only the patches declared in that one type, so a patch
        // class missing from this list is never applied.
        _harmony.PatchAll(typeof(BatterySabotagePatches));
        _harmony.PatchAll(typeof(BatterySabotageRoutePatches));
        _harmony.PatchAll(typeof(BatteryNoisePatches));
        _harmony.PatchAll(typeof(BatteryDamagePatches));
        _harmony.PatchAll(typeof(FuelChuteGrabPatch));
        _harmony.PatchAll(typeof(FuelScanDisplayPatch));
        _harmony.PatchAll(typeof(BatteryFurnitureBuildModePatch));
        _harmony.PatchAll(typeof(TurretConsoleInputPatches));
        _harmony.PatchAll(typeof(TurretConsoleBuildModePatch));
        _harmony.PatchAll(typeof(TurretConsoleSpawnPatch));
        _harmony.PatchAll(typeof(ShipTurretBlastPatches));
        // The controller is ensured before its IsFuelSystemEnabled method is handed out as a
        // delegate on the next line.
        ShipSystemsController.EnsureInstance();
        // The probe holds a delegate to ShipSystemsController.IsFuelSystemEnabled, so the answer
        // is computed each time the probe is called rather than copied now.
        ShipPresentationScopes.FuelSystemEnabledProbe =
            ShipSystemsController.IsFuelSystemEnabled;
        ShipSystemsModuleProviders.EnsureRegistered();
        Log.LogInfo(
            $"{PluginName} v{PluginVersion} loaded.");
    }

    /// <summary>
    /// Stops the turret HUD fallback first and the controller second, the reverse of Tick; the ?.
    /// makes the controller step a no-op when no instance exists.
    /// </summary>
    internal static void Shutdown()
    {
        TurretFocusStockHudFallback.Shutdown();
        ShipSystemsController.Instance?.Shutdown();
    }

    /// <summary>
    /// Runs as the tick registered at order 300. EnsureInstance comes first on every tick, and the
    /// null-conditional call still covers a tick on which no instance exists afterwards.
    /// </summary>
    internal static void Tick()
    {
        ShipSystemsController.EnsureInstance();
        ShipSystemsController.Instance?.Tick();
        TurretFocusStockHudFallback.Tick();
    }

    /// <summary>
    /// Internal, so other code can repeat the registration. Initialize calls it right after
    /// BindConfig and before any patch class is applied.
    /// </summary>
    internal static void EnsureFuelRuntimePrefabsRegistered()
    {
        SpareBatteryItemRegistry.EnsureRegistered();
        FuelLootRegistry.EnsureRegistered();
        FuelChuteFurnitureRegistry.EnsureRegistered();
        BatteryFurnitureRegistry.EnsureRegistered();
        TurretConsoleFurnitureRegistry.EnsureRegistered();
    }

    /// <summary>
    /// String and bool settings use plain Bind with no range, while every numeric setting goes
    /// through Float or Int so that its bounds are attached to the entry.
    /// </summary>
    private static void BindConfig(ConfigFile config)
    {
        ConfigFile = config;
        Enabled = config.Bind("General", "Enabled", true,
            "Host master switch for fuel and breakable-battery gameplay; clients wait for the host's fuel-state snapshot rather than using their own toggle. Terminal, layout registration and refits still initialize when off.");
        VerboseLogging = config.Bind("General", "Verbose Logging", false,
            "Log extra fuel, battery and ship-system diagnostics on this machine; leave off unless troubleshooting.");
        EnableCustomTerminal = config.Bind("Terminal", "Enable Custom Terminal", true,
            "Locally replace the vanilla terminal screen with the arrow-key ship terminal (moons, store, ship upgrades). When false, use the vanilla terminal or another terminal mod; does not change host gameplay.");
        TerminalMenuTitle = config.Bind("Terminal", "Menu Title", "FORTUNE-93 // MAIN TERMINAL",
            "Title on this machine's custom terminal home menu; only visible when Enable Custom Terminal is on.");
        // Because it goes through Int, BepInEx clamps a stored value outside 8-24; for example, 30
        // reads back as 24.
        TerminalVisibleRows = Int(config, "Terminal", "Visible Rows", 14, 8, 24,
            "Maximum selectable rows on this machine's custom terminal menu before scrolling (8-24).");
        TerminalSpecialMoons = config.Bind("Terminal", "Special Moons", "Gordion, Galetry, Oxyde",
            "Local special-moon group in MOONS. A routable moon is included automatically when it spawns no enemies or scrap (spawnEnemiesAndScrap=false), has no interior that can generate (it lists dungeon flows and every rarity is 0; an empty list is not special), or has a scrap drop-off desk (seen while the ship is landed there, remembered for the session); comma-separated moon names add others in listed order. A leading planet number followed by whitespace is ignored (71 Gordion matches Gordion); planet names, display names and route noun aliases then match case-insensitively, keeping only letters, digits and '/'. Prefix a name with '-' to exclude it; exclusions override automatic and named inclusion. Does not change routes; with Contracted installed, the host's list also decides which moons never get a contract.");
        // Removing the handler before adding it keeps at most one subscription of this static
        // handler on the entry, even if BindConfig runs again.
        TerminalSpecialMoons.SettingChanged -= OnTerminalSpecialMoonsChanged;
        TerminalSpecialMoons.SettingChanged += OnTerminalSpecialMoonsChanged;
        // Binding the entry does not raise SettingChanged for the value already loaded, so the
        // rule is configured once here and the handler covers later edits.
        SpecialMoonRule.Configure(TerminalSpecialMoons.Value);
        ShowFuelInMoonCatalogue = config.Bind("Terminal", "Show Fuel Costs", true,
            "Locally show the fuel icon and quoted route cost in terminal moon lists and planet information when fuel is enabled; the host still decides actual charges.");
        UpgradeClassificationOverrides = config.Bind("Terminal", "Upgrade Classification Overrides", "",
            "Local to this machine: comma-separated Name=Upgrade|Furniture|Hide entries override how the custom terminal sorts store entries. Without an override every buy entry is sorted into one of four kinds: Upgrade (SHIP UPGRADES / SYSTEMS), Furniture (SHIP UPGRADES / FURNITURE), Item (STORE / ITEMS) or Vehicle (STORE / VEHICLES). Upgrade and Furniture move an entry to those sections; Hide removes it from the custom terminal's lists. Names match the store name or buy word, case-insensitive; does not change what the host sells.");
        // Binds the per-refit keys before Starting Upgrades, so those keys come ahead of it in the
        // same Ship Upgrades section.
        BindShipUpgradeKeys(config);
        StartingUpgrades = config.Bind("Ship Upgrades", "Starting Upgrades", "",
            "Host setting. Ship upgrades every save starts with, for free. Comma-separated upgrade names as shown in the terminal or in this section's Enabled keys, for example: Wider Ship, Fuel Efficiency:2. Case, spaces and punctuation do not matter. A name alone gives the highest level; Name:N gives level N, capped at the highest. Paint Jobs alone gives the first color scheme (Company Standard) and Paint Jobs:N gives scheme N, but only while the ship has no paint job; a scheme the crew already owns is never changed. Applied each time the host loads a save, new or existing; when the crew is fired, the ship starts over with just this list. It only adds: an upgrade the save already has at the same or a higher level is left as it is, and nothing is lowered, refunded or charged. Upgrades turned off with their Enabled setting, and upgrades whose required mod is not installed, are skipped. Quota locks do not apply. Unknown names, and levels that are not a whole number of 1 or more, are logged and skipped. Clients follow the host's list; their own value has no effect.");
        // This is a second key named Enabled, but BepInEx keys are scoped per section, so
        // Fuel/Enabled and General/Enabled are separate settings.
        FuelSystemEnabled = config.Bind("Fuel", "Enabled", true,
            "Host fuel-only sub-switch for charges, pickups and chute; battery remains active if General Enabled is on. Clients wait for the host's fuel-state snapshot, never using this local value.");
        // As a float, the capacity accepts fractional values such as 37.5, clamped into 25-300.
        FuelTankSize = Float(config, "Fuel", "Tank Capacity", 100f, 25f, 300f,
            "Host maximum tank capacity in fuel units (25-300); landing deducts the quoted route cost once.");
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
        // The key name comes from ShipFuelConfig.MoonFuelCostByTierConfigName, so this binding and
        // that type share one key string.
        MoonFuelCostByTier = config.Bind("Fuel Pricing", ShipFuelConfig.MoonFuelCostByTierConfigName, "Company=0,D=6,C=10,B=18,A=26,S=34,Unknown=12",
            "Host default moon landing prices in fuel units by risk tier for newly detected moons. Edit Fuel Moon Prices for a particular moon; persisted overrides are kept.");
        // The empty default means no Name=Fee pairs are seeded.
        ConstellationEntryFuelCostByName = config.Bind("Compatibility", "Undetected Constellation Entry Fees", "",
            "Host Name=Fee pairs in fuel units for constellations not yet detected; seeds a detected Fuel Constellations entry and remains a fallback for undetected groups. Detected entries take priority.");
        EnableFuelLootSpawnInjection = config.Bind("Fuel Items", "Spawn Fuel Items", true,
            "Host: add fuel items to each moon's scrap pool. Spawn weights below are relative to all scrap, not percentages or guaranteed counts. Restart after changing item settings.");
        // The three fuel-unit settings are floats and can be fractional; the sale values and spawn
        // weights that follow are ints.
        LightFuelUnits = Float(config, "Fuel Items", "Light Fuel - Fuel Units", 4f, 0f, 300f,
            "Host fuel units added by one Fuel Can (5 L) (0-300); its label does not change with the configured yield.");
        DenseFuelUnits = Float(config, "Fuel Items", "Dense Fuel - Fuel Units", 7f, 0f, 300f,
            "Host fuel units added by one Fuel Can (10 L) (0-300); its label does not change with the configured yield.");
        NaturalFuelUnits = Float(config, "Fuel Items", "Natural Fuel - Fuel Units", 12f, 0f, 300f,
            "Host fuel units added by one Fuel Drum (20 L) (0-300); its label does not change with the configured yield.");
        LightFuelSale = Int(config, "Fuel Items", "Light Fuel - Sell Value", 18, 0, 1000,
            "Host base scrap sale value in credits of Fuel Can (5 L), before the Company's buying rate (0-1000).");
        DenseFuelSale = Int(config, "Fuel Items", "Dense Fuel - Sell Value", 32, 0, 1000,
            "Host base scrap sale value in credits of Fuel Can (10 L), before the Company's buying rate (0-1000).");
        NaturalFuelSale = Int(config, "Fuel Items", "Natural Fuel - Sell Value", 55, 0, 1000,
            "Host base scrap sale value in credits of Fuel Drum (20 L), before the Company's buying rate (0-1000).");
        LightFuelWeight = Int(config, "Fuel Items", "Light Fuel - Spawn Weight", 12, 0, 1000,
            "Host relative scrap spawn weight of Fuel Can (5 L) (0-1000); zero prevents natural spawning.");
        DenseFuelWeight = Int(config, "Fuel Items", "Dense Fuel - Spawn Weight", 7, 0, 1000,
            "Host relative scrap spawn weight of Fuel Can (10 L) (0-1000); zero prevents natural spawning.");
        NaturalFuelWeight = Int(config, "Fuel Items", "Natural Fuel - Spawn Weight", 3, 0, 1000,
            "Host relative scrap spawn weight of Fuel Drum (20 L) (0-1000); zero prevents natural spawning.");
        FuelMonitorEnabled = config.Bind("Fuel Display", "Monitor Enabled", true,
            "Locally show a live ship fuel monitor. Uses GeneralImprovements with Better Monitors enabled or a spare stock screen; does not overwrite GI with Better Monitors off or unknown replacement walls.");
        // This is a plain string with no range attached, so a value outside Screen1-Screen12 is
        // stored as written.
        FuelMonitorGeneralImprovementsSlot = config.Bind("Fuel Display", "Better Monitors Screen", "Screen9",
            "Local GeneralImprovements Better Monitors screen name, Screen1-Screen12 (or number), dedicated to fuel; default Screen9. Set that GI screen to None; stock walls use Vanilla Screen instead.");
        // Only two slots are valid; Int clamps anything else into 1-2, so 3 reads back as 2 and 0
        // as 1.
        VanillaFuelMonitorSlot = Int(config, "Fuel Display", "Vanilla Screen", 1, 1, 2,
            "Local stock wall monitor: 1 is upper-left small screen, 2 the next small screen right. Quota, deadline and camera screens stay untouched. Restart after changing this setting.");
        FuelMonitorSoundVolume = Float(config, "Fuel Display", "Countdown Sound Volume", 0.35f, 0f, 1f,
            "Local fuel-countdown bleep volume at the monitor when landing doors open (0-1); zero mutes it.");
        // The lower bound is 1, so the battery can never be configured to break at zero damage.
        BatteryHitsToBreak = Int(config, "Battery", "Hits to Break", 6, 1, 30,
            "Host battery durability in damage units (1-30); player hits and supported monster attacks share it.");
        BatteryHitIntervalSeconds = Float(config, "Battery", "Monster Hit Interval", 1.6f, 0.8f, 6f,
            "Host seconds between monster damage pulses while in contact (0.8-6); multiple monsters do not multiply this rate.");
        BatteryRestoreHoldSeconds = Float(config, "Battery", "Apparatus Dock Time", 2f, 0.5f, 12f,
            "Local seconds to hold interact to request a host-controlled power restore with an apparatus or spare battery (0.5-12).");
        TechnicianRepairHoldSeconds = Float(config, "Battery", "Technician Repair Time", 6f, 1f, 30f,
            "Local seconds a player holds interact to repair the battery without an item: anyone on the first break each landing, a Field Mechanic III on later breaks (1-30).");
        BatteryMaxPlacementDistance = Float(config, "Battery", "Max Placement Distance", 30f, 2f, 60f,
            "Host maximum distance in metres a moved exterior battery may sit from its default hull mount (2-60). The battery must also stay on the hull and face outside the ship room. This machine's value also colours its own build-mode ghost.");
        BatterySabotageTargetChancePercent = Float(config, "Battery Sabotage", "Sabotage Chance Percent", 25f, 0f, 100f,
            "Host initial percent chance Masked, Bundy, Eyeless Dog or Baboon Hawk targets the battery (0-100). Zero prevents random selection; noise and Bundy's scripted closed-ship siege can still apply.");
        AdditionalBatteryAttackers = config.Bind("Battery Sabotage", "Additional Nearby Attackers", "",
            "Host comma-separated exact enemy or AI class names that may damage the battery within reach (e.g. Nutcracker). Built-in attackers are Masked, Bundy, Eyeless Dog and Baboon Hawk; this list only adds contact damage. Does not add navigation or animations.");
        BatteryDoorClosedTargetChanceMultiplier = Float(config, "Battery Sabotage", "Closed Door Chance Multiplier", 2f, 1f, 6f,
            "Host multiplier on initial sabotage chance when a living player shelters behind the closed ship door (1-6).");
        // Unlike the 0-100 chance settings around it, this one is capped at 10.
        BatteryDoorClosedRetargetChancePercent = Float(config, "Battery Sabotage", "Closed Door Retry Chance Percent", 0.35f, 0f, 10f,
            "Host percent chance every 1.5 seconds to retry a failed sabotage roll while a player shelters behind the closed door (0-10); 0.35 means 0.35 percent.");
        BatterySabotageRadius = Float(config, "Battery Sabotage", "Approach Radius", 4.2f, 1f, 12f,
            "Host radius in metres used to identify a nearby saboteur (1-12); contact and obstruction checks still gate damage.");
        BatterySabotageInterruptRange = Float(config, "Battery Sabotage", "Player Distraction Range", 5f, 1f, 30f,
            "Host distance in metres within which a visible player distracts an approaching saboteur, including one inside the ship while the hangar doors are open (1-30); Bundy is capped at 5 metres.");
        BatterySabotageReleaseDistance = Float(config, "Battery Sabotage", "Resume Sabotage Distance", 15f, 2f, 60f,
            "Host distance in metres at which a distracted saboteur resumes approaching the battery, or sooner when the player becomes untargetable or the hangar doors close between them (2-60).");
        BatteryNoiseHearingRange = Float(config, "Battery Sabotage", "Noise Hearing Range", 30f, 5f, 80f,
            "Host range in metres for ship voice/door noise to draw one Masked, Bundy or Baboon Hawk (5-80); Eyeless Dogs use vanilla hearing.");
        BatteryNoiseTriggerCooldown = Float(config, "Battery Sabotage", "Noise Trigger Cooldown", 20f, 5f, 120f,
            "Host seconds between successful ship-noise battery targets, also the per-player voice-message throttle (5-120).");
        BatteryPlacementDevTool = config.Bind("Debug", "Battery Placement Dev Tool", false,
            "Locally allow ZENRIRIXDebugTools to move the exterior battery and save poses to BepInEx/config/TelviVia/ship-battery-placements.dev.json. Leave off in normal play for the authored mount.");
    }

    /// <summary>
    /// Reconfigures SpecialMoonRule on every change; ?. passes null rather than throwing if the
    /// field is unset.
    /// </summary>
    private static void OnTerminalSpecialMoonsChanged(object sender, EventArgs e)
    {
        SpecialMoonRule.Configure(TerminalSpecialMoons?.Value);
    }

    /// <summary>
    /// Clears both dictionaries before binding, so a repeated call keeps only ids from the current
    /// catalogue. Each definition yields two keys in Ship Upgrades: its ConfigName plus " Enabled"
    /// and its ConfigName plus " Price". For example, a definition whose ConfigName is Wider Ship
    /// yields Wider Ship Enabled and Wider Ship Price. The price goes through Int with a range of
    /// 0-5000.
    /// </summary>
    private static void BindShipUpgradeKeys(ConfigFile config)
    {
        RefitEnabledEntries.Clear();
        RefitPriceEntries.Clear();
        IReadOnlyList<ShipUpgradeDefinition> definitions = ShipUpgradeCatalog.All;
        for (int i = 0; i < definitions.Count; i++)
        {
            ShipUpgradeDefinition definition = definitions[i];
            // A non-empty RequiredModName appends "; requires" and the mod name to both
            // descriptions; null or empty appends nothing.
            string requirement = string.IsNullOrEmpty(definition.RequiredModName)
                ? string.Empty
                : $"; requires {definition.RequiredModName}";
            RefitEnabledEntries[definition.Id] =
                config.Bind("Ship Upgrades", definition.ConfigName + " Enabled",
                    definition.DefaultEnabled,
                    $"Host setting for whether the {definition.ConfigName} refit is offered for purchase{requirement}. The host controls refit ownership.");
            RefitPriceEntries[definition.Id] = Int(config, "Ship Upgrades",
                definition.ConfigName + " Price", definition.DefaultPrice, 0, 5000,
                $"Host credit price of the {definition.ConfigName} refit when offered in the ship-upgrade catalogue (0-5000){requirement}.");
        }
        // The four feature groups bind into the same config file after the per-definition loop has
        // finished.
        BatteryShieldConfig.Bind(config);
        FlashlightShelfConfig.Bind(config);
        BeaconConfig.Bind(config);
        ShipTurretConfig.Bind(config);
    }

    /// <summary>
    /// Wraps Bind with an AcceptableValueRange, so the range is recorded with the description and
    /// BepInEx clamps out-of-range values into it. For example, a Tank Capacity of 500 reads back
    /// as 300.
    /// </summary>
    private static ConfigEntry<float> Float(
        ConfigFile c,
        string section,
        string key,
        float value,
        float min,
        float max,
        string help)
    {
        return c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Integer counterpart of Float with the same clamping; with min 0 and max 5000, a refit price
    /// of -10 reads back as 0.
    /// </summary>
    private static ConfigEntry<int> Int(
        ConfigFile c,
        string section,
        string key,
        int value,
        int min,
        int max,
        string help)
    {
        return c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<int>(min, max)));
    }
}
