// Stand-in for the game that loads the plug-in (its classes, in the global namespace), plain: the members
// that the viewer and the example use, with just the behaviour they rely on. The host fills the asset database.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps a static AssetDatabase that the lookups search by level name, region name or entity ID,
/// with a non-null customDatabase taking its place. Spawning is random: SpawnSettings.Roll passes
/// with probability spawnChance, and Pick subtracts each asset's chance from a roll over their sum,
/// taking the asset that brings it below zero (chances 1 and 3, roll 2.5: 1.5, then -1.5, so the
/// second). Spawn instantiates between min and max picks, both inclusive, and skips null picks. The
/// singleton fields are set in Awake and stay null until that component wakes; CL_GameManager.Awake
/// also resets its statics and locks the cursor, while most other members only store what they are
/// given or do nothing.
/// </summary>
public class CL_AssetManager
{
    public static AssetDatabase database = new();

    public static AssetDatabase GetFullCombinedAssetDatabase() => database;
    public static LevelAsset GetLevelAsset(string name) => database.levelAssets.FirstOrDefault(a => a.level.levelName == name);
    public static M_Region GetRegionAsset(string name) => database.regionAssets.FirstOrDefault(r => r.name == name);
    public static GameObject GetAssetGameObject(string id, AssetDatabase customDatabase) => (customDatabase ?? database).entities.GetValueOrDefault(id);

    public class AssetDatabase
    {
        public List<LevelAsset> levelAssets = new();
        public List<M_Region> regionAssets = new();
        public Dictionary<string, GameObject> entities = new();
    }

    public class LevelAsset
    {
        public M_Level level;
    }
}

public class M_Region : ScriptableObject
{
    public List<SubregionGroup> subregionGroups = new();

    public class SubregionGroup
    {
        public string name;
        public List<Subregion> subregions = new();
    }

    public class Subregion
    {
        public List<LevelGroup> levelGroups = new();
    }

    public class LevelGroup
    {
        public List<LevelReference> levelReferences = new();
    }

    public class LevelReference
    {
        public M_Level level;
    }
}

public class M_Level : MonoBehaviour
{
    public string levelName;
    public SpawnTable.SpawnSettings spawnSettings = new();
    public float massSpeedMult = 1;
    public bool safeArea, showInLevelList = true, allowEvents = true;
    public List<string> tags = new();
    public Transform spawnPosition;
}

public class SpawnTable : ScriptableObject
{
    public List<SpawnTableAsset> spawnList = new();

    /// <summary>Picks an asset by its chance among the others, then one of its prefabs.</summary>
    internal GameObject Pick()
    {
        double roll = Random.Shared.NextDouble() * spawnList.Sum(a => a.spawnSettings.spawnChance);
        foreach (SpawnTableAsset asset in spawnList)
            if ((roll -= asset.spawnSettings.spawnChance) < 0) return asset.prefabs[Random.Shared.Next(asset.prefabs.Count)];
        return null;
    }

    internal static void Spawn(Transform at, int min, int max, Func<GameObject> pick)
    {
        for (int count = Random.Shared.Next(min, max + 1); count > 0; count--)
            if (pick() is GameObject prefab) Instantiate(prefab, at).transform.position = at.position;
    }

    public class SpawnTableAsset
    {
        public List<GameObject> prefabs = new();
        public SpawnSettings spawnSettings = new();
    }

    public class SpawnSettings
    {
        public float spawnChance = 1;
        public bool useFlags, useProgressionUnlock, useStats, useHardMode, checkStatList;
        public List<string> flagWhitelist = new(), flagBlacklist = new();
        public string unlockName, sessionStat;
        public int sessionStatMin, sessionStatMax;
        public List<StatCheck> statCheckers = new();

        internal bool Roll() => Random.Shared.NextDouble() < spawnChance;

        public class StatCheck
        {
            public string statName;
            public Evaluation evaluation;
            public int evaluationInteger;

            public enum Evaluation { Equals, LesserThan, GreaterThan }
        }
    }
}

public class UT_SpawnChance : MonoBehaviour
{
    public SpawnTable.SpawnSettings spawnSettings = new();

    private void Start()
    {
        if (!spawnSettings.Roll()) Destroy(gameObject);
    }
}

public class UT_SpawnEntityByID : MonoBehaviour
{
    public string idToSpawn;
    public SpawnTable.SpawnSettings spawnSettings = new();
    public bool spawnOnStart;
    public CL_AssetManager.AssetDatabase customDatabase;

    private void Start()
    {
        if (spawnOnStart) Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (spawnSettings.Roll()) SpawnCustom(idToSpawn);
    }

    public void SpawnCustom(string id) => Instantiate(CL_AssetManager.GetAssetGameObject(id, customDatabase), transform).transform.position = transform.position;
}

public class UT_SPT_Spawner : MonoBehaviour
{
    public int minSpawnAmount, maxSpawnAmount;
    public SpawnTable spawnTable;
    public bool spawnOnStart;

    private void Start()
    {
        if (spawnOnStart) SpawnTable.Spawn(transform, minSpawnAmount, maxSpawnAmount, spawnTable.Pick);
    }
}

public class UT_TriggerSpawner : MonoBehaviour
{
    public int minSpawnAmount, maxSpawnAmount;
    public SpawnTable spawnTable;
    public List<GameObject> spawnObjects = new();
    public SpawnTable.SpawnSettings spawnSettings = new();
    public bool spawnOnStart;

    private void Start()
    {
        if (spawnOnStart)
            SpawnTable.Spawn(transform, minSpawnAmount, maxSpawnAmount, spawnTable != null ? spawnTable.Pick : () => spawnObjects[Random.Shared.Next(spawnObjects.Count)]);
    }
}

public class Item
{
    public string itemName;
}

public class Item_Object : MonoBehaviour
{
    public Item itemData = new();

    private void Start() { }
}

public class Denizen : MonoBehaviour
{
    public string entityPrefabID, objectType;

    private void Start() { }
}

public class CL_Prop : MonoBehaviour
{
    public string entityPrefabID;
}

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;

    private void Awake() => instance = this;

    public void UnloadAllLevels()
    {
        foreach (Transform level in transform) Destroy(level.gameObject);
    }
}

public class HandholdManager : MonoBehaviour
{
    public GameObject level;

    public void LoadHandholds(GameObject level) => this.level = level;
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static bool noTarget, showCursor;
    private static float timescale;
    public bool freecam;

    private void Awake()
    {
        gMan = this;
        (noTarget, showCursor, timescale) = (false, false, 1);
        Cursor.lockState = CursorLockMode.Locked;
    }

    public static bool isDead() => false;
    public static void SetTimescale(float value) => timescale = value;
    public static float GetBaseTimescale() => timescale;
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;
    public Camera cam;
    public List<Hand> hands = new();
    public bool noclip, godMode;

    public Transform camTransform => cam.transform;

    private void Awake() => playerObject = this;

    public void Teleport(Vector3 position) => transform.position = camTransform.position = position;
    public void SetGodMode(bool value) => godMode = value;
    public void LockCamera() { }
    public void UnlockCamera() { }

    public class Hand
    {
        public Behaviour handSprite;
    }
}

/// <summary>The free camera: ToggleActive switches it and gMan.freecam; while active, W moves it forward.</summary>
public class DebugCameraController : MonoBehaviour
{
    public Camera cam;
    public Vector3 targetRotation;

    public void ToggleActive(string[] args) => CL_GameManager.gMan.freecam = enabled = bool.Parse(args[0]);

    private void Update()
    {
        if (Input.GetKey(KeyCode.W)) transform.position += transform.forward;
    }
}

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public CrosshairController crosshairController = new();

    private void Awake() => instance = this;

    public class CrosshairController
    {
        public bool visible = true;
        public void SetCrosshairVisibility(bool value) => visible = value;
    }
}

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;

    private void Awake() => instance = this;
}

/// <summary>Each call logs what it would load and keeps it in loading.</summary>
public class UT_GameStateController : MonoBehaviour
{
    public string loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGamemode(string gamemode) => Debug.Log(loading = "gamemode " + gamemode);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene() => Debug.Log(loading = "scene restart");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadScene(string scene) => Debug.Log(loading = "scene " + scene);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGamemode(string gamemode) => Debug.Log(loading = "gamemode " + gamemode);
}
