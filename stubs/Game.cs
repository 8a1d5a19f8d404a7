// Stand-in for the game's own classes: the world's objects (ZDOs), zones, the network, prefabs,
// items and the game's raids. Not the game: one dedicated server held in memory, which the host
// in example/ builds and drives.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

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

/// <summary>One object of the world: its id, place, prefab, owner and values.</summary>
public sealed class ZDO
{
    public readonly ZDOID m_uid;
    private readonly int _prefab;
    private readonly Dictionary<string, object> _values = new();
    private Vector3 _position;
    private long _owner;

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        _position = position;
        _prefab = prefab;
    }

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public int GetPrefab() => _prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;

    public string GetString(string key, string defaultValue) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue) => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
    public void Set(string key, object value) => _values[key] = value;

    private T Get<T>(string key, T defaultValue) =>
        _values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
}

/// <summary>The keys under which objects keep their values.</summary>
public static class ZDOVars
{
    public const string s_text = "text";
    public const string s_item = "item";
    public const string s_type = "type";
    public const string s_enabled = "enabled";
    public const string s_creator = "creator";
    public const string s_permitted = "permitted";
    public const string s_playerID = "playerID";
}

public sealed class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>The server's own session, which owns what it has taken.</summary>
    public const long ServerSession = 1L;

    private readonly Dictionary<ZDOID, ZDO> _objects = new();
    private uint _lastId;

    public static long GetSessionID() => ServerSession;

    public IEnumerable<ZDO> Objects => _objects.Values;

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Adds every object whose zone lies within the area's count of zones around the
    /// given zone.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> found, List<ZDO> distant)
    {
        foreach (ZDO zdo in _objects.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= distance.Area && Math.Abs(zone.y - sector.y) <= distance.Area)
                found.Add(zdo);
        }
    }

    /// <summary>There are no clients here to send the object to.</summary>
    public void ForceSendZDO(ZDOID id)
    {
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab, long owner)
    {
        var zdo = new ZDO(new ZDOID(ServerSession, ++_lastId), position, prefab);
        zdo.SetOwner(owner);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => _objects.Remove(zdo.m_uid);
}

public readonly struct SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool loaded)
    {
        Area = area;
    }

    public int Area { get; }
}

public readonly struct Vector2i
{
    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public readonly int x, y;
}

public sealed class ZoneSystem
{
    public static ZoneSystem instance;

    public bool LocationsGenerated { get; set; }

    /// <summary>The world is cut into zones of 64 m by 64 m.</summary>
    public static Vector2i GetZone(Vector3 position) =>
        new Vector2i((int)Math.Floor(position.x / 64f), (int)Math.Floor(position.z / 64f));
}

public sealed class ZNet
{
    public static ZNet instance;

    private readonly string _worldName;
    private readonly List<ZNetPeer> _peers = new();

    public ZNet(string worldName) => _worldName = worldName;

    /// <summary>The game's time in seconds; the host advances it.</summary>
    public double m_netTime;

    /// <summary>
    /// Always true in this stub, whereas the game's ZNet returns false on a client.
    /// </summary>
    public bool IsServer() => true;
    public string GetWorldName() => _worldName;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => _peers;
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A connected player.</summary>
public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public ISocket m_socket;
}

public sealed class ZNetScene
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new();
}

public sealed class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public sealed class RandEventSystem
{
    public static RandEventSystem instance;

    public readonly List<RandomEvent> m_events = new();
    private RandomEvent _current;

    public RandomEvent GetCurrentRandomEvent() => _current;

    /// <summary>Starts a copy of the enabled raid of that name at the place; does nothing when
    /// there is none.</summary>
    public void SetRandomEventByName(string name, Vector3 position)
    {
        RandomEvent template = m_events.FirstOrDefault(e => e.m_name == name && e.m_enabled);
        if (template == null)
            return;
        _current = template.Copy();
        _current.m_pos = position;
        _current.m_time = 0f;
    }

    public void ResetRandomEvent() => _current = null;

    public bool HaveEvent(string name) => m_events.Any(e => e.m_name == name && e.m_enabled);
}

public sealed class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_time;
    public float m_duration;
    public Vector3 m_pos;
    public float m_eventRange;
    public List<SpawnSystem.SpawnData> m_spawn = new();

    public RandomEvent Copy() => (RandomEvent)MemberwiseClone();
}

public sealed class SpawnSystem
{
    public sealed class SpawnData
    {
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
    }
}

public sealed class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256,
    }
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>The whole world lies in one biome, which the host sets.</summary>
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 position) => m_biome;
}

public sealed class Sign : MonoBehaviour
{
}

public sealed class ItemStand : MonoBehaviour
{
}

public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (djb2).</summary>
    public static int GetStableHashCode(this string text)
    {
        // Plain djb2 here, whereas the game's hash mixes two running hashes, so ids here differ
        // from the game's for the same names.
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
                hash = hash * 33 + c;
            return hash;
        }
    }
}

/// <summary>Calls to clients; here each call is printed with whom it goes to.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>
    /// Prints instead of sending, whereas the game routes the call to the target peer, with 0
    /// meaning everybody.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Print(targetPeerID, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        Print(targetPeerID, methodName + " " + targetZDO, parameters);

    private static void Print(long target, string method, object[] parameters)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == target);
        string to = target == 0L ? "everyone" : peer != null ? peer.m_playerName : "peer " + target;
        Console.WriteLine(method == "ShowMessage"
            ? $"[message to {to}] {parameters[1]}"
            : $"[rpc to {to}] {method} ({string.Join(", ", parameters)})");
    }
}
