/*
 * Runs a fixed-size launcher window with rows for the game folder, server and mod, a PLAY button,
 * a status line and a log panel that can be shown or hidden. When the window is first shown,
 * StartupAsync locates the game and restores files left from an earlier session. It then fetches
 * the manifest, may replace and restart the launcher, ensures the mod payload, checks the server,
 * and starts a timer that repeats the server check. PlayAsync deploys the payload into the game
 * folder through Deployer, starts the game, polls until it exits, then retracts the files and
 * copies logs. The _busy and _playing flags gate every button and link through UpdatePlayButton,
 * which each stage calls after changing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ProjectJailbreak
{
    /// <summary>
    /// Every handler runs on the UI thread, and the long file work is pushed to Task.Run. Fields
    /// are therefore read and written without locking.
    /// </summary>
    public sealed class MainForm : Form
    {
        // ---- state ----
        private readonly bool _firstRun;
        /// <summary>
        /// Null while no game folder is known. StartupAsync sets it from GameLocator and
        /// ChooseGameFolder sets it from the user's pick. PLAY stays disabled while it is null.
        /// </summary>
        private string _gameDir;
        /// <summary>
        /// Null when the manifest download failed, could not be parsed or was invalid. PlayAsync
        /// may later replace it with a freshly fetched valid manifest.
        /// </summary>
        private Manifest _manifest;
        /// <summary>
        /// Written only by RefreshServerAsync, which runs at startup and on each timer tick.
        /// </summary>
        private bool _serverOnline;
        /// <summary>
        /// True when a usable payload exists, even an outdated one kept after a failed update.
        /// </summary>
        private bool _modReady;
        /// <summary>
        /// Set during startup, during play preparation and restore, and during uninstall. While it
        /// is set, PLAY, Change and Uninstall are disabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True from game launch until it exits. It is also true while startup waits for a game
        /// left running by an earlier session, and it makes OnFormClosing ask for confirmation.
        /// </summary>
        private bool _playing;

        // ---- ui ----
        private readonly Label _gameDot = Dot(), _serverDot = Dot(), _modDot = Dot();
        private readonly Label _gameValue = Value(), _serverValue = Value(), _modValue = Value();
        private readonly LinkLabel _changeGame = Link("Change...");
        private readonly Button _play = new Button();
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly Label _status = new Label();
        private readonly LinkLabel _openLogs = Link("Open logs");
        private readonly LinkLabel _uninstall = Link("Uninstall");
        private readonly LinkLabel _logToggle = Link("Show log ▾");
        /// <summary>
        /// This Timer resolves to the Windows Forms timer, because System.Threading is not
        /// imported, so Tick fires on the UI thread. It fires every 30 000 ms (30 s) once
        /// StartupAsync has started it.
        /// </summary>
        private readonly Timer _statusTimer = new Timer { Interval = 30000 };
        private LogPanel _logPanel;
        /// <summary>
        /// Zero means the collapsed window height has not been recorded yet. SetLogVisible records
        /// it on its first call.
        /// </summary>
        private int _collapsedHeight;

        private static readonly Color Bg = Color.FromArgb(18, 20, 24);
        private static readonly Color Panel = Color.FromArgb(28, 31, 37);
        private static readonly Color Text1 = Color.FromArgb(235, 235, 235);
        private static readonly Color Text2 = Color.FromArgb(150, 155, 165);
        private static readonly Color Accent = Color.FromArgb(255, 140, 0);
        private static readonly Color Good = Color.FromArgb(80, 200, 120);
        private static readonly Color Bad = Color.FromArgb(235, 80, 70);
        private static readonly Color Wait = Color.FromArgb(230, 190, 60);

        /// <summary>
        /// firstRun only changes the final ready message in StartupAsync.
        /// </summary>
        public MainForm(bool firstRun)
        {
            _firstRun = firstRun;
            // Controls must exist before the Shown and timer handlers can touch them.
            BuildUi();
            Shown += async (s, e) =>
            {
                // Remembered from before if the user opened it; staying closed is the default.
                if (AppPaths.GetSetting("show_log") == "1") SetLogVisible(true);
                // Startup waits for Shown so the window is already visible while the status text
                // changes during slow network steps.
                await StartupAsync();
            };
            FormClosing += OnFormClosing;
            // Each tick re-probes the server, which also re-evaluates whether PLAY is enabled.
            _statusTimer.Tick += async (s, e) => await RefreshServerAsync();
        }

        // ================= UI =================

        private void BuildUi()
        {
            SuspendLayout();
            // Layout coordinates below are written for 96 DPI. AutoScaleMode.Dpi scales them to
            // the monitor's actual DPI.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Project: Jailbreak";
            ClientSize = new System.Drawing.Size(560, 420);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            ForeColor = Text1;
            Font = new System.Drawing.Font("Segoe UI", 10F);
            // If the executable's icon cannot be extracted, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { Text = "PROJECT: JAILBREAK", Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Bold), ForeColor = Accent, AutoSize = false, Location = new System.Drawing.Point(24, 18), Size = new System.Drawing.Size(512, 46) };
            var sub = new Label { Text = "Rob Run on the mironor.com community server", ForeColor = Text2, AutoSize = false, Location = new System.Drawing.Point(27, 64), Size = new System.Drawing.Size(509, 22) };

            // The panel is 120 px tall to hold three 22 px rows placed 34 px apart by AddRow.
            var panel = new System.Windows.Forms.Panel { BackColor = Panel, Location = new System.Drawing.Point(24, 100), Size = new System.Drawing.Size(512, 120) };
            AddRow(panel, 0, "Game", _gameDot, _gameValue);
            AddRow(panel, 1, "Server", _serverDot, _serverValue);
            AddRow(panel, 2, "Mod", _modDot, _modValue);
            // The link sits in row 0 at x 430, to the right of the game path.
            _changeGame.Location = new System.Drawing.Point(430, 12); _changeGame.Size = new System.Drawing.Size(72, 22); _changeGame.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            _changeGame.LinkClicked += (s, e) => ChooseGameFolder();
            panel.Controls.Add(_changeGame);
            // The game path is narrowed to 300 px so it ends at x 404 (104 + 300) and does not run
            // under the Change link at x 430. AutoEllipsis shortens long paths.
            _gameValue.Width = 300;

            _play.Text = "PLAY"; _play.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            _play.FlatStyle = FlatStyle.Flat; _play.FlatAppearance.BorderSize = 0;
            _play.BackColor = Accent; _play.ForeColor = Color.Black;
            _play.Location = new System.Drawing.Point(24, 236); _play.Size = new System.Drawing.Size(512, 64);
            _play.Cursor = Cursors.Hand;
            // PLAY starts disabled and is enabled only by UpdatePlayButton.
            _play.Enabled = false;
            _play.Click += async (s, e) => await PlayAsync();

            _progress.Location = new System.Drawing.Point(24, 310); _progress.Size = new System.Drawing.Size(512, 8); _progress.Visible = false;
            _status.Location = new System.Drawing.Point(24, 322); _status.Size = new System.Drawing.Size(512, 40);
            _status.ForeColor = Text2; _status.Text = "Getting ready...";

            var disclaimer = new Label { Text = "Independent fan project. Not affiliated with, endorsed by or connected to Kefir or the official Rob Run game. Community servers only; your official account is never touched.", ForeColor = Color.FromArgb(120, 125, 135), Font = new System.Drawing.Font("Segoe UI", 7.5F), AutoSize = false, Location = new System.Drawing.Point(24, 362), Size = new System.Drawing.Size(512, 26) };

            _openLogs.Location = new System.Drawing.Point(24, 388); _openLogs.AutoSize = true;
            // The logs folder is created first so Explorer always opens an existing folder.
            _openLogs.LinkClicked += (s, e) => { Directory.CreateDirectory(AppPaths.Logs); Process.Start("explorer.exe", "\"" + AppPaths.Logs + "\""); };
            _uninstall.Location = new System.Drawing.Point(110, 388); _uninstall.AutoSize = true;
            _uninstall.LinkClicked += async (s, e) => await UninstallAsync();
            // ToString(3) shows major.minor.build, for example 1.4.2.
            var ver = new Label { Text = "v" + typeof(MainForm).Assembly.GetName().Version.ToString(3), ForeColor = Text2, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Location = new System.Drawing.Point(400, 386), Size = new System.Drawing.Size(136, 22) };

            _logToggle.Location = new System.Drawing.Point(190, 388); _logToggle.AutoSize = true;
            _logToggle.LinkClicked += (s, e) => SetLogVisible(!_logPanel.Visible);

            // The panel sits at y 418, just below the 420 px collapsed client area, so it is
            // off-screen until SetLogVisible grows the window.
            _logPanel = new LogPanel(LogCandidates, Bg, Panel, Text1, Text2, Accent) { Location = new System.Drawing.Point(24, 418), Size = new System.Drawing.Size(512, 286), Visible = false };

            Controls.AddRange(new Control[] { title, sub, panel, _play, _progress, _status, disclaimer, _openLogs, _uninstall, _logToggle, ver, _logPanel });
            ResumeLayout(false);
            PerformLayout();
        }

        private void SetLogVisible(bool show)
        {
            // Records the height before the first resize so the collapsed size is the original
            // one. A later hide returns to it.
            if (_collapsedHeight == 0) _collapsedHeight = ClientSize.Height;
            _logPanel.Visible = show;
            _logToggle.Text = show ? "Hide log ▴" : "Show log ▾";
            // When shown, the height becomes the panel's bottom plus half its left margin. At 96
            // DPI that is 418 + 286 + 24/2 = 716.
            ClientSize = new System.Drawing.Size(ClientSize.Width,
                show ? _logPanel.Bottom + _logPanel.Left / 2 : _collapsedHeight);
            // Persisted so the next launch reopens the panel from the Shown handler.
            AppPaths.SetSetting("show_log", show ? "1" : "0");
        }

        /// <summary>
        /// Yields log paths in priority order: the game folder's live log, then the payload copy,
        /// then the copy saved by CopyLogs. As a lazy iterator passed as a method group, it reads
        /// _gameDir at each enumeration rather than once.
        /// </summary>
        private IEnumerable<string> LogCandidates()
        {
            if (_gameDir != null) yield return Path.Combine(_gameDir, "BepInEx", "LogOutput.log");
            yield return Path.Combine(AppPaths.Store, "payload", "BepInEx", "LogOutput.log");
            yield return Path.Combine(AppPaths.Logs, "LogOutput.log");
        }

        private static void AddRow(System.Windows.Forms.Panel box, int i, string name, Label dot, Label value)
        {
            // Row i is placed at y = 12 + 34·i, so rows 0, 1 and 2 land at 12, 46 and 80.
            int y = 12 + i * 34;
            box.Controls.Add(new Label { Text = name, ForeColor = Text2, Location = new System.Drawing.Point(14, y), Size = new System.Drawing.Size(70, 22), TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            dot.Location = new System.Drawing.Point(84, y); box.Controls.Add(dot);
            value.Location = new System.Drawing.Point(104, y); box.Controls.Add(value);
        }
        private static Label Dot() { return new Label { Text = "●", ForeColor = Color.Gray, Size = new System.Drawing.Size(20, 22), TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; }
        private static Label Value() { return new Label { Text = "...", ForeColor = Text1, Size = new System.Drawing.Size(400, 22), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true }; }
        private static LinkLabel Link(string t) { return new LinkLabel { Text = t, LinkColor = Accent, ActiveLinkColor = Color.White, VisitedLinkColor = Accent, AutoSize = false }; }

        private void SetRow(Label dot, Label value, Color c, string text)
        {
            dot.ForeColor = c; value.Text = text;
        }
        /// <summary>
        /// Newlines are flattened so each status change is one log line.
        /// </summary>
        private void SetStatus(string text) { _status.Text = text; AppPaths.Log("[status] " + text.Replace("\n", " ")); }
        private void SetProgress(int percent)
        {
            // A negative percent hides the bar. This is how callers signal indeterminate or
            // finished work.
            if (percent < 0) { _progress.Visible = false; return; }
            // Values are clamped to the bar's 0–100 range, so 130 shows as 100.
            _progress.Visible = true; _progress.Value = Math.Max(0, Math.Min(100, percent));
        }
        private void UpdatePlayButton()
        {
            // PLAY needs every condition at once: not busy, not playing, a known game folder, a
            // ready mod and an online server.
            bool ok = !_busy && !_playing && _gameDir != null && _modReady && _serverOnline;
            _play.Enabled = ok;
            _play.BackColor = ok ? Accent : Color.FromArgb(70, 70, 74);
            _play.Text = _playing ? "PLAYING..." : "PLAY";
            _changeGame.Enabled = !_busy && !_playing;
            _uninstall.Enabled = !_busy && !_playing;
        }

        // ================= startup pipeline =================

        private async Task StartupAsync()
        {
            // Disables all actions until the whole pipeline finishes. The finally block clears the
            // flag even after the self-update return.
            _busy = true; UpdatePlayButton();
            try
            {
                // 1) find the game (read-only)
                _gameDir = GameLocator.Find();
                ShowGame();
                if (_gameDir == null)
                {
                    SetStatus("Rob Run was not found automatically. Click \"Change...\" and pick the Rob Run folder (the one with ROB RUN.exe).");
                }
                else
                {
                    AppPaths.SetSetting("game", _gameDir);
                    // Leftover files are restored before any download, so the game folder is back
                    // to its normal state before anything else happens.
                    await CleanUpLeftoversAsync();
                }

                // 2) server + manifest
                SetRow(_serverDot, _serverValue, Wait, "Checking...");
                SetRow(_modDot, _modValue, Wait, "Checking for updates...");
                try
                {
                    string text = await Net.GetStringAsync("https://mironor.com/downloads/jailbreak/manifest.txt", 15);
                    _manifest = Manifest.Parse(text);
                    // An invalid manifest is treated exactly like a failed download. The catch
                    // below nulls it.
                    if (!_manifest.IsValid) throw new InvalidDataException("bad manifest");
                }
                catch (Exception ex)
                {
                    // With no manifest, later steps use fallbacks: an existing payload is kept,
                    // and the server check uses a fixed status URL.
                    AppPaths.Log("manifest: " + ex); _manifest = null;
                }

                // 3) self-update (launcher itself)
                if (_manifest != null && await SelfUpdateAsync()) return; // restarted

                // 4) payload (the mod)
                await EnsurePayloadAsync();

                // 5) server status
                await RefreshServerAsync();
                // The timer starts only here, so periodic checks begin after the first full check.
                _statusTimer.Start();

                // When the game is missing or the mod is not ready, the status text set by the
                // earlier steps is left in place.
                if (_gameDir != null && _modReady)
                {
                    SetStatus(_firstRun
                        ? "All set! A \"Project Jailbreak\" shortcut was added to your desktop. Press PLAY."
                        : (_serverOnline ? "Ready. Press PLAY." : "The mironor.com server is offline right now. Try again later."));
                }
            }
            catch (Exception ex)
            {
                AppPaths.Log("startup: " + ex);
                SetStatus("Something went wrong: " + ex.Message);
            }
            finally
            {
                _busy = false; SetProgress(-1); UpdatePlayButton();
            }
        }

        private void ShowGame()
        {
            // Red "Not found" also tells the user to use the Change link.
            if (_gameDir == null) { SetRow(_gameDot, _gameValue, Bad, "Not found"); return; }
            SetRow(_gameDot, _gameValue, Good, _gameDir);
        }

        private Deployer NewDeployer() { return new Deployer(_gameDir, AppPaths.Store, AppPaths.Log); }

        /// <summary>
        /// If a previous session left game files deployed (crash, forced close), put them back.
        /// If the game is still running, wait for it to close first.
        /// </summary>
        private async Task CleanUpLeftoversAsync()
        {
            var deployer = NewDeployer();
            // IsDeployed is checked first, so sessions without leftovers return immediately.
            if (!deployer.IsDeployed) return;
            if (GameLocator.IsGameRunning())
            {
                // Setting _playing disables Change and Uninstall while the earlier session's game
                // is still running.
                _playing = true; UpdatePlayButton();
                SetStatus("Rob Run is running. Your game folder will be put back to normal when you close it.");
                await WaitForGameExitAsync();
                _playing = false;
            }
            SetStatus("Restoring your game folder...");
            // Retraction runs off the UI thread so the window stays responsive.
            await Task.Run(() => deployer.Retract(30, 1000));
        }

        /// <summary>Self-update: if the manifest points at a newer launcher, swap and restart.</summary>
        private async Task<bool> SelfUpdateAsync()
        {
            // The running assembly's version is compared with the manifest's. Equal or older
            // remote versions, a malformed hash or an empty URL all skip the update.
            Version current = typeof(MainForm).Assembly.GetName().Version;
            Version remote = _manifest.LauncherVersion;
            if (remote == null || remote <= current || !Manifest.IsSha256(_manifest.LauncherSha256) || string.IsNullOrEmpty(_manifest.LauncherUrl))
                return false;
            // Only self-update from our installed copy (never when a shortcut points elsewhere).
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(AppPaths.InstalledExe), StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                SetStatus("Updating Project: Jailbreak to v" + remote.ToString(3) + "...");
                // The download goes beside the installed exe. Net.DownloadVerifiedAsync checks it
                // against the manifest hash.
                string tmp = AppPaths.InstalledExe + ".new";
                await Net.DownloadVerifiedAsync(_manifest.LauncherUrl, tmp, _manifest.LauncherSha256, SetProgress);
                string old = AppPaths.InstalledExe + ".old";
                // File.Move throws if the destination exists, so any .old file from an earlier
                // update is removed first.
                if (File.Exists(old)) File.Delete(old);
                // The running executable is moved aside rather than overwritten, then the new file
                // takes its name.
                File.Move(AppPaths.InstalledExe, old);
                File.Move(tmp, AppPaths.InstalledExe);
                // Called before the new process starts, ahead of this form closing.
                Program.ReleaseSingleInstance();
                Process.Start(AppPaths.InstalledExe);
                Close();
                return true;
            }
            catch (Exception ex) { AppPaths.Log("self-update failed: " + ex); return false; }
        }

        /// <summary>Download and unpack the mod payload when missing or outdated.</summary>
        private async Task EnsurePayloadAsync()
        {
            // An empty game path is passed when none is known, since only the payload store is
            // needed here.
            var d = new Deployer(_gameDir ?? "", AppPaths.Store, AppPaths.Log);
            // Null when no version file exists. The text is trimmed so a trailing newline does not
            // break the comparison below.
            string have = File.Exists(AppPaths.PayloadVersionFile) ? File.ReadAllText(AppPaths.PayloadVersionFile).Trim() : null;

            if (_manifest == null)
            {
                _modReady = d.HasPayload;
                // Yellow marks a payload that exists but whose freshness could not be checked. Red
                // means there is nothing to run.
                SetRow(_modDot, _modValue, _modReady ? Wait : Bad, _modReady ? "Ready (could not check for updates)" : "Can't download: mironor.com unreachable");
                return;
            }
            // Counts as up to date only when the stored version text equals the manifest's
            // exactly. Any difference triggers a download.
            if (d.HasPayload && have == _manifest.PayloadVersion)
            {
                _modReady = true; SetRow(_modDot, _modValue, Good, "Ready (up to date)"); return;
            }

            SetRow(_modDot, _modValue, Wait, d.HasPayload ? "Updating..." : "Downloading...");
            SetStatus(d.HasPayload ? "Downloading the latest mod update..." : "Downloading the mod (first time only, about 30 MB)...");
            string zip = Path.Combine(AppPaths.Store, "payload.zip");
            try
            {
                // Each progress report updates both the bar and the row text, for example
                // "Downloading... 42%".
                await Net.DownloadVerifiedAsync(_manifest.PayloadUrl, zip, _manifest.PayloadSha256, p =>
                {
                    SetProgress(p);
                    _modValue.Text = (d.HasPayload ? "Updating... " : "Downloading... ") + p + "%";
                });
                SetStatus("Unpacking...");
                SetProgress(-1);
                // Extraction runs off the UI thread, into the Deployer's payload folder.
                await Task.Run(() => Payload.ExtractOver(zip, d.PayloadDir));
                // The version file is written only after extraction succeeds, so a failed unpack
                // is retried on the next check.
                File.WriteAllText(AppPaths.PayloadVersionFile, _manifest.PayloadVersion);
                _modReady = true; SetRow(_modDot, _modValue, Good, "Ready (up to date)");
            }
            catch (Exception ex)
            {
                AppPaths.Log("payload: " + ex);
                // On failure the mod stays usable only if an earlier payload exists.
                _modReady = d.HasPayload;
                SetRow(_modDot, _modValue, _modReady ? Wait : Bad,
                    _modReady ? "Ready (update failed, using the previous version)" : "Download failed: " + ex.Message);
            }
            finally { try { File.Delete(zip); } catch { } }
        }

        private async Task RefreshServerAsync()
        {
            try
            {
                // The response body is ignored. Any completed request counts as online and any
                // exception as offline. The manifest's status URL is used when available.
                await Net.GetStringAsync(_manifest?.StatusUrl ?? "https://mironor.com/status", 8);
                _serverOnline = true; SetRow(_serverDot, _serverValue, Good, "mironor.com is online");
            }
            catch { _serverOnline = false; SetRow(_serverDot, _serverValue, Bad, "mironor.com is offline"); }
            // Every probe result immediately re-evaluates PLAY.
            UpdatePlayButton();
        }

        private void ChooseGameFolder()
        {
            // The user picks the game executable, and its folder becomes the candidate game
            // directory.
            using (var dlg = new OpenFileDialog { Title = "Select ROB RUN.exe in your Rob Run folder", Filter = "Rob Run|ROB RUN.exe|All programs|*.exe", CheckFileExists = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string dir = Path.GetDirectoryName(dlg.FileName);
                if (!GameLocator.IsGameDir(dir))
                {
                    MessageBox.Show(this, "That folder does not contain ROB RUN.exe.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Switching is refused while the current folder still holds deployed files, since
                // later retraction would target the new folder instead.
                if (_gameDir != null && NewDeployer().IsDeployed)
                {
                    MessageBox.Show(this, "Please let the current game session finish first.", Text);
                    return;
                }
                _gameDir = dir; AppPaths.SetSetting("game", dir);
                ShowGame();
                // The earlier status text is kept unless the mod is ready.
                SetStatus(_modReady ? "Ready. Press PLAY." : _status.Text);
                UpdatePlayButton();
            }
        }

        // ================= play =================

        private async Task PlayAsync()
        {
            _busy = true; UpdatePlayButton();
            // The same Deployer instance is used for inspect, deploy and retract, so every step
            // targets the same folder.
            var d = NewDeployer();
            // Tracks whether the catch block must undo a deployment after a failure.
            bool deployed = false;
            try
            {
                if (GameLocator.IsGameRunning())
                {
                    SetStatus("Rob Run is already running. Close it first, then press PLAY again.");
                    // Early returns still reach the finally block, which clears _busy.
                    return;
                }

                // Game folder state (read-only) and any legacy install from the old method.
                List<string> found;
                GameFolderState state = d.Inspect(out found);
                // Files left by our own earlier session are retracted, then the folder is
                // inspected again. The second inspection decides the remaining checks.
                if (state == GameFolderState.DeployedByUs)
                {
                    // Our previous session left files in the game folder: put them back first.
                    await Task.Run(() => d.Retract(30, 1000));
                    state = d.Inspect(out found);
                }
                if (state == GameFolderState.ForeignMod)
                {
                    MessageBox.Show(this, "Another mod loader (BepInEx) is already installed in your Rob Run folder.\n\nProject: Jailbreak can't run alongside other mods. Remove the other mod (or verify the game files in Steam) and try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("Another mod is installed in the game folder."); return;
                }
                if (state == GameFolderState.LegacyInstall)
                {
                    var ok = MessageBox.Show(this, "An older version of the Rob Run community mod is installed in your game folder.\n\nProject: Jailbreak will remove it now (the game itself is not changed). Continue?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (ok != DialogResult.OK) { SetStatus("Cancelled."); return; }
                    // The legacy files reported by Inspect are removed only after the user
                    // confirms.
                    await Task.Run(() => d.RemoveLegacy(found));
                }

                // Steam must be up (the game needs it to start).
                using (var cts = new System.Threading.CancellationTokenSource())
                {
                    // SetStatus is passed so the helper can report its progress. The token source
                    // is never cancelled here.
                    if (!await SteamHelper.EnsureRunningAsync(SetStatus, cts.Token))
                    {
                        SetStatus("Steam needs to be running and logged in. Start Steam, log in, then press PLAY again."); return;
                    }
                }

                // Update the mod quietly just before play (never touches the launcher binary itself).
                SetStatus("Checking for updates...");
                try
                {
                    // The manifest is re-fetched before each play, but only the payload is updated
                    // here. The launcher self-update runs only at startup.
                    Manifest fresh = Manifest.Parse(await Net.GetStringAsync("https://mironor.com/downloads/jailbreak/manifest.txt", 15));
                    // Only a valid manifest replaces the current one. A failure is logged and the
                    // existing payload is used.
                    if (fresh.IsValid) { _manifest = fresh; await EnsurePayloadAsync(); }
                }
                catch (Exception ex) { AppPaths.Log("update check before play: " + ex.Message); }
                if (!_modReady)
                {
                    SetStatus("The mod could not be downloaded. Check your internet connection and try again."); return;
                }

                // First run of this payload: unpacking plugin assemblies takes a while.
                bool firstStart = !Directory.Exists(Path.Combine(d.PayloadDir, "BepInEx", "interop"));

                // Copy the payload into the game folder, launch, wait for exit, then undo everything.
                SetStatus("Preparing the game...");
                await Task.Run(() => d.Deploy());
                // Set only after Deploy returns, so a failed Deploy does not trigger the cleanup
                // retract.
                deployed = true;
                Directory.CreateDirectory(AppPaths.Logs);
                var psi = new ProcessStartInfo(Path.Combine(_gameDir, GameLocator.GameExe))
                {
                    WorkingDirectory = _gameDir,
                    UseShellExecute = false,
                    Arguments = "--doorstop-enabled true -config \"" + _manifest?.ConfigUrl + "\" -logfile \"" + Path.Combine(AppPaths.Logs, "player_launch.log") + "\""
                };
                // The empty config argument produced by a null manifest is replaced with the
                // default config URL.
                if (_manifest == null) psi.Arguments = psi.Arguments.Replace("-config \"\"", "-config \"http://mironor.com/config.json\"");
                AppPaths.Log("start: " + psi.FileName + " " + psi.Arguments);
                // The process handle is not kept. Exit is detected by WaitForGameExitAsync
                // polling.
                Process.Start(psi);

                // UTC is used so clock changes do not skew the run-length check below.
                DateTime started = DateTime.UtcNow;
                // Clearing _busy while setting _playing shows "PLAYING..." and keeps every action
                // disabled.
                _busy = false; _playing = true; UpdatePlayButton();
                SetStatus(firstStart
                    ? "First start: the mod prepares itself, this takes 1-3 minutes (only the first time). The game window appears after that.\nKeep this window open while you play."
                    : "Have fun! Keep this window open while you play; it puts your game folder back to normal when you close the game.");

                WindowState = FormWindowState.Minimized;
                await WaitForGameExitAsync();
                WindowState = FormWindowState.Normal; Activate();
                // _busy is raised again during restore so nothing can start mid-retract.
                _playing = false; _busy = true; UpdatePlayButton();

                SetStatus("Game closed. Restoring your game folder...");
                await Task.Run(() => d.Retract(30, 1000));
                deployed = false;
                // Logs are copied after retraction, from the payload folder into the launcher's
                // logs folder.
                CopyLogs(d);

                // A session under 20 seconds is treated as a failed start. For example, an exit
                // after 8 s shows the "send logs" message.
                bool quick = (DateTime.UtcNow - started).TotalSeconds < 20;
                SetStatus(quick
                    ? "The game closed right away. Click \"Open logs\" and send the files to the server admin."
                    : "Your game folder is back to normal (Steam's Play button starts the official game). Press PLAY to play again.");
            }
            catch (Exception ex)
            {
                AppPaths.Log("play: " + ex);
                SetStatus("Could not start the game: " + ex.Message);
                // Retraction is attempted only if files were deployed. A failure here is logged
                // but does not replace the first error.
                if (deployed) { try { await Task.Run(() => d.Retract(30, 1000)); } catch (Exception rex) { AppPaths.Log("retract: " + rex); } }
            }
            finally { _busy = false; _playing = false; UpdatePlayButton(); }
        }

        /// <summary>
        /// Gives the game up to 10 seconds (20 × 500 ms) to appear. If it never appears, the second
        /// loop still ends after three seconds.
        /// </summary>
        private static async Task WaitForGameExitAsync()
        {
            // Wait for the process to show up, then for it to disappear.
            for (int i = 0; i < 20 && !GameLocator.IsGameRunning(); i++) await Task.Delay(500);
            int quiet = 0;
            // Three consecutive one-second checks without the process are needed. Any sighting
            // resets the count, so a brief gap does not end the wait.
            while (quiet < 3) { await Task.Delay(1000); quiet = GameLocator.IsGameRunning() ? 0 : quiet + 1; }
        }

        private static void CopyLogs(Deployer d)
        {
            try
            {
                string bep = Path.Combine(d.PayloadDir, "BepInEx");
                // Collects LogOutput.log plus any robrun_*.txt files. Existing copies in the logs
                // folder are overwritten.
                foreach (string f in new[] { "LogOutput.log" }.Select(n => Path.Combine(bep, n))
                    .Concat(Directory.Exists(bep) ? Directory.GetFiles(bep, "robrun_*.txt") : new string[0]))
                {
                    if (File.Exists(f)) File.Copy(f, Path.Combine(AppPaths.Logs, Path.GetFileName(f)), true);
                }
            }
            catch (Exception ex) { AppPaths.Log("copy logs: " + ex.Message); }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is asked about only while the game is playing and Windows is not shutting
            // down.
            if (!_playing || e.CloseReason == CloseReason.WindowsShutDown) return;
            var confirm = MessageBox.Show(this,
                "Rob Run is still running.\n\nIf you close Project: Jailbreak now, the mod files stay in your game folder until you open Project: Jailbreak again (they stay switched off for normal Steam launches).\n\nClose anyway?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes cancels the close.
            if (confirm != DialogResult.Yes) e.Cancel = true;
        }

        // ================= uninstall =================

        private async Task UninstallAsync()
        {
            // Refused while the game runs, since its folder cannot be restored then.
            if (GameLocator.IsGameRunning())
            {
                MessageBox.Show(this, "Please close Rob Run first.", Text); return;
            }
            var ok = MessageBox.Show(this, "Remove Project: Jailbreak from this PC?\n\nYour game folder is left exactly as Steam installed it.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;
            // _busy is not cleared on success, because the form closes at the end.
            _busy = true; UpdatePlayButton();
            try
            {
                if (_gameDir != null)
                {
                    var d = NewDeployer();
                    // Leftover deployed files are retracted first, then any legacy install
                    // reported by Inspect is removed.
                    await Task.Run(() => d.Retract(30, 1000));
                    List<string> found;
                    if (d.Inspect(out found) == GameFolderState.LegacyInstall)
                        await Task.Run(() => d.RemoveLegacy(found));
                }
                Shortcuts.RemoveAll();

                // Never delete the folder we are running from while we are still running.
                if (Path.GetFullPath(Application.ExecutablePath).StartsWith(Path.GetFullPath(AppPaths.Store), StringComparison.OrdinalIgnoreCase))
                {
                    // We are the installed copy: remove everything after this window is closed.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + AppPaths.Store + "\"")
                    { CreateNoWindow = true, UseShellExecute = false });
                }
                else Deployer.DeletePath(AppPaths.Store);

                MessageBox.Show(this, "Project: Jailbreak has been removed. Your game folder is vanilla.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                AppPaths.Log("uninstall: " + ex);
                SetStatus("Uninstall failed: " + ex.Message);
                // On failure the actions are re-enabled so the user can retry.
                _busy = false; UpdatePlayButton();
            }
        }
    }
}
