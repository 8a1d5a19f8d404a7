/*
 * Each scan finds signs near players whose text matches the configured keyword. It then checks for
 * a trophy stand next to each sign, and either writes a refusal onto the sign or starts a
 * countdown attempt through RaidRun. The cooldown comes from Done states read from signs within
 * CooldownRadius of the place.
 */
using System.Collections.Generic;
using RaidCall.Core;
using UnityEngine;

namespace RaidCall
{
    internal static class Caller
    {
        // Проход по табличкам вокруг игроков: текст таблички — ключевое слово,
        // рядом подставка с трофеем. Отказ — текст на табличке.
        public static void Scan()
        {
            string keyword = Plugin.Keyword.Value.Trim();
            var players = World.Players();

            // A sign within 32 m of two players would otherwise be handled twice in one scan.
            var seen = new HashSet<ZDOID>();
            foreach (var player in players)
            {
                foreach (var sign in World.SignsNear(player.Pos, 32f))
                {
                    if (!seen.Add(sign.m_uid))
                        continue;
                    // The sign already tied to an active attempt is skipped, so its text is not
                    // matched again.
                    if (RaidRun.IsActiveSign(sign.m_uid))
                        continue;
                    if (!string.Equals(World.SignText(sign).Trim(), keyword, System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    Handle(sign, players);
                }
            }
        }

        private static void Handle(ZDO sign, List<World.PlayerInfo> players)
        {
            var pos = sign.GetPosition();
            var stand = World.StandWithItemNear(pos, Plugin.StandRadius.Value);
            // With no stand, trophy is "" and the table lookup leaves entry null, so TrophyKnown
            // is false.
            string trophy = stand != null ? World.ItemOnStand(stand) : "";
            Plugin.Table.TryGetValue(trophy, out var entry);

            var template = entry != null ? World.EventTemplate(entry.Event) : null;

            // The stand's position becomes the place used for cooldown, wards, biome and the
            // attempt's coordinates, and the sign's own position is used only when no stand is
            // found.
            var place = stand != null ? stand.GetPosition() : pos;
            long caller = World.CallerOf(sign, players);
            var facts = new CallFacts
            {
                HasTrophy = stand != null,
                TrophyKnown = entry != null,
                EventAvailable = template != null,
                Busy = RaidRun.Busy,
                Now = World.Now,
                LastDoneAt = LastDoneNear(place),
                CooldownSeconds = Plugin.CooldownMinutes.Value * 60.0,
                ForeignWard = WardRules.IsForeign(caller, World.WardsAround(place)),
                BiomeFits = template != null && CallRules.BiomeFits(World.BiomeAt(place), World.SpawnBiomes(template)),
            };

            var refusal = CallRules.Check(facts);
            // The trophy is taken only after the rule check returns None. A failed take still
            // turns into a refusal written on the sign.
            if (refusal == Refusal.None && !World.TakeItem(stand, trophy))
                refusal = Refusal.TakeFailed;

            if (refusal != Refusal.None)
            {
                // CooldownLeft is computed from the same facts, so the text can show the remaining
                // wait.
                World.SetSignText(sign, Texts.RefusalText(refusal, CallRules.CooldownLeft(facts)));
                Plugin.Log.LogInfo($"Зов набега: отказ {refusal} у {place}, игрок {caller}, трофей «{trophy}».");
                return;
            }

            var state = new AttemptState
            {
                Stage = Stage.Countdown,
                Event = entry.Event,
                Tier = entry.Tier,
                Trophy = trophy,
                Caller = caller,
                PosX = place.x, PosY = place.y, PosZ = place.z,
                CountdownAt = World.Now,
            };
            RaidRun.Begin(sign, state);
        }

        // Конец прошлого набега рядом с местом — перезарядка.
        private static double LastDoneNear(Vector3 pos)
        {
            // A value of -1 means no finished raid is nearby. For example, Done states at 100 and
            // 250 give 250.
            double last = -1;
            foreach (var sign in World.SignsNear(pos, Plugin.CooldownRadius.Value))
            {
                var state = World.ReadState(sign);
                if (state != null && state.Stage == Stage.Done && state.DoneAt > last)
                    last = state.DoneAt;
            }
            return last;
        }
    }
}
