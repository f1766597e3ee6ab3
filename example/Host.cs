// The host's part: the game with BepInEx. It builds a small game in code on the stand-ins, loads the plug-in
// as BepInEx does, then reads a player's commands from stdin, runs two frames after each and prints the screen.
using Drawing;
using LevelViewer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Set by BuildGame. The scene command calls LoadScene on it, and Screen prints its loading
    /// field, or "unchanged" while it is null.
    /// </summary>
    public static UT_GameStateController gameState;
    /// <summary>
    /// The DebugCameraController on CinemaCamera, built disabled. While gMan.freecam is set, Screen
    /// reports its position instead of the player camera's.
    /// </summary>
    private static DebugCameraController freecam;

    /// <summary>
    /// Prints the first screen, then for each stdin line echoes it after "&gt; " and prints either
    /// Command's complaint or the new screen. The loop ends when ReadLine gives null at the end of
    /// input.
    /// </summary>
    public static void Main()
    {
        Start();
        Console.WriteLine(Screen());
        for (string line; (line = Console.ReadLine()) != null;)
            Console.WriteLine($"> {line}\n{Command(line.Trim()) ?? Screen()}");
    }

    /// <summary>
    /// Engine.Clear kills every object from an earlier run, so Start can run again. The plug-in
    /// comes after BuildGame, so gMan is already set when its first Update builds the viewer; the
    /// eight frames let the viewer wake, start and run what it starts before the first screen.
    /// </summary>
    public static void Start()
    {
        Engine.Clear();
        BuildGame();
        new GameObject("BepInEx").AddComponent<Plugin>();
        Frames(8);
    }

    /// <summary>Runs one command and two frames; returns a complaint for a command or label it doesn't know.</summary>
    public static string Command(string line)
    {
        // Only the first space splits, so the argument keeps its own spaces: "click Load level"
        // gives the command click and the label "Load level".
        string[] words = line.Split(' ', 2);
        string argument = words.Length > 1 ? words[1] : "";
        UI_LevelViewer viewer = UI_LevelViewer.instance;
        // A snapshot of the active objects under the viewer, taken before the command runs; a
        // button or toggle inside an inactive panel can't be reached.
        GameObject[] window = Shown(viewer.transform).ToArray();
        switch (words[0])
        {
            // Takes the first shown Button whose first TMP_Text, on itself or a child, is exactly
            // the argument. The b check skips objects that have no Button, where GetComponent
            // gives null.
            case "click" when window.Select(g => g.GetComponent<Button>()).FirstOrDefault(b => b && b.GetComponentInChildren<TMP_Text>().text == argument) is Button button:
                button.onClick.Invoke();
                break;
            // Matches the object's name, not a label, and flips it. The Toggle setter fires
            // onValueChanged, which reaches the viewer only for toggles that Plugin wired.
            case "toggle" when window.FirstOrDefault(g => g.name == argument)?.GetComponent<Toggle>() is Toggle toggle:
                toggle.isOn = !toggle.isOn;
                break;
            // FindIndex gives -1 for an unknown option text, which the pattern rejects. Choosing
            // the region already shown fires nothing, since the dropdown invokes only on a change.
            case "region" when viewer.regionDropdown.options.FindIndex(o => o.text == argument) is int index and >= 0:
                viewer.regionDropdown.value = index;
                break;
            // Needs exactly two numbers, e.g. "mouse 960 540", parsed with the current culture.
            // The position stays until the next mouse command, unlike keys, which last one frame.
            case "mouse" when argument.Split(' ') is [var x, var y] && float.TryParse(x, out float mouseX) && float.TryParse(y, out float mouseY):
                Input.mousePosition = new Vector3(mouseX, mouseY, 0);
                break;
            case "scene":
                gameState.LoadScene(argument);
                break;
            // A command whose guard fails lands here too. The whole line is parsed as a key name,
            // ignoring case, so "w" presses W, while "click Nothing" gets the complaint.
            default:
                if (!Enum.TryParse(line, true, out KeyCode key)) return $"Unknown command or label: {line}";
                Input.Press(key);
                break;
        }
        // A pressed key is seen during the first frame and cleared at its end. The second frame
        // lets objects created in the first run Start before Screen reads the result.
        Frames(2);
        return null;
    }

    /// <summary>
    /// Lines come in depth-first order: texts (with &lt;br&gt; turned into an indented new line),
    /// toggles as [x] or [ ] with their object names, and the chosen region. Drawn markers follow,
    /// then the camera, cursor and player state.
    /// </summary>
    public static string Screen()
    {
        UI_LevelViewer viewer = UI_LevelViewer.instance;
        var screen = new List<string>();
        foreach (GameObject shown in Shown(viewer.transform))
        {
            if (shown.TryGetComponent(out TMP_Text text)) screen.Add(text.text.Replace("<br>", "\n    "));
            if (shown.TryGetComponent(out Toggle toggle)) screen.Add($"[{(toggle.isOn ? "x" : " ")}] {shown.name}");
            if (shown.TryGetComponent(out TMP_Dropdown dropdown)) screen.Add($"Region: {dropdown.options[dropdown.value].text}");
        }
        // Drawn commands at the same world position merge into one line, keyed by that point
        // projected through the first camera target, with texts quoted and flattened to one line.
        // While onScreen is null, nothing is added.
        CommandBuilder drawn = DrawingManager.onScreen;
        foreach (var marker in drawn?.commands.GroupBy(c => c.position) ?? [])
            screen.Add($"{drawn.cameraTargets[0].WorldToScreenPoint(marker.Key)}: {string.Join(", ", marker.Select(c => c.text == null ? c.shape : $"\"{c.text.Replace('\n', ' ')}\""))}");
        // gMan.freecam is the flag that DebugCameraController.ToggleActive sets; freecam is this
        // class's own field.
        Transform camera = CL_GameManager.gMan.freecam ? freecam.transform : ENT_Player.playerObject.camTransform;
        screen.Add($"Free camera: {CL_GameManager.gMan.freecam}, cursor: {Cursor.lockState}, time scale: {CL_GameManager.GetBaseTimescale()}, scene: {gameState.loading ?? "unchanged"}");
        screen.Add($"Player: {ENT_Player.playerObject.transform.position}, camera: {camera.position}");
        return string.Join("\n", screen);
    }

    /// <summary>
    /// Depth-first, each parent before its children. An object whose activeSelf is false is skipped
    /// with everything under it, so the result is what is active below, and including, transform.
    /// </summary>
    public static IEnumerable<GameObject> Shown(Transform transform) =>
        transform.gameObject.activeSelf ? transform.Cast<Transform>().SelectMany(Shown).Prepend(transform.gameObject) : [];

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    /// <summary>
    /// Builds managers whose Awake sets the static instances and a player with cameras. Under an
    /// inactive Prefabs holder it builds two furnished levels, two bare ones and the spawn prefabs,
    /// then an asset database naming them, and a World with one live copy of the vents level.
    /// </summary>
    private static void BuildGame()
    {
        GameObject manager = New("GameManager", null);
        manager.AddComponent<CL_GameManager>();
        GameObject cinema = New("CinemaCamera", manager.transform);
        freecam = cinema.AddComponent<DebugCameraController>();
        freecam.cam = cinema.AddComponent<Camera>();
        // Disabled, its Update doesn't run, so W doesn't move it until ToggleActive turns it on.
        freecam.enabled = false;
        GameObject player = New("Player", null, 0, 1, -10);
        New("FXCam", player.transform);
        GameObject eyes = New("Main Camera", player.transform, 0, 1, -10);
        eyes.AddComponent<AudioListener>();
        ENT_Player playerObject = player.AddComponent<ENT_Player>();
        playerObject.cam = eyes.AddComponent<Camera>();
        playerObject.hands = [new() { handSprite = New("Hand", player.transform).AddComponent<Behaviour>() }];
        New("UI", null).AddComponent<CL_UIManager>();
        New("DeathFloor", null).AddComponent<DEN_DeathFloor>();
        gameState = New("GameState", null).AddComponent<UT_GameStateController>();

        // Prefabs stand active under an inactive holder, so they don't run themselves and their copies are active.
        Transform prefabs = New("Prefabs", null).transform;
        prefabs.gameObject.SetActive(false);
        GameObject roach = Denizen(prefabs, "Denizen_Roach", "roach"), bloodbug = Denizen(prefabs, "Denizen_Bloodbug", "bloodbug");
        GameObject food = Item(prefabs, "Food Bar"), rope = Item(prefabs, "Rope");
        // Chances are weights within a table, since SpawnTable.Pick rolls against their sum. For
        // items, a roll of 0.8 passes Food Bar (0.8 - 0.75 = 0.05) and stops at Rope, so Food Bar
        // comes about three times in four.
        SpawnTable items = Table((food, 0.75f), (rope, 0.25f)), mixed = Table((bloodbug, 0.5f), (food, 0.5f)), roaches = Table((roach, 1));

        // Of these settings, SpawnSettings.Roll uses only spawnChance; the rest are only stored.
        M_Level storage = Level(prefabs, "m1_silos_storage_01", new()
        {
            spawnChance = 0.5f, useFlags = true, flagWhitelist = ["hardcore"], flagBlacklist = ["easy"],
            useProgressionUnlock = true, unlockName = "Silos key", useStats = true, sessionStat = "deaths", sessionStatMax = 3,
            useHardMode = true, checkStatList = true,
            statCheckers = [new() { statName = "ascents", evaluation = SpawnTable.SpawnSettings.StatCheck.Evaluation.GreaterThan, evaluationInteger = 2 }]
        });
        (storage.massSpeedMult, storage.safeArea, storage.showInLevelList, storage.allowEvents, storage.tags) = (1.5f, true, false, false, ["storage", "dark"]);
        storage.spawnPosition = New("Spawn", storage.transform, 0, 1, -10).transform;
        Transform level = storage.transform;
        // UT_SpawnChance destroys its object at Start unless a roll falls under spawnChance, so
        // Lost Key, at 0, is gone from every copy. Start runs only in copies, as the Prefabs
        // holder is inactive.
        Item(level, "Food Bar", -6, 3).AddComponent<UT_SpawnChance>().spawnSettings.spawnChance = 0.4f;
        Denizen(level, "Denizen_Roach", "roach", -4, 3).AddComponent<UT_SpawnChance>().spawnSettings.spawnChance = 0.3f;
        Item(level, "Lost Key", -2, 3).AddComponent<UT_SpawnChance>().spawnSettings.spawnChance = 0;
        GameObject crate = New("Crate", level, 0, 3);
        crate.AddComponent<CL_Prop>().entityPrefabID = "Prop_Crate";
        crate.AddComponent<UT_SpawnChance>().spawnSettings.spawnChance = 0.5f;
        UT_SpawnEntityByID bloodbugSpawner = New("Bloodbug Spawner", level, 2, 3).AddComponent<UT_SpawnEntityByID>();
        (bloodbugSpawner.idToSpawn, bloodbugSpawner.spawnSettings.spawnChance, bloodbugSpawner.spawnOnStart) = ("bloodbug", 0.05f, true);
        // spawnOnStart stays false, so this spawner spawns only when Spawn is called on it.
        New("Rope Spawner", level, 4, 3).AddComponent<UT_SpawnEntityByID>().idToSpawn = "rope";
        TableSpawner(level, "Shelf", 6, 3, items);
        TableSpawner(level, "Nest", 2, -1, mixed);
        TableSpawner(level, "Roach Nest", 8, 3, roaches);
        // Its Start spawns nothing, as spawnOnStart stays false, and its Start never reads
        // spawnSettings.
        UT_TriggerSpawner crateTrigger = New("Crate Trigger", level, -6, -1).AddComponent<UT_TriggerSpawner>();
        (crateTrigger.spawnTable, crateTrigger.maxSpawnAmount, crateTrigger.spawnSettings.spawnChance) = (items, 1, 0.8f);
        // With no spawnTable set, Start picks evenly between food and rope, once or twice.
        UT_TriggerSpawner locker = New("Locker Trigger", level, -4, -1).AddComponent<UT_TriggerSpawner>();
        (locker.spawnObjects, locker.minSpawnAmount, locker.maxSpawnAmount, locker.spawnOnStart) = ([food, rope], 1, 2, true);
        Item(level, "Rope", -2, -1);
        Denizen(level, "Denizen_Bloodbug", "bloodbug", 0, -1);

        M_Level vents = Level(prefabs, "m1_silos_vents_01", new() { spawnChance = 0.25f });
        vents.spawnPosition = New("Spawn", vents.transform, 0, 3, -20).transform;
        M_Level lobby = Level(prefabs, "m2_lobby_01", new()), hab = Level(prefabs, "hab_01", new());

        // Habitation has one group, Lobby, holding both lobby and hab. The entities keys are the
        // IDs that UT_SpawnEntityByID looks up.
        CL_AssetManager.database = new()
        {
            levelAssets = new[] { storage, vents, lobby, hab }.Select(l => new CL_AssetManager.LevelAsset { level = l }).ToList(),
            regionAssets = [Region("Region_Silos_Campaign", ("Storage", [storage]), ("Vents", [vents])), Region("Region_Habitation", ("Lobby", [lobby, hab]))],
            entities = { ["roach"] = roach, ["bloodbug"] = bloodbug, ["food"] = food, ["rope"] = rope }
        };
        GameObject world = New("World", null);
        world.AddComponent<WorldLoader>();
        world.AddComponent<HandholdManager>();
        // Only vents gets a live copy, and UnloadAllLevels destroys every child of World. The copy
        // is active, so its components start on the next frame.
        UnityEngine.Object.Instantiate(vents.gameObject, world.transform);
    }

    /// <summary>
    /// The parent is set first; positions are world values, so the given coordinates stand whatever
    /// the parent's position.
    /// </summary>
    private static GameObject New(string name, Transform parent, float x = 0, float y = 0, float z = 0)
    {
        GameObject created = new(name);
        created.transform.SetParent(parent);
        created.transform.position = new Vector3(x, y, z);
        return created;
    }

    private static GameObject Denizen(Transform parent, string id, string type, float x = 0, float y = 0)
    {
        GameObject created = New(id, parent, x, y);
        Denizen denizen = created.AddComponent<Denizen>();
        (denizen.entityPrefabID, denizen.objectType) = (id, type);
        return created;
    }

    private static GameObject Item(Transform parent, string itemName, float x = 0, float y = 0)
    {
        GameObject created = New(itemName, parent, x, y);
        created.AddComponent<Item_Object>().itemData.itemName = itemName;
        return created;
    }

    /// <summary>
    /// Each row becomes its own asset with a single prefab, so a row's chance is its weight in
    /// Pick.
    /// </summary>
    private static SpawnTable Table(params (GameObject prefab, float chance)[] rows) => new()
    {
        spawnList = rows.Select(r => new SpawnTable.SpawnTableAsset { prefabs = [r.prefab], spawnSettings = { spawnChance = r.chance } }).ToList()
    };

    private static void TableSpawner(Transform level, string name, float x, float y, SpawnTable table)
    {
        UT_SPT_Spawner spawner = New(name, level, x, y).AddComponent<UT_SPT_Spawner>();
        (spawner.spawnTable, spawner.minSpawnAmount, spawner.maxSpawnAmount, spawner.spawnOnStart) = (table, 1, 2, true);
    }

    /// <summary>
    /// The object's name doubles as levelName, which is the name GetLevelAsset matches.
    /// </summary>
    private static M_Level Level(Transform prefabs, string levelName, SpawnTable.SpawnSettings settings)
    {
        M_Level level = New(levelName, prefabs).AddComponent<M_Level>();
        (level.levelName, level.spawnSettings) = (levelName, settings);
        return level;
    }

    /// <summary>
    /// Each group becomes one subregion holding one level group, which references its levels in the
    /// given order.
    /// </summary>
    private static M_Region Region(string name, params (string group, M_Level[] levels)[] groups) => new()
    {
        name = name,
        subregionGroups = groups.Select(g => new M_Region.SubregionGroup
        {
            name = g.group,
            subregions = [new() { levelGroups = [new() { levelReferences = g.levels.Select(l => new M_Region.LevelReference { level = l }).ToList() }] }]
        }).ToList()
    };
}
