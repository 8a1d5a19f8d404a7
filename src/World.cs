/*
 * Brings game-world access together: Init builds prefab hash sets once, and the searches for
 * signs, stands and wards filter nearby ZDOs against those sets. Sign text, attempt state and
 * stand contents are written only after taking ZDO ownership, and the change is then force-sent so
 * clients receive it. It also lists online players with characters and sends them messages.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RaidCall.Core;

namespace RaidCall
{
    /// <summary>Все обращения к миру игры одним шлюзом — чтение среза, не сама логика.</summary>
    internal static class World
    {
        internal const string StateKey = "raidcall_state";

        private static readonly HashSet<int> SignPrefabs = new();
        private static readonly HashSet<int> StandPrefabs = new();
        private static readonly Dictionary<int, float> WardRadius = new();
        /// <summary>
        /// A buffer reused by every search. Near returns a ToList copy, so results survive the next
        /// call.
        /// </summary>
        private static readonly List<ZDO> Found = new();

        public static void Init()
        {
            // Must run once the scene's prefabs are loaded. Before that the sets are empty,
            // nothing is found, and WardsAround falls back to 32 m.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // The stable name hash is the value compared against ZDO.GetPrefab in the
                // searches.
                int hash = prefab.name.GetStableHashCode();

                if (prefab.GetComponent<Sign>() != null) SignPrefabs.Add(hash);
                if (prefab.GetComponent<ItemStand>() != null) StandPrefabs.Add(hash);

                PrivateArea area = prefab.GetComponent<PrivateArea>();
                if (area != null) WardRadius[hash] = area.m_radius;
            }

            Plugin.Log.LogInfo($"Зов набега: префабов табличек {SignPrefabs.Count}, подставок {StandPrefabs.Count}, вардов {WardRadius.Count}.");
        }

        // ---------------------------------------------------------------- игроки

        /// <summary>Игрок на сервере: пир, его персонаж и айди игрока.</summary>
        internal struct PlayerInfo
        {
            public ZNetPeer Peer;
            public ZDO Character;
            public long PlayerId;
            public Vector3 Pos;
        }

        /// <summary>
        /// Network time in seconds, used for every timestamp in the attempt.
        /// </summary>
        public static double Now => ZNet.instance.GetTimeSeconds();

        /// <summary>Игроки онлайн, у которых есть персонаж в мире.</summary>
        public static List<PlayerInfo> Players()
        {
            var list = new List<PlayerInfo>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers without a character ZDO are skipped. PlayerId is 0 when the ZDO stores no
                // player id.
                ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) continue;

                list.Add(new PlayerInfo
                {
                    Peer = peer,
                    Character = zdo,
                    PlayerId = zdo.GetLong(ZDOVars.s_playerID, 0L),
                    Pos = zdo.GetPosition(),
                });
            }
            return list;
        }

        public static float DistanceXZ(Vector3 a, Vector3 b) => Utils.DistanceXZ(a, b);

        private static List<ZDO> Near(Vector3 pos, float radius, HashSet<int> prefabs, bool xz = false)
        {
            Found.Clear();

            // The radius is turned into a count of 64 m zones, so 96 m gives 2.
            int sector = Mathf.CeilToInt(radius / 64f);

            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(sector, 0, true), Found, null);
            // The zone search is coarse. The exact distance filter is applied here, 3D unless xz.
            return Found.Where(z => prefabs.Contains(z.GetPrefab()) && (xz ? DistanceXZ(z.GetPosition(), pos) : Vector3.Distance(z.GetPosition(), pos)) <= radius).ToList();
        }

        /// <summary>Таблички в радиусе.</summary>
        public static List<ZDO> SignsNear(Vector3 pos, float radius) => Near(pos, radius, SignPrefabs);

        /// <summary>Ближайшая подставка, на которой лежит хоть что-то.</summary>
        public static ZDO StandWithItemNear(Vector3 pos, float radius)
        {
            // Only stands holding a non-zero item hash count, and the nearest one by 3D distance
            // is chosen.
            return Near(pos, radius, StandPrefabs)
                .Where(z => z.GetInt(ZDOVars.s_item, 0) != 0)
                .OrderBy(z => Vector3.Distance(z.GetPosition(), pos))
                .FirstOrDefault();
        }

        /// <summary>Имя префаба того, что лежит на подставке. Подставка хранит его хеш.</summary>
        public static string ItemOnStand(ZDO stand)
        {
            // The stand stores only a hash, and an unknown hash gives an empty name.
            GameObject item = ObjectDB.instance.GetItemPrefab(stand.GetInt(ZDOVars.s_item, 0));
            return item != null ? item.name : "";
        }

        // ---------------------------------------------------------------- вард и биом

        /// <summary>Варды рядом: включён ли, дотягивается ли до точки, кто его поставил
        /// и кто на нём записан.</summary>
        public static List<WardInfo> WardsAround(Vector3 pos)
        {
            // The search uses the largest ward radius so that every ward that could reach the
            // point is found.
            float maxRadius = WardRadius.Count > 0 ? WardRadius.Values.Max() : 32f;

            var list = new List<WardInfo>();
            foreach (ZDO z in Near(pos, maxRadius, new HashSet<int>(WardRadius.Keys), true))
            {
                var permitted = new List<long>();
                int count = z.GetInt(ZDOVars.s_permitted, 0);
                // The permitted player ids are read from numbered keys, with the count taken from
                // s_permitted.
                for (int i = 0; i < count; i++) permitted.Add(z.GetLong("pu_id" + i, 0L));

                // Coverage uses each ward's own radius. A 10 m ward 20 m away is found by a 32 m
                // search but does not cover the point.
                bool covers = DistanceXZ(z.GetPosition(), pos) <= WardRadius[z.GetPrefab()];
                list.Add(new WardInfo(z.GetBool(ZDOVars.s_enabled, false), covers, z.GetLong(ZDOVars.s_creator, 0L), permitted));
            }
            return list;
        }

        public static int BiomeAt(Vector3 pos) => (int)WorldGenerator.instance.GetBiome(pos);

        /// <summary>Включённое событие игры с этим именем.</summary>
        public static RandomEvent EventTemplate(string name) =>
            RandEventSystem.instance.m_events.FirstOrDefault(e => e.m_name == name && e.m_enabled);

        /// <summary>Биомы включённых спавнов события.</summary>
        public static IEnumerable<int> SpawnBiomes(RandomEvent ev) =>
            ev.m_spawn.Where(s => s.m_enabled).Select(s => (int)s.m_biome);

        // ---------------------------------------------------------------- позвавший и чтение таблички

        /// <summary>Кто позвал: игрок, владеющий ZDO таблички, иначе ближайший игрок
        /// в 10 м. 0 — позвавшего нет.</summary>
        public static long CallerOf(ZDO sign, List<PlayerInfo> players)
        {
            // The sign's owner is matched against peer uids first. Otherwise the nearest player
            // within 10 m in 3D is used, and a default entry with a null Peer gives 0.
            long owner = sign.GetOwner();
            foreach (PlayerInfo p in players)
                if (p.Peer.m_uid == owner) return p.PlayerId;

            PlayerInfo near = players
                .Where(p => Vector3.Distance(p.Pos, sign.GetPosition()) <= 10f)
                .OrderBy(p => Vector3.Distance(p.Pos, sign.GetPosition()))
                .FirstOrDefault();

            return near.Peer == null ? 0 : near.PlayerId;
        }

        /// <summary>Записать подпись таблички, забрав ZDO себе.</summary>
        public static void SetSignText(ZDO sign, string text)
        {
            // Ownership is taken before writing, and then the ZDO is pushed to clients at once.
            sign.SetOwner(ZDOMan.GetSessionID());
            sign.Set(ZDOVars.s_text, text);
            ZDOMan.instance.ForceSendZDO(sign.m_uid);
        }

        public static string SignText(ZDO sign) => sign.GetString(ZDOVars.s_text, "");

        /// <summary>
        /// A sign without the key passes an empty string to AttemptState.Parse.
        /// </summary>
        public static AttemptState ReadState(ZDO sign) => AttemptState.Parse(sign.GetString(StateKey, ""));

        public static void WriteState(ZDO sign, AttemptState state)
        {
            sign.SetOwner(ZDOMan.GetSessionID());
            sign.Set(StateKey, state.Serialize());
            ZDOMan.instance.ForceSendZDO(sign.m_uid);
        }

        // ---------------------------------------------------------------- подставка и сообщения

        /// <summary>Снять предмет с подставки, если на ней лежит ожидаемый.</summary>
        public static bool TakeItem(ZDO stand, string expectedPrefab)
        {
            // Only the expected item is removed, so a swapped item makes this return false and
            // leaves the stand untouched.
            if (ItemOnStand(stand) != expectedPrefab) return false;

            stand.SetOwner(ZDOMan.GetSessionID());
            stand.Set(ZDOVars.s_item, 0);
            stand.Set(ZDOVars.s_type, 0);
            ZDOMan.instance.ForceSendZDO(stand.m_uid);

            // Tells clients to drop the stand's visible item, which is separate from the cleared
            // ZDO fields.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, stand.m_uid, "SetVisualItem", 0, 0, 0, 0);
            return true;
        }

        public static void Message(long peerUid, string text) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, "ShowMessage", 2, text);

        public static void MessageNear(Vector3 pos, float radius, string text)
        {
            // The radius is checked horizontally against each online player's character position.
            foreach (PlayerInfo p in Players())
                if (DistanceXZ(p.Pos, pos) <= radius)
                    Message(p.Peer.m_uid, text);
        }
    }
}
