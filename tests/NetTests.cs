/*
 * Runs Net and Payload against a local HttpListener. The "server" setting makes Net send its
 * requests to that listener whatever host the URL names, keeping the path. A download must match
 * its SHA-256 before it is kept.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace ProjectJailbreak.Tests
{
    public class NetTests
    {
        /// <summary>Serves body for every request on a loopback port named by the "server" setting.</summary>
        static HttpListener Serve(byte[] body)
        {
            // Binding port 0 lets the system pick a free port, and the probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once the listener is stopped or disposed, which ends this
                    // loop.
                    try { c = listener.GetContext(); } catch { return; }
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            // Redirects Net's requests to this listener, which the caller's using block disposes
            // afterwards.
            AppPaths.SetSetting("server", "http://127.0.0.1:" + port + "/");
            return listener;
        }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        [Fact]
        public async Task DownloadsAndVerifiesFromTheServerSetting()
        {
            var body = new byte[300000];
            // A fixed seed keeps the 300000-byte body the same on every run.
            new Random(1).NextBytes(body);
            using (var t = new TestDir())
            using (Serve(body))
            {
                string path = Path.Combine(t.Path, "payload.zip");
                // Starting at -1 shows that the progress callback ran and that its final report
                // was 100.
                int last = -1;
                await Net.DownloadVerifiedAsync("https://mironor.com/downloads/jailbreak/payload.zip", path, Sha256(body).ToLowerInvariant(), p => last = p);
                Assert.Equal(body, File.ReadAllBytes(path));
                Assert.Equal(100, last);

                // A hash of 64 zeros cannot match, so the download throws and leaves no file at
                // path, not even the good copy from before. A null progress callback is accepted.
                await Assert.ThrowsAsync<InvalidDataException>(() =>
                    Net.DownloadVerifiedAsync("https://mironor.com/downloads/jailbreak/payload.zip", path, new string('0', 64), null));
                Assert.False(File.Exists(path));
            }
        }

        [Fact]
        public async Task GetStringThrowsOnAFailedStatus()
        {
            using (Serve(new byte[] { (byte)'o', (byte)'k' }))
            {
                Assert.Equal("ok", await Net.GetStringAsync("http://mironor.com/status", 5));
                // The listener answers /missing with 404, which GetStringAsync turns into an
                // exception.
                await Assert.ThrowsAnyAsync<Exception>(() => Net.GetStringAsync("https://mironor.com/missing", 5));
            }
        }

        [Fact]
        public void ExtractOverReplacesSameNamedFilesAndKeepsTheRest()
        {
            using (var t = new TestDir())
            {
                t.Make("src/BepInEx/plugins/RobRunCustomClient.dll", "new");
                string zip = Path.Combine(t.Path, "payload.zip");
                // The zip's entries are relative to src, so they start at BepInEx/.
                ZipFile.CreateFromDirectory(Path.Combine(t.Path, "src"), zip);
                string dir = Path.Combine(t.Path, "payload");
                t.Make("payload/BepInEx/plugins/RobRunCustomClient.dll", "old");
                // This file has no counterpart in the zip and must survive the extraction.
                t.Make("payload/BepInEx/LogOutput.log", "log");

                Payload.ExtractOver(zip, dir);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "BepInEx", "plugins", "RobRunCustomClient.dll")));
                Assert.Equal("log", File.ReadAllText(Path.Combine(dir, "BepInEx", "LogOutput.log")));
            }
        }
    }
}
