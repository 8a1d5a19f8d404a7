/*
 * Checks the pure rules under the jobs without a game host. Each test feeds plain values to one
 * static member and compares the result. The rules covered are call and admin-start refusals,
 * cooldown arithmetic, biome flag matching, resolving raid-table arguments, attempt-state text,
 * table parsing, outcome decisions, status and UI text, reward reasons, player texts and ward
 * ownership. Many theories build a facts object from a comma list of broken conditions, with Has
 * telling which ones are broken.
 */
using System.Collections.Generic;
using System.Linq;
using RaidCall.Core;
using Xunit;

namespace RaidCall.Tests
{
    /// <summary>The rules under src/Core that the jobs rest on.</summary>
    public class CoreTests
    {
        /// <summary>
        /// Splits on commas with no trimming, so names must match exactly; an empty list yields one
        /// empty item, which matches no fact, so every condition holds.
        /// </summary>
        private static bool Has(string broken, string fact) => broken.Split(',').Contains(fact);

        /// <summary>
        /// Each row breaks one condition and every condition after it, so only the first broken one
        /// can win. The rows pin Check's priority as trophy, known, event, busy, cooldown, ward,
        /// biome, with None when nothing is broken.
        /// </summary>
        [Theory]
        [InlineData("", Refusal.None)]
        [InlineData("trophy,known,event,busy,cooldown,ward,biome", Refusal.NoTrophy)]
        [InlineData("known,event,busy,cooldown,ward,biome", Refusal.UnknownTrophy)]
        [InlineData("event,busy,cooldown,ward,biome", Refusal.EventUnavailable)]
        [InlineData("busy,cooldown,ward,biome", Refusal.Busy)]
        [InlineData("cooldown,ward,biome", Refusal.Cooldown)]
        [InlineData("ward,biome", Refusal.ForeignWard)]
        [InlineData("biome", Refusal.WrongBiome)]
        public void CallRules_Check_ReportsTheFirstFailureInOrder(string broken, Refusal expected)
        {
            // The cooldown case is LastDoneAt 500 with a 900 s window at Now 1000, leaving 400 s.
            // A LastDoneAt of -1 marks no earlier attempt. Busy and ForeignWard are set when
            // listed; the other flags are cleared when listed.
            var facts = new CallFacts
            {
                HasTrophy = !Has(broken, "trophy"), TrophyKnown = !Has(broken, "known"), EventAvailable = !Has(broken, "event"),
                Busy = Has(broken, "busy"), Now = 1000, LastDoneAt = Has(broken, "cooldown") ? 500 : -1, CooldownSeconds = 900,
                ForeignWard = Has(broken, "ward"), BiomeFits = !Has(broken, "biome"),
            };
            Assert.Equal(expected, CallRules.Check(facts));
        }

        /// <summary>
        /// Worked rows: done 100 with 600 s at now 400 leaves 100 + 600 - 400 = 300. At 700 the
        /// window has just ended and gives 0. At 900 it would be -200 and is clamped to 0. A done
        /// time of -1 always gives 0.
        /// </summary>
        [Theory]
        [InlineData(-1, 600, 400, 0)]
        [InlineData(100, 600, 400, 300)]
        [InlineData(100, 600, 700, 0)]
        [InlineData(100, 600, 900, 0)]
        public void CallRules_CooldownLeft_IsNeverNegative_AndZeroWithoutAnEarlierAttempt(double done, double cooldown, double now, double left)
        {
            var facts = new CallFacts { HasTrophy = true, TrophyKnown = true, EventAvailable = true, BiomeFits = true, LastDoneAt = done, CooldownSeconds = cooldown, Now = now };
            Assert.Equal(left, CallRules.CooldownLeft(facts));
            // Check must agree with CooldownLeft: it refuses only while the time left is above
            // zero, so exactly zero passes.
            Assert.Equal(left > 0 ? Refusal.Cooldown : Refusal.None, CallRules.Check(facts));
        }

        /// <summary>
        /// Place and spawn values are bit flags: 1 shares a bit with 2|1 and 3 shares bit 2, so
        /// both fit. 4 shares nothing with 1 or 2, and a zero place or an empty spawn list never
        /// fits.
        /// </summary>
        [Theory]
        [InlineData(1, new[] { 2, 1 }, true)]
        [InlineData(3, new[] { 2 }, true)]
        [InlineData(4, new[] { 1, 2 }, false)]
        [InlineData(0, new[] { 1 }, false)]
        [InlineData(1, new int[0], false)]
        public void CallRules_BiomeFits_OnASharedFlag(int place, int[] spawns, bool fits) =>
            Assert.Equal(fits, CallRules.BiomeFits(place, spawns));

        /// <summary>
        /// Shared table for Resolve: one trophy key is spelled like an event name, and two trophies
        /// call Army_Eikthyr at tiers 2 and 1; parse warnings are discarded.
        /// </summary>
        private static readonly Dictionary<string, RaidEntry> Table = RaidTable.Parse(
            "army_other:wolves:4, TrophyNeck:Army_Eikthyr:2, TrophyBoar:Army_Eikthyr:1", new List<string>());

        /// <summary>
        /// Resolve compares without case and tries the argument as a trophy first, so "ARMY_OTHER"
        /// gives wolves at tier 4 with the key in its stored spelling. "army_eikthyr" is no trophy,
        /// so it matches the event at its lowest tier 1 with an empty trophy. An unknown or blank
        /// argument gives null.
        /// </summary>
        [Theory]
        [InlineData("ARMY_OTHER", "wolves", 4, "army_other")]
        [InlineData("trophyneck", "Army_Eikthyr", 2, "TrophyNeck")]
        [InlineData("army_eikthyr", "Army_Eikthyr", 1, "")]
        [InlineData("nothing", null, 0, null)]
        [InlineData("  ", null, 0, null)]
        public void AdminStart_Resolve_TrophyBeforeRaid_RaidAtItsLowestTier(string argument, string ev, int tier, string trophy)
        {
            // Null-conditional reads let the null rows compare against null and tier 0.
            StartChoice choice = AdminStart.Resolve(argument, Table);
            Assert.Equal(ev, choice?.Event);
            Assert.Equal(tier, choice?.Tier ?? 0);
            Assert.Equal(trophy, choice?.Trophy);
        }

        /// <summary>
        /// Same breaking scheme for admin starts. FromFile is always true here, so a missing player
        /// reads as NoPlayerFromFile. With the biome also broken, a height of 3000 reports
        /// Underground while 2999.9 falls through to WrongBiome, so the height test comes first
        /// from 3000 on.
        /// </summary>
        [Theory]
        [InlineData("", 0f, StartRefusal.None)]
        [InlineData("resolved,enabled,busy,given,found,biome", 3000f, StartRefusal.NotInTable)]
        [InlineData("enabled,busy,given,found,biome", 3000f, StartRefusal.EventDisabled)]
        [InlineData("busy,given,found,biome", 3000f, StartRefusal.Busy)]
        [InlineData("given,found,biome", 3000f, StartRefusal.NoPlayerFromFile)]
        [InlineData("found,biome", 3000f, StartRefusal.PlayerNotFound)]
        [InlineData("biome", 3000f, StartRefusal.Underground)]
        [InlineData("biome", 2999.9f, StartRefusal.WrongBiome)]
        public void AdminStart_Check_InOrder_WithTheDungeonFromItsHeightOn(string broken, float y, StartRefusal expected)
        {
            var facts = new StartFacts
            {
                Resolved = !Has(broken, "resolved"), EventEnabled = !Has(broken, "enabled"), Busy = Has(broken, "busy"), FromFile = true,
                PlayerGiven = !Has(broken, "given"), PlayerFound = !Has(broken, "found"), PlayerY = y, BiomeFits = !Has(broken, "biome"),
            };
            Assert.Equal(expected, AdminStart.Check(facts));
        }

        [Fact]
        public void AttemptState_IsReadBackAsWritten()
        {
            // Every field is set, including fractional and very large coordinates and the three id
            // sets, so any field lost in the text form changes the output.
            var state = new AttemptState
            {
                Stage = Stage.Done, Event = "army_eikthyr", Tier = 3, Trophy = "TrophyBoar", Caller = 76561198000000001, PosX = 1.25f, PosY = -2f, PosZ = 1e7f,
                CountdownAt = 10.5, StartedAt = 70.125, DoneAt = 130, Result = Outcome.Abandoned, ByCommand = true,
                Participants = new HashSet<long> { 1, 2, 3 }, Dead = new HashSet<long> { 2 }, Rewarded = new HashSet<long> { 1 },
            };
            // The comparison is on serialized text rather than fields. A trailing ";junk" segment
            // is ignored rather than making Parse fail.
            Assert.Equal(state.Serialize(), AttemptState.Parse(state.Serialize()).Serialize());
            Assert.Equal(state.Serialize(), AttemptState.Parse(state.Serialize() + ";junk").Serialize());
        }

        /// <summary>
        /// Each row breaks one thing: empty text, no stage, an unknown stage name, an empty event,
        /// a non-numeric tier, a caller beyond the long range, a two-part position, a result
        /// outside Outcome, or a non-numeric member. Any one of these gives null, never a partial
        /// state.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("event=x")]
        [InlineData("stage=Bogus;event=x")]
        [InlineData("stage=Running;event=")]
        [InlineData("stage=Running;event=x;tier=abc")]
        [InlineData("stage=Running;event=x;caller=99999999999999999999")]
        [InlineData("stage=Running;event=x;pos=1,2")]
        [InlineData("stage=Running;event=x;result=Won")]
        [InlineData("stage=Running;event=x;members=1,a")]
        public void AttemptState_MalformedTextGivesNull(string text) => Assert.Null(AttemptState.Parse(text));

        /// <summary>
        /// Rows split on commas or semicolons, and spaces and CRLF are trimmed. Tier 8 is accepted
        /// while 0 and 9 warn. Each of the seven bad forms in the second row (missing tier,
        /// out-of-range tier, empty trophy, blank event, text tier, extra field) adds one warning.
        /// Trophies repeated in other letter case warn once per repeat.
        /// </summary>
        [Theory]
        [InlineData("TrophyBoar:army_eikthyr:1; TrophyNeck:army_eikthyr:8\r\n", 2, 0)]
        [InlineData("A:b, A:b:0, A:b:9, :b:1, A: :1, A:b:x, A:b:1:2", 0, 7)]
        [InlineData("TrophyBoar:first:1, trophyboar:second:2, TROPHYBOAR:third:3", 1, 2)]
        public void RaidTable_Parse_KeepsGoodRows_WarnsOfBadAndRepeatedOnes(string text, int entries, int warnings)
        {
            var errors = new List<string>();
            var table = RaidTable.Parse(text, errors);
            Assert.Equal(entries, table.Count);
            Assert.Equal(warnings, errors.Count);
            // The lookup with a differently cased key shows the table ignores case and keeps the
            // first of the repeated rows.
            if (text.StartsWith("TrophyBoar:first"))
                Assert.Equal("first", table["TROPHYBOAR"].Event);
        }

        /// <summary>
        /// 57.5 of a 60 s duration still counts as a victory, 57.4 does not, and a zero duration is
        /// always Disrupted.
        /// </summary>
        [Theory]
        [InlineData(57.5, 60, Outcome.Victory)]
        [InlineData(57.4, 60, Outcome.Disrupted)]
        [InlineData(0, 0, Outcome.Disrupted)]
        public void RaidOutcome_OnEventGone_IsAVictoryWithinTheTolerance(double last, double duration, Outcome outcome) =>
            Assert.Equal(outcome, RaidOutcome.OnEventGone(last, duration));

        /// <summary>
        /// An empty-since time of -1 means the place was never empty. Otherwise the raid is
        /// abandoned once the full 600 s has passed: 100 + 600 = 700 is abandoned and 699 is not.
        /// </summary>
        [Theory]
        [InlineData(-1, 10000, false)]
        [InlineData(100, 699, false)]
        [InlineData(100, 700, true)]
        public void RaidOutcome_IsAbandoned_FromTheFullTimeOn(double emptySince, double now, bool abandoned) =>
            Assert.Equal(abandoned, RaidOutcome.IsAbandoned(emptySince, now, 600));

        /// <summary>
        /// Repeats and dead ids are dropped while first-seen order is kept: 3, 2, 1, 3 without 2
        /// gives 3, 1.
        /// </summary>
        [Fact]
        public void RaidOutcome_Winners_AreTheParticipantsButTheDead_InOrder() =>
            Assert.Equal(new long[] { 3, 1 }, RaidOutcome.Winners(new long[] { 3, 2, 1, 3 }, new HashSet<long> { 2 }));

        /// <summary>
        /// The arguments are state, now, countdown length, elapsed, duration, the game's running
        /// raid and the table count.
        /// </summary>
        [Fact]
        public void RaidReport_Status_OfEachStage()
        {
            // Without a state, the first word depends only on whether the game's own raid name is
            // empty.
            Assert.Equal("свободно: попытки нет; трофеев в таблице 5", RaidReport.Status(null, 0, 60, 0, 0, "", 5));
            Assert.Equal("занято: попытки нет, идёт набег игры wolves; трофеев в таблице 5", RaidReport.Status(null, 0, 60, 0, 0, "wolves", 5));
            // Worked countdown: started at 100 with 30 s, at 112.2 there are 17.8 s left, shown
            // rounded up as 18. X 1.6 is shown as 2, and "blobs" gets its display title.
            var state = new AttemptState { Event = "blobs", Tier = 3, Caller = 7, PosX = 1.6f, PosY = 2, PosZ = -3, CountdownAt = 100, ByCommand = true };
            Assert.Equal("занято: Слизни (blobs), уровень 3, без трофея, по команде у игрока 7, место (2; 2; -3)\n"
                + "отсчёт: до начала 18 с, ждёт конца набега игры wolves; участники 0, погибли 0; трофеев в таблице 5",
                RaidReport.Status(state, 112.2, 30, 0, 0, "wolves", 5));
            // Running with one participant swaps the second line to elapsed of duration; 12.4 s
            // shows as 12.
            state.Stage = Stage.Running;
            state.Participants.Add(7);
            Assert.EndsWith("\nидёт: 12 из 60 с; участники 1, погибли 0; трофеев в таблице 5", RaidReport.Status(state, 200, 30, 12.4, 60, "", 5));
        }

        /// <summary>
        /// One row per event name, with case kept, so Wolves and wolves are separate. Rows are
        /// ordered by lowest tier and then name. The fields are the predicate flag, the lowest tier
        /// and one trophy per tier, the smaller name winning (Za over Zb). The leading busy row
        /// reflects the last argument.
        /// </summary>
        [Fact]
        public void RaidUi_Text_ARowARaid_ByLowestTier_WithATrophyATier()
        {
            var table = RaidTable.Parse("Zb:wolves:3, Za:wolves:3, Y:wolves:4, X:Wolves:2, W:bats:3", new List<string>());
            Assert.Equal("busy\t1\nraid\tWolves\t0\t2\t2:X\nraid\tbats\t1\t3\t3:W\nraid\twolves\t1\t3\t3:Za,4:Y",
                RaidUi.Text(table, e => e != "Wolves", true));
        }

        /// <summary>
        /// A sign key gives raid, the sign and whole seconds, with 1234.9 cut to 1234. A null sign
        /// uses cmd, and a number above 1 adds "/n".
        /// </summary>
        [Theory]
        [InlineData("1:5", 1234.9, 1, "raid:1:5:1234")]
        [InlineData(null, 1234.9, 2, "raid:cmd:1234/2")]
        public void RewardReason_Of_DiffersBySignStartAndNumber(string sign, double started, int n, string reason) =>
            Assert.Equal(reason, RewardReason.Of(sign, started, n));

        /// <summary>
        /// Minutes round up: 60 s is 1 minute, 61 s is 2, 0 stays 0.
        /// </summary>
        [Theory]
        [InlineData(0, "Место отдыхает ещё 0 мин")]
        [InlineData(60, "Место отдыхает ещё 1 мин")]
        [InlineData(61, "Место отдыхает ещё 2 мин")]
        public void Texts_CooldownMinutes_AreRoundedUp(double left, string text) =>
            Assert.Equal(text, Texts.RefusalText(Refusal.Cooldown, left));

        /// <summary>
        /// The survived and rewarded flags only change the Victory wording; Abandoned and Disrupted
        /// ignore them.
        /// </summary>
        [Theory]
        [InlineData(Outcome.Victory, true, true, "Выстояли: Волки! Награда ждёт.")]
        [InlineData(Outcome.Victory, true, false, "Выстояли: Волки!")]
        [InlineData(Outcome.Victory, false, true, "Выстояли: Волки! Павшим награды нет.")]
        [InlineData(Outcome.Abandoned, true, false, "Набег брошен: Волки. Награды нет.")]
        [InlineData(Outcome.Disrupted, true, false, "Набег сорван: Волки. Награды нет.")]
        public void Texts_ResultMessage_ForEachOutcome(Outcome outcome, bool survived, bool rewarded, string text) =>
            Assert.Equal(text, Texts.ResultMessage(outcome, Texts.Title("wolves"), survived, rewarded));

        [Fact]
        public void Texts_RefusalText_WhenTheTrophyCouldNotBeTaken() =>
            Assert.Equal("Не удалось взять трофей", Texts.RefusalText(Refusal.TakeFailed, 0));

        /// <summary>
        /// Foreign only when the ward is enabled, the place is inside it, the creator differs and
        /// the caller is not permitted. A caller id of 0 counts as foreign even when 0 is on the
        /// permitted list.
        /// </summary>
        [Theory]
        [InlineData(5L, false, true, 9L, "", false)]
        [InlineData(5L, true, false, 9L, "", false)]
        [InlineData(5L, true, true, 5L, "", false)]
        [InlineData(5L, true, true, 9L, "5", false)]
        [InlineData(5L, true, true, 9L, "6", true)]
        [InlineData(0L, true, true, 9L, "0", true)]
        public void WardRules_IsForeign_OnlyForAnEnabledWardAroundThePlaceOfSomebodyElse(long caller, bool enabled, bool inside, long creator, string permitted, bool foreign)
        {
            // An empty permitted text gives no ids, because empty entries are removed before
            // parsing.
            var ward = new WardInfo(enabled, inside, creator, permitted.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(long.Parse));
            Assert.Equal(foreign, WardRules.IsForeign(caller, new[] { ward }));
        }
    }
}
