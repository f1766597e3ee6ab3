/*
 * Waits until the game's manager exists, then builds the level viewer's interface in code on one
 * hidden root and fills UI_LevelViewer's fields with it. The root holds a window (region dropdown,
 * toggles, a level list and a controls text), a level info panel and a hidden item info panel.
 * Templates for subregion lists and level buttons sit apart, under an inactive holder. The
 * dropdown and two toggles are wired to the viewer's event methods, and only then is the root
 * activated.
 */
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LevelViewer
{
    [BepInPlugin("LevelViewer", "Level Viewer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin instance = null!;
        /// <summary>
        /// Set before anything is built, so the build never runs twice, even if it throws partway.
        /// </summary>
        private bool built;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Builds the viewer once a game runs. The root is activated last, so Awake finds its fields.
        /// </summary>
        private void Update()
        {
            // Update returns here on every frame until CL_GameManager.gMan is set, which that
            // manager's Awake does, so the plug-in can wake before the game does.
            if (built || CL_GameManager.gMan == null) return;
            built = true;
            GameObject root = new("LevelViewer");
            root.SetActive(false);
            UI_LevelViewer viewer = root.AddComponent<UI_LevelViewer>();
            GameObject content = viewer.windowContent = Child("windowContent", root);
            viewer.regionDropdown = Child("regionDropdown", content).AddComponent<TMP_Dropdown>();
            // Initial states are set before any listener is added, so setting them fires nothing
            // in the viewer.
            viewer.hideAllSpawnsToggle = AddToggle("hideAllSpawnsToggle", content, false);
            viewer.denizenSpawnsToggle = AddToggle("denizenSpawnsToggle", content, true);
            viewer.itemSpawnsToggle = AddToggle("itemSpawnsToggle", content, true);
            viewer.allowDenizenSpawnsToggle = AddToggle("allowDenizenSpawnsToggle", content, true);
            viewer.showFullNamesToggle = AddToggle("showFullNamesToggle", content, false);
            // Made with RectTransform as its transform so that the cast holds; Child would give a
            // plain Transform, and the cast would throw.
            viewer.levelListContent = (RectTransform)new GameObject("levelListContent", typeof(RectTransform)).transform;
            viewer.levelListContent.SetParent(content.transform);
            viewer.controlsText = AddText(Child("controlsText", content));
            viewer.levelInfoText = AddText(Child("levelInfoText", Child("levelInfoPanel", root)));
            GameObject itemPanel = Child("itemInfoPanel", root);
            viewer.itemInfoText = AddText(Child("itemInfoText", itemPanel));
            itemPanel.SetActive(false);

            // The templates stay active under an inactive holder, so their copies are active.
            GameObject templates = new("templates");
            templates.SetActive(false);
            // The templates are not under the root, so Host.Shown and any search of the window
            // never reach them.
            viewer.subregionListPrefab = Child("subregionList", templates);
            AddButton(Child("regionsubregheader", viewer.subregionListPrefab));
            Child("subregionholder", viewer.subregionListPrefab);
            viewer.levelButtonPrefab = AddButton(Child("levelButton", templates)).gameObject;

            // A region change and the full-names toggle both go through
            // Event_RegionDropdownChanged; the hide-all, denizen and item toggles get no listener
            // here.
            viewer.regionDropdown.onValueChanged.AddListener(_ => viewer.Event_RegionDropdownChanged());
            viewer.showFullNamesToggle.onValueChanged.AddListener(_ => viewer.Event_RegionDropdownChanged());
            viewer.allowDenizenSpawnsToggle.onValueChanged.AddListener(_ => viewer.Event_DenizenToggleChanged());
            root.SetActive(true);
        }

        private static GameObject Child(string name, GameObject parent)
        {
            GameObject child = new(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        private static Toggle AddToggle(string name, GameObject parent, bool isOn)
        {
            Toggle toggle = Child(name, parent).AddComponent<Toggle>();
            toggle.isOn = isOn;
            return toggle;
        }

        private static TMP_Text AddText(GameObject target) => target.AddComponent<TextMeshProUGUI>();

        /// <summary>
        /// The label sits on a child named Text, which is where a search such as Host's click,
        /// through GetComponentInChildren, finds it.
        /// </summary>
        private static Button AddButton(GameObject target)
        {
            AddText(Child("Text", target));
            return target.AddComponent<Button>();
        }
    }
}
