using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace RaidCall.Core
{
    // Ручной зов набега командой: по имени набега или трофея из таблицы, у игрока,
    // без трофея на подставке. Здесь только выбор и проверки, без игровых имён.
    public static class AdminStart
    {
        // Подземелья лежат высоко над поверхностью: игрок на этой высоте и выше —
        // в подземелье.
        public const float DungeonHeight = 3000f;

        /// <summary>
        /// Formats every number in a fixed culture, so the text does not depend on the server
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns null for an empty or blank argument and for a name found neither as a trophy nor
        /// as an event.
        /// </summary>
        public static StartChoice Resolve(string argument, IDictionary<string, RaidEntry> table)
        {
            string a = (argument ?? "").Trim();
            if (a == "") return null;
            // Трофей — по точному имени, без учёта регистра.
            RaidEntry byTrophy = table.Values.FirstOrDefault(e => string.Equals(e.Trophy, a, System.StringComparison.OrdinalIgnoreCase));
            if (byTrophy != null)
                return new StartChoice { Event = byTrophy.Event, Tier = byTrophy.Tier, Trophy = byTrophy.Trophy };
            // Набег по имени — с самым низким уровнем среди его трофеев.
            List<RaidEntry> byEvent = table.Values.Where(e => string.Equals(e.Event, a, System.StringComparison.OrdinalIgnoreCase)).ToList();
            // The event name is taken from the table entry, not from the argument, so its casing
            // matches the table.
            if (byEvent.Count == 0) return null;
            // Trophy stays unset here because the raid is started by event name rather than by a
            // trophy.
            return new StartChoice { Event = byEvent[0].Event, Tier = byEvent.Min(e => e.Tier) };
        }

        // Почему зов не начат: проверки идут по порядку, решает первая несработавшая.
        public static StartRefusal Check(StartFacts f)
        {
            if (!f.Resolved) return StartRefusal.NotInTable;
            if (!f.EventEnabled) return StartRefusal.EventDisabled;
            if (f.Busy) return StartRefusal.Busy;
            if (f.FromFile && !f.PlayerGiven) return StartRefusal.NoPlayerFromFile;
            if (!f.PlayerFound) return StartRefusal.PlayerNotFound;
            // The boundary belongs to the dungeon: a player at exactly 3000 is refused.
            if (f.PlayerY >= DungeonHeight) return StartRefusal.Underground;
            if (!f.BiomeFits) return StartRefusal.WrongBiome;
            return StartRefusal.None;
        }

        // Текст отказа для того, кто дал команду.
        public static string RefusalText(StartRefusal r, string argument, string player)
        {
            switch (r)
            {
                case StartRefusal.NotInTable: return "«" + argument + "» — нет такого набега или трофея в таблице Raids";
                case StartRefusal.EventDisabled: return "этого набега нет в игре или он выключен";
                case StartRefusal.Busy: return "уже идёт попытка или набег игры — сначала status/stop";
                case StartRefusal.NoPlayerFromFile: return "из файла команд укажите игрока: start <набег|трофей> <Имя|@ID>";
                // An empty player name means the command came from someone who is not in the game.
                case StartRefusal.PlayerNotFound: return player != "" ? "игрок «" + player + "» не найден в игре" : "вы не в игре: укажите игрока";
                case StartRefusal.Underground: return "игрок в подземелье: набег начинается только на поверхности";
                case StartRefusal.WrongBiome: return "враги этого набега не приходят в биом игрока";
                default: return "набег не начат";
            }
        }

        // Сообщение о начатом зове: место — координаты через точку с запятой.
        public static string Started(string eventName, int tier, string player, float x, float z, int seconds)
        {
            return "набег " + Texts.Title(eventName) + " (" + eventName + "), уровень " + tier.ToString(Inv)
                + ", у игрока " + player + " в (" + x.ToString("0", Inv) + "; " + z.ToString("0", Inv) + ")"
                + ", отсчёт " + seconds.ToString(Inv) + " с";
        }
    }

    // То, что известно о ручном зове перед стартом.
    public struct StartFacts
    {
        public bool Resolved;
        public bool EventEnabled;
        public bool Busy;
        public bool FromFile;
        public bool PlayerGiven;
        public bool PlayerFound;
        public float PlayerY;
        public bool BiomeFits;
    }

    public enum StartRefusal
    {
        None,
        NotInTable,
        EventDisabled,
        Busy,
        NoPlayerFromFile,
        PlayerNotFound,
        Underground,
        WrongBiome,
    }
}
