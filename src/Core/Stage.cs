/*
 * Attempt stages, which AttemptState saves and parses by name.
 */
namespace RaidCall.Core
{
    public enum Stage { Countdown, Running, Done }
}
