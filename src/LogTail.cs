/*
 * Reads only what a log file gained since the previous call and returns whole lines, holding back
 * an unfinished last line until its newline arrives. Switching to another path, or finding the
 * file shorter than the saved position, starts over and signals reset. A first read of a file
 * larger than 512 KiB starts that far from the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ProjectJailbreak
{
    // Incremental tail reader for a log file. Tracks file path, last position,
    // and the trailing partial line. Returns NEW COMPLETE lines since the last read.
    public sealed class LogTail
    {
        public const long InitialTailBytes = 512L * 1024L;
        string _path;
        long _pos;
        string _partial = "";
        readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

        public string Path { get { return _path; } }

        /// <summary>Returns newly completed lines since last read. reset=true means the file changed/rotated.</summary>
        public List<string> Read(string path, out bool reset)
        {
            reset = false;
            // Paths are compared case-insensitively, so the same file named with different casing
            // does not count as a switch.
            if (!string.Equals(path, _path, System.StringComparison.OrdinalIgnoreCase))
            { _path = path; _pos = 0; _partial = ""; _decoder.Reset(); reset = true; }
            // Shared read, write and delete access lets the game keep writing to the file, or
            // remove it, while it is open here.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length < _pos) { _pos = 0; _partial = ""; _decoder.Reset(); reset = true; } // truncated/rotated
                bool truncated = false;
                // Example: a 2 MiB file read from position 0 starts 512 KiB before its end, and
                // the first line of that slice is dropped further down.
                if (_pos == 0 && fs.Length > InitialTailBytes)
                { _pos = fs.Length - InitialTailBytes; truncated = true; }
                if (fs.Length == _pos) return new List<string>();
                fs.Seek(_pos, SeekOrigin.Begin);
                var bytes = new byte[fs.Length - _pos];
                int n = 0, r;
                while (n < bytes.Length && (r = fs.Read(bytes, n, bytes.Length - n)) > 0) n += r;
                _pos += n;
                // The held partial text goes in front, so a line split across two reads comes out
                // whole; the decoder likewise holds the bytes of a character split across reads.
                var chars = new char[_decoder.GetCharCount(bytes, 0, n)];
                string chunk = _partial + new string(chars, 0, _decoder.GetChars(bytes, 0, n, chars, 0));
                int lastNl = chunk.LastIndexOf('\n');
                // With no newline yet, everything is held and no lines are returned.
                if (lastNl < 0) { _partial = chunk; return new List<string>(); }
                _partial = chunk.Substring(lastNl + 1);
                var lines = new List<string>(
                    chunk.Substring(0, lastNl).Split('\n'));
                // Splitting on newline and trimming carriage returns handles both CRLF and LF
                // endings.
                for (int i = 0; i < lines.Count; i++) lines[i] = lines[i].TrimEnd('\r');
                if (truncated && lines.Count > 0) lines.RemoveAt(0); // drop the partial first line
                return lines;
            }
        }
    }
}
