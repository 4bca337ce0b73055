/*
 * Covers what the app does at launch: signed out, signed in, with the API host changed through
 * TALDENO_API_HOST, from a pinned tile's start argument, and after a suspend ends the process.
 * Launch returns the first screen as text for the asserts. Extra servers from StandIn listen on
 * port 0. They are stopped, and the variable is set back to Server.Url, in finally, so later tests
 * reach Server again.
 */
using System.Text.Json.Nodes;
using Taldeno.Pages;
using Taldeno.Server;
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
            Assert.Equal(Server.Url.Substring("https://".Length), Call(() => DuoApp.Settings.SavedVersionInfo.DictionaryHost));
            Assert.Equal("en", Call(() => DuoApp.Settings.FirstLaunchDeviceUiLanguage));
        }

        [Fact]
        public void StartSignedInFetchesTheUserAndShowsHome()
        {
            var user = Server.Learner();
            var screen = Launch(user);
            Assert.Contains("== HomePage ==", screen);
            Assert.Contains("text: basics", screen);
            Assert.Equal(user.Id, Call(() => DuoApp.User.Id));
        }

        [Fact]
        public async Task StartSignedInPicksThePageForTheUserAndTheServer()
        {
            // A trial account starts on CoachPage, and a course the app lacks shows a message
            // instead of home.
            Assert.Contains("== CoachPage ==", Launch(Server.Trial()));
            Dispose();
            Assert.Contains("The Japanese course is not in this app", Launch(Server.Learner(learning: "ja")));
            Dispose();

            var user = Server.Learner();
            // Port 0 lets the system pick a free port, which Urls then reports.
            var fresh = StandIn.Start("https://localhost:0");
            var killed = StandIn.Start("https://localhost:0", killSwitch: true);
            try
            {
                // A server that does not know the stored user: the login is dropped.
                Environment.SetEnvironmentVariable("TALDENO_API_HOST", fresh.Urls.First());
                Assert.Contains("== LoginPage ==", Launch(user));
                Assert.Equal("", Call(() => DuoApp.Settings.JWT));
                Dispose();

                Environment.SetEnvironmentVariable("TALDENO_API_HOST", killed.Urls.First());
                var screen = Launch(user);
                Assert.Contains("== DisconnectedPage ==", screen);
                Assert.Contains("has been shut down", screen);
                Dispose();

                Environment.SetEnvironmentVariable("TALDENO_API_HOST", "https://localhost:1");
                // With no server answering at this address, the launch shows the connection error,
                // and continueButton ends the host.
                Assert.Contains("Could not connect", Launch(user));
                Do("tap continueButton");
                Assert.True(Host.Ended);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TALDENO_API_HOST", Server.Url);
                await fresh.StopAsync();
                await killed.StopAsync();
            }
        }

        [Fact]
        public void StartFromAPinnedTileSwitchesTheCourse()
        {
            var user = Server.Learner();
            // After both patches the account holds French and Spanish, with Spanish current.
            Server.Patch(user, new { learningLanguage = "fr", fromLanguage = "en" });
            Server.Patch(user, new { learningLanguage = "es", fromLanguage = "en" });

            // The startCourse argument fr_en switches the account to French, which is shown first
            // and starred.
            Assert.Contains("[0] French *", Launch(user, "{\"startCourse\":\"fr_en\"}"));
            Assert.Equal("fr", (string)Server.Get(user)["learningLanguage"]);

            // After pinning and moving to pivot 1 the account is back on Spanish, and launching
            // the tile switches it to French again.
            Do("tap pin", "pivot 1");
            Assert.Equal("es", (string)Server.Get(user)["learningLanguage"]);
            Assert.Contains("[0] French *", Do("tile fr_en"));
            Assert.Equal("fr", (string)Server.Get(user)["learningLanguage"]);
        }

        [Fact]
        public void ResumeAfterTerminationRestoresTheUserAndThePage()
        {
            var user = Server.Learner();
            Launch(user);
            // Suspending ends the host. Relaunching with the same Folder restores the user and
            // SkillPage, with HomePage still behind it.
            Do("tap basics", "suspend");
            Assert.True(Host.Ended);

            var screen = Launch(folder: Folder);
            Assert.Contains("== SkillPage ==", screen);
            Assert.Equal(user.Id, Call(() => DuoApp.User.Id));
            Assert.Contains("== HomePage ==", Do("back"));
        }
    }
}
