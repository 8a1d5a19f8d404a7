namespace RaidCall.Core
{
    /// <summary>
    /// Stored by member name in the attempt state, so renaming a member makes saved results
    /// unreadable.
    /// </summary>
    public enum Outcome { Victory, Disrupted, Abandoned }

    // Причины, по которым зов с подставки не начат.
    public enum Refusal
    {
        None,
        NoTrophy,           // на подставке ничего нет
        UnknownTrophy,      // трофей не зовёт набег
        EventUnavailable,   // набег сейчас недоступен
        Busy,               // уже идёт другой набег
        /// <summary>
        /// Seconds left come from CallRules.CooldownLeft.
        /// </summary>
        Cooldown,
        ForeignWard,
        WrongBiome,
        /// <summary>
        /// Not produced by CallRules.Check; it is reported after the checks pass.
        /// </summary>
        TakeFailed,         // взять трофей не удалось
    }

    // То, что известно о месте на момент зова.
    public struct CallFacts
    {
        public bool HasTrophy;              // на подставке есть трофей
        public bool TrophyKnown;            // трофей есть в таблице
        public bool EventAvailable;         // набег можно начать
        public bool Busy;                   // уже идёт набег
        public double Now;                  // текущее время, с
        public double LastDoneAt;           // конец прошлой попытки (-1 — не было)
        public double CooldownSeconds;      // отдых места, с
        public bool ForeignWard;            // место в чужом варде
        public bool BiomeFits;              // враги набега приходят в этот биом
    }
}
