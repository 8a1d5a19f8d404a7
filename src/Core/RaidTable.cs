/*
 * Parses the trophy table text into a case-insensitive map from trophy name to an entry holding
 * the event and tier, and holds the built-in default text. Parse splits items on comma, semicolon
 * or newline and validates each Trophy:event:tier item. It keeps the first entry for a repeated
 * trophy and reports every skipped item through the caller's error list, so one bad item never
 * fails the whole parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RaidCall.Core
{
    /// <summary>
    /// An immutable entry; Trophy keeps the spelling from the line that was kept.
    /// </summary>
    public sealed class RaidEntry
    {
        public RaidEntry(string trophy, string eventName, int tier)
        {
            Trophy = trophy;
            Event = eventName;
            Tier = tier;
        }

        public string Trophy { get; }
        public string Event { get; }
        public int Tier { get; }
    }

    // Строка «Трофей:набег:уровень,...» → карта имени трофея в набег и уровень.
    // Пустой текст даёт пустую карту. Невалидные строки не роняют конфиг:
    // остаются записи и список причин.
    public static class RaidTable
    {
        /// <summary>
        /// The upper tier bound checked in Parse, also quoted in its error text.
        /// </summary>
        public const int MaxTier = 8;

        // Встроенная таблица: трофей, набег и уровень.
        public const string Default =
            "TrophyBoar:army_eikthyr:1, TrophyNeck:army_eikthyr:1, TrophyDeer:army_eikthyr:1, TrophyEikthyr:army_eikthyr:2, "
            + "TrophyGreydwarf:army_theelder:2, TrophyGreydwarfBrute:army_theelder:2, TrophyGreydwarfShaman:army_theelder:2, TrophyTheElder:army_theelder:3, "
            + "TrophyForestTroll:foresttrolls:2, TrophyBjorn:foresttrolls:2, "
            + "TrophySkeleton:skeletons:2, TrophyGhost:ghosts:2, "
            + "TrophySkeletonHildir:hildirboss1:4, "
            + "TrophyDraugr:army_bonemass:3, TrophyDraugrFem:army_bonemass:3, TrophyDraugrElite:army_bonemass:3, TrophyAbomination:army_bonemass:3, "
            + "TrophyKvastur:army_bonemass:4, TrophyBonemass:army_bonemass:4, "
            + "TrophyBlob:blobs:3, TrophyLeech:blobs:3, TrophySkeletonPoison:skeletons:3, TrophyWraith:ghosts:3, TrophySurtling:surtlings:3, "
            + "TrophyHatchling:army_moder:4, TrophySGolem:army_moder:4, TrophySerpent:army_moder:4, TrophyDragonQueen:army_moder:5, "
            + "TrophyWolf:wolves:4, TrophyFenring:wolves:4, "
            + "TrophyUlv:bats:4, TrophyCultist:bats:4, "
            + "TrophyCultist_Hildir:hildirboss2:4, "
            + "TrophyGoblin:army_goblin:5, TrophyGoblinBrute:army_goblin:5, TrophyGoblinShaman:army_goblin:5, TrophyLox:army_goblin:5, TrophyGoblinKing:army_goblin:6, "
            + "TrophyDeathsquito:bats:5, TrophyGrowth:blobs:5, TrophyBjornUndead:foresttrolls:5, "
            + "TrophyGoblinBruteBrosBrute:hildirboss3:5, TrophyGoblinBruteBrosShaman:hildirboss3:5, "
            + "TrophyGjall:army_gjall:6, TrophyTick:army_gjall:6, TrophyHare:army_gjall:6, "
            + "TrophySeeker:army_seekers:6, TrophySeekerBrute:army_seekers:6, TrophyDvergr:army_seekers:6, TrophySeekerQueen:army_seekers:7, "
            + "TrophyCharredMelee:army_charred:7, TrophyCharredArcher:army_charred:7, TrophyAsksvin:army_charred:7, TrophyVolture:army_charred:7, TrophyBonemawSerpent:army_charred:7, "
            + "TrophyCharredMage:army_charredspawners:7, TrophyMorgen:army_charredspawners:7, TrophyFallenValkyrie:army_charredspawners:7, "
            + "TrophyBlob_Lava:blobs:7, "
            + "TrophyFader:army_charredspawners:8, "
            + "TrophyJotunWarrior:army_jotuns:8, TrophyJotunWitch:army_jotuns:8, TrophyFrostTroll:army_jotuns:8, TrophyBarka:army_jotuns:8, TrophyWrithan:army_jotuns:8, "
            + "TrophyMole:army_elakingar:8, TrophyElaking:army_elakingar:8, TrophyMoose:army_elakingar:8, TrophySeal:army_elakingar:8, TrophyDeerWhite:army_elakingar:8, "
            + "TrophyBlob_Frost:blobs:8, TrophyBlob_Morkhalla:blobs:8";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Dictionary<string, RaidEntry> Parse(string text, List<string> errors)
        {
            // OrdinalIgnoreCase makes "trophyboar" and "TrophyBoar" one key, so both lookups and
            // the duplicate check ignore case.
            var result = new Dictionary<string, RaidEntry>(StringComparer.OrdinalIgnoreCase);
            // Null text acts as empty and gives an empty map; RemoveEmptyEntries drops the empty
            // pieces that ",," would produce.
            foreach (string raw in (text ?? "").Split(new[] { ',', ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string item = raw.Trim();
                // Pieces made only of spaces trim to empty and are skipped silently, with no error
                // added.
                if (item.Length == 0) continue;
                string[] parts = item.Split(':');
                int tier;
                // An item needs exactly three colon parts, a non-empty trophy and event after
                // trimming, and an integer tier from 1 to MaxTier. "TrophyBoar:army_eikthyr:9"
                // fails on the tier, and "TrophyBoar:army_eikthyr" fails on the part count.
                if (parts.Length != 3 || parts[0].Trim() == "" || parts[1].Trim() == "" || !int.TryParse(parts[2].Trim(), out tier) || tier < 1 || tier > MaxTier)
                {
                    errors.Add(string.Format("строка «{0}» пропущена: нужно Трофей:набег:уровень 1–{1}", item, MaxTier));
                    continue;
                }
                string trophy = parts[0].Trim();
                // The check is case-insensitive: "TrophyBoar:a:1, trophyboar:b:2" keeps event a at
                // tier 1 and records an error for the second item.
                if (result.ContainsKey(trophy))
                {
                    errors.Add("трофей " + trophy + " указан повторно, оставлена первая строка");
                    continue;
                }
                // The trophy and event are stored trimmed; errors is written to only when an item
                // is skipped.
                result[trophy] = new RaidEntry(trophy, parts[1].Trim(), tier);
            }
            return result;
        }
    }
}
