/*
 * Moves a mod's loader and plugin entries between a payload folder under the store directory and
 * the game folder. A ledger file is written before anything moves, so a crash partway through can
 * still be reversed. Deploy first settles any earlier ledger through Retract, checks that the
 * payload is there and that no entry already sits in the game folder, writes the ledger and the
 * appid file, then moves each payload entry in. Retract works from the ledger rather than from
 * current settings: it moves the listed entries back, restores or deletes the appid file, deletes
 * the ledger last, and retries while files are locked. Inspect and RemoveLegacy deal with a game
 * folder that holds entries but has no ledger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProjectJailbreak
{
    // Moves the mod between its payload store and the game folder: Deploy moves
    // it in before the game starts, Retract moves it back out afterwards.
    // deployed.txt records what was moved, so an interrupted session can still
    // be undone (IsDeployed, Inspect, Retract, RemoveLegacy).
    public sealed class Deployer
    {
        /// <summary>
        /// Name of the file Deploy writes into the game folder with AppId as its text; Retract
        /// later restores or deletes it according to the ledger's appid note.
        /// </summary>
        public const string AppIdFile = "steam_appid.txt";
        public const string AppId = "4262460";

        // Everything the mod contributes: directories and top-level files.
        public static readonly string[] Entries =
        {
            "BepInEx",                  // the mod itself: plugins/, config/
            "dotnet",                   // .NET runtime BepInEx needs
            "winhttp.dll",              // doorstop, the loader proxy
            "doorstop_config.ini",      // doorstop settings
            ".doorstop_version",        // doorstop version marker
        };

        /// <summary>
        /// MovePath copies into dst plus this suffix before renaming into place. Retract deletes
        /// any leftover src or dst with this suffix, clearing debris from an interrupted copy.
        /// </summary>
        const string TempSuffix = ".jbtmp";

        /// <summary>
        /// The constructor replaces a null logger with a no-op, so the methods here can call it
        /// without a null check.
        /// </summary>
        readonly Action<string> _log;

        public string GameDir { get; }
        public string StoreDir { get; }
        /// <summary>Where the mod rests while it is not deployed.</summary>
        public string PayloadDir { get { return Path.Combine(StoreDir, "payload"); } }
        /// <summary>The ledger of a deployment: game folder, appid note and the entries moved in.</summary>
        public string StatePath { get { return Path.Combine(StoreDir, "deployed.txt"); } }

        /// <summary>
        /// Stores the paths as given; nothing is created or checked until a method runs.
        /// </summary>
        public Deployer(string gameDir, string storeDir, Action<string> log = null)
        {
            GameDir = gameDir;
            StoreDir = storeDir;
            _log = log ?? (_ => { });
        }

        /// <summary>True while a deployment is active or was left behind unfinished.</summary>
        public bool IsDeployed { get { return File.Exists(StatePath); } }

        /// <summary>Whether a mod payload is on hand to deploy.</summary>
        public bool HasPayload
        {
            get
            {
                // Only the BepInEx directory and winhttp.dll are required; Deploy moves the other
                // entries only when they are present.
                return Directory.Exists(Path.Combine(PayloadDir, "BepInEx"))
                    && File.Exists(Path.Combine(PayloadDir, "winhttp.dll"));
            }
        }

        /// <summary>
        /// Classifies the game folder: vanilla (Clean), ours and mid-deploy
        /// (DeployedByUs), our old install from before this launcher
        /// (LegacyInstall), or someone else's mod in BepInEx (ForeignMod).
        /// </summary>
        public GameFolderState Inspect(out List<string> found)
        {
            // found stays empty when a ledger exists, because the folder is then reported as
            // DeployedByUs without being scanned.
            found = new List<string>();
            if (IsDeployed)
                return GameFolderState.DeployedByUs;

            // Entries, plus our backups of files a foreign mod had put aside.
            var names = Entries.Concat(new[] { "winhttp.dll.off", "doorstop_config.ini.off" });
            // Each name that exists as a file or directory is collected as a full path, which the
            // caller can pass straight to RemoveLegacy.
            foreach (var name in names)
            {
                var p = Path.Combine(GameDir, name);
                if (File.Exists(p) || Directory.Exists(p))
                    found.Add(p);
            }
            if (found.Count == 0)
                return GameFolderState.Clean;

            // An old BepInEx is only ours if it carries the payload's own markers.
            var bepinex = Path.Combine(GameDir, "BepInEx");
            // Example: a BepInEx directory without either marker file gives ForeignMod, while
            // BepInEx with a marker, or only winhttp.dll and no BepInEx directory, gives
            // LegacyInstall.
            var ours = File.Exists(Path.Combine(bepinex, "plugins", "RobRunCustomClient.dll"))
                    || File.Exists(Path.Combine(bepinex, "config", "RobRunCustomClient.cfg"));
            return Directory.Exists(bepinex) && !ours
                ? GameFolderState.ForeignMod
                : GameFolderState.LegacyInstall; // our own old install from before payload mode
        }

        /// <summary>
        /// Removes our old install's contributions from the game folder and the
        /// appid we wrote, leaving the folder vanilla.
        /// </summary>
        public void RemoveLegacy(IEnumerable<string> paths)
        {
            // Each path is deleted as a file or as a whole tree; DeletePath skips paths that do
            // not exist.
            foreach (var p in paths)
                DeletePath(p); // also sweeps the .off backups
            // A launch log in the game folder is removed as well, whether or not it appears in
            // paths.
            DeletePath(Path.Combine(GameDir, "player_launch.log"));

            var appid = Path.Combine(GameDir, AppIdFile);
            // The appid file is deleted only when its trimmed text equals AppId exactly, so a file
            // with any other content is left in place.
            if (File.Exists(appid) && File.ReadAllText(appid).Trim() == AppId)
                DeletePath(appid);
            _log("Removed the old mod installation from the game folder");
        }

        /// <summary>
        /// Moves the payload into the game folder and writes the appid file,
        /// recording beforehand what it is about to do.
        /// </summary>
        public void Deploy()
        {
            // A ledger means a past deployment was never retracted, so settle it first.
            if (IsDeployed)
                Retract();

            // This check comes after the Retract above, because retracting moves entries back into
            // the payload and can make it complete again.
            if (!HasPayload)
                throw new InvalidOperationException(
                    "The mod files are missing. Please restart Project: Jailbreak to download them.");

            // Refuse to clobber anything already in the game folder.
            foreach (var name in Entries)
            {
                // Any entry already in the game folder aborts the deploy before the ledger is
                // written, so a refusal leaves nothing to undo.
                var dest = Path.Combine(GameDir, name);
                if (File.Exists(dest) || Directory.Exists(dest))
                    throw new IOException("'" + name + "' already exists in the game folder; refusing to overwrite it.");
            }

            // The ledger is written before anything moves, so an interruption
            // at any point can be undone by Retract.
            var appidPath = Path.Combine(GameDir, AppIdFile);
            // The existing appid text is kept on one ledger line. Carriage returns are dropped and
            // each newline becomes a literal backslash followed by n, so "abc" plus CRLF is stored
            // as the seven characters abc\n after the prefix.
            var appidNote = File.Exists(appidPath)
                ? "appid=backup:" + File.ReadAllText(appidPath).Replace("\r", "").Replace("\n", "\\n")
                : "appid=created";
            var lines = new List<string>(Entries.Length + 2)
            {
                "game=" + GameDir,
                appidNote,
            };
            // Only entries present in the payload are listed, so Retract later moves back just
            // those.
            lines.AddRange(Entries.Where(e => Exists(Path.Combine(PayloadDir, e))).Select(e => "entry=" + e));
            // The store directory must exist before the ledger's temporary file can be written
            // there.
            Directory.CreateDirectory(StoreDir);
            // The ledger is in place before the appid file is written and before any entry moves.
            // If a later step throws, IsDeployed is already true and Retract can reverse whatever
            // did happen.
            WriteAllLinesAtomic(StatePath, lines);
            File.WriteAllText(appidPath, AppId);

            foreach (var name in Entries)
            {
                var src = Path.Combine(PayloadDir, name);
                // Entries missing from the payload are skipped, which matches the entry lines
                // written to the ledger.
                if (Exists(src))
                    MovePath(src, Path.Combine(GameDir, name));
            }
            _log("Mod moved into the game folder");
        }

        /// <summary>
        /// Moves the recorded entries out of the game folder back into the
        /// payload and restores or removes the appid file. Files still in use
        /// are retried every <paramref name="delayMs"/> milliseconds up to
        /// <paramref name="attempts"/> times.
        /// </summary>
        public void Retract(int attempts = 30, int delayMs = 1000)
        {
            // With no ledger there is nothing recorded to undo, so the game folder is left
            // untouched.
            if (!IsDeployed)
                return;

            // Work from the ledger: it names the folder deployed to and the entries moved.
            var recorded = File.ReadAllLines(StatePath);
            // The folder named in the ledger takes precedence over GameDir, so a retract still
            // targets the folder that was deployed to; GameDir is used only when the game line is
            // missing. Substring(5) strips "game=".
            var gameDir = recorded.FirstOrDefault(l => l.StartsWith("game="))?.Substring(5) ?? GameDir;
            // Substring(6) strips "entry=", which leaves the entry name relative to both folders.
            var entries = recorded.Where(l => l.StartsWith("entry=")).Select(l => l.Substring(6)).ToList();
            // A ledger without an appid note is treated as one where the appid file was created.
            var appidNote = recorded.FirstOrDefault(l => l.StartsWith("appid=")) ?? "appid=created";

            // Each pass redoes the whole sequence, and entries moved on an earlier pass are no
            // longer in the game folder, so they are skipped. With the defaults there are up to 30
            // passes about a second apart. The 30th failure propagates because the filter requires
            // attempt < attempts.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(PayloadDir);
                    foreach (var name in entries)
                    {
                        var src = Path.Combine(gameDir, name);
                        var dst = Path.Combine(PayloadDir, name);
                        DeletePath(src + TempSuffix);  // debris from an interrupted move
                        DeletePath(dst + TempSuffix);
                        if (!Exists(src))
                            continue;                  // already back, or absent
                        if (Exists(dst))
                            DeletePath(dst);           // a stale copy: the bytes in the folder win
                        MovePath(src, dst);
                    }
                    var appidPath = Path.Combine(gameDir, AppIdFile);
                    // This reverses Deploy's encoding by turning the literal backslash-n back into
                    // a newline; the carriage returns dropped at deploy are not restored.
                    if (appidNote.StartsWith("appid=backup:"))
                        File.WriteAllText(appidPath, appidNote.Substring("appid=backup:".Length).Replace("\\n", "\n"));
                    else
                        DeletePath(appidPath);

                    // The ledger is deleted last, so a failure in any earlier step keeps
                    // IsDeployed true and the whole retract can be tried again later.
                    File.Delete(StatePath);            // balanced: next launch has no work
                    _log("Mod moved out of the game folder; the game folder is vanilla again");
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                                           && attempt < attempts)
                {
                    // Only IO and access errors reach this retry. Any other exception, or a
                    // failure on the last attempt, leaves the method with the ledger still
                    // present.
                    _log("Files still in use, retrying (" + attempt + "/" + attempts + "): " + ex.Message);
                    // Blocks the calling thread for delayMs before the next pass.
                    Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// True for an existing file or directory; a path that is neither counts as absent.
        /// </summary>
        static bool Exists(string p) { return File.Exists(p) || Directory.Exists(p); }

        static bool SameVolume(string a, string b)
        {
            // Resolves both paths to full form and compares their roots case-insensitively; for
            // example, C:\a and c:\b match, while paths on different drives or shares do not.
            return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)),
                                 Path.GetPathRoot(Path.GetFullPath(b)),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Forces moves to go by copy and delete, even within one volume.</summary>
        public static bool ForceCopyMode { get; set; }

        /// <summary>
        /// Moves a file or directory: a rename on the same volume, otherwise a
        /// copy to a temporary name, a rename into place and a delete of the source.
        /// </summary>
        public static void MovePath(string src, string dst)
        {
            // The destination's parent is created first, so both the rename branch and the copy
            // branch have a folder to land in.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // Moves within one volume are plain renames; ForceCopyMode sends them through the copy
            // branch instead.
            if (!ForceCopyMode && SameVolume(src, dst))
            {
                if (Directory.Exists(src))
                    Directory.Move(src, dst);
                else
                    File.Move(src, dst);
                return;
            }

            // The copy is built under a temporary name and renamed to dst only once it is
            // complete, so an interrupted copy does not occupy the destination name.
            var temp = dst + TempSuffix;
            // Debris from an earlier interrupted copy is removed first, so the copy starts from
            // nothing.
            DeletePath(temp);
            if (Directory.Exists(src))
                CopyDirectory(src, temp);
            else
                File.Copy(src, temp);

            if (Directory.Exists(temp))
                Directory.Move(temp, dst);
            else
                File.Move(temp, dst);
            // The source is deleted only after the destination is in place, so a failure before
            // this point leaves the source intact.
            DeletePath(src);
        }

        /// <summary>Recursive tree copy (file attributes are not carried).</summary>
        public static void CopyDirectory(string src, string dst)
        {
            // Files are copied with overwrite enabled, then each subdirectory is copied
            // recursively into a matching name.
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(src))
                CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>Deletes a file or directory tree, clearing read-only attributes first.</summary>
        public static void DeletePath(string p)
        {
            if (File.Exists(p))
            {
                // File.Delete fails on read-only files, so the attributes are reset first.
                File.SetAttributes(p, FileAttributes.Normal);
                File.Delete(p);
                return;
            }
            if (Directory.Exists(p))
            {
                // Every file in the tree is made writable first, so the recursive delete does not
                // stop on a read-only file.
                foreach (var f in Directory.GetFiles(p, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(p, true);
            }
        }

        /// <summary>
        /// Writes the full text to a .tmp sibling, then deletes any existing file and renames the
        /// temporary file into place, so a half-written ledger is never left at path.
        /// </summary>
        static void WriteAllLinesAtomic(string path, IEnumerable<string> lines)
        {
            var temp = path + ".tmp";
            File.WriteAllLines(temp, lines);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
    }
}
