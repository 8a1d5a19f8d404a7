/*
 * Builds the status text for an attempt. With no attempt, it reports free, or busy with a game
 * raid. Otherwise it gives a header line with the event title, tier, trophy, caller and rounded
 * place, then a second line. The second line shows the countdown or the running progress and the
 * participant and death counts. Every variant ends with the table size.
 */
using System;
using System.Globalization;

namespace RaidCall.Core
{
    // Строка состояния: есть ли попытка, идёт ли набег игры, отсчёт или ход
    // набега, участники и размер таблицы.
    public static class RaidReport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Status(AttemptState state, double now, int countdownSeconds,
                                    double eventTime, double eventDuration, string otherEvent, int tableSize)
        {
            string table = "трофеев в таблице " + tableSize.ToString(Inv);
            // A null or empty otherEvent means no game raid is running.
            bool busyGame = !string.IsNullOrEmpty(otherEvent);
            if (state == null)
                return (busyGame ? "занято: попытки нет, идёт набег игры " + otherEvent
                                 : "свободно: попытки нет") + "; " + table;
            string trophy = state.Trophy == "" ? "без трофея" : "трофей " + state.Trophy;
            string by = (state.ByCommand ? "по команде у игрока " : "позвал игрок ") + state.Caller.ToString(Inv);
            string line = "занято: " + Texts.Title(state.Event) + " (" + state.Event + "), уровень "
                + state.Tier.ToString(Inv) + ", " + trophy + ", " + by + ", место ("
                + state.PosX.ToString("0", Inv) + "; " + state.PosY.ToString("0", Inv) + "; " + state.PosZ.ToString("0", Inv) + ")";
            // The remaining countdown is rounded up and clamped at zero. CountdownAt 100,
            // countdownSeconds 30 and now 112.4 give ceil(17.6) = 18 s. Any other stage, Done
            // included, shows eventTime out of eventDuration.
            string progress = state.Stage == Stage.Countdown
                ? "отсчёт: до начала " + Math.Max(0, Math.Ceiling(state.CountdownAt + countdownSeconds - now)).ToString("0", Inv) + " с"
                  + (busyGame ? ", ждёт конца набега игры " + otherEvent : "")
                : "идёт: " + eventTime.ToString("0", Inv) + " из " + eventDuration.ToString("0", Inv) + " с";
            return line + "\n" + progress
                + "; участники " + state.Participants.Count.ToString(Inv)
                + ", погибли " + state.Dead.Count.ToString(Inv) + "; " + table;
        }
    }
}
