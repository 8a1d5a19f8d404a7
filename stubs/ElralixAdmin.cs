// Stand-in for the author's admin library Elralix.Admin: command words, reply rows for the Admin
// window, and the channel that hands console lines and the command file to a module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace Elralix.Admin
{
    public sealed class AdminCommand
    {
        /// <summary>The first word in lower case; "" for a blank line.</summary>
        public string Verb { get; private set; } = "";

        /// <summary>The other words; a "double-quoted part" is one argument.</summary>
        public List<string> Args { get; } = new();

        public static AdminCommand Parse(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            foreach (char c in line ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord)
                        words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            if (inWord)
                words.Add(word.ToString());

            var command = new AdminCommand();
            if (words.Count > 0)
                command.Verb = words[0].ToLowerInvariant();
            command.Args.AddRange(words.Skip(1));
            return command;
        }

        /// <summary>"@X" names a player by id X.</summary>
        public static bool TryId(string word, out string id)
        {
            bool isId = word != null && word.Length > 1 && word[0] == '@';
            id = isId ? word.Substring(1) : null;
            return isId;
        }
    }

    public static class AdminProtocol
    {
        public static string Unknown(string verb, IEnumerable<string> verbs) =>
            $"неизвестная команда «{verb}»; есть: {string.Join(", ", verbs)}";

        public static string ForLog(string admin) => "админ " + admin;
    }

    /// <summary>Machine rows for the Admin window: tab-separated cells.</summary>
    public static class AdminUi
    {
        public static string Row(params object[] cells) => string.Join("\t", cells.Select(Cell));

        public static string Text(IEnumerable<string> lines) => string.Join("\n", lines);

        public static string Note(string text) => Text(new[] { Row("note", text) });

        private static string Cell(object cell) => cell switch
        {
            bool flag => flag ? "1" : "0",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(cell, CultureInfo.InvariantCulture),
        };
    }

    public static class AdminChannel
    {
        private static readonly Dictionary<string, (Func<string, string, string, string> Handler, ManualLogSource Log)> Modules =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<(string Line, string Admin, string AdminId)> Pending = new();

        public static void Register(string module, string[] verbs, Func<string, string, string, string> handler, ManualLogSource log) =>
            Modules[module] = (handler, log);

        /// <summary>A line typed into an admin's console, run at the next Tick.</summary>
        public static void Console(string line, string admin, string adminId) => Pending.Enqueue((line, admin, adminId));

        public static void Tick()
        {
            while (Pending.Count > 0)
            {
                var (line, admin, adminId) = Pending.Dequeue();
                string[] words = line.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                System.Console.WriteLine($"[console {admin}] {line}");
                if (words.Length > 0 && Modules.TryGetValue(words[0], out var module))
                    System.Console.WriteLine(Run(module, words.Length > 1 ? words[1] : "", admin, adminId));
            }
        }

        /// <summary>Runs the lines written into ConfigPath/guid/commands.txt, empties it and
        /// appends each line with its reply to replies.txt beside it.</summary>
        public static void CheckFile(string guid, string title, Func<string, string, string, string> handler)
        {
            string dir = Path.Combine(Paths.ConfigPath, guid);
            string commands = Path.Combine(dir, "commands.txt");
            if (!File.Exists(commands))
                return;
            string[] lines = File.ReadAllLines(commands).Where(l => l.Trim() != "").ToArray();
            if (lines.Length == 0)
                return;
            File.WriteAllText(commands, "");
            foreach (string line in lines)
            {
                string reply = Run((handler, null), line.Trim(), "файл команд", "");
                File.AppendAllText(Path.Combine(dir, "replies.txt"), $"> {line}\n{reply}\n");
                System.Console.WriteLine($"[{title}] > {line}\n{reply}");
            }
        }

        private static string Run((Func<string, string, string, string> Handler, ManualLogSource Log) module,
                                  string line, string admin, string adminId)
        {
            try
            {
                return module.Handler(line, admin, adminId);
            }
            catch (Exception e)
            {
                module.Log?.LogError("Elralix Admin: ошибка команды «" + line + "»: " + e);
                return "ошибка команды: " + e.Message;
            }
        }
    }
}
