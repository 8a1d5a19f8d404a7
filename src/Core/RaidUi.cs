/*
 * Builds the server page text: a busy row, then one row per event. Each event row shows whether
 * the event is enabled, its lowest tier and a tier list naming one trophy per tier. AdminUi
 * formats the rows and joins them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Elralix.Admin;

namespace RaidCall.Core
{
    // Страница сервера: занятость и по строке на набег — включён ли, самый низкий
    // уровень и по одному трофею на каждый уровень.
    public static class RaidUi
    {
        public static string Text(IDictionary<string, RaidEntry> table, System.Func<string, bool> enabled, bool busy)
        {
            var lines = new List<string>();
            lines.Add(AdminUi.Row("busy", busy));
            // Events are grouped case-sensitively, then ordered by lowest tier and then by name,
            // ordinally.
            foreach (var group in table.Values.GroupBy(e => e.Event, StringComparer.Ordinal)
                .OrderBy(g => g.Min(e => e.Tier)).ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                // Each tier shows its ordinally first trophy; with the default table, army_eikthyr
                // gives "1:TrophyBoar,2:TrophyEikthyr".
                string levels = string.Join(",", group.GroupBy(e => e.Tier)
                    .OrderBy(t => t.Key)
                    .Select(t => t.Key.ToString(CultureInfo.InvariantCulture) + ":"
                        + t.Select(e => e.Trophy).OrderBy(s => s, StringComparer.Ordinal).First()));
                lines.Add(AdminUi.Row("raid", group.Key, enabled(group.Key), group.Min(e => e.Tier), levels));
            }
            return AdminUi.Text(lines);
        }
    }
}
