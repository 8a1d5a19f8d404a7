/*
 * Drives the plugin end to end through the scripted Server host. Each test builds a Server,
 * optionally with config text and a starting scenario, and sends newline-separated steps through
 * Run. It then checks the returned text, the accumulated Output, or files read back through the
 * host. Time only advances through "wait" steps, so the waits in each scenario set the exact
 * moment every check sees. The using declarations dispose each host at the end of its test.
 */
using System.IO;
using Xunit;

namespace RaidCall.Tests
{
    /// <summary>One test a job of shared/jobs.md, through the host of example/ as a user drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The sign under test stands at (10, 0, 10); checks append the expected text and the
        /// closing quote to this prefix.
        /// </summary>
        private const string Sign = "sign (10.0, 0.0, 10.0): «";

        [Fact]
        public void Load_BindsTheCfgReadAtTheNextStart_RegistersRaid_AndLogs()
        {
            // Building the host writes a default config, which the first checks read back.
            using var server = new Server();
            Assert.Contains("[Info:Raid Call] Raid Call 0.5.0 загружен.", server.Output);
            Assert.Contains("[General]", File.ReadAllText(server.Cfg));
            Assert.Contains("Keyword = набег", File.ReadAllText(server.Cfg));
            Assert.Contains("status — ", server.Run("console server raid help"));

            // The edited keyword only binds after a restart, and the mixed-case "Зов" on the sign
            // still matches the lowered keyword.
            File.WriteAllText(server.Cfg, File.ReadAllText(server.Cfg).Replace("Keyword = набег", "Keyword = зов"));
            server.Run("restart\nwait 1");
            Assert.Contains(Sign + "Набег: Свита Эйктюра через 60 с»", server.Run("stand 11 10 TrophyBoar\nsign Alice 10 10 Зов\nwait 1\nlook"));
        }

        [Fact]
        public void Setup_ParsesTheTableWithWarnings_CountsAndFindsPrefabs()
        {
            // The repeated TrophyBoar keeps its first row and "bad" is skipped. The two remaining
            // trophies share one raid, hence 2 trophies and 1 raid.
            using var server = new Server("[General]\nRaids = TrophyBoar:army_eikthyr:1, TrophyBoar:x:2, bad, TrophyNeck:army_eikthyr:1\n");
            Assert.Contains("Raids — строка «bad» пропущена", server.Output);
            Assert.Contains("Raids — трофей TrophyBoar указан повторно", server.Output);
            Assert.Contains("трофеев в таблице 2, набегов 1.", server.Output);
            Assert.Contains("префабов табличек 1, подставок 1, вардов 1.", server.Output);
        }

        [Fact]
        public void Validate_WarnsOfWhatTheGameLacks_ThirtySecondsAfterSetup()
        {
            using var server = new Server("[General]\nRaids = TrophyBoar:army_eikthyr:1, TrophyWolf:wolves:4\n");
            // Validation waits 30 s after setup, so nothing appears at 29 s. The check then names
            // only the trophy and raid the game lacks.
            Assert.DoesNotContain("сверена", server.Run("stand 50 50 TrophyBoar\nwait 29"));
            string check = server.Run("wait 1");
            Assert.Contains("трофея TrophyWolf нет в игре", check);
            Assert.Contains("набега wolves нет в игре или он выключен", check);
            Assert.DoesNotContain("TrophyBoar нет", check);
            Assert.DoesNotContain("набега army_eikthyr нет", check);
        }

        [Fact]
        public void CallBySign_TakesTheTrophy_CountsDown_MessagesNearby_SavesTheAttempt()
        {
            using var server = new Server();
            server.Run("join Carol 1003 200 0");
            // The sign text has extra spaces and mixed case and still matches; taking the trophy
            // leaves the stand empty.
            string call = server.Run("stand 11 10 TrophyBoar\nsign Alice 10 10   НаБеГ  \nwait 1\nlook");
            Assert.Contains("stand (11.0, 0.0, 10.0): empty", call);
            Assert.Contains(Sign + "Набег: Свита Эйктюра через 60 с»", call);
            Assert.Contains("[message to Bob] Зов набега: Свита Эйктюра через 60 с. Готовьтесь!", call);
            // The player joined 200 units away gets no message, while the nearby one does.
            Assert.DoesNotContain("[message to Carol]", call);
            // The active-attempt file holds a "1:" key followed by digits.
            Assert.Matches(@"^1:\d+$", server.File("elralix.RaidCall/world.active.txt"));
        }

        /// <summary>
        /// Each scenario trips one refusal, and the stand must keep its trophy. In the cooldown
        /// row, 840 s after a stop the time left rounds up to 1 minute. The lifted-ward row shows
        /// height does not lift the ward check.
        /// </summary>
        [Theory]
        [InlineData("sign Alice 10 10 набег", "Повесьте трофей на подставку рядом")]
        [InlineData("stand 11 10 Wood\nsign Alice 10 10 набег", "Этот трофей не зовёт набег")]
        [InlineData("stand 11 10 TrophyWolf\nsign Alice 10 10 набег", "Этот набег сейчас недоступен")]
        [InlineData("event army_eikthyr 500 500\n" + Server.Call, "Сейчас идёт другой набег")]
        [InlineData(Server.Call + "\nconsole server raid stop\nwait 840\nstand 11 10 TrophyNeck\nsign Alice 10 10 набег", "Место отдыхает ещё 1 мин")]
        [InlineData("ward Bob 20 10 on\n" + Server.Call, "Чужой вард: здесь звать нельзя")]
        [InlineData("ward Bob 20 10 on\nlift 20 10 40\n" + Server.Call, "Чужой вард: здесь звать нельзя")]
        [InlineData("biome Swamp\n" + Server.Call, "Эти враги сюда не приходят")]
        public void Refusal_IsWrittenOnTheSign_AndTheTrophyStays(string scenario, string refusal)
        {
            using var server = new Server();
            string look = server.Run(scenario + "\nwait 1\nlook");
            Assert.Contains(Sign + refusal + "»", look);
            Assert.DoesNotContain("stand (11.0, 0.0, 10.0): empty", look);
        }

        [Fact]
        public void Countdown_ShowsTensAndTheLastFive_ThenStartsTheGameRaidAtThePlace()
        {
            // Between tens the sign keeps the last ten shown, so about 46 s left still reads 50.
            // In the last five seconds it counts each second, and at zero it starts the game raid
            // at the stand.
            using var server = new Server(scenario: Server.World + "\n" + Server.Call);
            Assert.Contains(Sign + "Набег: Свита Эйктюра через 50 с»", server.Run("wait 14\nlook"));
            Assert.Contains(Sign + "Набег: Свита Эйктюра через 4 с»", server.Run("wait 42\nlook"));
            string start = server.Run("wait 4\nlook");
            Assert.Contains(Sign + "Набег: Свита Эйктюра! Держитесь»", start);
            Assert.Contains("game raid: army_eikthyr 0/30 s at (11.0, 0.0, 10.0)", start);
        }

        [Fact]
        public void CountdownByCommand_MessagesAt30And10_WaitsForAGameRaid_AndIsDisruptedWhenTheGameDoesNotStart()
        {
            // A start by command messages at 30 and 10 s only, and while the game's wolves raid
            // runs the attempt waits for its end. With its own raid switched off, the game never
            // starts it, so the attempt is logged as an error and scored Disrupted.
            using var server = new Server(scenario: Server.World + "\nraid wolves 30 Meadows\nconsole Alice raid start army_eikthyr");
            string countdown = server.Run("wait 55");
            Assert.Contains("[message to Bob] Набег: Свита Эйктюра через 30 с", countdown);
            Assert.Contains("[message to Bob] Набег: Свита Эйктюра через 10 с", countdown);
            Assert.DoesNotContain("через 20 с", countdown);
            Assert.Contains("army_eikthyr ждёт его конца", server.Run("event wolves 500 500\nwait 10"));
            Assert.Contains("game raid: wolves", server.Run("look"));
            Assert.Contains("[Error:Raid Call] Зов набега: игра не запустила набег army_eikthyr.", server.Run("raid army_eikthyr off\nend\nwait 1"));
            Assert.Contains("итог army_eikthyr — Disrupted", server.Output);
        }

        /// <summary>
        /// Rows: the game raid ends by itself (victory), ends early (disrupted), or is replaced by
        /// another game raid, which stays running while ours is disrupted. The last two move every
        /// player away, and the raid is abandoned only after 601 s, not 600.
        /// </summary>
        [Theory]
        [InlineData("wait 100", "Выстояли: Свита Эйктюра»", "game raid: none")]
        [InlineData("wait 70\nend\nwait 1", "Набег сорван: Свита Эйктюра»", "game raid: none")]
        [InlineData("raid wolves 30 Meadows\nwait 70\nend\nevent wolves 0 0\nwait 1", "Набег сорван: Свита Эйктюра»", "game raid: wolves")]
        [InlineData("raid army_eikthyr 9000 Meadows\nwait 70\nmove Alice 500 0\nmove Bob 500 0\nwait 600", "Набег: Свита Эйктюра! Держитесь»", "game raid: army_eikthyr")]
        [InlineData("raid army_eikthyr 9000 Meadows\nwait 70\nmove Alice 500 0\nmove Bob 500 0\nwait 601", "Набег брошен: Свита Эйктюра»", "game raid: none")]
        public void RunningRaid_EndsByTheGameRaid_OrByAbandon(string scenario, string sign, string game)
        {
            using var server = new Server(scenario: Server.World + "\n" + Server.Call);
            string look = server.Run(scenario + "\nlook");
            Assert.Contains(Sign + sign, look);
            Assert.Contains(game, look);
        }

        [Fact]
        public void RunningRaid_WithTheSignDestroyed_IsDroppedWithoutAResult()
        {
            // Removing the sign mid-run drops the attempt without a result. The game raid keeps
            // going and later ends unscored, so the chronicle stays empty.
            using var server = new Server(scenario: Server.World + "\n" + Server.Call + "\nwait 62");
            string dropped = server.Run("remove 10 10\nwait 1");
            Assert.Contains("итог не засчитывается, набег доигрывается сам", dropped);
            Assert.Contains("game raid: army_eikthyr", server.Run("look"));
            Assert.Contains("занято: попытки нет, идёт набег игры army_eikthyr", server.Run("console Alice raid status"));
            Assert.DoesNotContain("итог", server.Run("wait 40"));
            Assert.Equal("", server.File("Elralix.Chronicle/world.txt"));
        }

        [Fact]
        public void Result_RewardsSurvivors_MessagesParticipants_WritesTheChronicle()
        {
            // RewardCount 2 queues two rewards for the survivor, the second with the "/2" reason
            // suffix. The dead player gets none. The chronicle gets one victory line listing only
            // the survivor.
            using var server = new Server("[Tier1]\nRewardPool = Coins\nRewardCount = 2\n", Server.World + "\n" + Server.Call);
            string result = server.Run("wait 65\ndie Bob\nwait 40\nlook");
            Assert.Contains(Sign + "Выстояли: Свита Эйктюра»", result);
            Assert.Contains("[message to Alice] Выстояли: Свита Эйктюра! Награда ждёт.", result);
            Assert.Contains("[message to Bob] Выстояли: Свита Эйктюра! Павшим награды нет.", result);
            Assert.Matches(@"^1001\tCoins\traid:1:\d+:62\n1001\tCoins\traid:1:\d+:62/2\n$", server.File("EventRewards/queue.txt"));
            Assert.Matches(@"^\d+\t\d{4}-\d\d-\d\d\traid\tarmy_eikthyr\tvictory\t1001 Alice\n$", server.File("Elralix.Chronicle/world.txt"));
        }

        /// <summary>
        /// The countdown restarts in full after a restart, while a running raid resumes at its
        /// elapsed time. A raid already ended before the restart, or a switch to another world,
        /// leaves nothing to restore.
        /// </summary>
        [Theory]
        [InlineData(Server.Call + "\nwait 20", "restart\nwait 1", "отсчёт: до начала 60 с")]
        [InlineData(Server.Call + "\nwait 65", "restart\nwait 1", "идёт: 6 из 30 с; участники 2")]
        [InlineData(Server.Call + "\nwait 65", "end\nrestart\nwait 1", "свободно: попытки нет")]
        [InlineData("console Alice raid start army_eikthyr\nwait 20", "restart\nwait 1", "отсчёт: до начала 60 с")]
        [InlineData("console Alice raid start army_eikthyr\nwait 20", "world other\njoin Alice 1001 0 0\nwait 1", "свободно: попытки нет")]
        public void Restart_RestoresTheAttempt(string before, string restart, string status)
        {
            using var server = new Server(scenario: Server.World + "\n" + before);
            server.Run(restart);
            Assert.Contains(status, server.Run("console Alice raid status"));
        }

        [Theory]
        [InlineData("garbage", "состояние попытки по команде не прочитано — забыто")]
        [InlineData("1:999", "активная попытка 1:999 не найдена или уже завершена — забыта")]
        public void Restart_ForgetsAnAttemptThatCannotBeRead(string file, string warning)
        {
            using var server = new Server();
            // An unparsable state or an unknown sign key is dropped with a warning and the place
            // reads free.
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "elralix.RaidCall", "world.active.txt"), file == "garbage" ? "state:stage=Nope" : file);
            Assert.Contains(warning, server.Run("restart\nwait 1"));
            Assert.Contains("свободно: попытки нет", server.Run("console Alice raid status"));
        }

        [Fact]
        public void Help_ListsTheVerbs()
        {
            using var server = new Server();
            string help = server.Run("console server raid help");
            foreach (string verb in new[] { "status — ", "start <набег|трофей>", "stop — ", "ui — " })
                Assert.Contains(verb, help);
        }

        [Fact]
        public void Status_ShowsTheAttempt_ParticipantsAndDeaths_AndTheGamesOwnRaid()
        {
            using var server = new Server();
            // The default table holds 72 trophies. The game's own raid alone makes the place busy
            // with no attempt.
            Assert.Contains("свободно: попытки нет; трофеев в таблице 72", server.Run("console Alice raid status"));
            Assert.Contains("занято: попытки нет, идёт набег игры army_eikthyr", server.Run("event army_eikthyr 0 0\nconsole Alice raid status"));
            // A death during the run is counted, and the caller and stand position appear in the
            // status.
            string status = server.Run("end\n" + Server.Call + "\nwait 65\ndie Bob\nwait 1\nconsole Alice raid status");
            Assert.Contains("занято: Свита Эйктюра (army_eikthyr), уровень 1, трофей TrophyBoar, позвал игрок 1001, место (11; 0; 10)", status);
            Assert.Contains("идёт: 6 из 30 с; участники 2, погибли 1; трофеев в таблице 72", status);
        }

        [Fact]
        public void Start_FromTheConsoleAtTheAdmin_FromTheFileWithAPlayer_AndRefused()
        {
            // The extra player stands at height 3000, so a start at that player is refused as
            // underground.
            using var server = new Server(scenario: Server.World + "\njoin \"Bob Smith\" 1004 0 0 3000");
            Assert.Contains("«nothing» — нет такого набега", server.Run("console Alice raid start nothing"));
            Assert.Contains("вы не в игре: укажите игрока", server.Run("console server raid start army_eikthyr"));
            Assert.Contains("игрок в подземелье", server.Run("console server raid start army_eikthyr \"Bob Smith\""));
            Assert.Contains("набег Свита Эйктюра (army_eikthyr), уровень 1, у игрока Bob в (0; 5), отсчёт 60 с",
                server.Run("console Bob raid start TrophyBoar"));
            // From the command file a player must be named as "@" plus an id, and each reply
            // follows its echoed "> " line.
            server.Run("console server raid stop\nfile start army_eikthyr\nfile start army_eikthyr @1001\nwait 1");
            string replies = server.File("elralix.RaidCall/replies.txt");
            Assert.Contains("> start army_eikthyr\nиз файла команд укажите игрока", replies);
            Assert.Contains("> start army_eikthyr @1001\nнабег Свита Эйктюра (army_eikthyr), уровень 1, у игрока Alice в (0; 0)", replies);
        }

        [Fact]
        public void Stop_AbandonsWithoutRewards_AndResetsOurGameRaid()
        {
            // A stop scores the raid as abandoned, queues no reward even with a pool set, and
            // resets the game raid started for it.
            using var server = new Server("[Tier1]\nRewardPool = Coins\n", Server.World + "\n" + Server.Call + "\nwait 65");
            string stop = server.Run("console server raid stop\nlook");
            Assert.Contains("набег army_eikthyr снят с итогом «брошено», награды не выдаются; набег игры сброшен", stop);
            Assert.Contains(Sign + "Набег брошен: Свита Эйктюра»", stop);
            Assert.Contains("game raid: none", stop);
            Assert.Equal("", server.File("EventRewards/queue.txt"));
        }

        [Fact]
        public void Ui_GivesMachineRows()
        {
            // Two trophies of one raid share a row, listed as tier:trophy pairs.
            using var server = new Server("[General]\nRaids = TrophyBoar:army_eikthyr:1, TrophyEikthyr:army_eikthyr:2, TrophyWolf:wolves:4\n");
            Assert.Contains("busy\t0\nraid\tarmy_eikthyr\t1\t1\t1:TrophyBoar,2:TrophyEikthyr\nraid\twolves\t0\t4\t4:TrophyWolf\n",
                server.Run("console server raid ui"));
        }

        [Fact]
        public void UnknownVerb_ListsTheKnownVerbs()
        {
            using var server = new Server();
            Assert.Contains("«dance»; есть: status, help, start, stop, ui", server.Run("console server raid dance"));
        }

        [Fact]
        public void CommandFile_RunsLinesOnceASecond_AndWritesRepliesBack()
        {
            using var server = new Server();
            // Command-file lines run only on the next one-second tick, blank lines are skipped,
            // and the file is emptied once read.
            server.Run("file status\nfile   \nfile help");
            Assert.Equal("", server.File("elralix.RaidCall/replies.txt"));
            server.Run("wait 1");
            Assert.StartsWith("> status\nсвободно: попытки нет; трофеев в таблице 72\n> help\nstatus — ", server.File("elralix.RaidCall/replies.txt"));
            Assert.Equal("", server.File("elralix.RaidCall/commands.txt"));
        }

        [Fact]
        public void Disabled_ScansNothing_RefusesStartAndStop_AndStatusSaysSo()
        {
            // When disabled, the sign keeps the player's text because nothing is scanned, and
            // start, stop and status each say the module is off.
            using var server = new Server("[General]\nEnabled = false\n", Server.World + "\n" + Server.Call + "\nlook");
            Assert.Contains(Sign + "набег»", server.Output);
            Assert.Contains("модуль выключен в настройках (Enabled = false)", server.Run("console Alice raid start army_eikthyr"));
            Assert.Contains("модуль выключен в настройках (Enabled = false)", server.Run("console Alice raid stop"));
            Assert.Contains("выключен в настройках; набеги ещё не запущены", server.Run("console Alice raid status"));
        }
    }
}
