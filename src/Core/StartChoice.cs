namespace RaidCall.Core
{
    /// <summary>Выбор для запуска: уровень, событие и трофей.</summary>
    public sealed class StartChoice
    {
        /// <summary>
        /// Expected to be in 1..8, like AttemptState.Tier.
        /// </summary>
        public int Tier;
        public string Event = "";
        public string Trophy = "";
    }
}
