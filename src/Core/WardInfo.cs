using System.Collections.Generic;
using System.Linq;

namespace RaidCall.Core
{
    // Вард рядом с местом зова: включён ли, стоит ли место внутри, кто его
    // поставил и кому он разрешён.
    public sealed class WardInfo
    {
        public WardInfo(bool enabled, bool inside, long creator, IEnumerable<long> permitted)
        {
            Enabled = enabled;
            Inside = inside;
            Creator = creator;
            // A null permitted list becomes an empty set.
            Permitted = new HashSet<long>(permitted ?? Enumerable.Empty<long>());
        }

        public bool Enabled { get; }
        public bool Inside { get; }
        public long Creator { get; }
        public HashSet<long> Permitted { get; }
    }

    public static class WardRules
    {
        public static bool IsForeign(long caller, IEnumerable<WardInfo> wards)
        {
            // A caller of 0 is treated as foreign to every enabled ward the place lies inside.
            // Disabled wards, and wards the place is outside, never count.
            return wards.Any(w => w.Enabled && w.Inside && (caller == 0 || (w.Creator != caller && !w.Permitted.Contains(caller))));
        }
    }
}
