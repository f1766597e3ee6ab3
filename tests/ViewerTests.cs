/*
 * Tests the level viewer plug-in end to end by restarting the host game for each test and driving
 * it with text commands: region picks, toggles, button clicks, key presses and mouse positions.
 * Each test then checks the viewer's UI text, the loaded level, the marker draw commands and the
 * player and camera state. Small static helpers read the shared state, and private viewer members
 * are reached through reflection.
 */
using System.Reflection;
using Drawing;
using LevelViewer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Evaluation = SpawnTable.SpawnSettings.StatCheck.Evaluation;

/// <summary>
/// Each test starts the example's game with the plug-in loaded, as the example does. The viewer instance and the
/// patches are static, so the tests stay in this one class and run one at a time.
/// </summary>
public class ViewerTests
{
    private static UI_LevelViewer Viewer => UI_LevelViewer.instance;
    /// <summary>
    /// Single() throws unless the world loader has exactly one child, so every use also checks that
    /// loading a level replaced the previous one instead of adding to it.
    /// </summary>
    private static Transform Level => WorldLoader.instance.transform.Cast<Transform>().Single();
    /// <summary>
    /// A panel counts as shown when the parent of its text object is active, not the text object
    /// itself.
    /// </summary>
    private static bool ItemPanelShown => Viewer.itemInfoText.transform.parent.gameObject.activeSelf;
    private static bool LevelPanelShown => Viewer.levelInfoText.transform.parent.gameObject.activeSelf;

    /// <summary>
    /// xUnit creates a new instance for every test, so this restart runs before each test.
    /// </summary>
    public ViewerTests() => Host.Start();

    /// <summary>
    /// Only shown list entries that carry a Button are kept. Each label is read from the entry's
    /// child TMP_Text, in list order, so headers and levels appear interleaved.
    /// </summary>
    private static string[] Labels() =>
        Host.Shown(Viewer.levelListContent).Select(g => g.GetComponent<Button>()).Where(b => b).Select(b => b.GetComponentInChildren<TMP_Text>().text).ToArray();

    /// <summary>
    /// Yields an empty array when nothing has been drawn yet. Draw commands without text, such as
    /// shapes, are dropped.
    /// </summary>
    private static string[] Markers() => DrawingManager.onScreen?.commands.Where(c => c.text != null).Select(c => c.text).ToArray() ?? [];

    /// <summary>
    /// The overload is chosen from the runtime types of the arguments, so a null argument throws
    /// before the lookup. Invoke is given the viewer as its target, which also serves static
    /// methods.
    /// </summary>
    private static object Call(string method, params object[] args) =>
        typeof(UI_LevelViewer).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, args.Select(a => a.GetType()).ToArray())!.Invoke(Viewer, args)!;

    [Fact]
    public void StartUpOpensTheViewerOnTheStorageLevel()
    {
        ENT_Player player = ENT_Player.playerObject;
        Assert.Equal("V - Toggle Freecam<br>G - Toggle time freeze<br>F6 - Toggle Viewer<br>F8 - Unlock Cursor", Viewer.controlsText.text);
        Assert.True(player.godMode && CL_GameManager.noTarget && CL_GameManager.gMan.freecam);
        Assert.False(player.transform.Find("FXCam").gameObject.activeSelf || player.cam.GetComponent<AudioListener>().enabled || player.hands[0].handSprite.enabled);
        Assert.False(CL_UIManager.instance.crosshairController.visible || DEN_DeathFloor.instance.gameObject.activeSelf);
        Assert.Equal(new[] { "Silos_Campaign", "Habitation", "Everything (laggy)" }, Viewer.regionDropdown.options.Select(o => o.text));
        Assert.Equal(0, Viewer.regionDropdown.value);
        // Group headers ("Storage") are followed by their levels under the short name, which loses
        // the "m1_silos_" prefix.
        Assert.Equal(new[] { "Storage", "storage_01", "Vents", "vents_01" }, Labels());
        Assert.Equal("m1_silos_storage_01(Clone)", Level.name);
        // Only the start is compared here. The full info text is checked in
        // TheInfoTextShowsEachConditionAndEachStatCheck.
        Assert.StartsWith("m1_silos_storage_01<br>Chance: 50.00%", Viewer.levelInfoText.text);
    }

    [Fact]
    public void ARegionListsItsGroupsAndEverythingListsAllLevelsInOneGroup()
    {
        Host.Command("region Habitation");
        Assert.Equal(new[] { "Lobby", "lobby_01", "hab_01" }, Labels());
        Host.Command("region Everything (laggy)");
        // "Everything" lists one header followed by every level of both regions, in region order.
        Assert.Equal(new[] { "Everything (laggy)", "storage_01", "vents_01", "lobby_01", "hab_01" }, Labels());
    }

    [Fact]
    public void TheFullNamesToggleRefreshesTheListWithFullNames()
    {
        Host.Command("toggle showFullNamesToggle");
        Assert.Equal(new[] { "Storage", "m1_silos_storage_01", "Vents", "m1_silos_vents_01" }, Labels());
    }

    [Fact]
    public void AGroupHeaderHidesAndShowsItsLevels()
    {
        Host.Command("click Storage");
        // Clicking a header collapses only its own group; a second click restores it.
        Assert.Equal(new[] { "Storage", "Vents", "vents_01" }, Labels());
        Host.Command("click Storage");
        Assert.Equal(new[] { "Storage", "storage_01", "Vents", "vents_01" }, Labels());
        Host.Command("region Everything (laggy)");
        Host.Command("click Everything (laggy)");
        Assert.Equal(new[] { "Everything (laggy)" }, Labels());
    }

    [Fact]
    public void ALevelButtonShowsItsInfoLoadsItAndMovesTheCameraOrPlayerToItsSpawn()
    {
        Host.Command("click vents_01");
        Assert.Equal("m1_silos_vents_01<br>Chance: 25.00%", Viewer.levelInfoText.text);
        Assert.Equal("m1_silos_vents_01(Clone)", Level.name);
        Assert.Equal(Level.gameObject, WorldLoader.instance.GetComponent<HandholdManager>().level);
        // In free camera, a level click moves the cinema camera to the spawn. After V turns free
        // camera off, the next click moves the player instead.
        Assert.Equal(new Vector3(0, 3, -20), CL_GameManager.gMan.transform.Find("CinemaCamera").position);
        Host.Command("V");
        Host.Command("region Habitation");
        Host.Command("click hab_01");
        Assert.Equal(new Vector3(0, 5, 0), ENT_Player.playerObject.transform.position);
    }

    [Fact]
    public void EachSpawnerItemAndDenizenGetsItsMarkerAndChanceSpawnsAlwaysAppear()
    {
        string[] markers = Markers();
        // Labels take the forms name plus chance, spawner kind plus target plus chance, spawner
        // kind plus object name, or a bare name for objects with no spawn data.
        foreach (string label in new[] { "Food Bar\n40.00%", "Denizen_Roach\n30.00%", "Prop_Crate\n50.00%", "ID Spawner\nbloodbug\n5.00%", "ID Spawner\nrope\n100.00%",
                     "Table Spawner\nShelf", "Trigger Spawner\nCrate Trigger", "Trigger Spawner\nLocker Trigger", "Rope", "Denizen_Bloodbug" })
            Assert.Contains(label, markers);
        // The bloodbug ID spawner has actually spawned its denizen, while "Lost Key" never appears
        // in the loaded level.
        Assert.NotNull(Level.Find("Bloodbug Spawner").Find("Denizen_Bloodbug(Clone)"));
        Assert.Null(Level.Find("Lost Key"));
    }

    [Fact]
    public void FiltersHideAllMarkersOrThoseOfDenizensOrItems()
    {
        // Hiding all spawns removes every text marker. It is toggled back before the denizen
        // filter is tested, so that filter's effect is seen alone.
        Host.Command("toggle hideAllSpawnsToggle");
        Assert.Empty(Markers());
        Host.Command("toggle hideAllSpawnsToggle");
        Host.Command("toggle denizenSpawnsToggle");
        Assert.Contains("Food Bar\n40.00%", Markers());
        Assert.DoesNotContain("Denizen_Roach\n30.00%", Markers());
        // An ID spawner whose target is a denizen (bloodbug) counts as a denizen marker, while the
        // rope ID spawner stays an item marker until items are hidden.
        Assert.DoesNotContain("ID Spawner\nbloodbug\n5.00%", Markers());
        Host.Command("toggle itemSpawnsToggle");
        Assert.DoesNotContain("Food Bar\n40.00%", Markers());
        Assert.DoesNotContain("ID Spawner\nrope\n100.00%", Markers());
    }

    [Fact]
    public void HoveringAMarkerCrossesItAndShowsHowItSpawns()
    {
        // Mouse coordinates are screen pixels. The hovered Food Bar marker gets a red cross at its
        // position, and the item panel replaces the level panel until the pointer moves away.
        Host.Command("mouse 400 727");
        Assert.Contains(DrawingManager.onScreen.commands, c => c.shape == "Cross" && c.color.Equals(Color.red) && c.position.x == -6);
        Assert.True(ItemPanelShown && !LevelPanelShown);
        Assert.Equal("Food Bar\nChance: 40.00%", Viewer.itemInfoText.text);
        Host.Command("mouse 0 0");
        Assert.True(!ItemPanelShown && LevelPanelShown);
    }

    [Fact]
    public void WithDenizenSpawnsOffDenizensAreSwitchedOffAndIdSpawnersOfDenizensDontSpawn()
    {
        GameObject roach = Level.Find("Denizen_Roach").gameObject;
        // Turning denizen spawns off deactivates denizens already in the level. After a reload, ID
        // spawners of denizens produce no children, and turning spawns back on reactivates
        // denizens.
        Host.Command("toggle allowDenizenSpawnsToggle");
        Assert.False(roach.activeSelf);
        Host.Command("click storage_01");
        Assert.False(Level.Find("Denizen_Bloodbug").gameObject.activeSelf);
        Assert.Empty(Level.Find("Bloodbug Spawner").Cast<Transform>());
        Host.Command("toggle allowDenizenSpawnsToggle");
        Assert.True(Level.Find("Denizen_Bloodbug").gameObject.activeSelf);
    }

    [Fact]
    public void KeysHideTheWindowFreeTheCursorSwitchTheFreeCameraAndFreezeTime()
    {
        ENT_Player player = ENT_Player.playerObject;
        Transform freecam = CL_GameManager.gMan.transform.Find("CinemaCamera");
        Host.Command("F6");
        Assert.False(Viewer.windowContent.activeSelf || LevelPanelShown);
        Host.Command("F6");
        Assert.True(Viewer.windowContent.activeSelf);
        Host.Command("F8");
        // While the cursor is unlocked, W leaves the camera at z -10. After F8 locks it again, one
        // W moves the camera forward by 1, to z -9.
        Host.Command("W");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Equal(new Vector3(0, 1, -10), freecam.position);
        Host.Command("F8");
        Host.Command("W");
        Assert.Equal(new Vector3(0, 1, -9), freecam.position);
        Host.Command("V");
        Assert.False(CL_GameManager.gMan.freecam);
        Assert.True(player.transform.Find("FXCam").gameObject.activeSelf && player.cam.GetComponent<AudioListener>().enabled && player.hands[0].handSprite.enabled);
        Host.Command("G");
        Assert.Equal(0, CL_GameManager.GetBaseTimescale());
        Host.Command("G");
        Assert.Equal(1, CL_GameManager.GetBaseTimescale());
    }

    [Fact]
    public void KeysAreReadFromThePluginsConfigFile()
    {
        // The edited config is deleted after the restart, so the F7 binding applies only to this
        // start.
        string path = "BepInEx/config/LevelViewer.cfg";
        File.WriteAllText(path, File.ReadAllText(path).Replace("Toggle Viewer = F6", "Toggle Viewer = F7"));
        Host.Start();
        File.Delete(path);
        Assert.Contains("F7 - Toggle Viewer", Viewer.controlsText.text);
        Host.Command("F7");
        Assert.False(Viewer.windowContent.activeSelf);
    }

    [Fact]
    public void GameStateChangesAreBlockedOnlyWhileTheViewerExists()
    {
        UT_GameStateController game = Host.gameState;
        // While the viewer exists, none of these scene or gamemode changes records a pending load.
        Host.Command("scene menu");
        game.SetGamemode("endless");
        game.RestartScene();
        game.LoadGamemode("endless");
        Assert.Null(game.loading);
        UnityEngine.Object.Destroy(Viewer.gameObject);
        // Unity destroys objects only at the end of a frame, so one frame must pass before the
        // blocking stops.
        Host.Frames(1);
        game.LoadScene("menu");
        Assert.Equal("scene menu", game.loading);
    }

    [Fact]
    public void InFreeCameraThePlayerFollowsTheCamera()
    {
        Host.Command("W");
        // One W step in free camera moves the player along with the camera, from z -10 to -9.
        Assert.Equal(new Vector3(0, 1, -9), ENT_Player.playerObject.transform.position);
    }

    [Fact]
    public void LevelNamesLoseAShortPrefixUnlessFullNamesAreOn()
    {
        // Builds a bare M_Level with only its name set and passes it to the private GetLevelName.
        // The examples show "m2_lobby_01" becoming "lobby_01" and "m1_silos_storage_01" becoming
        // "storage_01", while names like "silos_tower_top_01" stay whole.
        string Name(string levelName)
        {
            M_Level level = new GameObject().AddComponent<M_Level>();
            level.levelName = levelName;
            return (string)Call("GetLevelName", level);
        }
        Assert.Equal("hab_01", Name("hab_01"));
        Assert.Equal("silos_tower_top_01", Name("silos_tower_top_01"));
        Assert.Equal("lobby_01", Name("m2_lobby_01"));
        Assert.Equal("storage_01", Name("m1_silos_storage_01"));
        Viewer.showFullNamesToggle.isOn = true;
        Assert.Equal("m1_silos_storage_01", Name("m1_silos_storage_01"));
    }

    [Fact]
    public void TheSpawnTextNamesEachMechanism()
    {
        // Passing a GameObject selects the object overload of GetSpawnDataForSettings;
        // TheInfoTextShowsEachConditionAndEachStatCheck passes SpawnSettings to select the other
        // one.
        string Text(string name) => (string)Call("GetSpawnDataForSettings", Level.Find(name).gameObject);
        Assert.Equal("Chance: 40.00%", Text("Food Bar"));
        Assert.Equal("ID Spawner<br>Spawns: bloodbug<br>Chance: 5.00%", Text("Bloodbug Spawner"));
        Assert.Equal("ID Spawner<br>Spawns: rope<br>Chance: 100.00%<br>Does not spawn on load.<br>Likely uses a trigger or otherwise.", Text("Rope Spawner"));
        // Table entries print as whole percentages of their weights. For example, two equal
        // entries give 50% each, and weights giving 75%/25% print that way.
        Assert.Equal("Table Spawner<br>Spawns 1-2 items<br>50%: Bloodbug<br>50%: Food Bar", Text("Nest"));
        Assert.Equal("Trigger Spawner<br>Spawns 0-1 items<br>75%: Food Bar<br>25%: Rope<br>Chance: 80.00%<br>No spawn on load.<br>Possibly uses trigger.", Text("Crate Trigger"));
        Assert.Equal("Trigger Spawner<br>Spawns 1-2 items<br>Spawns these objects:<br>Food Bar<br>Rope<br>Chance: 100.00%", Text("Locker Trigger"));
        // Objects with no spawner component get this fallback line instead of a chance.
        Assert.Equal("Spawning mechanism not found (probably pre-placed)", Text("Rope"));
    }

    [Fact]
    public void TheInfoTextShowsEachConditionAndEachStatCheck()
    {
        Assert.Equal("m1_silos_storage_01<br>Chance: 50.00%<br>Flag whitelist: hardcore<br>Flag blacklist: easy<br>Unlocked by: Silos key<br>deaths: 0 to 3<br>Checks hardmode<br>" +
                     "ascents: greater than 2<br>Mass speed mult: 150%<br>Safe area<br>Hidden from level list<br>Events not allowed<br>storage,dark", Viewer.levelInfoText.text);
        // With no chance set, the line reads 100.00%. A stat check left at its defaults prints
        // "equals 0", and an evaluation cast from 3 prints "error" followed by its integer.
        var settings = new SpawnTable.SpawnSettings
        {
            checkStatList = true,
            statCheckers = [new() { statName = "a" }, new() { statName = "b", evaluation = Evaluation.LesserThan, evaluationInteger = 1 }, new() { statName = "c", evaluation = (Evaluation)3 }]
        };
        Assert.Equal("Chance: 100.00%<br>a: equals 0<br>b: lesser than 1<br>c: error 0", Call("GetSpawnDataForSettings", settings));
    }

    [Fact]
    public void AGenericMarkerNeverReplacesAChanceMarkerButAnyOtherReplacesIt()
    {
        // The cache pairs a visibility predicate with each object to draw. The assertions show a
        // null predicate never overwrites Food Bar's existing chance entry, while a real predicate
        // does replace Rope's entry.
        var cache = (HashSet<Tuple<Func<bool>, GameObject>>)typeof(UI_LevelViewer).GetField("cache_objectsToDraw", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Viewer)!;
        GameObject food = Level.Find("Food Bar").gameObject, rope = Level.Find("Rope").gameObject;
        Call("AddCached", Tuple.Create<Func<bool>, GameObject>(null!, food));
        Assert.NotNull(cache.Single(e => e.Item2 == food).Item1);
        Call("AddCached", Tuple.Create<Func<bool>, GameObject>(() => true, rope));
        Assert.NotNull(cache.Single(e => e.Item2 == rope).Item1);
    }

    [Fact]
    public void TheHoverPickIsTheNearestShownMarkerInFrontWithin100Pixels()
    {
        // At x 490 the pointer is 90 pixels from the marker at 400, so it still picks Food Bar. At
        // 399, 840 it is 113 pixels away, so nothing is picked.
        Host.Command("mouse 490 727");
        Assert.Equal("Food Bar\nChance: 40.00%", Viewer.itemInfoText.text);
        Host.Command("mouse 399 840");
        Assert.False(ItemPanelShown);
        // The camera sits at z -10 and W moves it toward +z, so an item at z -20 lies behind it
        // and must not be picked even at screen centre.
        GameObject behind = new("Behind");
        behind.transform.SetParent(Level);
        behind.transform.position = new Vector3(0, 1, -20);
        behind.AddComponent<Item_Object>();
        Host.Command("mouse 960 540");
        Assert.False(ItemPanelShown);
        // With item markers hidden, the Food Bar position no longer picks anything.
        Host.Command("toggle itemSpawnsToggle");
        Host.Command("mouse 400 727");
        Assert.False(ItemPanelShown);
    }

    [Fact]
    public void TableSpawnersWithADenizenSkipTheirStartAndOnlyRoachTablesKeepAMarker()
    {
        // Shelf keeps both its marker and its spawned children. Roach Nest keeps a marker but has
        // no children, and Nest loses both.
        Assert.Contains("Table Spawner\nShelf", Markers());
        Assert.NotEmpty(Level.Find("Shelf").Cast<Transform>());
        Assert.Contains("Table Spawner\nRoach Nest", Markers());
        Assert.Empty(Level.Find("Roach Nest").Cast<Transform>());
        Assert.DoesNotContain("Table Spawner\nNest", Markers());
        Assert.Empty(Level.Find("Nest").Cast<Transform>());
    }
}
