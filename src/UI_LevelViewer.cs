/*
 * Loads game levels into the world one at a time, shows a region-sorted level list and spawn
 * details in a UI window, and lets the player look around with a free camera. Awake binds the key
 * settings and sets the static instance, which every Harmony patch checks before acting. Start
 * applies the patches once, then AwaitInit waits for the game's camera, fills the region dropdown
 * and loads a first level. While a level is instantiated, the patches register spawners, items and
 * denizens into a cache of (draw callback, object) pairs instead of letting some spawn logic run.
 * Each frame, Update draws those markers, picks the one nearest the mouse and shows its spawn
 * data.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Drawing;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using static Drawing.CommandBuilder;
using Color = UnityEngine.Color;

namespace LevelViewer
{
    public class UI_LevelViewer : MonoBehaviour
    {
        /// <summary>
        /// Parent of the per-subregion lists; PopulateLevelList destroys all its children before
        /// rebuilding.
        /// </summary>
        public RectTransform levelListContent;
        /// <summary>
        /// The parents of levelInfoText and itemInfoText are swapped in Update, so only one of the
        /// two panels is shown at a time.
        /// </summary>
        public TMP_Text levelInfoText;
        public TMP_Text itemInfoText;
        public TMP_Text controlsText;
        /// <summary>
        /// Its activeSelf decides the toggle-viewer key's new state for it and all its siblings.
        /// </summary>
        public GameObject windowContent;

        [Header("Prefabs")]
        public GameObject subregionListPrefab;
        public GameObject levelButtonPrefab;
        [Header("Toggles")]
        public Toggle hideAllSpawnsToggle;
        public Toggle denizenSpawnsToggle;
        public Toggle itemSpawnsToggle;
        /// <summary>
        /// Read by Denizen_Entry and EntityByIDPatch when objects start, and by
        /// Event_DenizenToggleChanged to switch already-recorded denizens on or off.
        /// </summary>
        public Toggle allowDenizenSpawnsToggle;
        public Toggle showFullNamesToggle;
        [Header("Dropdowns")]
        public TMP_Dropdown regionDropdown;

        /// <summary>
        /// Each entry pairs a draw callback with the object it marks; a null callback means Update
        /// draws the object with GenericDraw. AddCached keeps at most one entry per object, and
        /// ChangeLevel empties the set before each load.
        /// </summary>
        private readonly HashSet<Tuple<Func<bool>, GameObject>> cache_objectsToDraw = new HashSet<Tuple<Func<bool>, GameObject>>();
        /// <summary>
        /// Filled by the Denizen Start postfix, cleared by ChangeLevel; entries can outlive their
        /// objects, which is why the toggle handler prunes nulls first.
        /// </summary>
        public HashSet<Denizen> startDenizens = new HashSet<Denizen>();
        /// <summary>
        /// Assigned in AwaitInit once the game's CinemaCamera exists; methods using it before then
        /// have no controller.
        /// </summary>
        private DebugCameraController freecamController = null!;
        /// <summary>
        /// Static so the patches are applied only once, even if Start runs again on a new viewer.
        /// </summary>
        private static Harmony harmony;
        #region Keys
        /// <summary>
        /// Set in Awake. The patches treat a null instance as "viewer not running" and leave the
        /// game's own methods unchanged.
        /// </summary>
        public static UI_LevelViewer instance = null!;
        /// <summary>
        /// Used both as a dropdown label and as the value PopulateLevelList compares against to
        /// list every level.
        /// </summary>
        private const string everythingName = "Everything (laggy)";
        /// <summary>
        /// Created in Awake and replaced every drawn frame in Update. Static so the static draw
        /// methods in Patches can reach it.
        /// </summary>
        public static Drawing.CommandBuilder viewDraw;

        /// <summary>
        /// Bound in Awake; until then the properties below fall back to fixed defaults.
        /// </summary>
        private ConfigEntry<KeyCode> _freecamKey = null!, _toggleViewerKey = null!, _unlockCursorKey = null!, _freezeTimeKey = null!;
        private KeyCode freecamKey => _freecamKey == null ? KeyCode.V : _freecamKey.Value;
        private KeyCode toggleViewerKey => _toggleViewerKey == null ? KeyCode.F6 : _toggleViewerKey.Value;
        private KeyCode unlockCursorKey => _unlockCursorKey == null ? KeyCode.F8 : _unlockCursorKey.Value;
        private KeyCode freezeTimeKey => _freezeTimeKey == null ? KeyCode.G : _freezeTimeKey.Value;
        #endregion Keys
        #region Buttons
        /// <summary>
        /// Fills the info panel from the level asset, not from the instance ChangeLevel then
        /// creates.
        /// </summary>
        public void Event_LevelButton(Button button, string levelName)
        {
            UpdateDataViewWithLevel(CL_AssetManager.GetLevelAsset(levelName).level);
            ChangeLevel(levelName);
        }
        public void Event_RegionDropdownChanged()
        {
            // Passing the selected text lets the Everything entry reach the all-levels branch of
            // PopulateLevelList.
            PopulateLevelList(regionDropdown.options[regionDropdown.value].text);
        }
        public void Event_ToggleActivation(GameObject target)
        {
            // Wired to each subregion header so clicking it collapses or expands that group's
            // buttons.
            target.SetActive(!target.activeSelf);
        }
        public void Event_DenizenToggleChanged()
        {
            if (startDenizens == null) return;
            // Destroyed Unity objects compare equal to null, so this drops denizens removed with
            // an old level before they are touched.
            startDenizens.RemoveWhere(denizen => denizen == null);
            foreach (var denizen in startDenizens)
            {
                denizen.gameObject.SetActive(allowDenizenSpawnsToggle.isOn);
            }
        }
        #endregion Buttons
        /// <summary>
        /// Turning freecam on disables the player's FX camera, audio listener and hand sprites;
        /// turning it off restores them.
        /// </summary>
        private void SetFreecam(bool setTo)
        {
            ENT_Player.playerObject.transform.Find("FXCam").gameObject.SetActive(!setTo);
            ENT_Player.playerObject.cam.GetComponent<AudioListener>().enabled = !setTo;
            SetHandVis(!setTo);
            if (setTo)
            {
                // The free camera starts at the player's current camera pose, so the view does not
                // jump on switching.
                freecamController.transform.SetPositionAndRotation(ENT_Player.playerObject.camTransform.position, ENT_Player.playerObject.camTransform.rotation);
                freecamController.targetRotation = ENT_Player.playerObject.camTransform.forward;
            }
            // ToggleActive takes string arguments, so the bool is passed as "True" or "False".
            freecamController.ToggleActive(new[] { setTo.ToString() });
        }

        private void SetHandVis(bool state)
        {
            foreach (var hand in ENT_Player.playerObject.hands)
            {
                hand.handSprite.enabled = state;
            }
        }

        /// <summary>
        /// Shortens names by dropping leading short prefix parts. Example: "m1_silos_storage_01"
        /// splits into 4 parts whose first part "m1" is 2 characters, so the first two parts are
        /// removed, giving "storage_01"; "a_b_c" gives "b_c".
        /// </summary>
        private string GetLevelName(M_Level level)
        {
            if (showFullNamesToggle.isOn) return level.levelName;
            List<string> split = level.levelName.Split('_').ToList();
            // Names with two or fewer parts, or with a first part longer than 2 characters, are
            // kept whole, since && binds tighter than ||.
            if (split.Count <= 2 || split.Count >= 2 && split[0].Length > 2) return level.levelName;
            if (split.Count == 3)
            {
                split.RemoveAt(0);
                return string.Join("_", split);
            }
            split.RemoveRange(0, 2);
            return string.Join("_", split);
        }

        private M_Region GetRegionByName(string name)
        {
            // The dropdown shows names with "Region_" removed, so the prefixed asset name is tried
            // first and the raw name second.
            M_Region region = CL_AssetManager.GetRegionAsset("Region_" + name);
            return region != null ? region : CL_AssetManager.GetRegionAsset(name);
        }
        
        /// <summary>
        /// Replaces whatever is under the world loader with a fresh instance of the named level and
        /// moves the viewpoint to its spawn. Returns the new instance so callers can read its data.
        /// </summary>
        public M_Level ChangeLevel(string levelName)
        {
            // Cleared first so markers from the old level are gone; the new level's spawners
            // re-register through the Start patches.
            cache_objectsToDraw.Clear();
            Transform worldTransform = WorldLoader.instance.transform;
            HandholdManager handholdMan = worldTransform.GetComponent<HandholdManager>();
            foreach (Transform child in worldTransform)
            {
                // Destroy takes effect at the end of the frame, so old children still exist
                // briefly; Update later drops entries whose objects became null.
                Destroy(child.gameObject);
            }
            startDenizens.Clear();
            M_Level levelAsset = CL_AssetManager.GetLevelAsset(levelName).level;
            M_Level newLevel = Instantiate(levelAsset.gameObject, worldTransform).GetComponent<M_Level>();
            handholdMan.LoadHandholds(newLevel.gameObject);
            // Fallback when the level defines no spawn point.
            Vector3 spawnPosition = new(0, 5, 0);
            if (newLevel.spawnPosition != null)
                spawnPosition = newLevel.spawnPosition.transform.position;
            // The free camera is moved instead of the player, because Update teleports the player
            // to the camera every frame in freecam.
            if (CL_GameManager.gMan.freecam)
                freecamController.transform.position = spawnPosition;
            else
                ENT_Player.playerObject.Teleport(spawnPosition);
            return newLevel;
        }

        /// <summary>
        /// Builds one line per active condition and joins them with the rich-text "&lt;br&gt;" tag.
        /// Example: spawnChance 0.25 gives "Chance: 25.00%".
        /// </summary>
        private string GetSpawnDataForSettings(SpawnTable.SpawnSettings settings)
        {
            List<string> sb = new()
            {
                $"Chance: {settings.spawnChance * 100f:F2}%"
            };
            if (settings.useFlags)
            {
                if (settings.flagWhitelist.Count != 0)
                    sb.Add($"Flag whitelist: {string.Join(",", settings.flagWhitelist)}");
                if (settings.flagBlacklist.Count != 0)
                    sb.Add($"Flag blacklist: {string.Join(",", settings.flagBlacklist)}");
            }

            if (settings.useProgressionUnlock)
            {
                sb.Add($"Unlocked by: {settings.unlockName}");
            }

            if (settings.useStats)
            {
                sb.Add($"{settings.sessionStat}: {settings.sessionStatMin} to {settings.sessionStatMax}");
            }

            if(settings.useHardMode)
            {
                sb.Add("Checks hardmode");
            }

            if (settings.checkStatList)
            {
                foreach (var stat in settings.statCheckers)
                {
                    // Evaluations other than the three listed keep the "error" text.
                    string op = "error";
                    switch (stat.evaluation)
                    {
                        case SpawnTable.SpawnSettings.StatCheck.Evaluation.Equals: op = "equals"; break;
                        case SpawnTable.SpawnSettings.StatCheck.Evaluation.LesserThan: op = "lesser than"; break;
                        case SpawnTable.SpawnSettings.StatCheck.Evaluation.GreaterThan: op = "greater than"; break;
                    }
                    sb.Add($"{stat.statName}: {op} {stat.evaluationInteger}");
                }
            }
            return string.Join("<br>", sb);
        }
        /// <summary>
        /// Checks the object's spawner components in a fixed order and describes the first one
        /// found; objects with none get the pre-placed message.
        /// </summary>
        private string GetSpawnDataForSettings(GameObject settings)
        {
            if (settings.TryGetComponent<UT_SpawnChance>(out var spawnChance))
            {
                return GetSpawnDataForSettings(spawnChance.spawnSettings);
            }
            if (settings.TryGetComponent<UT_SpawnEntityByID>(out var idSpawner))
            {
                string statText = "ID Spawner";
                statText += $"<br>Spawns: {idSpawner.idToSpawn}<br>";
                statText += GetSpawnDataForSettings(idSpawner.spawnSettings);
                if (!idSpawner.spawnOnStart)
                {
                    statText += "<br>Does not spawn on load.";
                    statText += "<br>Likely uses a trigger or otherwise.";
                }
                return statText;
            }
            if (settings.TryGetComponent<UT_SPT_Spawner>(out var tableSpawner))
            {
                string statText = $"Table Spawner<br>Spawns {tableSpawner.minSpawnAmount}-{tableSpawner.maxSpawnAmount} items<br>";
                statText += SpawnTableData(tableSpawner.spawnTable);
                if (!tableSpawner.spawnOnStart)
                {
                    statText += "<br>No spawn on load.";
                    statText += "<br>Possibly uses trigger.";
                }
                return statText;
            }
            if (settings.TryGetComponent<UT_TriggerSpawner>(out var triggerSpawner))
            {
                string statText = $"Trigger Spawner<br>Spawns {triggerSpawner.minSpawnAmount}-{triggerSpawner.maxSpawnAmount} items<br>";
                // Trigger spawners without a table list their fixed spawn objects by name instead.
                if (triggerSpawner.spawnTable != null)
                {
                    statText += SpawnTableData(triggerSpawner.spawnTable);
                }
                else
                {
                    statText += "Spawns these objects:<br>";
                    statText += string.Join("<br>", triggerSpawner.spawnObjects.Select(x => x.name));
                }

                statText += $"<br>{GetSpawnDataForSettings(triggerSpawner.spawnSettings)}";
                if (!triggerSpawner.spawnOnStart)
                {
                    statText += "<br>No spawn on load.";
                    statText += "<br>Possibly uses trigger.";
                }
                return statText;
            }
            return "Spawning mechanism not found (probably pre-placed)";
        }

        /// <summary>
        /// One line per table entry with its chance rounded to whole percent, e.g. 0.333 shows
        /// "33%", followed by the names of its prefabs.
        /// </summary>
        private string SpawnTableData(SpawnTable mainTable)
        {
            List<string> sb = new();
            foreach (SpawnTable.SpawnTableAsset asset in mainTable.spawnList)
            {
                List<string> prefabNames = new();
                foreach (GameObject prefab in asset.prefabs)
                {
                    // Items show their display name; other prefabs show their object name with
                    // "Denizen_" removed.
                    if (prefab.TryGetComponent<Item_Object>(out var item))
                        prefabNames.Add(item.itemData.itemName);
                    else
                        prefabNames.Add(prefab.name.Replace("Denizen_", ""));
                }
                sb.Add($"{asset.spawnSettings.spawnChance * 100f:F0}%: {string.Join(" ", prefabNames)}");
            }

            return string.Join("<br>", sb);
        }
        
        /// <summary>
        /// Name precedence: item name, then denizen entityPrefabID, then prop entityPrefabID, then
        /// the object name.
        /// </summary>
        private static string GetCleanName(GameObject obj) {
            if (obj.TryGetComponent<Item_Object>(out var spawnedItem))
                return spawnedItem.itemData.itemName;
            return obj.TryGetComponent<Denizen>(out var denizen) ? denizen.entityPrefabID :
                        obj.TryGetComponent<CL_Prop>(out var prop) ? prop.entityPrefabID : obj.name;
        }

        /// <summary>
        /// The controls text is built after binding, so it shows the configured keys rather than
        /// the defaults.
        /// </summary>
        private void Awake()
        {
            ConfigFile config = Plugin.instance.Config;
            _freecamKey = config.Bind("Keys", "Toggle Freecam", KeyCode.V, "Switches the free camera off and on.");
            _freezeTimeKey = config.Bind("Keys", "Toggle time freeze", KeyCode.G, "Freezes and unfreezes time.");
            _toggleViewerKey = config.Bind("Keys", "Toggle Viewer", KeyCode.F6, "Hides and shows the viewer window.");
            _unlockCursorKey = config.Bind("Keys", "Unlock Cursor", KeyCode.F8, "Frees and locks the cursor.");
            controlsText.text =
                $"{freecamKey} - Toggle Freecam<br>{freezeTimeKey} - Toggle time freeze<br>{toggleViewerKey} - Toggle Viewer<br>{unlockCursorKey} - Unlock Cursor";
            
            // Created here so Update always has a builder to dispose before making the next one.
            viewDraw = Drawing.DrawingManager.GetBuilder(true);
            instance = this;
        }

        private void Start()
        {
            if(harmony == null)
                harmony = Harmony.CreateAndPatchAll(typeof(Patches));
            StartCoroutine(AwaitInit());
        }

        /// <summary>
        /// Both waits are needed: the CinemaCamera child must exist before its controller can be
        /// read, and its camera must be set before SetFreecam uses the controller.
        /// </summary>
        private IEnumerator AwaitInit()
        {
            yield return new WaitWhile(() => CL_GameManager.gMan.transform.Find("CinemaCamera") == null);
            freecamController = CL_GameManager.gMan.transform.Find("CinemaCamera").GetComponent<DebugCameraController>();
            yield return new WaitWhile(() => freecamController.cam == null);
            // God mode and noTarget are enabled while viewing levels.
            ENT_Player.playerObject.SetGodMode(true);
            CL_GameManager.noTarget = true;
            SetFreecam(true);
            SetHandVis(false);
            CL_UIManager.instance.crosshairController.SetCrosshairVisibility(false);
            regionDropdown.ClearOptions();
            regionDropdown.AddOptions(CL_AssetManager.GetFullCombinedAssetDatabase().regionAssets.Select(x => x.name.Replace("Region_", "")).ToList());
            regionDropdown.AddOptions(new List<string>()
            {
                everythingName
            });
            // Selects the region named "Silos_Campaign" so the initial list matches the initial
            // level loaded below.
            regionDropdown.value = regionDropdown.options.FindIndex(x => x.text == "Silos_Campaign");
            PopulateLevelList();
            // The game's loaded levels are unloaded before the viewer's own level is instantiated
            // under the same world transform.
            WorldLoader.instance.UnloadAllLevels();

            DEN_DeathFloor.instance?.gameObject.SetActive(false);
            // Here the info panel is filled from the instantiated level, unlike Event_LevelButton,
            // which uses the asset.
            UpdateDataViewWithLevel(ChangeLevel("m1_silos_storage_01"));
        }

        private void Update()
        {
            if (CL_GameManager.gMan.freecam)
            {
                // Keeps the player at the free camera's position so anything tied to the player
                // follows the view.
                ENT_Player.playerObject.Teleport(freecamController.transform.position);
            }
            if (Input.GetKeyDown(toggleViewerKey))
            {
                bool currentState = windowContent.activeSelf;
                // All siblings are set from windowContent's old state, so they end up matching
                // even if they were out of step.
                foreach (Transform child in windowContent.transform.parent)
                {
                    child.gameObject.SetActive(!currentState);
                }
            }
            if (Input.GetKeyDown(unlockCursorKey))
            {
                // The cursor is locked only when it is unlocked and the player is alive; otherwise
                // it is freed. FreecamUpdatePatch freezes the free camera while the cursor is
                // free.
                if (Cursor.lockState != CursorLockMode.Locked && !CL_GameManager.isDead())
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    CL_GameManager.showCursor = false;
                    ENT_Player.playerObject.UnlockCamera();
                }
                else
                {
                    CL_GameManager.showCursor = true;
                    Cursor.lockState = CursorLockMode.None;
                    ENT_Player.playerObject.LockCamera();
                }
            }

            if (Input.GetKeyDown(freecamKey))
            {
                SetFreecam(!CL_GameManager.gMan.freecam);
            }

            if (Input.GetKeyDown(freezeTimeKey))
            {
                // Switches between 0 and 1 using the base timescale, so any other base value first
                // goes to 0.
                CL_GameManager.SetTimescale(CL_GameManager.GetBaseTimescale() > 0 ? 0 : 1);
            }
            // Markers are drawn only in freecam or noclip, with the hide toggle off and at least
            // one cached entry; otherwise the previous builder is kept.
            if (hideAllSpawnsToggle.isOn || cache_objectsToDraw.Count <= 0 || !CL_GameManager.gMan.freecam && !ENT_Player.playerObject.noclip) return;
            Camera currentCam = CL_GameManager.gMan.freecam ? freecamController.GetComponent<Camera>() : ENT_Player.playerObject.cam;
            // The old builder is disposed and a new one is built each drawn frame, aimed only at
            // the camera in use.
            viewDraw.Dispose();
            viewDraw = Drawing.DrawingManager.GetBuilder(true);
            viewDraw.cameraTargets = new[] { currentCam };
            cache_objectsToDraw.RemoveWhere(x => x.Item2 == null);
            // Sorts by squared screen distance to the mouse. Example: a marker 30 px away scores
            // 900 and comes before one 50 px away scoring 2500.
            List<Tuple<Func<bool>, GameObject>> list = cache_objectsToDraw.OrderBy(d =>
                (currentCam.WorldToScreenPoint(d.Item2.transform.position) - Input.mousePosition).sqrMagnitude).ToList();
            // The hover candidate is the nearest marker in front of the camera (positive z) and
            // within 100 px of the mouse.
            Tuple<Func<bool>, GameObject> best = list.FirstOrDefault(m =>
            {
                Vector3 screenPoint = currentCam.WorldToScreenPoint(m.Item2.transform.position);
                return screenPoint.z > 0 && Vector2.Distance(screenPoint, Input.mousePosition) < 100;
            });
            bool hovered = false;

            foreach (var entry in list)
            {
                // A null callback marks a plain item or denizen; its draw result, like a
                // callback's, tells whether it was drawn.
                if (entry.Item1 == null)
                {
                    if (!Patches.GenericDraw(entry.Item2, GetCleanName(entry.Item2))) continue;
                }
                else if (!entry.Item1())
                {
                    continue;
                }
                // Only a drawn marker can count as hovered, so a filtered-out nearest object shows
                // no info.
                if (best == null || best.Item2 != entry.Item2) continue;
                hovered = true;
                viewDraw.Cross(best.Item2.transform.position, Color.red);
            }

            // With nothing hovered, the item panel is swapped back to the level panel.
            if ((best == null || !hovered) && itemInfoText.transform.parent.gameObject.activeSelf)
            {
                itemInfoText.transform.parent.gameObject.SetActive(false);
                levelInfoText.transform.parent.gameObject.SetActive(true);
            }
            else
            {
                if (best != null && hovered)
                {
                    if (levelInfoText.transform.parent.gameObject.activeSelf)
                    {
                        itemInfoText.transform.parent.gameObject.SetActive(true);
                        levelInfoText.transform.parent.gameObject.SetActive(false);
                    }
                    // Rebuilt every frame while hovering, so it follows whichever marker is
                    // nearest.
                    itemInfoText.text = $"{GetCleanName(best.Item2)}\n{GetSpawnDataForSettings(best.Item2)}";
                }
            }
        }

        /// <summary>
        /// Keeps one entry per object. A plain entry (null callback) does not replace a spawner's
        /// entry for the same object; any other entry replaces what was there. So an object with
        /// both UT_SpawnChance and Item_Object keeps the spawner view if the spawner registers
        /// first.
        /// </summary>
        private static void AddCached(Tuple<Func<bool>, GameObject> entry)
        {
            if (entry.Item1 == null && instance.cache_objectsToDraw.Any(x => x.Item2 == entry.Item2 && x.Item1 != null)) return;
            instance.cache_objectsToDraw.RemoveWhere(x => x.Item2 == entry.Item2);
            instance.cache_objectsToDraw.Add(entry);
        }
        
        /// <summary>
        /// Rebuilds the level list. The Everything choice makes one group with every level asset;
        /// otherwise each subregion group of the region gets a collapsible header with its levels.
        /// </summary>
        private void PopulateLevelList(string regionName = null)
        {
            
            foreach (Transform child in levelListContent)
            {
                Destroy(child.gameObject);
            }

            
            if (regionName == everythingName)
            {
                GameObject subRegionGameObject = Instantiate(subregionListPrefab, levelListContent);
                Button subRegionHeader = subRegionGameObject.transform.Find("regionsubregheader").GetComponent<Button>();
                subRegionHeader.GetComponentInChildren<TMP_Text>().text = everythingName;

                Transform subRegionContent = subRegionGameObject.transform.Find("subregionholder");
                subRegionHeader.onClick.AddListener(() => Event_ToggleActivation(subRegionContent.gameObject));
                List<M_Level> levelList = CL_AssetManager.GetFullCombinedAssetDatabase().levelAssets.Select(x => x.level).ToList();
                
                foreach (M_Level level in levelList)
                {
                    Button newButton = Instantiate(levelButtonPrefab, subRegionContent).GetComponent<Button>();
                    newButton.GetComponentInChildren<TMP_Text>().text = GetLevelName(level);
                    // The foreach variable and newButton are new each pass, so each listener loads
                    // its own level.
                    newButton.onClick.AddListener(() => { Event_LevelButton(newButton, level.levelName); });
                }
            }
            else
            {
                // Without an argument the region comes from the dropdown's current selection.
                M_Region region = GetRegionByName(regionName ?? regionDropdown.options[regionDropdown.value].text);
                foreach (M_Region.SubregionGroup subRegion in region.subregionGroups)
                {
                    GameObject subRegionGameObject = Instantiate(subregionListPrefab, levelListContent);
                    Button subRegionHeader = subRegionGameObject.transform.Find("regionsubregheader").GetComponent<Button>();
                    subRegionHeader.GetComponentInChildren<TMP_Text>().text = subRegion.name;

                    Transform subRegionContent = subRegionGameObject.transform.Find("subregionholder");
                    subRegionHeader.onClick.AddListener(() => Event_ToggleActivation(subRegionContent.gameObject));
                    // Flattens subregions, their level groups and the level references into one
                    // button list per group.
                    var levelList = subRegion.subregions.SelectMany(x => x.levelGroups)
                        .SelectMany(x => x.levelReferences)
                        .Select(x => x.level)
                        .ToList();
                    foreach (M_Level level in levelList)
                    {
                        Button newButton = Instantiate(levelButtonPrefab, subRegionContent).GetComponent<Button>();
                        newButton.GetComponentInChildren<TMP_Text>().text = GetLevelName(level);
                        newButton.onClick.AddListener(() => { Event_LevelButton(newButton, level.levelName); });
                    }
                }
            }
        }
        
        /// <summary>
        /// Shows the name and spawn settings, then only values that differ from defaults. Example:
        /// massSpeedMult 1.5 adds "Mass speed mult: 150%".
        /// </summary>
        private void UpdateDataViewWithLevel(M_Level level)
        {
            List<string> sb = new()
            {
                level.levelName,
                GetSpawnDataForSettings(level.spawnSettings),
            };
            if (level.massSpeedMult != 1)
            {
                sb.Add($"Mass speed mult: {level.massSpeedMult * 100f}%");
            }

            if (level.safeArea)
            {
                sb.Add("Safe area");
            }

            if (!level.showInLevelList)
            {
                sb.Add("Hidden from level list");
            }

            if (!level.allowEvents)
            {
                sb.Add("Events not allowed");
            }

            if (level.tags.Count > 0)
            {
                sb.Add(string.Join(",", level.tags));
            }
            
            levelInfoText.text = string.Join("<br>", sb);
        }

        public class Patches
        {        //Really, this exists so i can see if its freezelocked.
            /// <summary>
            /// Returning false skips DebugCameraController.Update, so the free camera stops moving
            /// while the cursor is unlocked for the UI.
            /// </summary>
            [HarmonyPatch(typeof(DebugCameraController), "Update"), HarmonyPrefix]
            public static bool FreecamUpdatePatch()
            {
                return Cursor.lockState == CursorLockMode.Locked;
            }
            /// <summary>
            /// For a non-zero chance the original Start is skipped and a marker is registered, so
            /// the object stays as placed. A zero chance runs the game's own Start.
            /// </summary>
            [HarmonyPatch(typeof(UT_SpawnChance), "Start"), HarmonyPrefix]
            private static bool GuaranteedSpawns(UT_SpawnChance __instance)
            {
                if (instance == null || __instance.spawnSettings.spawnChance == 0) return true;
                AddCached(new Tuple<Func<bool>, GameObject>(() => DrawUTSpawnChance(__instance, GetCleanName(__instance.gameObject)), __instance.gameObject));
                return false;
            }

            /// <summary>
            /// Returns false without drawing when the object is a denizen or item whose toggle is
            /// off. Otherwise it draws a sphere, a label with the chance and, if the mesh is
            /// readable, its wireframe in the object's local space.
            /// </summary>
            public static bool DrawUTSpawnChance(UT_SpawnChance chance, string textOverride = null)
            {
                if ((chance.GetComponent<Denizen>() != null && !instance.denizenSpawnsToggle.isOn) ||
                    (chance.GetComponent<Item_Object>() != null && !instance.itemSpawnsToggle.isOn)) return false;
                viewDraw.SphereOutline(chance.transform.position, 0.5f);
                viewDraw.Label2D(chance.transform.position, $"{textOverride ?? chance.name}\n{chance.spawnSettings.spawnChance * 100f:F2}%", 16,
                    Color.yellow);
                using var matrix = viewDraw.InLocalSpace(chance.transform);
                if (chance.TryGetComponent<MeshFilter>(out var meshFilter) && meshFilter.sharedMesh.isReadable)
                    viewDraw.WireMesh(meshFilter.sharedMesh);

                return true;
            }
            /// <summary>
            /// Always registers a marker for non-zero chances, but skips the original Start when
            /// the ID resolves to a denizen and denizen spawns are off.
            /// </summary>
            [HarmonyPatch(typeof(UT_SpawnEntityByID), "Start"), HarmonyPrefix]
            private static bool EntityByIDPatch(UT_SpawnEntityByID __instance)
            {
                if (instance == null || __instance.spawnSettings.spawnChance == 0) return true;
                AddCached(new Tuple<Func<bool>, GameObject>(() => DrawEntityByID(__instance), __instance.gameObject));
                if (CL_AssetManager.GetAssetGameObject(__instance.idToSpawn, __instance.customDatabase)?.GetComponent<Denizen>() && !instance.allowDenizenSpawnsToggle.isOn) return false;
                return true;
            }
            /// <summary>
            /// For non-zero chances the original Spawn is replaced by SpawnCustom with the same ID.
            /// </summary>
            [HarmonyPatch(typeof(UT_SpawnEntityByID), "Spawn"), HarmonyPrefix]
            private static bool EntityByIDPatch_Guarantee(UT_SpawnEntityByID __instance)
            {
                if (instance == null || __instance.spawnSettings.spawnChance == 0) return true;
                __instance.SpawnCustom(__instance.idToSpawn);
                return false;
            }
            /// <summary>
            /// Draws nothing when the ID resolves to no prefab or the prefab's type is toggled off.
            /// The prefab's readable mesh is drawn at the spawner's transform.
            /// </summary>
            public static bool DrawEntityByID(UT_SpawnEntityByID idSpawner)
            {
                GameObject prefab = CL_AssetManager.GetAssetGameObject(idSpawner.idToSpawn, idSpawner.customDatabase);
                if (prefab == null) return false;
                if ((prefab.GetComponent<Denizen>() != null && !instance.denizenSpawnsToggle.isOn) ||
                    (prefab.GetComponent<Item_Object>() != null && !instance.itemSpawnsToggle.isOn)) return false;

                viewDraw.WireBox(idSpawner.transform.position, idSpawner.transform.rotation, new float3(0.5f));
                viewDraw.Label2D(idSpawner.transform.position,
                    $"ID Spawner\n{idSpawner.idToSpawn}\n{idSpawner.spawnSettings.spawnChance * 100f:F2}%",
                    16, Color.yellow);
                if (prefab.TryGetComponent(out MeshFilter meshFilter) && meshFilter.sharedMesh.isReadable)
                {
                    using var matrix = viewDraw.InLocalSpace(idSpawner.transform);
                    viewDraw.WireMesh(meshFilter.sharedMesh);
                }


                return true;
            }
            /// <summary>
            /// Skips the original Start whenever any table prefab has a Denizen component, whatever
            /// the allow-denizen toggle says. The marker is registered either way.
            /// </summary>
            [HarmonyPatch(typeof(UT_SPT_Spawner), "Start"), HarmonyPrefix]
            private static bool SPTSpawner_Entry(UT_SPT_Spawner __instance)
            {
                if (instance == null) return true;
                AddCached(new Tuple<Func<bool>, GameObject>(() => DrawSpawner(__instance), __instance.gameObject));
                if (__instance.spawnTable.spawnList.SelectMany(x => x.prefabs).Any(x => x.GetComponent<Denizen>() != null)) return false;
                return true;
            }
            /// <summary>
            /// Hidden when the table holds any denizen whose objectType is not "roach", so tables
            /// with no denizens or only roaches are drawn.
            /// </summary>
            public static bool DrawSpawner(UT_SPT_Spawner tableSpawner)
            {
                if (tableSpawner.spawnTable.spawnList.SelectMany(x => x.prefabs).Any(x =>
                        x.TryGetComponent<Denizen>(out var denizen) && denizen.objectType != "roach")) return false;
                viewDraw.WireBox(tableSpawner.transform.position, tableSpawner.transform.rotation, new float3(0.65f), Color.green);
                viewDraw.Label2D(tableSpawner.transform.position, "Table Spawner\n" + tableSpawner.gameObject.name, 16, Color.yellow);
                return true;
            }
            public static bool GenericDraw(GameObject obj, string textOverride = null)
            {
                // Deactivated objects, such as denizens turned off by the toggle, are not drawn
                // and cannot be hovered.
                if (!obj.activeSelf) return false;
                viewDraw.SphereOutline(obj.transform.position, 0.5f);
                viewDraw.Label2D(obj.transform.position, textOverride ?? obj.name, 16,
                    Color.yellow);
                return true;
            }
            /// <summary>
            /// Registers a marker but lets the original Start run.
            /// </summary>
            [HarmonyPatch(typeof(UT_TriggerSpawner), "Start"), HarmonyPrefix]
            private static bool TriggerSpawner_Entry(UT_TriggerSpawner __instance)
            {
                if (instance == null) return true;
                AddCached(new Tuple<Func<bool>, GameObject>(() => DrawTriggerSpawner(__instance), __instance.gameObject));
                return true;
            }       
            /// <summary>
            /// Ignores the denizen and item toggles and always reports the marker as drawn.
            /// </summary>
            public static bool DrawTriggerSpawner(UT_TriggerSpawner triggerSpawner)
            {
                viewDraw.WireBox(triggerSpawner.transform.position, triggerSpawner.transform.rotation, new float3(0.65f), Color.green);
                viewDraw.Label2D(triggerSpawner.transform.position, "Trigger Spawner\n" + triggerSpawner.gameObject.name, 16, Color.yellow);
                return true;
            }
            /// <summary>
            /// Runs after Denizen.Start. It records the denizen, deactivates it when denizen spawns
            /// are off, and registers a plain marker.
            /// </summary>
            [HarmonyPatch(typeof(Denizen), "Start"), HarmonyPostfix]
            private static void Denizen_Entry(Denizen __instance)
            {
                if (instance == null) return;
                if (!__instance.gameObject.activeInHierarchy)
                    Debug.LogWarning(__instance.gameObject.name + " wasnt active, still including, bug probably?");
                instance.startDenizens.Add(__instance);
                if (!instance.allowDenizenSpawnsToggle.isOn)
                    __instance.gameObject.SetActive(false);

                AddCached(new Tuple<Func<bool>, GameObject>(null!, __instance.gameObject));
            }      
            [HarmonyPatch(typeof(Item_Object), "Start"), HarmonyPostfix]
            private static void Item_Entry(Item_Object __instance)
            {
                if (instance == null) return;
                // Items get a plain marker, which AddCached keeps from replacing a spawner's entry
                // for the same object.
                AddCached(new Tuple<Func<bool>, GameObject>(null!, __instance.gameObject));
            }
            
            /// <summary>
            /// Returns false while the viewer exists, skipping the original scene and gamemode
            /// changes; with no instance they run normally.
            /// </summary>
            [HarmonyPatch(typeof(UT_GameStateController), "SetGamemode"), HarmonyPatch(typeof(UT_GameStateController), "RestartScene"), HarmonyPatch(typeof(UT_GameStateController), "LoadScene"), HarmonyPatch(typeof(UT_GameStateController), "LoadGamemode"), HarmonyPrefix]
            public static bool GameStateBlock()
            {
                return instance == null;
            }
        }
    }
}
