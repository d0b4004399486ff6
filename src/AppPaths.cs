/*
 * The launcher's own folder under the user's local application data, the files in it, the
 * launcher log and the key=value settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectJailbreak
{
    public static class AppPaths
    {
        public static readonly string Store = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectJailbreak");
        public static readonly string Logs = Path.Combine(Store, "logs");
        /// <summary>The installed copy of the launcher, which the desktop shortcut starts.</summary>
        public static readonly string InstalledExe = Path.Combine(Store, "ProjectJailbreak.exe");
        /// <summary>The version text of the payload unpacked in Store/payload.</summary>
        public static readonly string PayloadVersionFile = Path.Combine(Store, "payload_version.txt");
        static readonly string SettingsFile = Path.Combine(Store, "settings.txt");
        static readonly object Gate = new object();

        /// <summary>Appends a timestamped line to the launcher log; never throws.</summary>
        public static void Log(string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Logs);
                    File.AppendAllText(Path.Combine(Logs, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>The saved value of key, or null when it was never set.</summary>
        public static string GetSetting(string key)
        {
            string value;
            return ReadSettings().TryGetValue(key, out value) ? value : null;
        }

        public static void SetSetting(string key, string value)
        {
            lock (Gate)
            {
                var settings = ReadSettings();
                settings[key] = value;
                Directory.CreateDirectory(Store);
                var lines = new List<string>();
                foreach (var pair in settings) lines.Add(pair.Key + "=" + pair.Value);
                File.WriteAllLines(SettingsFile, lines);
            }
        }

        static Dictionary<string, string> ReadSettings()
        {
            var settings = new Dictionary<string, string>();
            if (!File.Exists(SettingsFile)) return settings;
            foreach (var line in File.ReadAllLines(SettingsFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) settings[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return settings;
        }
    }
}
