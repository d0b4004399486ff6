/*
 * Checks that Manifest.Parse reads key=value lines, and that IsValid needs a version, a URL and a
 * 64-digit hex SHA-256.
 */
using System;
using Xunit;

namespace ProjectJailbreak.Tests
{
    public class ManifestTests
    {
        static readonly string Hash = new string('a', 63) + "F";

        [Fact]
        public void ParsesKeyValueLines()
        {
            // Keys ignore case and surrounding spaces, a value keeps any later '=' signs, lines
            // without '=' are skipped, and an empty value becomes null.
            var m = Manifest.Parse("payload_version=abc\r\nPAYLOAD_URL = https://mironor.com/p.zip?a=b\nnot a line\npayload_sha256=" + Hash + "\nlauncher_version=1.2.3\nstatus_url=\n");
            Assert.True(m.IsValid);
            Assert.Equal("https://mironor.com/p.zip?a=b", m.PayloadUrl);
            Assert.Equal(new Version(1, 2, 3), m.LauncherVersion);
            Assert.Null(m.StatusUrl);
            Assert.Null(m.ConfigUrl);
        }

        [Fact]
        public void IsInvalidWithoutAFetchableCheckablePayload()
        {
            Assert.False(Manifest.Parse("payload_url=u\npayload_sha256=" + Hash).IsValid);
            // Still 64 characters, but "g" is not hex.
            Assert.False(Manifest.Parse("payload_version=v\npayload_url=u\npayload_sha256=" + Hash.Substring(1) + "g").IsValid);
            Assert.Null(Manifest.Parse("launcher_version=soon").LauncherVersion);
            // 65 characters are one too many.
            Assert.False(Manifest.IsSha256(Hash + "0"));
            Assert.False(Manifest.IsSha256(null));
        }
    }
}
