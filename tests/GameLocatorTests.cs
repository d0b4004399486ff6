using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace ProjectJailbreak.Tests
{
    public class GameLocatorTests
    {
        static void SetSteamPath(string dir)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
                key.SetValue("SteamPath", dir);
        }

        [Fact]
        public void FindTakesTheSettingThenASteamLibraryThenNothing()
        {
            using (var t = new TestDir())
            {
                string library = Path.Combine(t.Path, "D:\\Games", "Steam Library");
                string steamGame = Path.Combine(library, "steamapps", "common", "Rob Run");
                t.Make(Path.Combine(steamGame, "ROB RUN.exe"));
                t.Make("Steam/steamapps/common/Other Game/other.exe");
                t.Make("Steam/steamapps/libraryfolders.vdf",
                    "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("\\", "\\\\") + "\"\n\t}\n}\n");
                string saved = Path.GetDirectoryName(t.Make("saved/ROB RUN.exe"));
                SetSteamPath(Path.Combine(t.Path, "Steam"));

                AppPaths.SetSetting("game", saved);
                Assert.Equal(saved, GameLocator.Find());

                File.Delete(Path.Combine(saved, "ROB RUN.exe"));
                Assert.False(GameLocator.IsGameDir(saved));
                Assert.Equal(steamGame, GameLocator.Find());

                Directory.Delete(library, true);
                Assert.Null(GameLocator.Find());
                SetSteamPath(Path.Combine(t.Path, "gone"));
                Assert.Null(GameLocator.Find());
            }
        }

        [Fact]
        public async Task SteamIsNotReadyWhenItNeitherRunsNorCanBeStarted()
        {
            using (var t = new TestDir())
            {
                string said = null;
                SetSteamPath(t.Path);
                Assert.False(await SteamHelper.EnsureRunningAsync(s => said = s, CancellationToken.None));
                Assert.Null(said);
            }
        }
    }
}
