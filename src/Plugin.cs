/*
 * This is the BepInEx entry point. It binds configuration, registers the "raid" admin verbs, and
 * runs all work from Update at most once per second, only on a server whose game systems are all
 * ready. The first ready tick loads the raid table, initializes World, reads the active file and
 * restores the attempt, in that order, and the table is checked against game data 30 seconds
 * later. Every tick then polls the admin command file, advances the attempt and scans for signs.
 * Errors in either of the last two steps are logged, so the next tick still runs.
 */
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
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.RaidCall";
        public const string Name = "Raid Call";
        public const string Version = "0.5.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Keyword;
        internal static ConfigEntry<float> StandRadius;
        internal static ConfigEntry<int> CountdownSeconds;
        internal static ConfigEntry<int> CooldownMinutes;
        internal static ConfigEntry<float> CooldownRadius;
        internal static ConfigEntry<int> AbandonMinutes;
        internal static ConfigEntry<string> Raids;

        /// <summary>
        /// The arrays have length 9 so tiers index them directly from 1. Slot 0 is never bound.
        /// </summary>
        internal static readonly ConfigEntry<string>[] RewardPool = new ConfigEntry<string>[9];
        internal static readonly ConfigEntry<int>[] RewardCount = new ConfigEntry<int>[9];

        /// <summary>
        /// LoadTable replaces this whole. It starts empty, so lookups before the first setup find
        /// nothing.
        /// </summary>
        internal static Dictionary<string, RaidEntry> Table = new Dictionary<string, RaidEntry>();

        private float _nextTick;
        /// <summary>
        /// This is static so RaidAdmin can hold back commands until the first setup has run. It is
        /// reset whenever no network instance exists.
        /// </summary>
        internal static bool Started;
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
            Raids = Config.Bind("General", "Raids",
                RaidTable.Default,
                "Трофей:набег:уровень (1 Луга … 8 Дальний Север) через запятую.");

            for (int tier = 1; tier <= RaidTable.MaxTier; tier++)
            {
                RewardPool[tier] = Config.Bind($"Tier{tier}", "RewardPool", "",
                    "Награды Event Rewards уровня через запятую; пусто — набег без награды.");
                RewardCount[tier] = Config.Bind($"Tier{tier}", "RewardCount", 1,
                    "Наград каждому выжившему участнику.");
            }

            Elralix.Admin.AdminChannel.Register("raid", RaidAdmin.Verbs,
                (line, admin, adminId) => RaidAdmin.Handle(line, admin, adminId), Log);
            Log.LogInfo($"{Name} {Version} загружен.");
        }

        private void Update()
        {
            // The admin channel ticks even while the mod is disabled or no world is loaded.
            Elralix.Admin.AdminChannel.Tick();

            // Back at the menu: the next world hosted in this process runs its own setup.
            if (ZNet.instance == null)
                Started = false;
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null
                || RandEventSystem.instance == null || WorldGenerator.instance == null
                || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated)
                return;
            if (Time.time < _nextTick)
                return;
            // Work is throttled to one pass per second of Time.time.
            _nextTick = Time.time + 1f;

            if (!Started)
            {
                Started = true;
                // _validated is never reset, so the delayed check runs at most once per plugin
                // instance, even across worlds.
                _validateAt = Time.time + 30f;
                LoadTable();
                World.Init();
                // This needs ZNet, because the file name comes from the world name.
                ActiveFile.Load();
                RaidRun.Restore();
            }
            if (!_validated && Time.time >= _validateAt)
            {
                _validated = true;
                Validate();
            }
            Elralix.Admin.AdminChannel.CheckFile(Guid, "Зов набега", (line, admin, id) => RaidAdmin.Handle(line, admin, id));

            try { RaidRun.Tick(); }
            catch (Exception e) { Log.LogError("Зов набега: ошибка такта попытки: " + e); }
            try { Caller.Scan(); }
            catch (Exception e) { Log.LogError("Зов набега: ошибка поиска табличек: " + e); }
        }

        private static void LoadTable()
        {
            var warnings = new List<string>();
            // Problems found while parsing are collected and each one is logged as a warning.
            Table = RaidTable.Parse(Raids.Value, warnings);
            foreach (var warning in warnings)
                Log.LogWarning("Зов набега: Raids — " + warning);
            // The second count is the number of distinct events, because several trophies may map
            // to the same one.
            Log.LogInfo($"Зов набега: трофеев в таблице {Table.Count}, набегов {Table.Values.Select(e => e.Event).Distinct().Count()}.");
        }

        // Трофей или набег из таблицы может отсутствовать в игре — предупредить.
        private static void Validate()
        {
            foreach (var entry in Table.Values)
            {
                // This check only warns. The entry stays in the table.
                if (ObjectDB.instance.GetItemPrefab(entry.Trophy) == null)
                    Log.LogWarning($"Зов набега: трофея {entry.Trophy} нет в игре — строка не сработает.");
                if (!RandEventSystem.instance.HaveEvent(entry.Event))
                    Log.LogWarning($"Зов набега: набега {entry.Event} нет в игре или он выключен — строка не сработает.");
            }
            Log.LogInfo("Зов набега: таблица сверена с игрой.");
        }
    }
}
