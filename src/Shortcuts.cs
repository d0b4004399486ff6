/*
 * The desktop shortcut to the installed launcher: an Internet shortcut file that opens the
 * installed exe, which needs no shell component to write.
 */
using System;
using System.IO;

namespace ProjectJailbreak
{
    public static class Shortcuts
    {
        static string DesktopShortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Project Jailbreak.url"); }
        }

        public static void Create()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopShortcut));
            File.WriteAllLines(DesktopShortcut, new[]
            {
                "[InternetShortcut]",
                "URL=" + new Uri(AppPaths.InstalledExe).AbsoluteUri,
                "IconFile=" + AppPaths.InstalledExe,
                "IconIndex=0",
            });
        }

        public static void RemoveAll()
        {
            Deployer.DeletePath(DesktopShortcut);
        }
    }
}
