/*
 * Gives a winner several items picked at random from the tier's configured pool, by calling
 * ExternalRewards.Enqueue from the Event Rewards mod through reflection. The method is looked up
 * on first use and cached. Each item gets a reason string from RewardReason, built from the sign
 * id, the raid's start time and the item's index. Give returns true if at least one item was
 * queued.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RaidCall.Core;
using UnityEngine;

namespace RaidCall
{
    internal static class Rewards
    {
        private static readonly System.Random Rng = new();

        private static MethodInfo _enqueue;
        /// <summary>
        /// The lookup runs only once, so a missing API is cached as null and not searched for
        /// again.
        /// </summary>
        private static bool _checked;

        /// <summary>Выдать награду победителю через Event Rewards. Причину каждой награды
        /// строит <see cref="RewardReason"/>.</summary>
        public static bool Give(ZDOID sign, AttemptState state, long playerId)
        {
            if (state.Tier < 1 || state.Tier > RaidTable.MaxTier)
            {
                Plugin.Log.LogWarning($"Зов набега: награда игроку {playerId} не выдана — уровень {state.Tier} вне 1..{RaidTable.MaxTier}.");
                return false;
            }

            // The pool is split on commas, semicolons and spaces, so "A, B;C" gives three entries.
            string[] pool = Plugin.RewardPool[state.Tier].Value
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (pool.Length == 0)
            {
                Plugin.Log.LogWarning($"Зов набега: награда игроку {playerId} не выдана — RewardPool уровня {state.Tier} пуст.");
                return false;
            }

            MethodInfo api = Api();
            if (api == null)
            {
                Plugin.Log.LogError($"Зов набега: награда игроку {playerId} не выдана — нет Event Rewards (ExternalRewards.Enqueue).");
                return false;
            }

            bool any = false;
            // At least one item is given, even when the configured count is zero or negative. The
            // index starts at 1 and becomes part of the reason.
            for (int i = 1; i <= Math.Max(1, Plugin.RewardCount[state.Tier].Value); i++)
            {
                // Items are picked independently, so the same prefab can come up more than once.
                string prefab = pool[Rng.Next(pool.Length)];
                string reason = RewardReason.Of(sign.IsNone() ? null : $"{sign.UserID}:{sign.ID}", state.StartedAt, i);

                // A null result counts as queued. Any string is treated as an error, and the loop
                // moves on to the next item.
                string error = (string)api.Invoke(null, new object[] { playerId, prefab, reason });
                if (error != null)
                {
                    Plugin.Log.LogError($"Зов набега: награда {prefab} игроку {playerId} не выдана: {error}.");
                    continue;
                }

                any = true;
                Plugin.Log.LogInfo($"Зов набега: игроку {playerId} поставлена награда {prefab} ({reason}).");
            }

            return any;
        }

        private static MethodInfo Api()
        {
            if (!_checked)
            {
                _checked = true;
                Type api = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _enqueue = api == null ? null : AccessTools.Method(api, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }
            return _enqueue;
        }
    }
}
