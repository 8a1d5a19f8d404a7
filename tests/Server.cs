using System;
using System.IO;
using BepInEx;
using Xunit;

// The stand-ins keep the game's singletons in static fields: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaidCall.Tests
{
    /// <summary>The host of example/ in a fresh game folder, with what it prints captured.</summary>
    internal sealed class Server : IDisposable
    {
        /// <summary>A raid of 30 s in a meadow, Alice and Bob near the spot, the first frame run.</summary>
        public const string World = "raid army_eikthyr 30 Meadows\njoin Alice 1001 0 0\njoin Bob 1002 0 5\nwait 1";

        /// <summary>Alice calls that raid with a boar trophy beside her sign.</summary>
        public const string Call = "stand 11 10 TrophyBoar\nsign Alice 10 10 набег\nwait 1";

        private readonly StringWriter _output = new();
        private readonly TextWriter _console = Console.Out;
        private readonly string _folder = Directory.CreateTempSubdirectory("raidcall").FullName;
        private readonly Host _host;

        /// <summary>cfg: the text of BepInEx/config/elralix.RaidCall.cfg before the first start.</summary>
        public Server(string cfg = null, string scenario = World)
        {
            Console.SetOut(_output);
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
                System.IO.File.WriteAllText(Cfg, cfg);
            }
            _host = new Host(_folder);
            Run(scenario);
        }

        /// <summary>All that was printed since the start.</summary>
        public string Output => _output.ToString();

        public string Cfg => Path.Combine(_folder, "BepInEx", "config", "elralix.RaidCall.cfg");

        /// <summary>Runs scenario lines; returns what they printed.</summary>
        public string Run(string scenario)
        {
            int from = _output.GetStringBuilder().Length;
            foreach (string line in scenario.Split('\n'))
                _host.Run(line);
            return _output.ToString().Substring(from);
        }

        /// <summary>A file under BepInEx/config, "" when there is none.</summary>
        public string File(string path)
        {
            string full = Path.Combine(Paths.ConfigPath, path);
            return System.IO.File.Exists(full) ? System.IO.File.ReadAllText(full) : "";
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(_folder, true);
        }
    }
}
