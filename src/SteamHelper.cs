/*
 * Finds the Steam client's folder where Steam records it and makes sure Steam runs before the game
 * starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ProjectJailbreak
{
    public static class SteamHelper
    {
        /// <summary>How long EnsureRunningAsync waits for a started Steam to appear.</summary>
        const int StartSeconds = 60;

        /// <summary>The folder Steam records as SteamPath, or null when there is none.</summary>
        internal static string SteamDir()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string dir = key?.GetValue("SteamPath") as string;
                    return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : null;
                }
            }
            catch (Exception ex) { AppPaths.Log("steam path: " + ex.Message); return null; }
        }

        static bool IsRunning() { return Process.GetProcessesByName("steam").Length > 0; }

        /// <summary>
        /// True when Steam runs; otherwise starts it from its folder and waits a bounded time for it.
        /// False when it can't be started or does not come.
        /// </summary>
        public static async Task<bool> EnsureRunningAsync(Action<string> status, CancellationToken token)
        {
            if (IsRunning()) return true;
            string dir = SteamDir();
            string exe = dir == null ? null : Path.Combine(dir, "steam.exe");
            if (exe == null || !File.Exists(exe)) return false;
            try { Process.Start(exe); }
            catch (Exception ex) { AppPaths.Log("start steam: " + ex.Message); return false; }
            status("Starting Steam, please wait...");
            for (int i = 0; i < StartSeconds; i++)
            {
                await Task.Delay(1000, token);
                if (IsRunning()) return true;
            }
            return false;
        }
    }
}
