using System;
using System.Collections.Generic;
using RaidCall.Core;
using UnityEngine;

namespace RaidCall
{
    // Поиск табличек с ключевым словом возле игроков и вызов набега по трофею на подставке рядом.
    internal static class Caller
    {
        public static void Scan()
        {
            // Keyword is trimmed here and sign text below, and the comparison ignores case, so
            // surrounding spaces and capitals never matter.
            string keyword = Plugin.Keyword.Value.Trim();
            List<World.PlayerInfo> players = World.Players();
            // Players near each other see the same sign; the set makes each sign handled once per
            // scan, and signs of the active attempt are skipped.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (World.PlayerInfo player in players)
            {
                foreach (ZDO sign in World.SignsNear(player.Pos, 32f))
                {
                    if (seen.Add(sign.m_uid) && !RaidRun.IsActiveSign(sign.m_uid)
                        && string.Equals(World.SignText(sign).Trim(), keyword, StringComparison.OrdinalIgnoreCase))
                        Handle(sign, players);
                }
            }
        }

        private static void Handle(ZDO sign, List<World.PlayerInfo> players)
        {
            Vector3 signPos = sign.GetPosition();
            ZDO stand = World.StandWithItemNear(signPos, Plugin.StandRadius.Value);
            // An empty trophy never matches a table key, so a missing stand falls through to a
            // refusal in Check.
            string trophy = stand != null ? World.ItemOnStand(stand) : "";
            RaidEntry entry;
            Plugin.Table.TryGetValue(trophy, out entry);
            RandomEvent def = entry != null ? World.EventTemplate(entry.Event) : null;
            // Cooldown, ward and biome are judged at the stand, or at the sign when no stand is
            // found.
            Vector3 pos = stand != null ? stand.GetPosition() : signPos;
            long caller = World.CallerOf(sign, players);

            CallFacts facts = new CallFacts
            {
                HasTrophy = stand != null,
                TrophyKnown = entry != null,
                EventAvailable = def != null,
                Busy = RaidRun.Busy,
                Now = World.Now,
                LastDoneAt = LastDoneNear(pos),
                CooldownSeconds = Plugin.CooldownMinutes.Value * 60d,
                ForeignWard = WardRules.IsForeign(caller, World.WardsAround(pos)),
                BiomeFits = def != null && CallRules.BiomeFits(World.BiomeAt(pos), World.SpawnBiomes(def)),
            };
            Refusal refusal = CallRules.Check(facts);
            // The trophy is taken only after every rule passes; if the take fails the call is
            // refused and nothing starts.
            if (refusal == Refusal.None && !World.TakeItem(stand, trophy))
                refusal = Refusal.TakeFailed;
            if (refusal != Refusal.None)
            {
                // A refusal is shown by rewriting the sign, which also stops it matching the
                // keyword on later scans.
                World.SetSignText(sign, Texts.RefusalText(refusal, CallRules.CooldownLeft(facts)));
                Plugin.Log.LogInfo(string.Format("Зов набега: отказ {0} у {1}, игрок {2}, трофей «{3}».",
                    refusal, pos, caller, trophy));
                return;
            }

            AttemptState attempt = new AttemptState
            {
                Stage = Stage.Countdown,
                Event = entry.Event,
                Tier = entry.Tier,
                Trophy = trophy,
                Caller = caller,
                PosX = pos.x, PosY = pos.y, PosZ = pos.z, CountdownAt = World.Now,
            };
            RaidRun.Begin(sign, attempt);
        }

        // Время последнего завершённого набега в радиусе перезарядки; -1 — не было.
        private static double LastDoneNear(Vector3 pos)
        {
            double last = -1d;
            foreach (ZDO sign in World.SignsNear(pos, Plugin.CooldownRadius.Value))
            {
                AttemptState state = World.ReadState(sign);
                if (state != null && state.Stage == Stage.Done && state.DoneAt > last)
                    last = state.DoneAt;
            }
            return last;
        }
    }
}
