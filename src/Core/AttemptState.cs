/*
 * Holds one raid call attempt and turns it into a single text line and back. Serialize writes each
 * field as a key=value segment joined by semicolons, using invariant culture and the round-trip
 * "R" format, so Parse can restore floats and doubles exactly. Parse looks fields up by key and
 * fills absent ones with defaults. It returns null when stage or event is missing or when a value
 * is malformed. The three id sets share one comma-separated encoding through Ids and ParseIds.
 */
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace RaidCall.Core
{
    // Попытка стоит только между чтением состояния и конечным результатом; забыть
    // её после перезапуска нельзя: позади может быть выданная награда.
    // Слова: stage=Countdown,Running,Done; trophy= может быть пустым для
    // ручного зова; пустая строка members/dead/rewarded; пустой result=.
    public sealed class AttemptState
    {
        public Stage Stage;
        public string Event = "";
        public int Tier;
        public string Trophy = "";
        public long Caller;
        public float PosX, PosY, PosZ;
        public double CountdownAt;            // момент начала отсчёта
        public double StartedAt = -1;         // -1 — отсчёт ещё идёт
        public double DoneAt = -1;            // -1 — попытка не закончена
        /// <summary>
        /// Participants, Dead and Rewarded are kept as sets, so an id added twice is stored once.
        /// </summary>
        public HashSet<long> Participants = new HashSet<long>();
        public HashSet<long> Dead = new HashSet<long>();
        public HashSet<long> Rewarded = new HashSet<long>();
        /// <summary>
        /// Stays null until an outcome is known; a null result is written as an empty result=
        /// value.
        /// </summary>
        public Outcome? Result;
        public bool ByCommand;                // позван командой

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Serialize()
        {
            // Segment order does not matter on reading, because Parse builds a map by key.
            var parts = new List<string>
            {
                "stage=" + Stage.ToString(),
                "event=" + Event,
                "tier=" + Tier.ToString(Inv),
                "trophy=" + Trophy,
                "caller=" + Caller.ToString(Inv),
                "pos=" + string.Join(",", new[] { PosX.ToString("R", Inv), PosY.ToString("R", Inv), PosZ.ToString("R", Inv) }),
                "countdown=" + CountdownAt.ToString("R", Inv),
                "started=" + StartedAt.ToString("R", Inv),
                "done=" + DoneAt.ToString("R", Inv),
                "result=" + (Result.HasValue ? Result.Value.ToString() : ""),
                "members=" + Ids(Participants),
                "dead=" + Ids(Dead),
                "rewarded=" + Ids(Rewarded),
                "cmd=" + (ByCommand ? "1" : "0"),
            };
            return string.Join(";", parts);
        }

        public static AttemptState Parse(string text)
        {
            // Null or empty text means there is no saved attempt.
            if (string.IsNullOrEmpty(text)) return null;
            var map = new Dictionary<string, string>();
            foreach (string seg in text.Split(';'))
            {
                int eq = seg.IndexOf('=');
                // Segments with no '=' or with an empty key (eq <= 0) are skipped.
                if (eq <= 0) continue;
                // The value keeps everything after the first '=', so "a=b=c" maps a to "b=c". A
                // repeated key keeps its last value.
                map[seg.Substring(0, eq)] = seg.Substring(eq + 1);
            }
            string stageText;
            // Stage and a non-empty event are the only required keys; the rest default, for
            // example tier 0, started -1 and done -1.
            if (!map.TryGetValue("stage", out stageText)) return null;
            Stage stage;
            // Enum.TryParse is case-sensitive here and also accepts numeric text, so "1" reads as
            // Running.
            if (!System.Enum.TryParse(stageText, out stage)) return null;
            if (!map.TryGetValue("event", out var ev) || ev == "") return null;
            try
            {
                var s = new AttemptState
                {
                    Stage = stage,
                    Event = ev,
                    Tier = int.Parse(Get(map, "tier", "0"), Inv),
                    Trophy = Get(map, "trophy", ""),
                    Caller = long.Parse(Get(map, "caller", "0"), Inv),
                };
                // A pos value with fewer than three parts throws IndexOutOfRangeException, which
                // the catch below turns into null.
                string[] pos = Get(map, "pos", "0,0,0").Split(',');
                s.PosX = float.Parse(pos[0], Inv);
                s.PosY = float.Parse(pos[1], Inv);
                s.PosZ = float.Parse(pos[2], Inv);
                s.CountdownAt = double.Parse(Get(map, "countdown", "0"), Inv);
                s.StartedAt = double.Parse(Get(map, "started", "-1"), Inv);
                s.DoneAt = double.Parse(Get(map, "done", "-1"), Inv);
                string resultText = Get(map, "result", "");
                // Enum.Parse throws ArgumentException on an unknown name, which also ends in null.
                s.Result = resultText == "" ? (Outcome?)null : (Outcome)System.Enum.Parse(typeof(Outcome), resultText);
                s.Participants = ParseIds(Get(map, "members", ""));
                s.Dead = ParseIds(Get(map, "dead", ""));
                s.Rewarded = ParseIds(Get(map, "rewarded", ""));
                // Only the exact text "1" marks a command call; any other value reads as false.
                s.ByCommand = Get(map, "cmd", "0") == "1";
                return s;
            }
            catch (System.Exception ex)
            {
                // Only parse failures of the input map to null; any other exception propagates to
                // the caller.
                if (ex is System.FormatException || ex is System.OverflowException
                    || ex is System.ArgumentException || ex is System.IndexOutOfRangeException)
                    return null;
                throw;
            }
        }

        private static string Get(Dictionary<string, string> map, string key, string fallback)
        {
            string v;
            return map.TryGetValue(key, out v) ? v : fallback;
        }

        private static string Ids(IEnumerable<long> ids)
        {
            // An empty set gives an empty string, and {5, 7} gives "5,7".
            return string.Join(",", ids.Select(i => i.ToString(Inv)));
        }

        private static HashSet<long> ParseIds(string text)
        {
            // RemoveEmptyEntries turns an empty value into an empty set and tolerates "5,,7". A
            // non-number throws FormatException, which Parse handles.
            return new HashSet<long>(text.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(i => long.Parse(i, Inv)));
        }
    }
}
