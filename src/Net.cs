/*
 * Fetches text and verified files over HTTP. The "server" setting, when set, replaces the
 * http(s)://mironor.com base of every URL, so the launcher can be pointed at another server.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ProjectJailbreak
{
    public static class Net
    {
        static readonly HttpClient Client = new HttpClient();

        static string Rebase(string url)
        {
            string server = AppPaths.GetSetting("server");
            if (string.IsNullOrEmpty(server)) return url;
            return Regex.Replace(url, @"^https?://mironor\.com(?=/|$)", server.TrimEnd('/'), RegexOptions.IgnoreCase);
        }

        /// <summary>The body of url; throws on a failed request, a non-success status or a timeout.</summary>
        public static async Task<string> GetStringAsync(string url, int timeoutSeconds)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            using (var response = await Client.GetAsync(Rebase(url), cts.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Downloads url to path, reporting whole percents on the caller's context, and checks the
        /// file's SHA-256 against sha256; on a mismatch the file is deleted and this throws.
        /// </summary>
        public static async Task DownloadVerifiedAsync(string url, string path, string sha256, Action<int> progress)
        {
            IProgress<int> report = progress == null ? null : new Progress<int>(progress);
            string actual;
            using (var response = await Client.GetAsync(Rebase(url), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var sha = SHA256.Create())
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int n, shown = -1;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        done += n;
                        int percent = total > 0 ? (int)(done * 100 / total.Value) : 0;
                        if (report != null && percent != shown) { shown = percent; report.Report(percent); }
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    actual = BitConverter.ToString(sha.Hash).Replace("-", "");
                }
            }
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("The download of " + url + " does not match its SHA-256.");
            }
        }
    }
}
