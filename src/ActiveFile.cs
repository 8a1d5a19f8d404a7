/*
 * Keeps the active sign's id or a serialized attempt in a per-world text file under the plugin's
 * config folder. Load must run first to set the path. Set and SetState then keep memory and file
 * in step, and each one clears the other form.
 */
using System.IO;
using BepInEx;
using RaidCall.Core;

namespace RaidCall
{
    // «state:<статус>» — последняя попытка; нечитаемую запись попытки забыть.
    internal static class ActiveFile
    {
        public static ZDOID Current { get; private set; } = ZDOID.None;
        public static AttemptState State { get; private set; }

        private const string StatePrefix = "state:";

        private static string _path;

        public static void Load()
        {
            string dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
            Directory.CreateDirectory(dir);

            // Invalid file-name characters are removed from the world name by splitting on them
            // and joining the pieces.
            string file = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(dir, file + ".active.txt");

            Current = ZDOID.None;
            State = null;
            if (!File.Exists(_path))
                return;

            string text = File.ReadAllText(_path).Trim();
            if (text.StartsWith(StatePrefix))
            {
                State = AttemptState.Parse(text.Substring(StatePrefix.Length));
                // An unreadable state line leaves both State and Current empty, so nothing is
                // restored.
                if (State == null)
                    Plugin.Log.LogWarning("Зов набега: состояние попытки по команде не прочитано — забыто.");
                return;
            }
            var parts = text.Split(':');
            // Otherwise the text must be exactly "user:id", such as "123:45". Anything else,
            // including the empty text written for None, leaves Current as None.
            if (parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint id))
                Current = new ZDOID(user, id);
        }

        public static void Set(ZDOID id)
        {
            Current = id;
            State = null;
            File.WriteAllText(_path, id.IsNone() ? "" : $"{id.UserID}:{id.ID}");
        }

        public static void SetState(AttemptState state)
        {
            Current = ZDOID.None;
            State = state;
            File.WriteAllText(_path, StatePrefix + state.Serialize());
        }
    }
}
