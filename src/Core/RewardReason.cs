/*
 * Builds a reward reason key from the sign key, the attempt's start second and a batch number.
 */
using System.Globalization;

namespace RaidCall.Core
{
    public static class RewardReason
    {
        public static string Of(string signKey, double startedAt, int n)
        {
            // A null signKey becomes "cmd" and startedAt is truncated, so 1234.9 with n = 2 gives
            // "raid:cmd:1234/2".
            return "raid:" + (signKey ?? "cmd") + ":" + ((long)startedAt).ToString(CultureInfo.InvariantCulture)
                 + (n > 1 ? "/" + n.ToString(CultureInfo.InvariantCulture) : "");
        }
    }
}
