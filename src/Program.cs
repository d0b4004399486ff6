/*
 * Starts the launcher: keeps to one running instance, installs the launcher into the store and
 * adds the desktop shortcut on the first run, then shows the main window.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ProjectJailbreak
{
    public static class Program
    {
        /// <summary>
        /// The single-instance hold: a file in the store, open for this process alone and locked,
        /// which another process can neither open nor lock while this one runs.
        /// </summary>
        static FileStream _instance;

        [STAThread]
        public static void Main()
        {
            if (!TakeSingleInstance()) return;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                bool firstRun = !File.Exists(AppPaths.InstalledExe);
                if (firstRun)
                {
                    File.Copy(Application.ExecutablePath, AppPaths.InstalledExe);
                    Shortcuts.Create();
                    AppPaths.Log("installed to " + AppPaths.InstalledExe);
                }
                Application.Run(new MainForm(firstRun));
            }
            finally { ReleaseSingleInstance(); }
        }

        static bool TakeSingleInstance()
        {
            Directory.CreateDirectory(AppPaths.Store);
            try
            {
                _instance = new FileStream(Path.Combine(AppPaths.Store, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                _instance.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                if (_instance != null) { _instance.Dispose(); _instance = null; }
                return false;
            }
        }

        /// <summary>Frees the hold, so a restarted launcher can start while this one closes.</summary>
        public static void ReleaseSingleInstance()
        {
            if (_instance == null) return;
            _instance.Dispose();
            _instance = null;
        }
    }
}
