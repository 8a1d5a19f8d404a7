using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RaidCall.Core;
using UnityEngine;

namespace RaidCall
{
    // Табличка-просьба о набеге. Игрок пишет на табличке ключевое слово и кладёт трофей
    // на подставку рядом; набег зовётся по этому трофею из таблицы.
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.RaidCall";
        public const string Name = "Raid Call";
        public const string Version = "0.4.1";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Keyword;
        internal static ConfigEntry<float> StandRadius;
        internal static ConfigEntry<int> CountdownSeconds;
        internal static ConfigEntry<int> CooldownMinutes;
        internal static ConfigEntry<float> CooldownRadius;
        // Сколько набег может стоять без игроков в зоне, пока его не снимут.
        internal static ConfigEntry<int> AbandonMinutes;
        internal static ConfigEntry<string> Raids;
        // Ключ — трофей, значение — запись таблицы.
        internal static Dictionary<string, RaidEntry> Table =
            new System.Collections.Generic.Dictionary<string, RaidEntry>();
        // Награды по уровням набегов, индексы 1…8.
        internal static readonly ConfigEntry<string>[] RewardPool = new ConfigEntry<string>[9];
        internal static readonly ConfigEntry<int>[] RewardCount = new ConfigEntry<int>[9];

        private float _nextTick;
        internal static bool Started;

        // Сверка таблицы с игрой — через полминуты после запуска.
        private float _validateAt;
        private bool _validated;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Мод работает.");
            Keyword = Config.Bind("General", "Keyword", "набег",
                "Текст таблички для вызова набега (без учёта регистра и пробелов по краям).");
            StandRadius = Config.Bind("General", "StandRadius", 3f,
                "Наибольшее расстояние от таблички до подставки с трофеем, м.");
            CountdownSeconds = Config.Bind("General", "CountdownSeconds", 60,
                "Время на подготовку перед набегом, с.");
            CooldownMinutes = Config.Bind("General", "CooldownMinutes", 15,
                "Перезарядка места после набега, реальные минуты.");
            CooldownRadius = Config.Bind("General", "CooldownRadius", 100f,
                "Радиус места для перезарядки, м.");
            AbandonMinutes = Config.Bind("General", "AbandonMinutes", 10,
                "Сколько набег может стоять без игроков в зоне, пока его не снимут.");
            // Each comma-separated item is trophy:event:tier; the trophy is the lookup key, so
            // many trophies may share one event.
            Raids = Config.Bind("General", "Raids",
                "TrophyBoar:army_eikthyr:1, TrophyNeck:army_eikthyr:1, TrophyDeer:army_eikthyr:1, " +
                "TrophyEikthyr:army_eikthyr:2, TrophyGreydwarf:army_theelder:2, TrophyGreydwarfBrute:army_theelder:2, " +
                "TrophyGreydwarfShaman:army_theelder:2, TrophyTheElder:army_theelder:3, TrophyForestTroll:foresttrolls:2, " +
                "TrophyBjorn:foresttrolls:2, TrophySkeleton:skeletons:2, TrophyGhost:ghosts:2, " +
                "TrophySkeletonHildir:hildirboss1:4, TrophyDraugr:army_bonemass:3, TrophyDraugrFem:army_bonemass:3, " +
                "TrophyDraugrElite:army_bonemass:3, TrophyAbomination:army_bonemass:3, TrophyKvastur:army_bonemass:4, " +
                "TrophyBonemass:army_bonemass:4, TrophyBlob:blobs:3, TrophyLeech:blobs:3, " +
                "TrophySkeletonPoison:skeletons:3, TrophyWraith:ghosts:3, TrophySurtling:surtlings:3, " +
                "TrophyHatchling:army_moder:4, TrophySGolem:army_moder:4, TrophySerpent:army_moder:4, " +
                "TrophyDragonQueen:army_moder:5, TrophyWolf:wolves:4, TrophyFenring:wolves:4, TrophyUlv:bats:4, " +
                "TrophyCultist:bats:4, TrophyCultist_Hildir:hildirboss2:4, TrophyGoblin:army_goblin:5, " +
                "TrophyGoblinBrute:army_goblin:5, TrophyGoblinShaman:army_goblin:5, TrophyLox:army_goblin:5, " +
                "TrophyGoblinKing:army_goblin:6, TrophyDeathsquito:bats:5, TrophyGrowth:blobs:5, " +
                "TrophyBjornUndead:foresttrolls:5, TrophyGoblinBruteBrosBrute:hildirboss3:5, " +
                "TrophyGoblinBruteBrosShaman:hildirboss3:5, TrophyGjall:army_gjall:6, TrophyTick:army_gjall:6, " +
                "TrophyHare:army_gjall:6, TrophySeeker:army_seekers:6, TrophySeekerBrute:army_seekers:6, " +
                "TrophyDvergr:army_seekers:6, TrophySeekerQueen:army_seekers:7, TrophyCharredMelee:army_charred:7, " +
                "TrophyCharredArcher:army_charred:7, TrophyAsksvin:army_charred:7, TrophyVolture:army_charred:7, " +
                "TrophyBonemawSerpent:army_charred:7, TrophyCharredMage:army_charredspawners:7, " +
                "TrophyMorgen:army_charredspawners:7, TrophyFallenValkyrie:army_charredspawners:7, " +
                "TrophyBlob_Lava:blobs:7, TrophyFader:army_charredspawners:8, TrophyJotunWarrior:army_jotuns:8, " +
                "TrophyJotunWitch:army_jotuns:8, TrophyFrostTroll:army_jotuns:8, TrophyBarka:army_jotuns:8, " +
                "TrophyWrithan:army_jotuns:8, TrophyMole:army_elakingar:8, TrophyElaking:army_elakingar:8, " +
                "TrophyMoose:army_elakingar:8, TrophySeal:army_elakingar:8, TrophyDeerWhite:army_elakingar:8, " +
                "TrophyBlob_Frost:blobs:8, TrophyBlob_Morkhalla:blobs:8",
                "Трофей:набег:уровень (1 Луга … 8 Дальний Север) через запятую.");

            // Index 0 is never bound; tiers are 1 to 8, so the arrays are sized 9 and indexed
            // directly by tier.
            for (int t = 1; t <= 8; t++)
            {
                RewardPool[t] = Config.Bind(string.Format("Tier{0}", t), "RewardPool", "",
                    "Награды Event Rewards уровня через запятую; пусто — набег без награды.");
                RewardCount[t] = Config.Bind(string.Format("Tier{0}", t), "RewardCount", 1,
                    "Наград каждому выжившему участнику.");
            }

            // The admin verbs are registered in Awake, so commands reach Handle before the world
            // is ready; Handle answers with the loading note until Started.
            Elralix.Admin.AdminChannel.Register("raid", RaidAdmin.Verbs, RaidAdmin.Handle, Log);
            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        private void Update()
        {
            Elralix.Admin.AdminChannel.Tick();

            // Runs only on the server, and only once every game singleton this mod touches exists
            // and locations are generated; before that every tick is skipped.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null
                || RandEventSystem.instance == null || WorldGenerator.instance == null
                || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated)
                return;
            // Throttles the rest of Update to one pass per second of game time; the admin channel
            // above still ticks every frame.
            if (Time.time < _nextTick)
                return;
            _nextTick = Time.time + 1f;

            // One-time start, deferred from Awake because the table, world state and saved attempt
            // all need the singletons checked above.
            if (!Started)
            {
                Started = true;
                // The game table check waits 30 s after start so prefabs and events registered by
                // other mods are present before it runs.
                _validateAt = Time.time + 30f;
                LoadTable();
                World.Init();
                // The saved active attempt is loaded before RaidRun.Restore so a raid interrupted
                // by a restart resumes instead of being lost.
                ActiveFile.Load();
                RaidRun.Restore();
            }
            if (!_validated && Time.time >= _validateAt)
            {
                _validated = true;
                Validate();
            }

            Elralix.Admin.AdminChannel.CheckFile(Guid, "Зов набега", RaidAdmin.Handle);

            // Each stage is wrapped separately so an exception in the attempt tick does not stop
            // sign scanning, and the reverse; errors are logged and retried next second.
            try { RaidRun.Tick(); }
            catch (Exception e) { Log.LogError("Зов набега: ошибка такта попытки: " + e); }
            try { Caller.Scan(); }
            catch (Exception e) { Log.LogError("Зов набега: ошибка поиска табличек: " + e); }
        }

        private static void LoadTable()
        {
            List<string> warnings = new List<string>();
            // Table is replaced as a whole, never edited in place; bad rows become warnings rather
            // than failing the load.
            Table = RaidTable.Parse(Raids.Value, warnings);
            foreach (string w in warnings)
                Log.LogWarning("Зов набега: Raids — " + w);
            // Counts trophies and distinct events, e.g. three trophies all mapping to army_eikthyr
            // give trophies 3, raids 1.
            Log.LogInfo(string.Format("Зов набега: трофеев в таблице {0}, набегов {1}.",
                Table.Count, Table.Values.Select(e => e.Event).Distinct().Count()));
        }

        /// <summary>
        /// Only warns: rows naming a missing trophy or a disabled event stay in the table and
        /// simply never match.
        /// </summary>
        private static void Validate()
        {
            foreach (RaidEntry row in Table.Values)
            {
                if (ObjectDB.instance.GetItemPrefab(row.Trophy) == null)
                    Log.LogWarning("Зов набега: трофея " + row.Trophy + " нет в игре — строка не сработает.");
                if (!RandEventSystem.instance.HaveEvent(row.Event))
                    Log.LogWarning("Зов набега: набега " + row.Event +
                        " нет в игре или он выключен — строка не сработает.");
            }
            Log.LogInfo("Зов набега: таблица сверена с игрой.");
        }
    }
}
