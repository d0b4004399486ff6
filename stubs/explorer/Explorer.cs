/*
 * Stand-in for Windows' explorer.exe, for runs on this machine only; the start script bundles it
 * into a native program named explorer.exe on PATH. It shows which folder it was asked to open and
 * lists what that folder holds.
 */
using System;
using System.IO;

namespace ProjectJailbreak.Stubs
{
    public static class Explorer
    {
        public static void Main(string[] args)
        {
            string dir = string.Join(" ", args).Trim('"');
            Console.WriteLine("explorer.exe stand-in: open " + dir);
            if (Directory.Exists(dir))
                foreach (string entry in Directory.GetFileSystemEntries(dir)) Console.WriteLine("  " + Path.GetFileName(entry));
        }
    }
}
