/*
 * Stand-in for the Steam client, for runs on this machine only; the start script bundles it into a
 * native program named steam.exe inside a stand-in Steam folder, so that it is seen as the process
 * "steam". Like Steam it records its folder as SteamPath under HKCU\Software\Valve\Steam (Mono
 * keeps that registry under ~/.mono/registry), then it runs until it is stopped.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ProjectJailbreak.Stubs
{
    public static class Steam
    {
        public static void Main()
        {
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
                key.SetValue("SteamPath", dir);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
