/*
 * Handles the module's admin verbs from the console or the command file. help, status and ui
 * answer at any time, while start and stop also need the mod enabled and the first world setup
 * done. start resolves an event or trophy, picks a player and their position, checks the rules
 * through AdminStart, and then begins a countdown attempt with no sign, marked ByCommand. stop is
 * handed to RaidRun.
 */
using System.Linq;
using Elralix.Admin;
using RaidCall.Core;
using UnityEngine;

namespace RaidCall
{
    // Команды консоли и файла команд модуля «Зов набега» и данные для окна Elralix Admin.
    internal static class RaidAdmin
    {
        internal static readonly string[] Verbs = { "status", "help", "start", "stop", "ui" };

        private const string HelpText =
            "status — занято ли место, активная попытка (набег, уровень, трофей, кто позвал, место, отсчёт или время " +
            "набега, участники и погибшие), трофеев в таблице\n" +
            "start <набег|трофей> [Имя|\"Имя с пробелами\"|@ID] — набег у игрока (без игрока — у вас) без таблички и " +
            "трофея: отсчёт, награды выжившим по уровню, без перезарядки места; из файла команд игрок обязателен\n" +
            "stop — снять активную попытку с итогом «брошено», без наград (идущий набег игры сбрасывается)\n" +
            "ui — данные для окна Elralix Admin (машинный ответ): идёт ли попытка, набеги таблицы с уровнями и трофеями";

        private const string Loading = "набеги ещё не запущены: мир загружается";

        public static string Handle(string line, string admin, string adminId)
        {
            var command = AdminCommand.Parse(line);
            switch (command.Verb)
            {
                case "help":
                    return HelpText;
                case "status":
                    return Status();
                case "ui":
                    // Before setup this gives a note instead of data. An event counts as available
                    // when World finds its template.
                    return Plugin.Started
                        ? RaidUi.Text(Plugin.Table, e => World.EventTemplate(e) != null, RaidRun.Busy)
                        : AdminUi.Note(Loading);
                case "start":
                case "stop":
                    break;
                default:
                    return AdminProtocol.Unknown(command.Verb, Verbs);
            }

            if (!Plugin.Enabled.Value)
                return "модуль выключен в настройках (Enabled = false)";
            if (!Plugin.Started)
                return Loading;

            // Any verb other than start that reaches this line is stop.
            return command.Verb == "start" ? Start(command, admin, adminId) : RaidRun.Stop(admin);
        }

        private static string Start(AdminCommand command, string admin, string adminId)
        {
            if (command.Args.Count == 0)
                return "укажите набег или трофей: start <набег|трофей> [Имя|@ID]";

            string key = command.Args[0];
            // All arguments after the first are joined with spaces, so a name with spaces works
            // even without quotes.
            string who = string.Join(" ", command.Args.Skip(1)).Trim();

            var choice = AdminStart.Resolve(key, Plugin.Table);
            var template = choice != null ? World.EventTemplate(choice.Event) : null;

            // Без указанного игрока набег у того, кто ввёл команду; из файла игрок
            // обязателен — место набега берётся у игрока.
            bool fromFile = string.IsNullOrEmpty(adminId);
            var player = FindPlayer(who, fromFile ? null : adminId);
            // With no player found, the position is zero and BiomeFits is false, so the refusal
            // check decides using PlayerFound false.
            var pos = player?.Pos ?? Vector3.zero;

            var refusal = AdminStart.Check(new StartFacts
            {
                Resolved = choice != null,
                EventEnabled = template != null,
                Busy = RaidRun.Busy,
                FromFile = fromFile,
                PlayerGiven = who != "",
                PlayerFound = player.HasValue,
                PlayerY = pos.y,
                BiomeFits = template != null && player.HasValue
                    && CallRules.BiomeFits(World.BiomeAt(pos), World.SpawnBiomes(template)),
            });
            if (refusal != StartRefusal.None)
                return AdminStart.RefusalText(refusal, key, who);

            var state = new AttemptState
            {
                Stage = Stage.Countdown,
                Event = choice.Event,
                Tier = choice.Tier,
                Trophy = choice.Trophy,
                Caller = player.Value.PlayerId,
                PosX = pos.x, PosY = pos.y, PosZ = pos.z,
                CountdownAt = World.Now,
                ByCommand = true,
            };
            string name = player.Value.Peer.m_playerName;
            Plugin.Log.LogInfo($"Зов набега: набег {choice.Event} у игрока {name} по команде ({AdminProtocol.ForLog(admin)}).");

            // Без таблички: набег начнётся после отсчёта CountdownSeconds.
            RaidRun.Begin(null, state);
            return AdminStart.Started(choice.Event, choice.Tier, name, pos.x, pos.z, Plugin.CountdownSeconds.Value);
        }

        // Пустой who — игрок, отправивший команду; из файла команд без who игрока нет.
        // Игроки с нулевым идентификатором пропускаются.
        private static World.PlayerInfo? FindPlayer(string who, string adminId)
        {
            // Players whose id is 0 are dropped before any matching.
            var players = World.Players().Where(p => p.PlayerId != 0).ToList();
            System.Func<World.PlayerInfo, bool> match;
            if (who != "")
            {
                // The @ID form is compared with the peer socket's host name, and a plain name is
                // matched without regard to case. The first player in list order that matches is
                // returned.
                if (AdminCommand.TryId(who, out string id))
                    match = p => p.Peer.m_socket.GetHostName() == id;
                else
                    match = p => string.Equals(p.Peer.m_playerName, who, System.StringComparison.OrdinalIgnoreCase);
            }
            else if (adminId != null)
                match = p => p.Peer.m_socket.GetHostName() == adminId;
            else
                return null;
            foreach (var player in players)
                if (match(player))
                    return player;
            return null;
        }

        private static string Status()
        {
            // This prefix keeps the status readable while the mod is switched off.
            string disabled = Plugin.Enabled.Value ? "" : "выключен в настройках; ";
            if (!Plugin.Started)
                return disabled + Loading;

            var state = RaidRun.Current;
            var running = RandEventSystem.instance.GetCurrentRandomEvent();
            // The game's running event counts as this attempt's only when the attempt is Running
            // and the names match. Its time and duration are passed only in that case, and any
            // other running event is reported by name alone.
            bool ours = state != null && state.Stage == Stage.Running && running != null && running.m_name == state.Event;

            return disabled + RaidReport.Status(
                state, World.Now, Plugin.CountdownSeconds.Value,
                ours ? running.m_time : 0f, ours ? running.m_duration : 0f,
                !ours && running != null ? running.m_name : "",
                Plugin.Table.Count);
        }
    }
}
