/*
 * Drives the home page and the pages reached from it through the console host, covering tree
 * layout, course switching, session starts, settings, pinning, feedback, progress sharing and
 * reminders. Each test first shapes a learner on the server, often by finishing sessions with
 * Server.Finish, then launches the app and checks the screen text, the toast list, or the
 * launcher, tile and email records. StartedSession reads the private _session field of the current
 * SessionPage by reflection to learn which kind of session a tap started. Tests that launch twice
 * call Dispose in between to quit the first app.
 */
using System.Reflection;
using Taldeno.Models;
using Taldeno.Pages;
using Taldeno.Util;
using Windows.ApplicationModel.Email;
using Windows.UI.Notifications;
using Windows.UI.StartScreen;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Taldeno.Tests
{
    public class HomeTests : AppTest
    {
        public HomeTests(Server server) : base(server) { }

        /// <summary>
        /// Session parameters for a Spanish lesson, using translate challenges unless other types
        /// are given.
        /// </summary>
        static object Lesson(string skill, int index, params string[] types)
        {
            return new { type = "LESSON", skillId = skill, lessonIndex = index, fromLanguage = "en", learningLanguage = "es", challengeTypes = types.Length > 0 ? types : new[] { "translate" } };
        }

        /// <summary>
        /// Only valid while a SessionPage is shown; the cast fails on any other page.
        /// </summary>
        SessionType StartedSession()
        {
            return Call(() =>
            {
                var page = (SessionPage)((Frame)Window.Current.Content).Content;
                return ((Session)typeof(SessionPage).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page)).Type;
            });
        }

        [Fact]
        public void HomeTreeShowsTabsRowsAndTheCheckpoint()
        {
            var user = Server.Learner();
            // Switching to French and back leaves two courses with Spanish current, which is what
            // the pivot tabs show.
            Server.Patch(user, new { learningLanguage = "fr", fromLanguage = "en" });
            Server.Patch(user, new { learningLanguage = "es", fromLanguage = "en" });
            // A basics lesson and a phrases test-out give the progress read below as "1/2" for
            // basics and a gold icon for skill 2.
            Server.Finish(user, Lesson("es-basics", 1));
            Server.Finish(user, new { type = "SKILL_TEST", skillId = "es-phrases", fromLanguage = "en", learningLanguage = "es", challengeTypes = new[] { "translate" } });

            var screen = Launch(user);
            Assert.Contains("pivot homePivot: [0] Spanish * | [1] French | [2] Add a course", screen);
            Assert.Contains("[0] [0] icon: 1\n", screen);
            Assert.Contains("text: basics\n", screen);
            Assert.Contains("text: 1/2\n", screen);
            Assert.Contains("icon: 2-gold\n", screen);
            // The checkpoint row is at index 1, and the row after it stays locked.
            Assert.Contains("[1] button: Checkpoint test: unlock the next row", screen);
            Assert.Contains("icon: 4-locked", screen);
            Assert.Contains("button practice: Practice", screen);
            Assert.DoesNotContain("Welcome!", screen);
            var bars = Call(() => Utils.FindElements<Taldeno.Controls.StrengthBar>(Window.Current.Content).Select(b => b.Bars).ToList());
            // Exactly one strength bar is shown, at 4 bars.
            Assert.Equal(new[] { 4 }, bars);
            // Finds the resource key whose value is the first skill's background colour and
            // expects DuoBlue.
            Assert.Equal("DuoBlue", Call(() => Application.Current.Resources.First(r => r.Value == HomePage.TreeCache.OfType<HomePage.SkillRow>().First().Skills[0].BackgroundColor).Key));
        }

        [Fact]
        public void HomeShowsWelcomeTrophyTrialWallRatingAndReminders()
        {
            // With LaunchCount at 6 the rating dialog appears, and five reminder toasts are
            // scheduled on launch.
            var screen = Launch(Server.Learner(), settings: new() { ["LaunchCount"] = 6 });
            Assert.Contains("Welcome! Start with the first skill.", screen);
            Assert.Contains("dialog: Rate Taldeno", screen);
            Assert.Equal(5, ToastNotificationManager.Toasts.Count);
            Do("choose Rate");
            Assert.StartsWith("ms-windows-store:reviewapp", Windows.System.Launcher.Launched.Last().ToString());
            // Quits the first app so the second launch starts fresh.
            Dispose();

            var done = Server.Learner(learning: "fr");
            // Passing the checkpoint and testing out of food make the French course show the
            // completion message; reminders stay at five.
            Server.Finish(done, new { type = "CHECKPOINT_TEST", checkpointIndex = 0, fromLanguage = "en", learningLanguage = "fr", challengeTypes = new[] { "translate" } });
            Server.Finish(done, new { type = "SKILL_TEST", skillId = "fr-food", fromLanguage = "en", learningLanguage = "fr", challengeTypes = new[] { "translate" } });
            Assert.Contains("You finished the whole course!", Launch(done));
            Assert.Equal(5, ToastNotificationManager.Toasts.Count);
        }

        [Fact]
        public void SwitchCourseBySwipingOrFromTheAddCourseTab()
        {
            var user = Server.Learner();
            Server.Patch(user, new { learningLanguage = "fr", fromLanguage = "en" });
            Launch(user);
            // Pivoting to the second tab makes Spanish current on the server, and Spanish moves to
            // index 1.
            Assert.Contains("[1] Spanish *", Do("pivot 1"));
            Assert.Equal("es", (string)Server.Get(user)["learningLanguage"]);

            Do("pivot 2");
            // Tapping a course on the add-course tab switches to it and makes it the first tab.
            Assert.Contains("[0] French *", Do("tap French"));
            Assert.Equal("fr", (string)Server.Get(user)["learningLanguage"]);
        }

        [Fact]
        public void SkillPageStartsALessonPracticeOrATest()
        {
            var user = Server.Learner();
            Server.Finish(user, new { type = "SKILL_TEST", skillId = "es-phrases", fromLanguage = "en", learningLanguage = "es", challengeTypes = new[] { "translate" } });
            Launch(user);
            // Basics shows its words and the next lesson but no practice button; the tested-out
            // phrases skill offers practice and no test-out.
            var screen = Do("tap basics");
            Assert.Contains("text: el, niño, la, niña, mujer, un", screen);
            Assert.Contains("button: Start lesson 2", screen);
            Assert.DoesNotContain("button practice", screen);
            Assert.Contains("text: _The_ _man_.", Do("tap Start lesson 2"));
            Assert.Equal(SessionType.Lesson, StartedSession());
            // Each session is left with back and then Quit in the confirmation dialog.
            Do("back", "choose Quit", "tap testOut");
            Assert.Equal(SessionType.SkillTest, StartedSession());
            Do("back", "choose Quit", "back", "tap phrases");
            Assert.DoesNotContain("testOut", Do("look"));
            Do("tap practice");
            Assert.Equal(SessionType.SkillPractice, StartedSession());
        }

        [Fact]
        public void CheckpointTestAndGlobalPracticeStartFromTheTree()
        {
            var user = Server.Learner();
            Server.Finish(user, Lesson("es-basics", 2));
            Launch(user);
            // After two basics lessons, the checkpoint button starts a Shortcut session.
            Do("tap Checkpoint test: unlock the next row");
            Assert.Equal(SessionType.Shortcut, StartedSession());
            Do("back", "choose Quit", "tap practice");
            Assert.Equal(SessionType.GlobalPractice, StartedSession());
        }

        [Fact]
        public void SettingsSwitchSoundsListeningAndReminders()
        {
            var user = Server.Learner();
            Launch(user);
            // Turning reminders off removes every scheduled toast, and turning them back on
            // schedules five.
            Do("tap settings", "tap listenChallenges", "tap soundEffects", "tap reminders");
            Assert.Empty(ToastNotificationManager.Toasts);
            Do("tap reminders");
            Assert.Equal(5, ToastNotificationManager.Toasts.Count);

            Do("back", "tap basics", "tap Start lesson 1");
            // With listening off, the started lesson has no listen elements.
            Assert.DoesNotContain(Call(() => (Session)typeof(SessionPage).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(((Frame)Window.Current.Content).Content)).SessionElements, e => e.Type == "listen");
            Do("tap la niña", "tap checkButton");
            // With sound effects off, checking an answer logs no "play:" line.
            Assert.DoesNotContain(Host.Log, l => l.StartsWith("play:"));
        }

        [Fact]
        public void PinAndUnpinTheCourse()
        {
            Launch(Server.Learner());
            Assert.Contains("button pin: Unpin from Start", Do("tap pin"));
            // Pinning creates a secondary tile whose arguments name the course; after unpinning,
            // its arguments read null.
            Assert.Equal("{\"startCourse\":\"es_en\"}", SecondaryTile.ArgumentsOf("es_en"));
            Assert.Contains("button pin: Pin to Start", Do("tap pin"));
            Assert.Null(SecondaryTile.ArgumentsOf("es_en"));
        }

        [Fact]
        public void FeedbackComposesAnEmailWithTheMetadata()
        {
            var user = Server.Learner();
            Launch(user);
            Do("tap feedback");
            // The body carries the user id, the app version and the course written as
            // learning<from.
            var mail = EmailManager.Composed.Last();
            Assert.Equal("Taldeno feedback", mail.Subject);
            Assert.Contains("user_id: " + user.Id, mail.Body);
            Assert.Contains("app_version: 1.9.0", mail.Body);
            Assert.Contains("course: es<en", mail.Body);
        }

        [Fact]
        public void ProgressSharingShowsAndSavesTheObserver()
        {
            // A unique email registers the learner before an observer is set through the server's
            // observer API.
            var user = Server.Learner(Guid.NewGuid().ToString("N") + "@example.com");
            Server.Call("POST", "/api/1/observers/set_observer", new { email_address = "teacher@school.org", tag = "5A" }, user.Jwt);
            Launch(user);
            var screen = Do("tap progressSharing");
            Assert.Contains("textbox email: \"teacher@school.org\"", screen);
            Assert.Contains("textbox section: \"5A\"", screen);
            // Saving returns to HomePage and stores the edited section alongside the email.
            Assert.Contains("== HomePage ==", Do("type section 5B", "tap saveButton"));
            Assert.Equal("[\"teacher@school.org\",\"5B\"]", Server.Call("GET", "/api/1/observers/get_observer", null, user.Jwt).Json.ToJsonString());
        }

        [Fact]
        public void UnsupportedCoursePicksASupportedOne()
        {
            // On a course the app does not offer, choosing one sends a registered learner home and
            // a trial learner to CoachPage.
            var user = Server.Learner(learning: "ja");
            Launch(user);
            Assert.Contains("== HomePage ==", Do("tap Spanish"));
            Assert.Equal("es", (string)Server.Get(user)["learningLanguage"]);
            Dispose();

            Launch(Server.Trial("ja"));
            Assert.Contains("== CoachPage ==", Do("tap French"));
        }

        [Fact]
        public void RemindersForTodayGoOnceTheGoalIsMet()
        {
            // A goal of 10 is met by the single lesson finished below.
            var user = Server.Learner(goal: 10);
            Launch(user);
            Assert.Equal(5, ToastNotificationManager.Toasts.Count);
            // A reminder for today is scheduled by hand, making six toasts.
            Call(() => { NotificationUtils.ScheduleReminder("today", DateTimeOffset.Now); return 0; });
            Assert.Equal(6, ToastNotificationManager.Toasts.Count);
            // Answers every challenge of the first phrases lesson; the final check shows the goal
            // message.
            Do("tap phrases", "tap Start lesson 1", "type translateInput Hello.", "tap checkButton", "tap checkButton",
               "tap gracias", "tap checkButton");
            Assert.Contains("Daily goal met!", Do("tap checkButton"));
            // Meeting the goal removes today's reminder, leaving five, and the server records the
            // goal as met.
            Assert.Equal(5, ToastNotificationManager.Toasts.Count);
            Assert.True((bool)Server.Get(user)["xpGoalMetToday"]);
        }
    }
}
