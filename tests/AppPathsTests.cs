using Xunit;

namespace ProjectJailbreak.Tests
{
    public class AppPathsTests
    {
        [Fact]
        public void SettingsRoundTripAndMissingKeysAreNull()
        {
            AppPaths.SetSetting("game", "/games/Rob Run");
            AppPaths.SetSetting("show_log", "1");
            AppPaths.SetSetting("show_log", "0");
            Assert.Equal("/games/Rob Run", AppPaths.GetSetting("game"));
            Assert.Equal("0", AppPaths.GetSetting("show_log"));
            Assert.Null(AppPaths.GetSetting("no_such_key"));
        }
    }
}
