using Xunit;

namespace Taldeno.Tests
{
    public class StartTests : AppTest
    {
        public StartTests(Server server) : base(server) { }

        [Fact]
        public void StartSignedOutShowsSplashAndSavesConfig()
        {
            var screen = Launch();
            Assert.Contains("== LoginPage ==", screen);
            Assert.Contains("button register: Get started", screen);
            Assert.Equal(Server.Url.Substring(8), Call(() => DuoApp.Settings.SavedVersionInfo.DictionaryHost));
            Assert.Equal("en", Call(() => DuoApp.Settings.FirstLaunchDeviceUiLanguage));
        }
    }
}
