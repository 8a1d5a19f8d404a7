// Stand-in for the Event Rewards plug-in's public API, which src/Rewards.cs finds by reflection.
// Not Event Rewards: it keeps the queue in a text file and hands nothing out in a game.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;

namespace EventRewards
{
    public static class ExternalRewards
    {
        /// <summary>Queues a reward for a player: one line "player, prefab, reason" in
        /// ConfigPath/EventRewards/queue.txt. Returns null, or the error when nothing was
        /// queued.</summary>
        public static string Enqueue(long playerId, string prefab, string reason)
        {
            if (string.IsNullOrWhiteSpace(prefab))
                return "не указан предмет награды";
            string path = Path.Combine(Paths.ConfigPath, "EventRewards", "queue.txt");
            string player = playerId.ToString(CultureInfo.InvariantCulture);
            if (File.Exists(path) && File.ReadLines(path).Select(l => l.Split('\t')).Any(c => c[0] == player && c[2] == reason))
                return $"награда «{reason}» игроку {player} уже в очереди";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, $"{player}\t{prefab}\t{reason}\n");
            Console.WriteLine($"[Event Rewards] игроку {player}: {prefab} ({reason})");
            return null;
        }
    }
}
