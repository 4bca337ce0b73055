/*
 * Plays lessons through the scripted UI. LessonOne holds the steps that answer the first lesson's
 * challenges in order, and the tests reuse it or swap in wrong answers. Visible counts the heart
 * icons still shown, and the asserts read the server's stored course to see whether a lesson
 * counted. The other tests cover word hints, the word bank, leaving a session, and audio played
 * from the local cache folder.
 */
using Taldeno.Models;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Xunit;

namespace Taldeno.Tests
{
    public class SessionTests : AppTest
    {
        public SessionTests(Server server) : base(server) { }

        /// <summary>
        /// Most challenges take an answer and then two checkButton taps, one to grade and one to
        /// continue. The listen answer is submitted with enter, so a single tap follows. The
        /// closing translate challenge is left to each test.
        /// </summary>
        static readonly string[] LessonOne =
        {
            "tap la niña", "tap checkButton", "tap checkButton",
            "tap un", "tap checkButton", "tap checkButton",
            "tap la mujer", "tap checkButton", "tap checkButton",
            "tap el", "type nameInput niño", "tap checkButton", "tap checkButton",
            "type listenInput la mujer", "enter listenInput", "tap checkButton",
        };

        [Fact]
        public void LessonGradesEveryChallengeTypeAndTheTreeShowsTheProgress()
        {
            var user = Server.Learner();
            Launch(user);
            Do("tap basics", "tap Start lesson 1");
            Do(LessonOne);
            Do("type translateInput The boy and the girl!");
            // The first tap grades the last challenge and shows Continue. The second opens the
            // results.
            Assert.Contains("button checkButton: Continue", Do("tap checkButton"));
            var screen = Do("tap checkButton");
            // 10 XP for the lesson plus 4 for hearts is 14, and 6 left to the goal means a goal of
            // 20.
            Assert.Contains("text gainedPoints: 10 XP + 4 XP for hearts", screen);
            Assert.Contains("text xpToGoal: 6 XP", screen);
            Assert.Contains("text streak: Meet your daily goal to start a streak.", screen);
            Assert.Equal(1, (int)Server.Get(user)["currentCourse"]["skills"][0][0]["finishedLessons"]);

            // The next screen offers Later, which leads to SkillPage. Back then shows the tree
            // with one of two lessons done.
            Assert.Contains("button: Later", Do("tap checkButton"));
            Assert.Contains("== SkillPage ==", Do("tap Later"));
            Assert.Contains("text: 1/2", Do("back"));
        }

        [Fact]
        public void WrongAnswersShowTheRibbonCostHeartsAndFailTheSession()
        {
            var user = Server.Learner();
            Launch(user);
            // A wrong pick on the first challenge shows the correct-answer ribbon and leaves 3
            // hearts visible.
            Do("tap basics", "tap Start lesson 1", "tap el niño");
            var screen = Do("tap checkButton");
            Assert.Contains("text: Correct answer:", screen);
            Assert.Contains("text: la niña", screen);
            Assert.Equal(3, Call(() => Visible("heart")));

            // Three more wrong answers bring the visible hearts to 0.
            Do("tap checkButton", "tap una", "tap checkButton", "tap checkButton", "tap el mujer", "tap checkButton", "tap checkButton",
               "tap la", "type nameInput perro", "tap checkButton");
            Assert.Equal(0, Call(() => Visible("heart")));
            // A further wrong listen answer brings up failScreen, and the server still records no
            // finished lesson.
            Do("tap checkButton", "type listenInput nada", "tap checkButton", "tap checkButton");
            Assert.Equal("Visible", Call(() => ((FrameworkElement)((Windows.UI.Xaml.Controls.Frame)Window.Current.Content).Content).FindName("failScreen") is UIElement e ? e.Visibility.ToString() : ""));
            Assert.Equal(0, (int)Server.Get(user)["currentCourse"]["skills"][0][0]["finishedLessons"]);
        }

        /// <summary>
        /// Counts Viewbox elements whose Tag starts with the given prefix and whose Opacity is
        /// above 0, so faded hearts do not count.
        /// </summary>
        static int Visible(string heart)
        {
            return Taldeno.Util.Utils.FindElements<Windows.UI.Xaml.Controls.Viewbox>(Window.Current.Content)
                .Count(v => (v.Tag as string)?.StartsWith(heart) == true && v.Opacity > 0);
        }

        [Fact]
        public void WordHintsOpenTablesAndExplainNewWordsOnce()
        {
            var user = Server.Learner();
            Launch(user);
            // After the first challenge of lesson 2, the next prompt marks its new words with
            // underscores. The popover shows once, and SeenHintPopover records that.
            Do("tap basics", "tap Start lesson 2", "tap El", "tap hombre", "tap checkButton");
            var screen = Do("tap checkButton");
            Assert.Contains("text: New words are orange.", screen);
            Assert.Contains("text: _Una_ _mujer_.", screen);
            Assert.True(Call(() => DuoApp.Settings.SeenHintPopover));

            // Tapping a new word opens its hint table without the popover again.
            screen = Do("tap mujer");
            Assert.Contains("text: woman", screen);
            Assert.DoesNotContain("New words are orange.", screen);
            Assert.Contains("text: 1) a (f.)", Do("tap Una"));
        }

        [Fact]
        public void WordBankTakesTilesAndGivesThemBack()
        {
            Launch(Server.Learner());
            Do("tap basics", "tap Start lesson 2");
            // Tapped tiles move into the answer line. Tapping El there returns it to the bank,
            // which is the last line starting with "text: [".
            var screen = Do("tap El", "tap hombre");
            Assert.Contains("text: [El] [hombre]\n", screen);
            screen = Do("tap El");
            Assert.Contains("text: [hombre]\n", screen);
            Assert.Contains("[El]", screen.Split('\n').Last(l => l.StartsWith("text: [")));
            // Tapping El again now puts it after hombre, giving a wrong order, so the ribbon shows
            // "El hombre".
            screen = Do("tap El", "tap checkButton");
            Assert.Contains("text: Correct answer:", screen);
            Assert.Contains("text: El hombre", screen);
        }

        [Fact]
        public void LeavingASessionAsksToQuitOrStay()
        {
            Launch(Server.Learner());
            Do("tap basics", "tap Start lesson 1");
            // The page is kept so it can be checked after it has been left.
            var session = Call(() => (FrameworkElement)((Windows.UI.Xaml.Controls.Frame)Window.Current.Content).Content);
            Assert.Contains("choose: Quit | Stay", Do("back"));
            Assert.Contains("== SessionPage ==", Do("choose Stay"));
            // The second back closes the quit prompt, so the session stays open.
            Assert.Contains("== SessionPage ==", Do("back", "back"));
            Assert.Contains("== SkillPage ==", Do("back", "choose Quit"));
            // The page left behind no longer follows the on-screen keyboard.
            Assert.Equal(30, Call(() =>
            {
                InputPane.GetForCurrentView().Show(true);
                return ((FrameworkElement)session.FindName("LayoutRoot")).Margin.Top;
            }));
        }

        [Fact]
        public void ChallengeAudioIsPlayedFromTheCacheOnceAWholeFileIsThere()
        {
            Launch(Server.Learner());
            Do("tap basics", "tap Start lesson 1", "tap la niña");
            // The play target is taken from the host log by stripping the 6-character "play: "
            // prefix.
            var url = new Uri(Host.Log.Last(l => l.StartsWith("play: ")).Substring(6));
            // The stand-in serves no audio: the failed download leaves no file behind.
            var cache = Path.Combine(Folder, "LocalCache");
            Assert.Empty(Directory.GetFiles(cache));

            File.WriteAllBytes(Path.Combine(cache, Uri.EscapeDataString(url.AbsoluteUri)), new byte[4000]);
            Do("tap la niña", "tap la niña");
            Assert.StartsWith("play: file://", Host.Log.Last(l => l.StartsWith("play: ")));
        }
    }
}
