/*
 * Shows the tail of whichever candidate game log was written most recently, refreshing every half
 * second while the panel is visible. Each poll asks LogTail for newly completed lines and keeps up
 * to 20000 of them in memory. The lines that match a case-insensitive filter are appended to a
 * read-only textbox holding at most 5000 lines. Changing the filter, trimming the buffer or
 * passing the textbox cap rebuilds the textbox from the buffer, and a reset reported by LogTail
 * clears everything first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ProjectJailbreak
{
    // The launcher's own reader for the game log (tail poll, filter, follow,
    // copy). Polling stops when the panel hides.
    public sealed class LogPanel : Panel
    {
        const int MaxLines = 20000;   // retained tail of the current file
        const int MaxShown = 5000;    // what the textarea actually holds

        /// <summary>
        /// Called afresh on every poll, so the set of candidate paths can change while the panel is
        /// open.
        /// </summary>
        readonly Func<IEnumerable<string>> _candidates;
        readonly TextBox _box = new TextBox();
        readonly TextBox _filter = new TextBox();
        readonly Label _file = new Label();
        readonly Button _copy = new Button();
        readonly CheckBox _follow = new CheckBox();
        /// <summary>
        /// A Windows Forms timer, so Poll runs on the UI thread and can update the controls
        /// directly.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 500 };
        readonly List<string> _lines = new List<string>();
        readonly LogTail _tail = new LogTail();
        /// <summary>
        /// Lets Append tell when adding more lines would pass MaxShown, without counting the lines
        /// in the textbox.
        /// </summary>
        int _shownCount; // Lines currently in the textarea

        /// <summary>candidatePaths: every route that could hold the current game log.</summary>
        public LogPanel(Func<IEnumerable<string>> candidatePaths,
                        Color back, Color panel, Color text1, Color text2, Color accent)
        {
            _candidates = candidatePaths;
            BackColor = panel;

            var label = new Label
            {
                Text = "Filter", ForeColor = text2, AutoSize = false,
                Location = new Point(10, 10), Size = new Size(42, 22),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _filter.Location = new Point(54, 10);
            _filter.Size = new Size(200, 22);
            _filter.BackColor = back;
            _filter.ForeColor = text1;
            _filter.BorderStyle = BorderStyle.FixedSingle;
            // Each keystroke in the filter rebuilds the textbox from the whole buffer.
            _filter.TextChanged += (s, e) => Rebuild();

            _follow.Text = "Follow";
            _follow.Checked = true;
            _follow.ForeColor = text2;
            _follow.AutoSize = true;
            _follow.Location = new Point(266, 11);

            _copy.Text = "Copy";
            _copy.FlatStyle = FlatStyle.Flat;
            _copy.FlatAppearance.BorderSize = 0;
            _copy.BackColor = accent;
            _copy.ForeColor = Color.Black;
            _copy.Location = new Point(422, 8);
            _copy.Size = new Size(80, 26);
            _copy.Cursor = Cursors.Hand;
            _copy.Click += (s, e) => CopyShown();

            _box.MaxLength = 0; // otherwise the textarea caps at 32K and drops output
            _box.Multiline = true;
            _box.ReadOnly = true;
            _box.WordWrap = false;
            _box.ScrollBars = ScrollBars.Both;
            _box.BackColor = back;
            _box.ForeColor = text1;
            _box.BorderStyle = BorderStyle.None;
            _box.Font = new Font("Consolas", 8.5f);
            _box.Location = new Point(10, 42);
            _box.Size = new Size(492, 216);

            _file.ForeColor = text2;
            _file.Font = new Font("Segoe UI", 7.5f);
            _file.AutoSize = false;
            _file.AutoEllipsis = true;
            _file.Location = new Point(10, 262);
            _file.Size = new Size(492, 18);
            _file.Text = "No log yet - press PLAY.";

            Controls.Add(label);
            Controls.Add(_filter);
            Controls.Add(_follow);
            Controls.Add(_copy);
            Controls.Add(_box);
            Controls.Add(_file);

            _timer.Tick += (s, e) => Poll();
            // Polls at once on becoming visible, so the box is current before the first tick
            // arrives.
            VisibleChanged += (s, e) => { if (Visible) { Poll(); _timer.Start(); } else _timer.Stop(); };
        }

        // Picks the most recently written of the candidate logs; on a tie the
        // earlier candidate wins.
        string PickFile()
        {
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (var c in _candidates())
            {
                try
                {
                    // Missing or empty candidates are skipped, and any exception while checking
                    // one is swallowed so one unreadable path does not stop the others.
                    if (string.IsNullOrEmpty(c) || !System.IO.File.Exists(c)) continue;
                    DateTime wrote = System.IO.File.GetLastWriteTimeUtc(c);
                    if (wrote > bestTime) { best = c; bestTime = wrote; }
                }
                catch { }
            }
            // Null when no candidate exists; Poll then leaves the display as it is.
            return best;
        }

        void Poll()
        {
            // Any failure while reading is shown in the file label instead of escaping from the
            // timer tick.
            try
            {
                string src = PickFile();
                if (src == null) return;
                bool reset;
                var fresh = _tail.Read(src, out reset);
                // A reset means a different or shortened file, so the buffer, the box and the
                // count are emptied before the fresh lines go in.
                if (reset) { _lines.Clear(); _box.Clear(); _shownCount = 0; }
                if (fresh.Count > 0) Append(fresh);
                _file.Text = _tail.Path + "   (" + _lines.Count + " lines)";
            }
            catch (Exception ex) { _file.Text = "Log not readable: " + ex.Message; }
        }

        void Append(List<string> fresh)
        {
            _lines.AddRange(fresh);
            bool trimmed = false;
            // The oldest lines are dropped to hold the buffer at MaxLines; for example, 19990
            // buffered lines plus 20 fresh ones make 20010, so the first 10 are removed.
            if (_lines.Count > MaxLines) { _lines.RemoveRange(0, _lines.Count - MaxLines); trimmed = true; }

            // Only the fresh lines are filtered here, because earlier matches are already in the
            // box.
            var visible = fresh.Where(Matches).ToList();
            if (visible.Count == 0 && !trimmed) return; // not one of them matches the filter
            // Example: with 4990 lines shown and 20 new matches the total would be 5010, so the
            // box is rebuilt from the buffer's newest matches instead of appended to.
            if (trimmed || _shownCount + visible.Count > MaxShown) { Rebuild(); return; } // textarea only holds MaxShown
            _shownCount += visible.Count;

            // The caret and selection are saved so that, with Follow off, appending does not move
            // the user's place.
            int caret = _box.SelectionStart, sel = _box.SelectionLength;
            // A separator is added only when the box already has text, so the first line does not
            // follow a blank line.
            _box.AppendText((_box.TextLength > 0 ? Environment.NewLine : "")
                            + string.Join(Environment.NewLine, visible));
            if (_follow.Checked) { _box.SelectionStart = _box.TextLength; _box.ScrollToCaret(); }
            else { _box.SelectionStart = caret; _box.SelectionLength = sel; }
        }

        bool Matches(string line)
        {
            string q = _filter.Text.Trim();
            // An empty or all-space filter matches every line.
            return q.Length == 0 || line.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void Rebuild()
        {
            var visible = _lines.Where(Matches).ToList();
            // Keeps only the newest MaxShown matches.
            if (visible.Count > MaxShown) visible = visible.Skip(visible.Count - MaxShown).ToList();
            // Replacing Text resets the caret; only Follow moves it to the end afterwards.
            _box.Text = string.Join(Environment.NewLine, visible);
            _shownCount = visible.Count;
            if (_follow.Checked) { _box.SelectionStart = _box.TextLength; _box.ScrollToCaret(); }
        }

        void CopyShown()
        {
            try
            {
                // With no selection, every matching line in the buffer is copied, which can be
                // more than the box shows.
                string text = _box.SelectionLength > 0 ? _box.SelectedText
                              : string.Join(Environment.NewLine, _lines.Where(Matches));
                if (string.IsNullOrEmpty(text)) return;
                Clipboard.SetText(text);
                _copy.Text = "Copied!";
                // A one-off timer restores the button caption after 1.5 seconds, then stops and
                // disposes itself.
                var t = new Timer { Interval = 1500 };
                t.Tick += (s, e) => { _copy.Text = "Copy"; t.Stop(); t.Dispose(); };
                t.Start();
            }
            catch (Exception ex) { AppPaths.Log("copy log: " + ex.Message); }
        }
    }
}
