/*
 * Decides whether a call from the trophy stand may start, and how long a place still rests. Check
 * tests the facts in a fixed order and returns the first failing reason; the rest check uses
 * CooldownLeft.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaidCall.Core
{
    public static class CallRules
    {
        public static Refusal Check(CallFacts f)
        {
            if (!f.HasTrophy) return Refusal.NoTrophy;
            if (!f.TrophyKnown) return Refusal.UnknownTrophy;
            if (!f.EventAvailable) return Refusal.EventUnavailable;
            if (f.Busy) return Refusal.Busy;
            if (CooldownLeft(f) > 0) return Refusal.Cooldown;
            if (f.ForeignWard) return Refusal.ForeignWard;
            if (!f.BiomeFits) return Refusal.WrongBiome;
            return Refusal.None;
        }

        public static double CooldownLeft(CallFacts f)
        {
            // With LastDoneAt 100, CooldownSeconds 600 and Now 400, 300 s are left. LastDoneAt -1
            // gives 0.
            return f.LastDoneAt < 0 ? 0 : Math.Max(0, f.LastDoneAt + f.CooldownSeconds - f.Now);
        }

        public static bool BiomeFits(int placeBiome, IEnumerable<int> spawnBiomes)
        {
            // Biomes are bit flags: the place fits when any spawn biome shares a bit with it. An
            // empty list gives false.
            return spawnBiomes.Any(b => (b & placeBiome) != 0);
        }
    }
}
