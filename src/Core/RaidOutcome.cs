using System.Collections.Generic;
using System.Linq;

namespace RaidCall.Core
{
    // Исход набега по тому, сколько времени событие успело пройти до исчезновения.
    public static class RaidOutcome
    {
        public const double EndTolerance = 2.5;

        // Событие исчезло: победа, только если оно дошло почти до конца своей длительности.
        public static Outcome OnEventGone(double lastTime, double duration)
        {
            // Example: with a duration of 60, a lastTime of 57.5 is a victory and 57.4 is
            // disrupted. A duration of zero or less is always disrupted.
            return duration > 0 && lastTime >= duration - EndTolerance ? Outcome.Victory : Outcome.Disrupted;
        }

        public static bool IsAbandoned(double emptySince, double now, double abandonSeconds)
        {
            // A negative emptySince means someone is still present. Reaching exactly
            // abandonSeconds counts as abandoned.
            return emptySince >= 0 && now - emptySince >= abandonSeconds;
        }

        // Побеждают участники, кроме погибших. Порядок — как у участников, без дублей.
        public static List<long> Winners(IEnumerable<long> participants, ICollection<long> dead)
        {
            // Distinct keeps the first occurrence, so the order follows the first appearance of
            // each id.
            return participants.Where(p => !dead.Contains(p)).Distinct().ToList();
        }
    }
}
