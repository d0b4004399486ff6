using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ProjectJailbreak.Tests
{
    public class DeployerTests
    {
        [Fact]
        public void DeployThenRetractLeavesTheGameFolderAsItWas()
        {
            using (var t = new TestDir())
            {
                string game = Path.Combine(t.Path, "game"), store = Path.Combine(t.Path, "store");
                t.Make("game/ROB RUN.exe");
                t.Make("game/steam_appid.txt", "old\r\nline");
                t.Make("store/payload/BepInEx/plugins/RobRunCustomClient.dll");
                t.Make("store/payload/winhttp.dll");
                var d = new Deployer(game, store);

                d.Deploy();
                Assert.True(File.Exists(Path.Combine(game, "BepInEx", "plugins", "RobRunCustomClient.dll")));
                Assert.Equal(Deployer.AppId, File.ReadAllText(Path.Combine(game, Deployer.AppIdFile)));
                List<string> found;
                Assert.Equal(GameFolderState.DeployedByUs, d.Inspect(out found));

                d.Retract(1, 0);
                Assert.False(d.IsDeployed);
                Assert.Equal(new[] { "ROB RUN.exe", "steam_appid.txt" }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal("old\nline", File.ReadAllText(Path.Combine(game, Deployer.AppIdFile)));
                Assert.True(d.HasPayload);
            }
        }

        [Fact]
        public void DeployRefusesAnEntryAlreadyInTheGameFolderAndWritesNoLedger()
        {
            using (var t = new TestDir())
            {
                t.Make("game/winhttp.dll");
                t.Make("store/payload/BepInEx/a.txt");
                t.Make("store/payload/winhttp.dll");
                var d = new Deployer(Path.Combine(t.Path, "game"), Path.Combine(t.Path, "store"));
                Assert.Throws<IOException>(() => d.Deploy());
                Assert.False(d.IsDeployed);
                Assert.False(File.Exists(Path.Combine(t.Path, "game", Deployer.AppIdFile)));
            }
        }

        [Fact]
        public void InspectTellsCleanLegacyAndForeignFolders()
        {
            using (var t = new TestDir())
            {
                string game = Path.Combine(t.Path, "game");
                t.Make("game/ROB RUN.exe");
                var d = new Deployer(game, Path.Combine(t.Path, "store"));
                List<string> found;
                Assert.Equal(GameFolderState.Clean, d.Inspect(out found));

                t.Make("game/BepInEx/plugins/Other.dll");
                Assert.Equal(GameFolderState.ForeignMod, d.Inspect(out found));

                t.Make("game/BepInEx/config/RobRunCustomClient.cfg");
                t.Make("game/winhttp.dll.off");
                Assert.Equal(GameFolderState.LegacyInstall, d.Inspect(out found));
                t.Make("game/steam_appid.txt", Deployer.AppId + "\n");
                d.RemoveLegacy(found);
                Assert.Equal(new[] { Path.Combine(game, "ROB RUN.exe") }, Directory.GetFileSystemEntries(game));
            }
        }

        [Fact]
        public void CopyModeMovesLikeARename()
        {
            using (var t = new TestDir())
            {
                t.Make("a/sub/f.txt", "data");
                Deployer.ForceCopyMode = true;
                try { Deployer.MovePath(Path.Combine(t.Path, "a"), Path.Combine(t.Path, "b", "a")); }
                finally { Deployer.ForceCopyMode = false; }
                Assert.False(Directory.Exists(Path.Combine(t.Path, "a")));
                Assert.Equal("data", File.ReadAllText(Path.Combine(t.Path, "b", "a", "sub", "f.txt")));
                Assert.False(Directory.Exists(Path.Combine(t.Path, "b", "a.jbtmp")));
            }
        }
    }
}
