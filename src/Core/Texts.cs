/*
 * Produces the Russian player-facing texts for raids: event titles from a fixed map, countdown,
 * running and result lines, refusal reasons and result messages. Title falls back to the event's
 * own name, so texts built from a title still read for events missing from the map.
 */
using System;
using System.Collections.Generic;

namespace RaidCall.Core
{
    public static class Texts
    {
        public const int SignLimit = 50;    // предел длины надписи

        // Русское имя набега; неизвестное событие остаётся своим именем.
        public static string Title(string eventName)
        {
            string t;
            // The lookup is exact and case-sensitive; a null eventName throws, because Dictionary
            // rejects null keys.
            return Titles.TryGetValue(eventName, out t) ? t : eventName;
        }

        // Русские названия набегов игры.
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            { "army_eikthyr", "Свита Эйктюра" },
            { "army_theelder", "Грейдворфы" },
            { "foresttrolls", "Тролли" },
            { "army_bonemass", "Драугры" },
            { "blobs", "Слизни" },
            { "skeletons", "Скелеты" },
            { "ghosts", "Призраки" },
            { "surtlings", "Суртлинги" },
            { "army_moder", "Дракончики" },
            { "wolves", "Волки" },
            { "bats", "Летучие мыши" },
            { "hildirboss1", "Бренна" },
            { "hildirboss2", "Гейрафа" },
            { "hildirboss3", "Зил и Тангр" },
            { "army_goblin", "Фулинги" },
            { "army_gjall", "Гьяллы" },
            { "army_seekers", "Искатели" },
            { "army_charred", "Обугленные" },
            { "army_charredspawners", "Камни обугленных" },
            { "army_jotuns", "Ётуны" },
            { "army_elakingar", "Элакинги" },
        };

        public static string Countdown(string title, int seconds)
        {
            return $"Набег: {title} через {seconds} с";
        }

        public static string Running(string title)
        {
            return $"Набег: {title}! Держитесь";
        }

        public static string Result(Outcome outcome, string title)
        {
            switch (outcome)
            {
                case Outcome.Victory: return $"Выстояли: {title}";
                case Outcome.Abandoned: return $"Набег брошен: {title}";
                // Disrupted, and any other value, falls to this default.
                default: return $"Набег сорван: {title}";
            }
        }

        // Причина отказа словами для игрока.
        public static string RefusalText(Refusal refusal, double cooldownLeftSeconds)
        {
            switch (refusal)
            {
                case Refusal.NoTrophy: return "Повесьте трофей на подставку рядом";
                case Refusal.UnknownTrophy: return "Этот трофей не зовёт набег";
                case Refusal.EventUnavailable: return "Этот набег сейчас недоступен";
                case Refusal.Busy: return "Сейчас идёт другой набег";
                // Seconds round up to whole minutes: 61 s shows 2 min, and 0 s shows 0 min.
                case Refusal.Cooldown: return $"Место отдыхает ещё {(int)System.Math.Ceiling(cooldownLeftSeconds / 60.0)} мин";
                case Refusal.ForeignWard: return "Чужой вард: здесь звать нельзя";
                case Refusal.WrongBiome: return "Эти враги сюда не приходят";
                case Refusal.TakeFailed: return "Не удалось взять трофей";
                default: return "Набег нельзя позвать";
            }
        }

        public static string StartMessage(string title, int seconds)
        {
            return $"Зов набега: {title} через {seconds} с. Готовьтесь!";
        }

        /// <summary>
        /// survived and rewarded matter only for Victory; a fallen player gets the no-reward line
        /// even when rewarded is true.
        /// </summary>
        public static string ResultMessage(Outcome outcome, string title, bool survived, bool rewarded)
        {
            switch (outcome)
            {
                case Outcome.Victory:
                    if (!survived) return $"Выстояли: {title}! Павшим награды нет.";
                    return rewarded ? $"Выстояли: {title}! Награда ждёт." : $"Выстояли: {title}!";
                case Outcome.Abandoned: return $"Набег брошен: {title}. Награды нет.";
                // Disrupted, and any other value, gives the no-reward line.
                default: return $"Набег сорван: {title}. Награды нет.";
            }
        }
    }
}
