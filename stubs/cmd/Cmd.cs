/*
 * Stand-in for Windows' cmd.exe, for runs on this machine only; the start script bundles it into a
 * native program named cmd.exe on PATH. It carries out only the line Uninstall gives it,
 * `/c ping HOST -n N >nul & rmdir /s /q "DIR"`: it waits N - 1 seconds, as ping's N echoes a second
 * apart do, then deletes DIR with all it holds. Any other line fails with exit code 1.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProjectJailbreak.Stubs
{
    public static class Cmd
    {
        public static int Main(string[] args)
        {
            string line = string.Join(" ", args);
            Match m = Regex.Match(line, "^/c ping \\S+ -n (\\d+) >nul & rmdir /s /q \"?([^\"]+)\"?$");
            if (!m.Success) { Console.Error.WriteLine("cmd.exe stand-in: unsupported line: " + line); return 1; }
            Thread.Sleep(Math.Max(0, int.Parse(m.Groups[1].Value) - 1) * 1000);
            if (Directory.Exists(m.Groups[2].Value)) Directory.Delete(m.Groups[2].Value, true);
            Console.WriteLine("cmd.exe stand-in: removed " + m.Groups[2].Value);
            return 0;
        }
    }
}
