/*
 * Stand-in for the game's world, which cannot be had here: zones, global keys and start locations,
 * networked objects (ZDOs) and prefabs, the world generator, the minimap with its map material,
 * the environments and the raid system. The world is a plain function of position: one round
 * island around the origin, ringed by Meadows, Black Forest and Swamp, in an ocean.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that stays the same across runs and processes (32-bit FNV-1a over the characters).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public enum GlobalKeys { NoPortals }

public struct Vector2s
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
}

public struct SimulationDistance { }

public class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private readonly SortedSet<string> m_globalKeys = new SortedSet<string>();

    private void Awake() { instance = this; }

    /// <summary>
    /// Zones are 64 m squares centred on multiples of 64.
    /// </summary>
    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        bool found = false;
        foreach (LocationInstance location in m_locationInstances)
        {
            if (location.m_name != name || found && Vector3.Distance(location.m_position, point) >= Vector3.Distance(closest.m_position, point)) continue;
            closest = location;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// The height comes straight from the world generator and the result is always true here,
    /// whereas the game looks for terrain under the point and can report that there is no ground.
    /// </summary>
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        WorldGenerator generator = WorldGenerator.instance;
        height = generator == null ? 0f : generator.GetBiomeHeight(generator.GetBiome(point), point.x, point.z, out _);
        return true;
    }

    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key.ToString().ToLowerInvariant()); }

    public void RemoveGlobalKey(GlobalKeys key)
    {
        if (m_globalKeys.Remove(key.ToString().ToLowerInvariant())) SendGlobalKeys(0L);
    }

    private void GlobalKeyAdd(string key, bool canSaveToServerOptionKeys) { m_globalKeys.Add(key.ToLowerInvariant()); }

    /// <summary>
    /// Sends the key list to the given peer, or to every peer for 0.
    /// </summary>
    private void SendGlobalKeys(long peer)
    {
        if (!ZNet.instance) return;
        var keys = new ZPackage();
        keys.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) keys.Write(key);
        foreach (ZNetPeer target in ZNet.instance.GetPeers())
            if (peer == 0L || target.m_uid == peer) target.m_rpc.Invoke("GlobalKeys", keys);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;
    private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
    internal bool destroyed;

    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 value) { position = value; }
    public Quaternion GetRotation() { return rotation; }
    public void SetRotation(Quaternion value) { rotation = value; }
    public int GetPrefab() { return prefab; }
    public void SetPrefab(int value) { prefab = value; }
    public long GetOwner() { return owner; }
    public void SetOwner(long value) { owner = value; }
    public bool IsValid() { return !destroyed; }
    public bool GetBool(int hash, bool defaultValue = false) { return bools.TryGetValue(hash, out bool value) ? value : defaultValue; }
    public void Set(int hash, bool value) { bools[hash] = value; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private static readonly int[] portalPrefabs = { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextID = 1;

    public ZDOMan(long session) { sessionID = session; }

    public static long GetSessionID() { return sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, nextID++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return objects.TryGetValue(id, out var zdo) ? zdo : null; }

    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        foreach (ZDO zdo in objects.Values) if (Array.IndexOf(portalPrefabs, zdo.GetPrefab()) >= 0) portals.Add(zdo);
        return portals;
    }

    /// <summary>
    /// Only objects whose own zone equals the sector are gathered here. The distance argument is
    /// ignored and distantSectorObjects is never filled, whereas the game's manager also collects
    /// objects from the zones around the sector.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in objects.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (zone.x == sector.x && zone.y == sector.y) sectorObjects.Add(zdo);
        }
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.destroyed = true;
        objects.Remove(zdo.m_uid);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs) if (prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }
}

/// <summary>
/// Links a scene object to its ZDO. RPCs on the object are routed to the target peer by name.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID(); }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { ZRoutedRpc.instance.InvokeRoutedRPC(targetID, method, parameters); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public string m_StartLocation = "StartTemple";
    public GameObject m_playerPrefab;

    private void Awake() { instance = this; }
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

/// <summary>
/// Height falls from 60 m at the origin by 1 m every 25 m, so the island's shore (30 m, the water
/// level) is 750 m out.
/// </summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f)
    {
        double distance = Math.Sqrt(wx * wx + wy * wy);
        return distance < 250 ? Heightmap.Biome.Meadows : distance < 500 ? Heightmap.Biome.BlackForest : distance < 750 ? Heightmap.Biome.Swamp : Heightmap.Biome.Ocean;
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask)
    {
        mask = new Color(biome == Heightmap.Biome.BlackForest ? 1f : 0f, 0f, 0f, 0f);
        return 60f - (float)Math.Sqrt(wx * wx + wy * wy) / 25f;
    }
}

/// <summary>
/// The large map's material uses the map shader with eight small textures whose names and sizes
/// match the placeholder bundle in stubs/StreamingAssets.
/// </summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public RawImage m_mapImageLarge;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public Color m_meadowsColor = new Color(0.45f, 0.65f, 0.25f);
    public Color m_ashlandsColor = new Color(0.7f, 0.25f, 0.15f);
    public Color m_blackforestColor = new Color(0.35f, 0.45f, 0.2f);
    public Color m_deepnorthColor = new Color(0.9f, 0.95f, 1f);
    public Color m_heathColor = new Color(0.8f, 0.75f, 0.35f);
    public Color m_swampColor = new Color(0.5f, 0.4f, 0.3f);
    public Color m_mountainColor = new Color(0.85f, 0.85f, 0.85f);
    public Color m_mistlandsColor = new Color(0.3f, 0.3f, 0.35f);

    private void Awake()
    {
        instance = this;
        var material = new Material(Shader.Find("Custom/mapshader")) { name = "MapMaterial (Instance)" };
        string[] properties = { "_BackgroundTex", "_FogLayerTex", "_WaterTex", "_lavaTex", "_MountainTex", "_CloudTex", "_ForestTex", "_SpaceTex" };
        string[] names = { "map_background", "map_fog", "map_water", "map_lava", "map_mountain", "map_cloud", "map_forest", "map_space" };
        for (int i = 0; i < properties.Length; i++)
            material.SetTexture(properties[i], new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = names[i] });
        m_mapImageLarge = gameObject.AddComponent<RawImage>();
        m_mapImageLarge.material = material;
    }

    /// <summary>
    /// Red marks forest, which on the stand-in world is the Black Forest ring.
    /// </summary>
    private Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome)
    {
        return new Color(biome == Heightmap.Biome.BlackForest ? 1f : 0f, 0f, 0f, 0f);
    }
}

public sealed class EnvSetup
{
    public string m_name;
    public float m_sunAngle;
    public float m_lightIntensityDay;
    public Color m_sunColorDay, m_ambColorDay, m_fogColorSunDay;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public readonly List<EnvSetup> m_environments = new List<EnvSetup>();

    private void Awake()
    {
        instance = this;
        m_environments.Add(new EnvSetup { m_name = "Clear", m_sunAngle = 60f, m_lightIntensityDay = 1.2f, m_sunColorDay = new Color(1f, 0.9f, 0.75f), m_ambColorDay = new Color(0.45f, 0.5f, 0.6f), m_fogColorSunDay = new Color(0.8f, 0.7f, 0.5f) });
    }
}

public sealed class RandomEvent
{
    public string m_name;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_randomEvent;
    public float m_eventTimer;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomEvent(float dt) { m_eventTimer += dt; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos) { m_randomEvent = ev; }

    public void ResetRandomEvent() { m_randomEvent = null; }
}
