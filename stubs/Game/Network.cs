// Plain stand-in for the game's networking and world services, with one peer: this process is the
// server and owns every ZDO it creates; RPCs and routed RPCs are delivered locally at once; network
// time advances with engine time. Also the game's small helpers (stable string hashes, prefab
// names, cheat flags, global keys, biomes) and its localization table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's networking, object and world services for a single peer that is always the
/// server. A ZNetView creates and owns a ZDO in Awake, ZNetScene maps each ZDO to its view, and
/// ZDOMan keeps live ZDOs and records destroyed ones with a time. ZDO values sit in separate tables
/// per value type, keyed by stable string hashes, and RPCs and routed RPCs run their local handler
/// at once with this peer as the sender. The file also holds the game's small helpers: prefab
/// names, global keys, biomes, cheat flags and a localization table.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab an instance came from: the name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    /// <summary>As in the game, each value type has its own table: GetLong does not see Set(name, int). Bools are ints.</summary>
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    private long m_owner;
    private Vector3 m_position;

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public ZDOID m_uid;
    public int m_prefab;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_values[(typeof(float), hash)] = value;
    public void Set(int hash, int value) => m_values[(typeof(int), hash)] = value;
    public void Set(int hash, long value) => m_values[(typeof(long), hash)] = value;
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) => m_values[(typeof(string), hash)] = value;
    public void Set(int hash, Vector3 value) => m_values[(typeof(Vector3), hash)] = value;
    public void Set(int hash, ZDOID value) => m_values[(typeof(ZDOID), hash)] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, out long v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, out string v) ? v : defaultValue;
    public bool GetString(string name, out string value) => GetString(name.GetStableHashCode(), out value);
    public bool GetString(int hash, out string value) => Get(hash, out value);
    public bool GetVec3(string name, out Vector3 value) => GetVec3(name.GetStableHashCode(), out value);
    public bool GetVec3(int hash, out Vector3 value) => Get(hash, out value);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => Get(hash, out ZDOID v) ? v : ZDOID.None;

    private bool Get<T>(int hash, out T value)
    {
        bool found = m_values.TryGetValue((typeof(T), hash), out object v);
        value = found ? (T)v : default;
        return found;
    }
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private uint m_nextUid = 1u;

    public ZDOMan() => instance = this;

    public static ZDOMan instance { get; private set; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position, prefabHash);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    /// <summary>The server's handling of a destroyed object: the ZDO is dropped and remembered as dead.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        m_objectsByID.Remove(uid);
        m_deadZDOs[uid] = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L;
    }
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    private static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static ZNet instance { get; private set; }

    protected virtual void Awake() => instance = this;

    /// <summary>
    /// Always returns 1001 here. In the game, each session gets its own id, so this fixed value
    /// makes every ZDO owned by this one peer.
    /// </summary>
    public static long GetUID() => 1001L;
    /// <summary>
    /// Always true here: this process acts as the server in every case, and no client path is ever
    /// taken.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>
    /// Always null here, because there is no remote server peer in this single-peer setup.
    /// </summary>
    public ZNetPeer GetServerPeer() => null;
    public DateTime GetTime() => Epoch.AddTicks((long)(Time.time * (double)TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => GetTime().Ticks / (double)TimeSpan.TicksPerSecond;
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    public bool m_persistent = true;

    protected virtual void Awake()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    protected virtual void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Runs the registered handler here, with this peer as the sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public List<string> GetPrefabNames() => m_prefabs.Select(p => p.name).ToList();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo)
    {
        if (zdo != null) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Removes a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            RemoveInstance(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc() => instance = this;

    public static ZRoutedRpc instance { get; private set; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;

    /// <summary>Sent to the server, which is this peer.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);

    /// <summary>Delivered here when the target is everybody or this peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only local delivery happens. A call aimed at any other peer id is dropped silently
        // instead of being sent over the network.
        if ((targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) && m_functions.TryGetValue(methodName, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, Ashlands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

/// <summary>The world's biome map: the host paints rectangles of biome; the rest is Meadows.</summary>
public class WorldGenerator
{
    private readonly List<(Rect Area, Heightmap.Biome Biome)> m_areas = new List<(Rect, Heightmap.Biome)>();

    public WorldGenerator() => instance = this;

    public static WorldGenerator instance { get; private set; }

    public void SetBiome(Rect area, Heightmap.Biome biome) => m_areas.Insert(0, (area, biome));

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        foreach (var (area, biome) in m_areas)
        {
            if (point.x >= area.x && point.x < area.x + area.width && point.z >= area.y && point.z < area.y + area.height) return biome;
        }
        return Heightmap.Biome.Meadows;
    }
}

public class ZoneSystem : MonoBehaviour
{
    private readonly List<string> m_globalKeys = new List<string>();

    public static ZoneSystem instance { get; private set; }

    protected virtual void Awake() => instance = this;

    /// <summary>Flat ground at height 0 wherever the world is; water, holes and cliffs are not modelled.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = 0f;
        return true;
    }

    /// <summary>Keys are "name" or "name value"; a world's starting keys are set here when it starts.</summary>
    public void SetGlobalKey(string key)
    {
        string name = key.Split(' ')[0].ToLowerInvariant();
        m_globalKeys.RemoveAll(k => k.Split(' ')[0] == name);
        m_globalKeys.Add(key.ToLowerInvariant());
    }

    public void SetGlobalKeys(World world)
    {
        m_globalKeys.Clear();
        foreach (string key in world.m_startingGlobalKeys) SetGlobalKey(key);
    }

    public bool GetGlobalKey(string name) => GetGlobalKey(name, out _);

    public bool GetGlobalKey(string name, out string value)
    {
        string match = m_globalKeys.FirstOrDefault(k => k.Split(' ')[0] == name.ToLowerInvariant());
        value = match != null && match.IndexOf(' ') > 0 ? match.Substring(match.IndexOf(' ') + 1) : "";
        return match != null;
    }
}

public class World
{
    public string m_name = "Stand-in world";
    public List<string> m_startingGlobalKeys = new List<string>();
}

public static class Game
{
    public static int m_worldLevel;
}

public static class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class CheatUtils
{
    public static void SetCheated(ZDO zdo, bool cheated) => zdo.Set(ZDOVars.s_cheated, cheated);
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated);
}

public static class CinematicsManager
{
    private static bool s_playing;
    /// <summary>No cinematic plays unless the host starts one.</summary>
    public static void SetPlaying(bool playing) => s_playing = playing;
    public static bool IsPlaying() => s_playing;
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces every $token with its text; an unknown token reads "[token]" as in the game.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([\w]+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : "[" + match.Groups[1].Value + "]");
    }
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public static ObjectDB instance { get; private set; }

    protected virtual void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(effect => effect != null && effect.NameHash() == nameHash);
}
