/*
 * Unpacks the mod payload zip.
 */
using System.IO;
using System.IO.Compression;

namespace ProjectJailbreak
{
    public static class Payload
    {
        /// <summary>Unpacks zip into dir; files of the zip replace same-named ones already there.</summary>
        public static void ExtractOver(string zip, string dir)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    string dest = Path.Combine(dir, entry.FullName);
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
        }
    }
}
