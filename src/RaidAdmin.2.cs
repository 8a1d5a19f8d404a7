using System;
using System.Collections.Generic;
using System.Linq;
using RaidCall.Core;
using Elralix.Admin;
using UnityEngine;

namespace RaidCall
{
    // Команды администратора: status, help, start, stop, ui.
    internal static class RaidAdmin
    {
        internal static readonly string[] Verbs = { "status", "help", "start", "stop", "ui" };

        private static readonly string HelpText =
            "status — занято ли место, активная попытка (набег, уровень, трофей, кто позвал, место, " +
            "отсчёт или время набега, участники и погибшие), трофеев в таблице\n" +
            "start <набег|трофей> [Имя|\"Имя с пробелами\"|@ID] — набег у игрока (без игрока — у вас) без таблички и трофея: " +
            "отсчёт, награды выжившим по уровню, без перезарядки места; из файла команд игрок обязателен\n" +
            "stop — снять активную попытку с итогом «брошено», без наград (идущий набег игры сбрасывается)\n" +
            "ui — данные для окна Elralix Admin (машинный ответ): идёт ли попытка, набеги таблицы с " +
            "уровнями и трофеями";

        private const string Loading = "набеги ещё не запущены: мир загружается";

        public static string Handle(string line, string admin, string adminId)
        {
            AdminCommand c = AdminCommand.Parse(line);

            switch (c.Verb)
            {
                case "help":
                    return HelpText;
                case "status":
                    return Status();

                case "ui":
                    // The ui reply treats a table row as available only while its event template
                    // exists in the current game.
                    return Plugin.Started
                        ? RaidUi.Text(Plugin.Table, e => World.EventTemplate(e) != null, RaidRun.Busy)
                        : AdminUi.Note(Loading);
                case "start":
                case "stop":
                    // Only start and stop are refused when disabled or loading; help, status and
                    // ui still answer.
                    if (!Plugin.Enabled.Value)
                        return "модуль выключен в настройках (Enabled = false)";
                    if (!Plugin.Started)
                        return Loading;
                    return c.Verb == "start" ? Start(c, admin, adminId) : RaidRun.Stop(admin);

                default:
                    return AdminProtocol.Unknown(c.Verb, Verbs);
            }
        }

        // Набег у указанного игрока (без игрока — у того, кто пишет команду), без таблички и трофея.
        private static string Start(AdminCommand c, string admin, string adminId)
        {
            if (c.Args.Count == 0)
                return "укажите набег или трофей: start <набег|трофей> [Имя|@ID]";
            string what = c.Args[0];
            string who = string.Join(" ", c.Args.Skip(1)).Trim();

            StartChoice choice = AdminStart.Resolve(what, Plugin.Table);
            RandomEvent def = choice != null ? World.EventTemplate(choice.Event) : null;
            // An empty adminId means the command came from the command file, where there is no
            // issuing player to fall back on.
            bool fromFile = string.IsNullOrEmpty(adminId);
            World.PlayerInfo? target = FindPlayer(who, fromFile ? null : adminId);
            // Vector3.zero is only a placeholder; Check refuses when no player was found, so it
            // never reaches Begin.
            Vector3 pos = target != null ? target.Value.Pos : Vector3.zero;
            // All refusal rules live in AdminStart.Check; after it passes, choice and target are
            // non-null, which the lines below rely on.
            StartRefusal refusal = AdminStart.Check(new StartFacts
            {
                Resolved = choice != null,
                EventEnabled = def != null,
                Busy = RaidRun.Busy,
                FromFile = fromFile,
                PlayerGiven = who != "",
                PlayerFound = target != null,
                PlayerY = pos.y,
                BiomeFits = def != null && target != null && CallRules.BiomeFits(World.BiomeAt(pos), World.SpawnBiomes(def)),
            });
            if (refusal != StartRefusal.None)
                return AdminStart.RefusalText(refusal, what, who);

            // Marked ByCommand, and Begin gets no sign, since this start has neither a sign nor a
            // trophy to take.
            AttemptState attempt = new AttemptState
            {
                Stage = Stage.Countdown,
                Event = choice.Event,
                Tier = choice.Tier,
                Trophy = choice.Trophy,
                Caller = target.Value.PlayerId,
                PosX = pos.x, PosY = pos.y, PosZ = pos.z, CountdownAt = World.Now, ByCommand = true,
            };
            string playerName = target.Value.Peer.m_playerName;
            Plugin.Log.LogInfo("Зов набега: набег " + choice.Event + " у игрока " + playerName +
                " по команде (" + AdminProtocol.ForLog(admin) + ").");
            RaidRun.Begin(null, attempt);
            return AdminStart.Started(choice.Event, choice.Tier, playerName, pos.x, pos.z, Plugin.CountdownSeconds.Value);
        }

        // who — Имя или @ID, пусто — тот, кто позвал. Совпадение имени — без учёта регистра.
        private static World.PlayerInfo? FindPlayer(string who, string adminId)
        {
            // Entries with PlayerId 0 are dropped so a peer whose player is not yet known cannot
            // be picked as the target.
            List<World.PlayerInfo> players = World.Players().Where(p => p.PlayerId != 0).ToList();

            Func<World.PlayerInfo, bool> match;
            if (who != "")
            {
                string id;
                // @ID is matched against the socket host name, the same value used as adminId for
                // the issuing player.
                if (AdminCommand.TryId(who, out id))
                    match = p => p.Peer.m_socket.GetHostName() == id;
                else
                    match = p => string.Equals(p.Peer.m_playerName, who, StringComparison.OrdinalIgnoreCase);
            }
            else if (adminId != null)
                match = p => p.Peer.m_socket.GetHostName() == adminId;
            else
                return null;

            // The first match wins, so two players whose names differ only in case resolve to
            // whichever comes first.
            foreach (World.PlayerInfo p in players)
                if (match(p))
                    return p;
            return null;
        }

        private static string Status()
        {
            string off = Plugin.Enabled.Value ? "" : "выключен в настройках; ";
            if (!Plugin.Started)
                return off + Loading;
            AttemptState a = RaidRun.Current;

            RandomEvent current = RandEventSystem.instance.GetCurrentRandomEvent();
            // Game timer values are shown only when the running game event is the one this attempt
            // started; any other running event is reported by name instead.
            bool running = a != null && a.Stage == Stage.Running && current != null && current.m_name == a.Event;
            return off + RaidReport.Status(a, World.Now, Plugin.CountdownSeconds.Value,
                running ? current.m_time : 0, running ? current.m_duration : 0,
                current != null && !running ? current.m_name : "", Plugin.Table.Count);
        }
    }
}
