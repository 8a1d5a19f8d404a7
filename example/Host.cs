// The host: loads the plug-in the way BepInEx does, calls it every frame the way Unity does, and
// plays the game's part on a dedicated server world that scenario commands build (README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Elralix.Admin;
using UnityEngine;

public sealed class Host
{
    /// <summary>
    /// Includes non-public members, so Awake and Update are found even when they are private.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Prefab ids are stable hashes of the names the constructor gives ZNetScene's prefabs, so the
    /// objects made here match those entries.
    /// </summary>
    private static readonly int SignPrefab = "sign".GetStableHashCode();
    private static readonly int StandPrefab = "itemstand".GetStableHashCode();
    private static readonly int WardPrefab = "guard_stone".GetStableHashCode();
    private static readonly int PlayerPrefab = "Player".GetStableHashCode();

    /// <summary>
    /// Keyed by the name given to join, in any letter case. A name that never joined throws
    /// KeyNotFoundException in the commands that look it up.
    /// </summary>
    private readonly Dictionary<string, ZNetPeer> _players = new(StringComparer.OrdinalIgnoreCase);
    private object _plugin;
    private MethodInfo _update;
    private string _guid;
    private int _starts;
    /// <summary>
    /// Pre-incremented, so peer uids start at 101 and keep counting across worlds.
    /// </summary>
    private long _lastPeer = 100L;

    public static void Main()
    {
        var host = new Host(Directory.GetCurrentDirectory());
        string line;
        // Reads the scenario until standard input ends. A failing line prints its message, and the
        // next line still runs.
        while ((line = Console.ReadLine()) != null)
        {
            try { host.Run(line); }
            catch (Exception e) { Console.WriteLine("[host] " + e.Message); }
        }
    }

    /// <summary>A dedicated server world, ready for the plug-in, with the game in the folder.</summary>
    public Host(string gameFolder)
    {
        // Set first, because the plug-in's base constructor builds its .cfg path from ConfigPath,
        // which derives from this folder.
        Paths.GameRootPath = gameFolder;
        ZNet.instance = new ZNet("world");
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        ZNetScene.instance.m_prefabs.AddRange(new[]
        {
            new GameObject("sign", new Sign()), new GameObject("itemstand", new ItemStand()),
            new GameObject("guard_stone", new PrivateArea { m_radius = 32f }), new GameObject("Player"),
        });
        ObjectDB.instance = new ObjectDB();
        RandEventSystem.instance = new RandEventSystem();
        WorldGenerator.instance = new WorldGenerator();
        ZoneSystem.instance = new ZoneSystem { LocationsGenerated = true };
        ZRoutedRpc.instance = new ZRoutedRpc();
        // Last, so Awake runs with every game instance already in place.
        Start();
    }

    /// <summary>BepInEx's part: RaidCall.dll in a context of its own, so that a restart begins
    /// with empty static state; the stand-ins stay shared.</summary>
    private void Start()
    {
        // A fresh, separately named context gives the plug-in new statics. Anything it left in the
        // shared classes outside the context, such as a handler it registered with AdminChannel,
        // stays until a registration under the same module name replaces it.
        var context = new AssemblyLoadContext("plug-in " + ++_starts);
        Assembly assembly = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "RaidCall.dll"));
        // First throws if no type both derives from BaseUnityPlugin and carries BepInPlugin. Its
        // GUID names the folder the file command writes to.
        Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        _guid = type.GetCustomAttribute<BepInPlugin>().GUID;
        _plugin = Activator.CreateInstance(type);
        type.GetMethod("Awake", Instance).Invoke(_plugin, null);
        _update = type.GetMethod("Update", Instance);
    }

    /// <summary>One frame is one second of Unity's and of the game's time.</summary>
    private void Frame()
    {
        // The clocks move before the raid check and Update, so the plug-in sees this frame's time.
        Time.time += 1f;
        ZNet.instance.m_netTime += 1.0;
        RandomEvent raid = RandEventSystem.instance.GetCurrentRandomEvent();
        // Only the running copy counts up. A 3 s raid started by event reaches 3 on the third
        // frame and is reset before that frame's Update.
        if (raid != null && (raid.m_time += 1f) >= raid.m_duration)
        {
            RandEventSystem.instance.ResetRandomEvent();
            Console.WriteLine($"[game] raid {raid.m_name} is over");
        }
        _update.Invoke(_plugin, null);
    }

    public void Run(string line)
    {
        // Everything from the first # on is dropped, even inside quotes.
        line = line.Split('#')[0].Trim();
        if (line == "")
            return;
        Console.WriteLine("> " + line);
        // Words, where a "double-quoted part" such as a name with spaces is one word.
        AdminCommand words = AdminCommand.Parse(line);
        // Parse lower-cases the verb only, so commands match in any case while names and text keep
        // theirs.
        string[] w = words.Args.Prepend(words.Verb).ToArray();
        // Requotes words that contain spaces so they parse the same way again: for console alice
        // mod "Big Hall" 3, Rest(2) gives mod "Big Hall" 3.
        string Rest(int from) => string.Join(" ", w.Skip(from).Select(word => word.Contains(' ') ? $"\"{word}\"" : word));
        switch (w[0])
        {
            // Disables the template only, so a copy that is already running goes on to its end.
            case "raid" when w.Length == 3 && w[2] == "off":
                RandEventSystem.instance.m_events.First(e => e.m_name == w[1]).m_enabled = false;
                break;
            case "raid":
                // raid NAME SECONDS BIOMES replaces any raid of that name. Biomes are
                // comma-separated enum names in exact case, such as Meadows,Swamp.
                RandEventSystem.instance.m_events.RemoveAll(e => e.m_name == w[1]);
                RandEventSystem.instance.m_events.Add(new RandomEvent
                {
                    m_name = w[1], m_duration = float.Parse(w[2], Inv), m_eventRange = 96f,
                    m_spawn = w[3].Split(',').Select(b => new SpawnSystem.SpawnData { m_biome = Enum.Parse<Heightmap.Biome>(b) }).ToList(),
                });
                break;
            case "biome":
                WorldGenerator.instance.m_biome = Enum.Parse<Heightmap.Biome>(w[1]);
                break;
            case "join":
                // join NAME ID X Z [Y] stores the ID as the host name, which PlayerId and
                // NewCharacter parse as a long.
                var peer = new ZNetPeer { m_uid = ++_lastPeer, m_playerName = w[1], m_socket = new Socket(w[2]) };
                _players[w[1]] = peer;
                ZNet.instance.GetPeers().Add(peer);
                NewCharacter(peer, Spot(w, 3, true));
                break;
            case "move":
                // Words run x z y: move bob 5 7 2 puts bob at (5, 2, 7), and without y the height
                // is 0.
                Character(w[1]).SetPosition(Spot(w, 2, true));
                break;
            case "die":
                ZDO body = Character(w[1]);
                ZDOMan.instance.DestroyZDO(body);
                // The peer gets a new character object, with a new id, where the old one lay.
                NewCharacter(_players[w[1]], body.GetPosition());
                break;
            case "quit":
                // Destroyed before the name leaves _players, since Character needs that entry.
                ZDOMan.instance.DestroyZDO(Character(w[1]));
                ZNet.instance.GetPeers().Remove(_players[w[1]]);
                _players.Remove(w[1]);
                break;
            case "sign":
                // sign NAME X Z TEXT... reuses a sign within 0.5 m or places one, and makes the
                // player its owner either way.
                ZDO sign = At(Spot(w, 2), SignPrefab, _players[w[1]].m_uid);
                sign.SetOwner(_players[w[1]].m_uid);
                sign.Set(ZDOVars.s_text, Rest(4));
                break;
            case "stand":
                // An unknown item name is added to ObjectDB so that look can turn the stored hash
                // back into it. A - stores 0, which look shows as empty.
                if (w[3] != "-" && ObjectDB.instance.GetItemPrefab(w[3]) == null)
                    ObjectDB.instance.m_items.Add(new GameObject(w[3]));
                At(Spot(w, 1), StandPrefab, ZDOMan.ServerSession).Set(ZDOVars.s_item, w[3] == "-" ? 0 : w[3].GetStableHashCode());
                break;
            case "ward":
                // ward bob 10 20 on alice carol stores permitted 2, pu_id0 as alice's ID and
                // pu_id1 as carol's.
                ZDO ward = At(Spot(w, 2), WardPrefab, _players[w[1]].m_uid);
                ward.Set(ZDOVars.s_creator, PlayerId(w[1]));
                ward.Set(ZDOVars.s_enabled, w[4] == "on");
                ward.Set(ZDOVars.s_permitted, w.Length - 5);
                for (int i = 5; i < w.Length; i++)
                    ward.Set("pu_id" + (i - 5), PlayerId(w[i]));
                break;
            case "lift":
                // Every non-player object within 0.5 m of x z gets height y, or 0 when y is left
                // out.
                foreach (ZDO zdo in Near(Spot(w, 1)).Where(z => z.GetPrefab() != PlayerPrefab))
                    zdo.SetPosition(Spot(w, 1, true));
                break;
            case "remove":
                // ToList comes first, because Near enumerates the live dictionary that DestroyZDO
                // removes from.
                foreach (ZDO zdo in Near(Spot(w, 1)).Where(z => z.GetPrefab() != PlayerPrefab).ToList())
                    ZDOMan.instance.DestroyZDO(zdo);
                break;
            case "event":
                // Only an enabled raid of that name starts; otherwise nothing happens.
                RandEventSystem.instance.SetRandomEventByName(w[1], Spot(w, 2));
                break;
            case "end":
                RandEventSystem.instance.ResetRandomEvent();
                break;
            case "console":
                // The third argument is the ID of an admin who joined, and server otherwise. Tick
                // then runs the queued line at once.
                AdminChannel.Console(Rest(2), w[1], _players.TryGetValue(w[1], out ZNetPeer admin) ? admin.m_socket.GetHostName() : "server");
                AdminChannel.Tick();
                break;
            case "file":
                // The path AdminChannel.CheckFile reads and then empties.
                string commands = Path.Combine(Paths.ConfigPath, _guid, "commands.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(commands));
                File.AppendAllText(commands, Rest(1) + "\n");
                break;
            case "wait":
                // N of 0 or less runs no frame.
                for (int i = int.Parse(w[1], Inv); i > 0; i--)
                    Frame();
                break;
            case "world":
                // Back at the menu for a frame, then another world hosted in the same game process.
                ZNet.instance = null;
                _update.Invoke(_plugin, null);
                _players.Clear();
                ZNet.instance = new ZNet(w[1]);
                ZDOMan.instance = new ZDOMan();
                RandEventSystem.instance.ResetRandomEvent();
                break;
            case "restart":
                Start();
                break;
            case "look":
                Look();
                break;
            default:
                throw new ArgumentException("unknown command: " + w[0]);
        }
    }

    /// <summary>
    /// Prints signs, item stands and wards in dictionary order, skipping characters, then the
    /// running raid's elapsed and total seconds.
    /// </summary>
    private void Look()
    {
        foreach (ZDO z in ZDOMan.instance.Objects)
        {
            if (z.GetPrefab() == SignPrefab)
                Console.WriteLine($"[look] sign {z.GetPosition()}: «{z.GetString(ZDOVars.s_text, "")}»");
            else if (z.GetPrefab() == StandPrefab)
                Console.WriteLine($"[look] stand {z.GetPosition()}: {ObjectDB.instance.GetItemPrefab(z.GetInt(ZDOVars.s_item, 0))?.name ?? "empty"}");
            else if (z.GetPrefab() == WardPrefab)
                Console.WriteLine($"[look] ward {z.GetPosition()}: {(z.GetBool(ZDOVars.s_enabled, false) ? "on" : "off")}, by {z.GetLong(ZDOVars.s_creator, 0L)}");
        }
        RandomEvent raid = RandEventSystem.instance.GetCurrentRandomEvent();
        Console.WriteLine(raid == null ? "[look] game raid: none" : $"[look] game raid: {raid.m_name} {raid.m_time:0}/{raid.m_duration:0} s at {raid.m_pos}");
    }

    /// <summary>x z from the given word on, and the height y after them where a player stands.</summary>
    private static Vector3 Spot(string[] w, int at, bool height = false) =>
        new Vector3(float.Parse(w[at], Inv), height && w.Length > at + 2 ? float.Parse(w[at + 2], Inv) : 0f, float.Parse(w[at + 1], Inv));

    /// <summary>
    /// Horizontal distance only, so height never matters; the result is lazy over the live object
    /// set.
    /// </summary>
    private static IEnumerable<ZDO> Near(Vector3 spot) =>
        ZDOMan.instance.Objects.Where(z => Utils.DistanceXZ(z.GetPosition(), spot) < 0.5f);

    /// <summary>The object of that kind at the spot, placed there when there is none.</summary>
    private static ZDO At(Vector3 spot, int prefab, long owner) =>
        Near(spot).FirstOrDefault(z => z.GetPrefab() == prefab) ?? ZDOMan.instance.CreateNewZDO(spot, prefab, owner);

    /// <summary>
    /// Null once the character object is gone.
    /// </summary>
    private ZDO Character(string name) => ZDOMan.instance.GetZDO(_players[name].m_characterID);

    private long PlayerId(string name) => long.Parse(_players[name].m_socket.GetHostName(), Inv);

    /// <summary>
    /// Owned by the peer's uid; the peer keeps the new id so that Character finds it.
    /// </summary>
    private static void NewCharacter(ZNetPeer peer, Vector3 position)
    {
        ZDO character = ZDOMan.instance.CreateNewZDO(position, PlayerPrefab, peer.m_uid);
        character.Set(ZDOVars.s_playerID, long.Parse(peer.m_socket.GetHostName(), Inv));
        peer.m_characterID = character.m_uid;
    }

    private sealed class Socket : ISocket
    {
        private readonly string _hostName;

        public Socket(string hostName) => _hostName = hostName;

        public string GetHostName() => _hostName;
    }
}
