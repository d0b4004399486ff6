/*
 * Checks that LogTail returns only whole lines added since its last Read, and flags reset on a
 * first read or after the file shrinks.
 */
using System.IO;
using Xunit;

namespace ProjectJailbreak.Tests
{
    public class LogTailTests
    {
        [Fact]
        public void ReadsOnlyNewWholeLinesAndStartsOverOnTruncation()
        {
            using (var t = new TestDir())
            {
                // The unfinished "tw" is held back until a line end arrives, and "\r\n" is
                // stripped like "\n".
                string log = t.Make("LogOutput.log", "one\r\ntw");
                var tail = new LogTail();
                bool reset;
                Assert.Equal(new[] { "one" }, tail.Read(log, out reset));
                Assert.True(reset);

                File.AppendAllText(log, "o\nthree\n");
                Assert.Equal(new[] { "two", "three" }, tail.Read(log, out reset));
                Assert.False(reset);
                Assert.Empty(tail.Read(log, out reset));

                File.WriteAllText(log, "new\n");
                Assert.Equal(new[] { "new" }, tail.Read(log, out reset));
                Assert.True(reset);
            }
        }

        [Fact]
        public void AFirstReadOfALargeFileKeepsOnlyItsEnd()
        {
            using (var t = new TestDir())
            {
                // The file is InitialTailBytes + 6 bytes, so a first read of its end begins inside
                // the run of 'a' and yields only "last".
                string log = t.Make("big.log", new string('a', (int)LogTail.InitialTailBytes) + "\nlast\n");
                bool reset;
                Assert.Equal(new[] { "last" }, new LogTail().Read(log, out reset));
            }
        }
    }
}
