/*
 * Finds the Rob Run folder: the saved "game" setting, else the Steam libraries, and tells whether
 * the game runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ProjectJailbreak
{
    public static class GameLocator
    {
        public const string GameExe = "ROB RUN.exe";

        public static bool IsGameDir(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe));
        }

        /// <summary>The saved folder while it still holds the game, else one in a Steam library, else null.</summary>
        public static string Find()
        {
            string saved = AppPaths.GetSetting("game");
            if (IsGameDir(saved)) return saved;
            string steam = SteamHelper.SteamDir();
            if (steam == null) return null;
            foreach (string library in Libraries(steam))
            {
                string common = Path.Combine(library, "steamapps", "common");
                if (!Directory.Exists(common)) continue;
                foreach (string dir in Directory.GetDirectories(common))
                    if (IsGameDir(dir)) return dir;
            }
            return null;
        }

        /// <summary>The Steam folder, then each "path" that steamapps/libraryfolders.vdf lists.</summary>
        static IEnumerable<string> Libraries(string steam)
        {
            yield return steam;
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) yield break;
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                yield return Regex.Unescape(m.Groups[1].Value);
        }

        public static bool IsGameRunning()
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe)).Length > 0;
        }
    }
}
