using System;
using System.IO;
using Xunit;

// The tests share the launcher's store and settings file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectJailbreak.Tests
{
    /// <summary>A fresh temporary folder, deleted again on Dispose.</summary>
    public sealed class TestDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pj-test-" + Guid.NewGuid().ToString("N"));
        public TestDir() { Directory.CreateDirectory(Path); }
        public string Make(string relative, string text = "x")
        {
            string full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }
        public void Dispose() { Deployer.DeletePath(Path); }
    }
}
