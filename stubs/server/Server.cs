/*
 * Stand-in for the mironor.com server, for runs and tests on this machine only. It listens on a
 * loopback port and serves /downloads/jailbreak/manifest.txt, computed when asked from the files
 * it serves; /downloads/jailbreak/payload.zip, made from the payload/ folder beside this file;
 * /downloads/jailbreak/ProjectJailbreak.exe, a newer launcher when one is put into launcher/; and
 * /status. Anything else is 404. The launcher reaches it through its "server" setting.
 * Usage: mono Server.exe PORT DIR (DIR is the folder of this file).
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ProjectJailbreak.Stubs
{
    public static class Server
    {
        const string Base = "https://mironor.com";
        const string Downloads = "/downloads/jailbreak/";

        public static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("mironor.com stand-in on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine(context.Request.HttpMethod + " " + path);
                byte[] body = Answer(root, path);
                context.Response.StatusCode = body == null ? 404 : 200;
                body = body ?? Encoding.UTF8.GetBytes("not found");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static byte[] Answer(string root, string path)
        {
            string launcher = Path.Combine(root, "launcher", "ProjectJailbreak.exe");
            switch (path)
            {
                case "/status": return Encoding.UTF8.GetBytes("online");
                case Downloads + "payload.zip": return Zip(Path.Combine(root, "payload"));
                case Downloads + "ProjectJailbreak.exe": return File.Exists(launcher) ? File.ReadAllBytes(launcher) : null;
                case Downloads + "manifest.txt":
                    string zipHash = Sha256(Zip(Path.Combine(root, "payload")));
                    var text = new StringBuilder()
                        .Append("status_url=" + Base + "/status\n")
                        .Append("config_url=" + Base + "/config.json\n")
                        .Append("payload_version=" + zipHash.Substring(0, 12) + "\n")
                        .Append("payload_url=" + Base + Downloads + "payload.zip\n")
                        .Append("payload_sha256=" + zipHash + "\n");
                    if (File.Exists(launcher))
                        text.Append("launcher_version=" + AssemblyName.GetAssemblyName(launcher).Version + "\n")
                            .Append("launcher_url=" + Base + Downloads + "ProjectJailbreak.exe\n")
                            .Append("launcher_sha256=" + Sha256(File.ReadAllBytes(launcher)) + "\n");
                    return Encoding.UTF8.GetBytes(text.ToString());
                default: return null;
            }
        }

        /// <summary>The folder as a zip; entries in a fixed order with the files' own times, so equal files give equal bytes.</summary>
        static byte[] Zip(string dir)
        {
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    foreach (string file in files)
                        zip.CreateEntryFromFile(file, file.Substring(dir.Length + 1).Replace('\\', '/'));
                return memory.ToArray();
            }
        }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
