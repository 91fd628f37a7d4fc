// Stand-in for the game's world (World, WorldGenerator, ZoneSystem, Heightmap and its builder, clutter,
// spawners, weather, water, minimap, Game, camera, player profile and controls): the fields the plug-in
// reads and sets and the methods it calls or patches, with simple bodies. Ground height comes from the
// world generator's biome height, as in the game; the zone system places the locations and makes the zones
// around the player, each with its water volume at sea level, its heightmap (a mesh collider of the ground, a
// vertex every 2 m, on the terrain layer) and its vegetation (a few tries of each kind, where the biome and the
// forest factor ask for it), and the game spawns a new player at the start location once its zone is there; the
// camera looks from the local player's eyes. Once every player lies in bed in the afternoon or at night, the game has
// them sleep while time skips to the morning (EnvMan runs the clock fast to the time it is told). EnvMan's wind
// changes each frame. The Map button opens the large map and closes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s v && Equals(v);
    public override int GetHashCode() => x << 16 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x},{y})";
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public bool m_menu;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ023456789";
        return new string(Enumerable.Range(0, 10).Select(_ => chars[UnityEngine.Random.Range(0, chars.Length)]).ToArray());
    }
}

/// <summary>The game's terrain: a biome and a height for every point of the world.</summary>
public class WorldGenerator
{
    private static WorldGenerator m_instance;
    private readonly World world;
    private List<Vector2> m_lakes = new List<Vector2>();

    private WorldGenerator(World world) => this.world = world;

    internal static WorldGenerator instance => m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
        m_instance.Pregenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Pregenerate()
    {
        m_lakes = new List<Vector2>();
        var rng = new System.Random(world.m_seed);
        for (int i = 0; i < 16; i++)
        {
            m_lakes.Add(new Vector2(rng.Next(-10000, 10000), rng.Next(-10000, 10000)));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = new Vector2(wx, wy).magnitude;
        return d > 10000f ? Heightmap.Biome.Ocean : d > 6000f ? Heightmap.Biome.Plains : d > 3000f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool noMountainHeight = false)
    {
        mask = Color.black;
        return biome == Heightmap.Biome.Ocean ? 20f : 30f + Mathf.PerlinNoise(wx * 0.01f, wy * 0.01f) * 10f;
    }

    internal float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out _);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetForestFactor(Vector3 pos) => Mathf.PerlinNoise(pos.x * 0.01f, pos.z * 0.01f) * 1.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsAshlands(float x, float y) => y < -12000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsDeepnorth(float x, float y) => y > 12000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAshlandsOceanGradient(float x, float y) => Mathf.Clamp01((-y - 12000f) / 500f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static double DeepNorthWaveFade(float x, float y) => Mathf.Clamp01((y - 12000f) / 500f);
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    /// <summary>A round area kept free of vegetation.</summary>
    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 p, float r)
        {
            m_center = p;
            m_radius = r;
        }
    }

    /// <summary>A kind of vegetation: its prefab, in which biomes, how many tries a zone, and between which forest factors.</summary>
    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_max = 1;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public bool m_iconAlways;
        public bool m_iconPlaced;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly HashSet<Vector2s> generated = new HashSet<Vector2s>();
    private readonly HashSet<string> globalKeys = new HashSet<string>();

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    private void Awake() => instance = this;

    /// <summary>The server places the world's locations when it starts.</summary>
    private void Start()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            GenerateLocations();
        }
    }

    /// <summary>Runs each location's placement to its end.</summary>
    public void GenerateLocations()
    {
        foreach (var location in m_locations)
        {
            var routine = GenerateLocationsTimeSliced(location, Stopwatch.StartNew(), new ZPackage());
            while (routine.MoveNext())
            {
            }
        }
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance?.GetHeight(p.x, p.z) ?? m_waterLevel;

    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => generated.Contains(zone);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsZoneGenerated(Vector2s zoneID) => generated.Contains(zoneID);

    public bool GetGlobalKey(string name) => globalKeys.Any(k => k == name || k.StartsWith(name + " "));

    public bool GetGlobalKey(string name, out string value)
    {
        var key = globalKeys.FirstOrDefault(k => k == name || k.StartsWith(name + " "));
        value = key == null || key == name ? "" : key.Substring(name.Length + 1);
        return key != null;
    }

    public void SetGlobalKey(string name)
    {
        globalKeys.RemoveWhere(k => k == name.Split(' ')[0] || k.StartsWith(name.Split(' ')[0] + " "));
        globalKeys.Add(name);
    }

    public void RemoveGlobalKey(string name) => globalKeys.RemoveWhere(k => k == name || k.StartsWith(name + " "));

    public bool FindLocations(string name, ref List<LocationInstance> locations)
    {
        locations.AddRange(m_locationInstances.Values.Where(l => l.m_location.m_prefabName == name));
        return locations.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated) =>
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        // One of each location, at the first dry zone centre on a walk out from the middle of the world.
        for (int ring = 0; ring < 150; ring++)
        {
            for (int i = 0; i < Math.Max(1, ring * 8); i++)
            {
                float a = i * Mathf.PI * 2 / Math.Max(1, ring * 8);
                var p = GetZonePos(GetZone(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring * c_ZoneSize));
                p.y = GetGroundHeight(p);
                if (p.y > m_waterLevel && !m_locationInstances.ContainsKey(GetZone(p)))
                {
                    RegisterLocation(location, p, false);
                    yield break;
                }
            }

            yield return null;
        }
    }

    /// <summary>Keeps the zones around the local player (or the reference point) made; a dedicated server has no player here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Player.m_localPlayer != null || !ZNet.instance.IsDedicated())
        {
            CreateLocalZones(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : ZNet.instance.GetReferencePosition());
        }
    }

    /// <summary>Makes the zones of the active area around the point with their locations, the first time they are needed; true if it made any.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CreateLocalZones(Vector3 refPoint)
    {
        bool made = false;
        var centre = GetZone(refPoint);
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
        {
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                var zone = new Vector2s(centre.x + dx, centre.y + dy);
                if (generated.Add(zone))
                {
                    made = true;
                    SpawnZone(zone);
                }
            }
        }

        return made;
    }

    /// <summary>
    /// The zone's own object at its centre, with its water volume at sea level and its heightmap as children; then its
    /// locations and its vegetation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnZone(Vector2s zone)
    {
        var root = new GameObject("_Zone").transform;
        root.position = GetZonePos(zone);
        var water = new GameObject("Water", typeof(WaterVolume)).transform;
        water.SetParent(root);
        water.position = root.position + Vector3.up * m_waterLevel;
        var ground = new GameObject("Terrain", typeof(MeshCollider)) { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.SetParent(root, false);
        var hmap = ground.AddComponent<Heightmap>();
        hmap.Generate();
        var clear = new List<ClearArea>();
        var spawned = new List<GameObject>();
        PlaceLocations(zone, root.position, transform, hmap, clear, SpawnMode.Full, spawned);
        PlaceVegetation(zone, root.position, transform, hmap, clear, SpawnMode.Full, spawned);
    }

    /// <summary>
    /// Of each kind of vegetation, its tries at spots of the zone (the same spots each time): one grows where the
    /// heightmap's biome is the kind's, above the water, outside the clear areas, and the forest factor is within the
    /// kind's thresholds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas,
        SpawnMode mode, List<GameObject> spawnedObjects)
    {
        var rng = new System.Random(zoneID.GetHashCode());
        foreach (var kind in m_vegetation)
        {
            for (int i = 0; i < kind.m_max; i++)
            {
                var p = zoneCenterPos + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * c_ZoneSize;
                var rot = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                p.y = GetGroundHeight(p);
                float forest = WorldGenerator.GetForestFactor(p);
                if ((hmap.GetBiome(p) & kind.m_biome) != 0 && p.y > m_waterLevel && forest >= kind.m_forestTresholdMin
                    && forest < kind.m_forestTresholdMax && !clearAreas.Any(c => Utils.LengthXZ(c.m_center - p) < c.m_radius))
                {
                    spawnedObjects.Add(Instantiate(kind.m_prefab, p, rot));
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas,
        SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (m_locationInstances.TryGetValue(zoneID, out var li) && !li.m_placed && li.m_location.m_prefab.Asset != null)
        {
            spawnedObjects.Add(Instantiate(li.m_location.m_prefab.Asset, li.m_position, Quaternion.identity));
            li.m_placed = true;
            m_locationInstances[zoneID] = li;
        }
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, Ocean = 256, Mistlands = 512 }

    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    private Mesh m_renderMesh;
    private int m_width = 32;
    private float m_scale = 2f;
    private bool m_isDistantLod;

    public bool IsDistantLod => m_isDistantLod;

    /// <summary>The colour a biome is painted with (its splat weights).</summary>
    public static Color GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Swamp => new Color(1f, 0f, 0f, 0f),
        Biome.Mountain => new Color(0f, 1f, 0f, 0f),
        Biome.BlackForest => new Color(0f, 0f, 1f, 0f),
        Biome.Plains => new Color(0f, 0f, 0f, 1f),
        Biome.AshLands => new Color(1f, 0f, 0f, 1f),
        Biome.Mistlands => new Color(0f, 0f, 1f, 1f),
        _ => new Color(0f, 0f, 0f, 0f),
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        WorldGenerator.instance?.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean) ?? Biome.None;

    /// <summary>The ground's collision mesh: a vertex every m_scale metres at the world generator's height, given to the collider.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Generate()
    {
        int n = m_width + 1;
        var verts = new Vector3[n * n];
        var tris = new List<int>();
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                var p = transform.position + new Vector3((x - m_width / 2f) * m_scale, 0f, (z - m_width / 2f) * m_scale);
                verts[z * n + x] = new Vector3(p.x, WorldGenerator.instance?.GetHeight(p.x, p.z) ?? 0f, p.z) - transform.position;
                if (x < m_width && z < m_width)
                {
                    int i = z * n + x;
                    tris.AddRange(new[] { i, i + n, i + 1, i + 1, i + n, i + n + 1 });
                }
            }
        }

        GetComponent<MeshCollider>().sharedMesh = new Mesh { name = "heightmap", vertices = verts, triangles = tris.ToArray() };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildRenderMesh()
    {
        m_renderMesh ??= new Mesh { name = "heightmap" };
        int n = m_width + 1;
        var verts = new List<Vector3>();
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                var p = transform.position + new Vector3((x - m_width / 2f) * m_scale, 0f, (z - m_width / 2f) * m_scale);
                verts.Add(new Vector3(p.x, WorldGenerator.instance?.GetHeight(p.x, p.z) ?? 0f, p.z) - transform.position);
            }
        }

        m_renderMesh.SetVertices(verts);
    }
}

/// <summary>Builds terrain data for areas on a thread, keeping at most 16 finished areas.</summary>
public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    private readonly object m_lock = new object();
    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (!m_toBuild.Any(b => b.IsEqual(center, width, scale, distantLod, worldGen)))
            {
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildThread()
    {
        lock (m_lock)
        {
            while (m_toBuild.Count > 0 && m_ready.Count < 16)
            {
                m_ready.Add(m_toBuild[0]);
                m_toBuild.RemoveAt(0);
            }
        }
    }
}

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
    }

    public Settings m_settings = new Settings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_minAlt, m_maxAlt = 1000f;
        public bool m_snapToWater;
        public float m_minOceanDepth, m_maxOceanDepth;
        public float m_minVegetation, m_maxVegetation;
        public bool m_onCleared, m_onUncleared = true;
        public float m_maxTilt = 90f;
        public bool m_inForest;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter.m_prefab != null)
        {
            Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        }
    }
}

public class RandEventSystem : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomEvent(float dt) { }
}

/// <summary>One kind of weather: light, fog, wind and what it does to the player.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_default, m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight, m_alwaysDark;
    public Color m_ambColorNight, m_ambColorDay;
    public Color m_fogColorNight, m_fogColorMorning, m_fogColorDay, m_fogColorEvening;
    public Color m_fogColorSunNight, m_fogColorSunMorning, m_fogColorSunDay, m_fogColorSunEvening;
    public float m_fogDensityNight, m_fogDensityMorning, m_fogDensityDay, m_fogDensityEvening;
    public Color m_sunColorNight, m_sunColorMorning, m_sunColorDay, m_sunColorEvening;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_windMin, m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public float m_rainCloudAlpha;
    public float m_snowBuildup;
    public float m_cloudOpacityNight, m_cloudOpacityMorning, m_cloudOpacityDay, m_cloudOpacityEvening;
    public Gradient m_auroraColors;
    public float m_auroraIntensityNight, m_auroraIntensityMorning, m_auroraIntensityDay, m_auroraIntensityEvening;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private bool m_skipTime;
    private double m_skipToTime, m_timeSkipSpeed = 1.0;
    private string m_forceEnv = "";
    private float debugWindAngle = -1f, debugWindIntensity;
    private Vector3 windDir;
    private float windIntensity;

    private void Awake() => instance = this;

    private static float DayFraction => instance == null ? 0.5f : instance.m_debugTimeOfDay ? instance.m_debugTime
        : (float)(ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec);
    public static bool IsNight() => DayFraction < 0.25f || DayFraction > 0.75f;
    public static bool IsAfternoon() => DayFraction > 0.5f && DayFraction <= 0.75f;
    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public bool IsTimeSkipping() => m_skipTime;
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    public void SetDebugWind(float angle, float intensity)
    {
        debugWindAngle = angle;
        debugWindIntensity = intensity;
    }

    public void ResetDebugWind() => debugWindAngle = -1f;

    /// <summary>Where the wind blows (flat, of length 1).</summary>
    public Vector3 GetWindDir() => windDir;

    /// <summary>How hard it blows, 0 to 1.</summary>
    public float GetWindIntensity() => windIntensity;

    /// <summary>Skips time to the next morning (sunrise, a quarter into the day), in twelve seconds.</summary>
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double morning = Math.Floor(now / m_dayLengthSec) * m_dayLengthSec + m_dayLengthSec * 0.25;
        if (morning <= now)
        {
            morning += m_dayLengthSec;
        }

        m_skipTime = true;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
    }

    /// <summary>While time skips, it runs m_timeSkipSpeed seconds a second until m_skipToTime; the wind changes.</summary>
    private void Update()
    {
        if (m_skipTime)
        {
            double time = ZNet.instance.GetTimeSeconds() + Time.deltaTime * m_timeSkipSpeed;
            m_skipTime = time < m_skipToTime;
            ZNet.instance.SetNetTime(Math.Min(time, m_skipToTime));
        }

        UpdateWind((long)ZNet.instance.GetTimeSeconds(), Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride() => m_forceEnv;

    /// <summary>The wind of the moment: past 10500 m from the centre it blows hard toward the middle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWind(long timeSec, float dt)
    {
        var p = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        float d = new Vector2(p.x, p.z).magnitude;
        if (debugWindAngle >= 0f)
        {
            windDir = new Vector3(Mathf.Sin(debugWindAngle * Mathf.Deg2Rad), 0f, Mathf.Cos(debugWindAngle * Mathf.Deg2Rad));
            windIntensity = debugWindIntensity;
        }
        else if (d > 10500f)
        {
            windDir = new Vector3(-p.x / d, 0f, -p.z / d);
            windIntensity = 1f;
        }
        else
        {
            float a = timeSec % 3600 / 3600f * Mathf.PI * 2;
            windDir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            windIntensity = 0.5f;
        }
    }
}

public class WaterVolume : MonoBehaviour
{
    private float m_forceDepth = -10000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return m_forceDepth >= 0f ? transform.position.y + m_forceDepth : Utils.LengthXZ(point) > 10500f ? level - 100f : level;
    }
}

public enum LiquidType { Water, Tar, All = 10 }

public static class Floating
{
    /// <summary>The surface of the liquid at a point, or -10000 where there is none.</summary>
    /// <summary>The water surface at a point, from the nearest water volume (kept in previousAndOut).</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut ??= UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None)
            .OrderBy(w => (w.transform.position - p).sqrMagnitude).FirstOrDefault();
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : -10000f;
    }

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        type == LiquidType.Tar ? -10000f : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    private string m_cachedMinimapMetaPath = "";
    private readonly List<PinData> m_pins = new List<PinData>();
    private MapMode mode = MapMode.Small;

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.mode == MapMode.Large;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) => this.mode = mode;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    /// <summary>The Map button opens the large map, or closes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("Map"))
        {
            SetMapMode(mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryLoadMinimapTextureData(int worldSeed) => System.IO.File.Exists(m_cachedMinimapMetaPath);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateWorldMap() { }
}

/// <summary>Who wrote a pin, on which platform.</summary>
public struct PlatformUserID
{
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public string m_StartLocation = "StartTemple";
    public float m_respawnLoadDuration = 8f;
    private bool m_respawnAfterDeath;
    private float m_respawnWait;
    private bool m_sleeping;
    private double m_lastSleepTime;

    private void Awake() => instance = this;

    /// <summary>The calls that put the players to sleep and wake them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance.Register("SleepStart", _ => Player.m_localPlayer?.SetSleeping(true));
        ZRoutedRpc.instance.Register("SleepStop", _ => Player.m_localPlayer?.SetSleeping(false));
    }

    /// <summary>Until the local player is there (none on a dedicated server): finds the spawn point and, once its area is loaded, spawns the player.</summary>
    private void Update()
    {
        if (Player.m_localPlayer == null && !ZNet.instance.IsDedicated() && FindSpawnPoint(out var point, out _, Time.deltaTime))
        {
            SpawnPlayer(point, true);
        }

        UpdateSleeping();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowIntro() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Player SpawnPlayer(Vector3 spawnPoint, bool spawnValkyrie)
    {
        var p = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = p;
        p.OnSpawned(spawnValkyrie);
        return p;
    }

    /// <summary>A new character starts at the start location; the point is used once the zones around it are loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        var found = new List<ZoneSystem.LocationInstance>();
        point = ZoneSystem.instance.FindLocations(m_StartLocation, ref found) ? found[0].m_position : Vector3.zero;
        ZNet.instance.SetReferencePosition(point);
        return ZNetScene.instance.IsAreaReady(point);
    }

    /// <summary>
    /// On the server: once every player lies in bed in the afternoon or at night (ten seconds after the last sleep), time
    /// skips to the morning and everybody sleeps; when the skip ends, everybody wakes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
        if (!ZNet.instance.IsServer())
        {
            return;
        }

        if (m_sleeping)
        {
            if (!EnvMan.instance.IsTimeSkipping())
            {
                m_sleeping = false;
                m_lastSleepTime = ZNet.instance.GetTimeSeconds();
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            }
        }
        else if (!EnvMan.instance.IsTimeSkipping() && (EnvMan.IsAfternoon() || EnvMan.IsNight()) && EverybodyIsTryingToSleep()
                 && ZNet.instance.GetTimeSeconds() - m_lastSleepTime > 10.0)
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
        }
    }

    /// <summary>Whether there are players and all of them lie in bed.</summary>
    private bool EverybodyIsTryingToSleep()
    {
        var players = ZNet.instance.GetAllCharacterZDOS();
        return players.Count > 0 && players.All(z => z.GetBool(ZDOVars.s_inBed));
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float shake;

    private void Awake() => instance = this;

    public static bool InFreeFly() => false;

    public void AddShake(Vector3 point, float range, float strength, bool continous = false)
    {
        if (Vector3.Distance(point, transform.position) < range)
        {
            shake = Mathf.Max(shake, strength);
        }
    }

    /// <summary>The camera looks from the local player's eyes the way the player faces; a shake dies down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        shake = Mathf.Max(0f, shake - Time.deltaTime);
        if (Player.m_localPlayer != null)
        {
            transform.SetPositionAndRotation(Player.m_localPlayer.GetEyePoint(), Player.m_localPlayer.transform.rotation);
        }
    }
}

public class PlayerProfile
{
    private Vector3 logoutPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLogoutPoint(Vector3 point) => logoutPoint = point;
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
}

public class CinematicsManager : MonoBehaviour
{
    public enum Settings { OnWorldSave }

    public delegate void VideoCompleteAction();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Play(Settings firstWithSetting, VideoCompleteAction onComplete)
    {
        onComplete?.Invoke();
        return true;
    }
}
