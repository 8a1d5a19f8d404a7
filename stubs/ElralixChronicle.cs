// Stand-in for the author's chronicle library Elralix.Chronicle: one text file a world, a line an
// entry.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Elralix.Chronicle
{
    public sealed class ChroniclePlayer
    {
        public ChroniclePlayer(long id, string name)
        {
            Id = id;
            Name = name;
        }

        public long Id { get; }
        public string Name { get; }
    }

    public sealed class ChronicleEntry
    {
        public double Time { get; set; }
        public string Date { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Id { get; set; } = "";
        public string Result { get; set; } = "";
        public List<ChroniclePlayer> Players { get; set; } = new();
    }

    public static class ChronicleFile
    {
        public static string PathFor(string configPath, string worldName) =>
            Path.Combine(configPath, "Elralix.Chronicle", worldName + ".txt");

        /// <summary>Adds a line: time, date, kind, id, result, then "id name" of each player,
        /// tab-separated.</summary>
        public static void Append(string path, ChronicleEntry entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var cells = new[]
            {
                entry.Time.ToString("0", CultureInfo.InvariantCulture), entry.Date, entry.Kind, entry.Id, entry.Result,
            }.Concat(entry.Players.Select(p => p.Id.ToString(CultureInfo.InvariantCulture) + " " + p.Name));
            File.AppendAllText(path, string.Join("\t", cells) + "\n");
        }
    }
}
