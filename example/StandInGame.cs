// The host's part of the start: plays the plug-in loader and a hosted game session on the stand-ins in stubs/.
// Nothing here is the plug-in's logic; it only builds what the game and the loader would hand it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TelviVia.ShipSystems;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;

namespace ShipSystems.Example;

public sealed class StandInGame
{
    public const float FrameSeconds = 1f / 30f;

    public ShipSystemsPlugin Plugin { get; private set; }
    public NetworkManager Network { get; private set; }
    public StartOfRound Round { get; private set; }
    public Terminal Terminal { get; private set; }
    public TimeOfDay Time { get; private set; }
    public RoundManager RoundManager { get; private set; }
    public HUDManager Hud { get; private set; }
    public GameNetworkManager GameNetwork { get; private set; }
    public PlayerControllerB Player { get; private set; }
    public StartMatchLever Lever { get; private set; }
    public Transform Ship { get; private set; }
    public string Root { get; private set; }

    private readonly Dictionary<string, TerminalKeyword> _keywords = new Dictionary<string, TerminalKeyword>();

    /// <summary>
    /// Starts the plug-in as the loader does, then the hosted session. <paramref name="configure"/> runs
    /// after the config folder is set and before the plug-in starts (e.g. to write a .cfg).
    /// </summary>
    public static StandInGame Start(string root, int credits = 1000, Action<string> configure = null)
    {
        var game = new StandInGame { Root = Path.GetFullPath(root) };
        Paths.ConfigPath = Path.Combine(game.Root, "config");
        Paths.PluginPath = Path.Combine(game.Root, "plugins");
        ES3.StandInSaveFolder = Path.Combine(game.Root, "saves");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        configure?.Invoke(Paths.ConfigPath);

        // The loader: a manager object that gets the plug-in components; Unity calls Awake at once. The other
        // plug-ins found in the plug-in folder come first, as ShipSystems names them as its dependencies.
        var manager = new GameObject("BepInEx_Manager");
        LoadPluginFolder(manager);
        game.Plugin = manager.AddComponent<ShipSystemsPlugin>();
        game.StartSession(credits);
        game.Step(5);
        return game;
    }

    private void StartSession(int credits)
    {
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.StartHost();

        // Each object is built inactive and filled in before Unity wakes it, as a scene does.
        var environment = new GameObject("Environment");
        var shipObject = new GameObject("HangarShip");
        shipObject.transform.SetParent(environment.transform, false);
        Ship = shipObject.transform;
        new GameObject("ShipInside").transform.SetParent(Ship, false);
        ShipHull();

        var systems = Inactive("Systems");
        Time = systems.AddComponent<TimeOfDay>();
        RoundManager = systems.AddComponent<RoundManager>();
        Hud = systems.AddComponent<HUDManager>();
        GameNetwork = systems.AddComponent<GameNetworkManager>();
        ShipBuildModeManager builder = systems.AddComponent<ShipBuildModeManager>();
        GameInput(systems.AddComponent<IngamePlayerSettings>());
        GameNetwork.isHostingGame = true;
        GameNetwork.currentSaveFileName = "LCSaveFile1";

        var playerObject = Inactive("Player");
        playerObject.transform.SetParent(Ship, false);
        playerObject.AddComponent<NetworkObject>();
        Player = playerObject.AddComponent<PlayerControllerB>();
        Player.isPlayerControlled = true;
        Player.isInHangarShipRoom = true;
        Player.playerClientId = 0;
        Player.gameplayCamera = new GameObject("PlayerCamera").AddComponent<Camera>();
        Player.quickMenuManager = systems.AddComponent<QuickMenuManager>();
        GameNetwork.localPlayerController = Player;

        var roundObject = Inactive("StartOfRound");
        Round = roundObject.AddComponent<StartOfRound>();
        Round.elevatorTransform = Ship;
        Round.levels = Moons();
        Round.currentLevelID = 0;
        Round.currentLevel = Round.levels[0];
        Round.allPlayerScripts = new[] { Player };
        Round.localPlayerController = Player;
        Round.ClientPlayerList[0] = 0;
        Round.fullyLoadedPlayers.Add(0);
        Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        Round.allItemsList.itemsList.Add(Flashlight());
        Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        Round.shipRoomLights = new GameObject("ShipLights").AddComponent<ShipLights>();
        RoundManager.currentLevel = Round.currentLevel;

        var leverObject = Inactive("StartGameLever");
        leverObject.transform.SetParent(Ship, false);
        Lever = leverObject.AddComponent<StartMatchLever>();
        Lever.playersManager = Round;

        var terminalObject = Inactive("Terminal");
        terminalObject.transform.SetParent(Ship, false);
        terminalObject.AddComponent<NetworkObject>();
        Terminal = terminalObject.AddComponent<Terminal>();
        Terminal.screenText = new GameObject("ScreenText").AddComponent<TMP_InputField>();
        Terminal.screenText.textComponent = Terminal.screenText.gameObject.AddComponent<TextMeshProUGUI>();
        Terminal.screenText.onValueChanged.AddListener(Terminal.TextChanged);
        Terminal.groupCredits = credits;
        Terminal.terminalNodes = Nodes();
        BuildShipParts(leverObject);
        BuildStore();
        BuildWeather();
        WriteSaveFile();

        ShipPhysicsScene(builder);
        BuildModeGhost(builder);
        ShipParts(Ship);

        foreach (GameObject scene in new[] { systems, playerObject, roundObject, leverObject, terminalObject })
            scene.SetActive(true);
        Network.ConnectedClients[0].PlayerObject = playerObject.GetComponent<NetworkObject>();
    }

    // The game's input actions, with their default keys: project-wide, and on the player's PlayerInput that the
    // settings hold. The host presses one through StandInPerform; no device drives them.
    private static void GameInput(IngamePlayerSettings settings)
    {
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        InputActionMap movement = actions.AddActionMap("Movement");
        movement.AddAction("Interact", "<Keyboard>/e");
        movement.AddAction("ActivateItem", "<Mouse>/leftButton");
        movement.AddAction("OpenMenu", "<Keyboard>/escape");
        actions.Enable();
        InputSystem.actions = actions;
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        settings.playerInput.actions = actions;
    }

    private static GameObject Inactive(string name)
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        return gameObject;
    }

    private static SelectableLevel[] Moons()
    {
        string[] names = { "41 Experimentation", "220 Assurance", "56 Vow", "71 Gordion", "85 Rend" };
        string[] risks = { "D", "D", "C", "Safe", "A" };
        var levels = new SelectableLevel[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            levels[i] = ScriptableObject.CreateInstance<SelectableLevel>();
            levels[i].name = names[i].Substring(names[i].IndexOf(' ') + 1) + "Level";
            levels[i].PlanetName = names[i];
            levels[i].riskLevel = risks[i];
            levels[i].levelID = i;
        }
        return levels;
    }

    // The vanilla terminal's words: moons and store pages, the route verb with a confirmation page per
    // moon, confirm and deny.
    private TerminalNodesList Nodes()
    {
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        list.specialNodes.AddRange(SpecialNodes());

        var moons = Node("MoonsCatalogue", "MOONS\n\n* The Company Building\n* Experimentation\n* Assurance\n* Vow\n* Rend\n\n");
        var store = Node("StoreCatalogue", "STORE\n\n[buyableItemsList]\n\n");
        var help = Node("HelpCommands", ">MOONS\n>STORE\n>UPGRADES\n\n");
        Keyword("moons", moons);
        Keyword("store", store);
        Keyword("help", help);
        TerminalKeyword confirm = Keyword("confirm", null);
        TerminalKeyword deny = Keyword("deny", null);
        TerminalKeyword route = Keyword("route", null, verb: true);
        Keyword("buy", null, verb: true);
        TerminalNode cancelled = Node("CancelledRoute", "You have cancelled the order.\n\n");

        int[] prices = { 0, 0, 0, 0, 550 };
        var routeNouns = new List<CompatibleNoun>();
        foreach (SelectableLevel level in Round.levels)
        {
            string word = level.PlanetName.Substring(level.PlanetName.IndexOf(' ') + 1).ToLowerInvariant();
            if (word == "gordion") word = "company";
            TerminalNode routed = Node(word + "Routed",
                "Routing autopilot to " + level.PlanetName + ".\nYour new balance is [playerCredits].\n\n");
            routed.buyRerouteToMoon = level.levelID;
            routed.itemCost = prices[level.levelID];
            TerminalNode ask = Node(word + "Route",
                "The cost to route to " + level.PlanetName + " is [totalCost]. Please CONFIRM or DENY.\n\n");
            ask.buyRerouteToMoon = -2;
            ask.displayPlanetInfo = level.levelID;
            ask.itemCost = prices[level.levelID];
            ask.isConfirmationNode = true;
            ask.overrideOptions = true;
            ask.terminalOptions = new[] { new CompatibleNoun(confirm, routed), new CompatibleNoun(deny, cancelled) };
            TerminalKeyword moon = Keyword(word, null);
            moon.defaultVerb = route;
            routeNouns.Add(new CompatibleNoun(moon, ask));
        }
        route.compatibleNouns = routeNouns.ToArray();
        list.allKeywords = new List<TerminalKeyword>(_keywords.Values).ToArray();
        return list;
    }

    private static TerminalNode Node(string name, string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    private TerminalKeyword Keyword(string word, TerminalNode result, bool verb = false)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = word;
        keyword.word = word;
        keyword.isVerb = verb;
        keyword.specialKeywordResult = result;
        _keywords[word] = keyword;
        return keyword;
    }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
            StandInLoop.Step(FrameSeconds);
    }

    /// <summary>The player walks up to the terminal and starts using it.</summary>
    public void UseTerminal()
    {
        if (!Terminal.terminalInUse)
            Terminal.BeginUsingTerminal();
        Step(2);
    }

    /// <summary>
    /// One line typed as a player would: each character reaches the keyboard's text input and the
    /// terminal's input field, then Enter is pressed and the input field submits. A line of key names in
    /// angle brackets (e.g. "&lt;down&gt; &lt;enter&gt;") presses those keys, one a frame.
    /// </summary>
    public string Type(string line)
    {
        UseTerminal();
        Keyboard keyboard = Keyboard.current;
        if (line.TrimStart().StartsWith("<", StringComparison.Ordinal))
        {
            foreach (string token in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                Press(KeyNamed(keyboard, token.Trim('<', '>')));
            return Screen;
        }

        foreach (char character in line)
        {
            keyboard.StandInType(character.ToString());
            Terminal.screenText.text += character;
        }
        Step();
        keyboard.enterKey.StandInPress();
        Step();
        Terminal.OnSubmit();
        keyboard.enterKey.StandInRelease();
        Step(3);
        return Screen;
    }

    private void Press(ButtonControl key)
    {
        key.StandInPress();
        Step();
        if (ReferenceEquals(key, Keyboard.current.enterKey))
            Terminal.OnSubmit();
        key.StandInRelease();
        Step(2);
    }

    private static ButtonControl KeyNamed(Keyboard keyboard, string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "up": return keyboard.upArrowKey;
            case "down": return keyboard.downArrowKey;
            case "left": return keyboard.leftArrowKey;
            case "right": return keyboard.rightArrowKey;
            case "enter": return keyboard.enterKey;
            case "esc": return keyboard.escapeKey;
            case "tab": return keyboard.tabKey;
            case "backspace": return keyboard.backspaceKey;
            default: throw new ArgumentException("unknown key <" + name + ">");
        }
    }

    /// <summary>What the terminal's screen shows now.</summary>
    public string Screen => Terminal.screenText.text;

    /// <summary>The ship lands on the routed moon: the lever is pulled and the doors open.</summary>
    public void Land()
    {
        Lever.LeverAnimation();
        MoonScene();
        Step(10);
        // A held departure (a ship refit) keeps the pulled lever in orbit until it is done.
        for (int i = 0; i < 600 && Lever.leverHasBeenPulled && Round.inShipPhase; i++)
            Step();
    }

    /// <summary>The ship leaves the moon and is back in orbit.</summary>
    public void Leave()
    {
        Lever.LeverAnimation();
        MoonScene();
        Step(10);
    }

    public bool IsLoaded(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

    // The ship's parts the plug-in finds by name or type, blank: the monitor wall with its screens and the quota
    // monitor (where the plug-in's survey has it), the roof floodlight post, the hanging lamps, the outside ladder,
    // the hangar door; the lever's trigger and the player's cursor tip.
    private void BuildShipParts(GameObject leverObject)
    {
        Transform models = Child(Ship, "ShipModels2b");
        Transform wall = Child(models, "MonitorWall");
        wall.localPosition = new Vector3(9.6725f, 4.4832f, -6.25f);
        wall.localEulerAngles = new Vector3(0f, 9.192f, 0f);
        wall.localScale = Vector3.one * 1.1554868f;
        for (int i = 1; i <= 2; i++)
        {
            var screen = Child(wall, "Screen" + i).gameObject.AddComponent<MeshRenderer>();
            var feed = new Material((Shader)null) { name = "ScreenFeed" + i, mainTexture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32) };
            screen.sharedMaterials = new[] { feed };
        }
        Transform canvas = Child(wall, "Canvas");
        canvas.gameObject.AddComponent<Canvas>();
        Round.profitQuotaMonitorBGImage = Child(canvas, "QuotaMonitorBG").gameObject.AddComponent<UnityEngine.UI.Image>();
        Round.profitQuotaMonitorText = Child(canvas, "QuotaMonitorText").gameObject.AddComponent<TextMeshProUGUI>();

        Transform post = Child(models, "ShipLightsPost");
        for (int i = 1; i <= 2; i++)
        {
            Transform lamp = Child(post, "Floodlight" + i);
            lamp.localPosition = new Vector3(i == 1 ? 1f : -1f, 0f, 0f);
            Light light = Child(lamp, "Light").gameObject.AddComponent<Light>();
            light.intensity = 10f;
            light.range = 10f;
        }
        Child(post, "Cube.006");

        Transform lamps = Child(Ship, "ShipElectricLights");
        for (int i = 1; i <= 3; i++)
            Child(lamps, "HangingLamp (" + i + ")").gameObject.AddComponent<Light>();

        Transform ladder = Child(Ship, "LadderShort (1)");
        ladder.localPosition = new Vector3(-9.7073f, 0f, 0f);
        Child(ladder, "LadderTrigger").gameObject.AddComponent<InteractTrigger>().isLadder = true;

        Child(Ship, "HangarShipDoor").gameObject.AddComponent<HangarShipDoor>();

        Lever.triggerScript = leverObject.AddComponent<InteractTrigger>();
        Lever.triggerScript.hoverTip = "Pull lever";
        Player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
        Player.cursorIcon = new GameObject("CursorIcon").AddComponent<UnityEngine.UI.Image>();
    }

    // A few of the game's store items, each with its buy word, a confirmation page and the order page.
    private void BuildStore()
    {
        string[] names = { "Walkie-talkie", "Pro-flashlight", "Shovel", "Boombox" };
        int[] prices = { 12, 25, 30, 60 };
        TerminalKeyword buy = _keywords["buy"];
        TerminalNode cancelled = Node("CancelledOrder", "You have cancelled the order.\n\n");
        var items = new Item[names.Length];
        var nouns = new List<CompatibleNoun>(buy.compatibleNouns);
        for (int i = 0; i < names.Length; i++)
        {
            items[i] = ScriptableObject.CreateInstance<Item>();
            items[i].name = names[i];
            items[i].itemName = names[i];
            items[i].creditsWorth = prices[i];
            Round.allItemsList.itemsList.Add(items[i]);

            string word = names[i].ToLowerInvariant();
            TerminalNode ordered = Node("buy" + names[i] + "2",
                "Ordered " + names[i] + ". Your new balance is [playerCredits].\n\n");
            ordered.buyItemIndex = i;
            ordered.itemCost = prices[i];
            TerminalNode ask = Node("buy" + names[i],
                "You have requested to order " + names[i] + ". Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n");
            ask.buyItemIndex = i;
            ask.itemCost = prices[i];
            ask.isConfirmationNode = true;
            ask.overrideOptions = true;
            ask.terminalOptions = new[] { new CompatibleNoun(_keywords["confirm"], ordered), new CompatibleNoun(_keywords["deny"], cancelled) };
            TerminalKeyword noun = Keyword(word, null);
            noun.defaultVerb = buy;
            nouns.Add(new CompatibleNoun(noun, ask));
        }
        buy.compatibleNouns = nouns.ToArray();
        Terminal.buyableItemsList = items;
        Terminal.itemSalesPercentages = new[] { 100, 100, 100, 100 };
        Terminal.terminalNodes.allKeywords = new List<TerminalKeyword>(_keywords.Values).ToArray();
    }

    // The weather: one effect per kind of weather (the storm's holds its static electricity), and weather on
    // two moons.
    private void BuildWeather()
    {
        var weather = new GameObject("TimeAndWeather").transform;
        Time.effects = new WeatherEffect[(int)LevelWeatherType.Eclipsed + 1];
        for (int i = 0; i < Time.effects.Length; i++)
        {
            Transform effect = Child(weather, (LevelWeatherType)i + "Weather");
            effect.gameObject.SetActive(false);
            Time.effects[i] = new WeatherEffect { effectObject = effect.gameObject };
        }
        Time.effects[(int)LevelWeatherType.Stormy].effectObject.AddComponent<StormyWeather>().staticElectricityParticle =
            Child(weather.Find("StormyWeather"), "StaticElectricity").gameObject.AddComponent<ParticleSystem>();
        Round.levels[2].currentWeather = LevelWeatherType.Rainy;
        Round.levels[4].currentWeather = LevelWeatherType.Stormy;
    }

    // The save file the session plays, as the game writes it: it carries the game's version.
    private void WriteSaveFile()
    {
        ES3.Save("FileGameVers", 1, GameNetwork.currentSaveFileName);
    }

    // The terminal's own pages, in the places it looks for them: welcome, start page, the refusal of a
    // purchase the credits do not cover, and the answer to a sentence it cannot parse.
    private static TerminalNode[] SpecialNodes() => new[]
    {
        Node("Welcome", "Welcome to the FORTUNE-9 OS\n\n"),
        Node("StartPage", "Type \"Help\" for a list of commands.\n\n"),
        Node("NotEnoughCredits", "You do not have enough credits.\n\n"),
        Node("ParserError", "No command matches that word.\n\n"),
    };

    /// <summary>
    /// The loader's part for the plug-in folder: each assembly in it is loaded and each plug-in class in it gets
    /// its component. The folder is empty unless the companion mods' stand-ins were put there (README).
    /// </summary>
    private static void LoadPluginFolder(GameObject manager)
    {
        string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll");
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files)
            foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(type);
    }

    // The store's basic flashlight as the game's item list holds it: its spawn prefab (kept inactive, out
    // of the scene) carries the FlashlightItem and its NetworkObject.
    private static Item Flashlight()
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "FlashlightItem";
        item.itemName = "Flashlight";
        item.creditsWorth = 15;
        item.requiresBattery = true;
        item.spawnPrefab = Inactive("FlashlightItem");
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.AddComponent<FlashlightItem>().itemProperties = item;
        return item;
    }

    // The ship's outer hull, drawn with the game's HDRP/Lit hull material and its colour and mask maps.
    private void ShipHull()
    {
        var hull = new GameObject("ShipHull");
        hull.transform.SetParent(Ship, false);
        hull.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "ShipHull" };
        var material = new Material(Shader.Find("HDRP/Lit")) { name = "HangarShipHull" };
        material.SetTexture("_BaseColorMap", new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "HangarShipHullColor" });
        material.SetTexture("_MaskMap", new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "HangarShipHullMask" });
        hull.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    // ---- The physical scene: the ship's bounds and hull, the moon's ground, entrance and AI nodes ----------------

    /// <summary>The moon the ship stands on (its ground, main entrance and AI nodes), while landed.</summary>
    public GameObject Moon { get; private set; }

    // The game's layers (project settings) and the masks it builds from them.
    private const int DefaultLayer = 0, RoomLayer = 8, CollidersLayer = 11, TriggersLayer = 13, EnemiesLayer = 19,
        RailingLayer = 28, PlacementBlockerLayer = 27;

    // Ship-local, from the plug-in's own poses: the room lies on the ship's -z side between the starboard wall (the
    // console and shelf stand against it near z -10) and the port wall, its floor at 0; the guns hang outside those
    // two walls. The battery hangs lower down, at hand height above the ground outside (6.59 below the room's floor),
    // on the -z face of the hull at z -0.07, which stands beyond the port wall and below the room's floor.
    private const float GroundY = -6.59394f;

    private void ShipPhysicsScene(ShipBuildModeManager builder)
    {
        string[] layers = { "Player", "Props", "Room", "InteractableObject", "Colliders", "Triggers", "Enemies", "ScanNode",
            "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing" };
        int[] layerNumbers = { 3, 6, RoomLayer, 9, CollidersLayer, TriggersLayer, EnemiesLayer, 22, 25, 26, PlacementBlockerLayer, RailingLayer };
        for (int i = 0; i < layers.Length; i++)
            StandInLoop.SetLayerName(layerNumbers[i], layers[i]);
        Round.collidersAndRoomMaskAndDefault = 1 << DefaultLayer | 1 << RoomLayer | 1 << CollidersLayer;
        Round.walkableSurfacesMask = Round.collidersAndRoomMaskAndDefault | 1 << RailingLayer;
        builder.placementMask = Round.collidersAndRoomMaskAndDefault;
        builder.placementMaskAndBlockers = builder.placementMask | 1 << PlacementBlockerLayer;

        // The ship's bounds take in the room, its walls and the hull down to the ground.
        Round.shipBounds = Box("ShipBoundsTrigger", Ship, new Vector3(1.5f, -1f, -5.2f), new Vector3(23.8f, 12f, 14.5f), TriggersLayer, true);
        // The room's bounds reach down the hull to below the battery's mount, as the plug-in's pose rules expect, and
        // end 2 m short of the hull, so that the plain battery the plug-in builds without its art (1.8 m deep) faces out
        // of them.
        Round.shipInnerRoomBounds = Box("ShipInnerRoomBoundsTrigger", Ship, new Vector3(1.4f, 0f, -6.2f), new Vector3(17.6f, 10f, 8f),
            TriggersLayer, true);
        Box("ShipFloor", Ship, new Vector3(1.4f, -0.5f, -6.2f), new Vector3(17.6f, 1f, 8f), RoomLayer, false);
        Box("PortWall", Ship, new Vector3(1.4f, 2.5f, -2.1f), new Vector3(17.6f, 5f, 0.2f), RoomLayer, false);
        Box("StarboardWall", Ship, new Vector3(1.4f, 2.5f, -10.3f), new Vector3(17.6f, 5f, 0.2f), RoomLayer, false);
        // The hull the battery hangs on is the ship's ShipInside mesh collider, its face where the plug-in's fallback
        // mount has it; it ends at the room's floor, under the port gun's field of fire.
        GameObject inside = Ship.Find("ShipInside").gameObject;
        inside.layer = RoomLayer;
        inside.AddComponent<MeshCollider>().sharedMesh = new Mesh
        {
            name = "ShipInside",
            vertices = new[] { new Vector3(-7.5f, GroundY, -0.0694f), new Vector3(7.5f, 0f, 0.2f) },
        };
        Player.transform.localPosition = new Vector3(0f, 0f, -5f);
    }

    // The build mode's part of the scene: the layer it picks placeables on, and the ghost that shows the picked
    // object's mesh where it would go, tinted green where it may be placed and red where not. Hidden until used.
    private static void BuildModeGhost(ShipBuildModeManager builder)
    {
        const int PlaceableShipObjectsLayer = 26;
        builder.placeableShipObjectsMask = 1 << PlaceableShipObjectsLayer;
        var ghost = new GameObject("PlacementGhost");
        ghost.AddComponent<MeshFilter>();
        builder.ghostObject = ghost.transform;
        builder.ghostObjectRenderer = ghost.AddComponent<MeshRenderer>();
        builder.ghostObjectGreen = new Material((Shader)null) { name = "GhostGreen", color = new Color(0f, 1f, 0f, 0.4f) };
        builder.ghostObjectRed = new Material((Shader)null) { name = "GhostRed", color = new Color(1f, 0f, 0f, 0.4f) };
        builder.ghostObjectRenderer.sharedMaterial = builder.ghostObjectGreen;
        ghost.SetActive(false);
    }

    // Landed, the level's scene is there: ground around the ship, the main entrance (outside door and its inside
    // twin in the facility under the moon), the facility's floor and the AI nodes inside and out.
    private void MoonScene()
    {
        if (Round.inShipPhase)
        {
            if (Moon != null)
                Object.Destroy(Moon);
            Moon = null;
            // The level's enemies go with it.
            foreach (EnemyAI enemy in RoundManager.SpawnedEnemies)
                if (enemy != null)
                    Object.Destroy(enemy.gameObject);
            RoundManager.SpawnedEnemies.Clear();
            RoundManager.insideAINodes = new GameObject[0];
            RoundManager.outsideAINodes = new GameObject[0];
            return;
        }

        if (Moon != null)
            return;
        // The level's objects are placed in world space under a root at the origin.
        Moon = new GameObject("Level");
        Vector3 ground = Ship.TransformPoint(new Vector3(0f, GroundY, 0f));
        Box("Ground", Moon.transform, ground + Vector3.down * 0.5f, new Vector3(300f, 1f, 300f), RoomLayer, false);
        Vector3 facility = ground + Vector3.down * 100f;
        Box("FacilityFloor", Moon.transform, facility + Vector3.down * 0.5f, new Vector3(80f, 1f, 80f), RoomLayer, false);
        Entrance(ground + new Vector3(0f, 0f, -60f), true);
        Entrance(facility, false);

        var outside = new List<GameObject>();
        var inside = new List<GameObject>();
        for (int i = 0; i < 4; i++)
        {
            Quaternion around = Quaternion.Euler(0f, i * 90f, 0f);
            outside.Add(Node("OutsideAINode", ground + around * new Vector3(0f, 0f, -40f)));
            inside.Add(Node("AINode", facility + around * new Vector3(0f, 0f, 30f)));
        }
        RoundManager.outsideAINodes = outside.ToArray();
        RoundManager.insideAINodes = inside.ToArray();
    }

    private void Entrance(Vector3 position, bool outside)
    {
        var door = new GameObject(outside ? "EntranceTeleportA" : "EntranceTeleportB");
        door.transform.SetParent(Moon.transform, false);
        door.transform.position = position;
        EntranceTeleport entrance = door.AddComponent<EntranceTeleport>();
        entrance.entranceId = 0;
        entrance.isEntranceToBuilding = outside;
        entrance.entrancePoint = new GameObject("entrancePoint").transform;
        entrance.entrancePoint.SetParent(door.transform, false);
        entrance.entrancePoint.localPosition = new Vector3(0f, 0f, outside ? -1.5f : 1.5f);
    }

    private GameObject Node(string name, Vector3 position)
    {
        var node = new GameObject(name) { tag = "AINode" };
        node.transform.SetParent(Moon.transform, false);
        node.transform.position = position;
        return node;
    }

    private static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, int layer, bool trigger)
    {
        var box = new GameObject(name) { layer = layer };
        box.transform.SetParent(parent, false);
        // A unit box scaled to size, as the game's bounds triggers are (the layout refits set their scale).
        box.transform.localPosition = center;
        box.transform.localScale = size;
        BoxCollider collider = box.AddComponent<BoxCollider>();
        collider.isTrigger = trigger;
        return collider;
    }

    /// <summary>
    /// An enemy as the game spawns one from its prefab on the moon: its AI with an agent, and a collider on the
    /// Enemies layer that hands hits to the AI. It is outside, owned by the host and listed by the round manager.
    /// </summary>
    public T SpawnEnemy<T>(string enemyName, Vector3 position) where T : EnemyAI
    {
        GameObject body = Inactive(enemyName);
        body.transform.position = position;
        body.AddComponent<NetworkObject>();
        T enemy = body.AddComponent<T>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.enemyName = enemyName;
        enemy.agent = body.AddComponent<UnityEngine.AI.NavMeshAgent>();
        var hitbox = new GameObject("Collision") { layer = EnemiesLayer };
        hitbox.transform.SetParent(body.transform, false);
        CapsuleCollider capsule = hitbox.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up;
        capsule.isTrigger = true;
        hitbox.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        enemy.isOutside = true;
        body.SetActive(true);
        body.GetComponent<NetworkObject>().Spawn();
        RoundManager.SpawnedEnemies.Add(enemy);
        return enemy;
    }

    /// <summary>
    /// The parts of the game's ship that the layout refits (Wider Ship, 2-Story Ship) move, resize, clone or hide,
    /// by their paths under the ship, blank: the component the refit reads or sets, at the ship's origin.
    /// </summary>
    private static void ShipParts(Transform ship)
    {
        GameObject inside = ship.Find("ShipInside").gameObject;
        inside.AddComponent<MeshRenderer>();
        foreach (string path in new[]
        {
            "Plane.001", "ShipRails", "ShipRailPosts", "CatwalkRailLining", "CatwalkRailLiningB", "CatwalkUnderneathSupports",
            "Railing", "WallInsulator", "WallInsulator2", "VentEntrance", "Cube.005", "Cube.006", "Cube.007", "Cube.008",
            "Pipework2.002", "MeterBoxDevice.001", "SideMachineryLeft", "SideMachineryRight", "OutsideShipRoom",
            "GiantCylinderMagnet", "MagnetLever", "Nerf", "StickyNoteItem", "ClipboardManual", "LightSwitchContainer",
            "ThrusterBackLeft", "ThrusterBackRight", "ThrusterFrontLeft", "ThrusterFrontRight",
            "LadderShort/LadderTrigger", "LadderShort (1)/LadderTrigger",
            "ScavengerModelSuitParts/OxyCharger", "ScavengerModelSuitParts/Circle.002",
            "AnimatedShipDoor/HangarDoorButtonPanel",
            "ShipModels2b/ChargeStation", "ShipModels2b/AirFilterThing",
            "ShipModels2b/Light", "ShipModels2b/Light (1)", "ShipModels2b/Light (2)", "ShipModels2b/Light (3)",
            "ShipModels2b/Cube.005 (1)", "ShipModels2b/Cube.005 (2)", "ShipModels2b/MonitorWall/SingleScreen",
            "ReverbTriggers/ShipDoorClosed", "ReverbTriggers/ShipDoorOpened", "ReverbTriggers/OutsideShip",
            "ReverbTriggers/OutsideShip (1)", "ReverbTriggers/OutsideShip (2)", "ReverbTriggers/OutsideShip (3)",
            "ReverbTriggers/OutsideShip (4)",
        })
            Child(ship, path);
        for (int i = 1; i <= 7; i++)
            Child(ship, "ReverbTriggers/LeavingShipTriggers/HorizontalTriggers/LeavingShip (" + i + ")");
        Child(ship, "CatwalkShip").gameObject.AddComponent<MeshRenderer>();
        Child(ship, "Square").gameObject.AddComponent<SpriteRenderer>();
        // The room's bounds trigger is already there (ShipPhysicsScene); its strict twin is not.
        Child(ship, "ShipStrictInnerRoomBoundsTrigger").gameObject.AddComponent<BoxCollider>().isTrigger = true;
        foreach (string light in new[] { "Area Light (3)", "Area Light (4)", "Area Light (5)", "Area Light (7)", "Area Light (8)" })
            Child(ship, "ShipElectricLights/" + light).gameObject.AddComponent<Light>();
        foreach (string lamp in new[] { "HangingLamp (2)", "HangingLamp (3)", "HangingLamp (4)" })
            Child(ship, "ShipElectricLights/" + lamp).gameObject.AddComponent<MeshRenderer>();
    }

    // The object at a path under the parent, made with the missing objects on its way.
    private static Transform Child(Transform parent, string path)
    {
        Transform node = parent;
        foreach (string name in path.Split('/'))
        {
            Transform child = node.Find(name);
            if (child == null)
            {
                child = new GameObject(name).transform;
                child.SetParent(node, false);
            }
            node = child;
        }
        return node;
    }
}

