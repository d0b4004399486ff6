/*
 * Stand-in for the game's ROB RUN.exe, for runs on this machine only; the start script bundles it
 * into a native program named "ROB RUN.exe" inside a stand-in game folder, so that it is seen as
 * the process "ROB RUN". It writes its arguments to the -logfile path it is given; while the mod
 * (winhttp.dll and BepInEx/) sits beside it, it appends a line to BepInEx/LogOutput.log every
 * second. It ends by itself after ROBRUN_STUB_SECONDS seconds (default 30).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ProjectJailbreak.Stubs
{
    public static class RobRun
    {
        public static void Main(string[] args)
        {
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            int seconds;
            if (!int.TryParse(Environment.GetEnvironmentVariable("ROBRUN_STUB_SECONDS"), out seconds)) seconds = 30;
            int logfile = Array.IndexOf(args, "-logfile");
            if (logfile >= 0 && logfile + 1 < args.Length)
                File.WriteAllText(args[logfile + 1], "Rob Run stand-in started in " + dir + " with: " + string.Join(" ", args) + Environment.NewLine);

            bool modded = File.Exists(Path.Combine(dir, "winhttp.dll")) && Directory.Exists(Path.Combine(dir, "BepInEx"));
            string log = Path.Combine(dir, "BepInEx", "LogOutput.log");
            if (modded) File.WriteAllText(log, "[Info   :   BepInEx] Rob Run stand-in loaded the mod" + Environment.NewLine);
            for (int i = 1; i <= seconds; i++)
            {
                Thread.Sleep(1000);
                if (modded) File.AppendAllText(log, "[Info   :RobRunCustomClient] running for " + i + " s" + Environment.NewLine);
            }
        }
    }
}
