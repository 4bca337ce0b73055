/*
 * Drives the app through its sign-in flows: each test launches it, runs scripted taps, typing and
 * dialog choices through Do, and searches the returned screen text for page markers and labels.
 * Call reads the app's own state, such as the current user, the stored JWT or the focused control,
 * so it can be compared with what Server reports for the same account. Tests that launch twice
 * call Dispose between runs. Addresses from Email keep accounts made by different tests apart.
 */
using Windows.UI.Xaml.Input;
using Xunit;

namespace Taldeno.Tests
{
    public class LoginTests : AppTest
    {
        public LoginTests(Server server) : base(server) { }

        /// <summary>
        /// A GUID in "N" form is 32 hex digits with no dashes, so each call gives a new address. A
        /// test can use one to register a new account or to name one the server lacks.
        /// </summary>
        static string Email() { return Guid.NewGuid().ToString("N") + "@example.com"; }

        [Fact]
        public void GetStartedMakesATrialUserWithAGoal()
        {
            Launch();
            // The course list groups courses under "For speakers of" headers, at 0 and 3 here,
            // with French at 2. No Japanese course is offered.
            var screen = Do("tap register");
            Assert.Contains("[0] text: For speakers of English", screen);
            Assert.Contains("[2] text: French", screen);
            Assert.Contains("[3] text: For speakers of Spanish", screen);
            Assert.DoesNotContain("Japanese", screen);

            // Item 1 sits between the English header and French. The server later stores es as the
            // learning language, which ties the pick to Spanish.
            Assert.Contains("== CoachPage ==", Do("item courses 1"));
            // Choosing the 20 XP goal ends setup on HomePage. The checks below confirm the app
            // made a trial user and the server stored both choices.
            Assert.Contains("== HomePage ==", Do("tap Regular: 20 XP a day"));
            var user = Call(() => DuoApp.User);
            Assert.True(user.IsTrialUser);
            // The Account pairs the app user's id with the JWT the app saved, so the server is
            // queried as the app itself.
            var stored = Server.Get(new Account(user.Id, Call(() => DuoApp.Settings.JWT)));
            Assert.Equal("es", (string)stored["learningLanguage"]);
            Assert.Equal(20, (int)stored["xpGoal"]);
        }

        [Fact]
        public void LogInChecksTheFieldsAndTheAnswers()
        {
            var email = Email();
            var user = Server.Learner(email);
            Launch();
            // With only the username filled in, the Log in button stays disabled.
            Do("tap login", "type loginUsername " + email);
            Assert.Contains("button loginOk: Log in (disabled)", Do("look"));

            // A wrong password and an unknown address bring different dialogs. Each dialog must be
            // closed with "choose Close" before the next step can type.
            Assert.Contains("dialog: Wrong username or password.", Do("type loginPassword wrong", "tap loginOk"));
            Assert.Contains("dialog: We could not find that account.", Do("choose Close", "type loginUsername " + Email(), "tap loginOk"));
            Do("choose Close", "type loginUsername " + email);

            // With an empty password, enter on the username field stays on LoginPage and moves
            // focus to the password box, as the next assert checks through FocusManager.
            Assert.Contains("== LoginPage ==", Do("type loginPassword ", "enter loginUsername"));
            Assert.Equal("loginPassword", Call(() => ((Windows.UI.Xaml.FrameworkElement)FocusManager.GetFocusedElement()).Name));
            // The account accepts secret1 as its password, and enter on the password field submits
            // the form.
            Assert.Contains("== HomePage ==", Do("type loginPassword secret1", "enter loginPassword"));
            Assert.Equal(email, Call(() => DuoApp.User.Email));
            Assert.Equal(user.Id, Call(() => Taldeno.Util.NetworkUtils.GetLoggedInUserId()));
        }

        [Fact]
        public void BackReturnsToThePreviousLoginScreen()
        {
            Launch();
            // Back unwinds the screens in order: the forgotten-password form, then the login form,
            // then the start screen.
            Do("tap login", "tap forget");
            Assert.Contains("textbox loginUsername", Do("back"));
            Assert.Contains("button register: Get started", Do("back"));
        }

        [Fact]
        public void ForgotPasswordAlertsAndReturnsToLogin()
        {
            var email = Email();
            Server.Learner(email);
            Launch();
            Do("tap login", "tap forget");
            // An unknown address is rejected first. A known one gets the check-your-email dialog,
            // and closing it returns to the login form.
            Assert.Contains("dialog: We could not find that account.", Do("type forgotEmail " + Email(), "tap forgotOk"));
            Assert.Contains("dialog: Check your email", Do("choose Close", "type forgotEmail " + email, "tap forgotOk"));
            Assert.Contains("textbox loginUsername", Do("choose Close"));
        }

        [Fact]
        public void TrialUserSavesProgressInAProfile()
        {
            // Learner without an address is a trial account, since IsTrialUser turns false only
            // after registering. The second account holds an address the form must reject as
            // taken.
            var user = Server.Learner();
            var taken = Email();
            Server.Learner(taken);
            Launch(user);
            // These steps answer every challenge of the phrases lesson. The final checkButton tap
            // leaves the session for CreateProfilePage.
            Do("tap phrases", "tap Start lesson 1", "type translateInput Hello.", "tap checkButton", "tap checkButton",
               "tap gracias", "tap checkButton", "tap checkButton", "tap checkButton");
            Assert.Contains("== CreateProfilePage ==", Do("tap checkButton"));

            // Each failed submit shows a dialog that is closed before the next try. The last case
            // submits the taken address again unchanged and must get the same error a second time.
            Do("type registerName Ana", "type registerEmail ana", "type registerPassword secret1");
            Assert.Contains("That email address is not valid.", Do("tap registerOk"));
            Assert.Contains("The password must have at least 6 characters.", Do("choose Close", "type registerEmail " + Email(), "type registerPassword short", "tap registerOk"));
            Assert.Contains("That email address is already taken.", Do("choose Close", "type registerEmail " + taken, "type registerPassword secret1", "tap registerOk"));
            Assert.Contains("That email address is already taken.", Do("choose Close", "tap registerOk"));

            var email = Email();
            // A fresh address is accepted. The server stores it on the same account id, and the
            // app user is no longer a trial user.
            Assert.Contains("== SkillPage ==", Do("choose Close", "type registerEmail " + email, "tap registerOk"));
            Assert.Equal(email, (string)Server.Get(user)["email"]);
            Assert.False(Call(() => DuoApp.User.IsTrialUser));
        }

        [Fact]
        public void TrialWallAfterALearnedSkillDiscardsOrCreates()
        {
            var user = Server.Learner();
            // Lesson 1 is recorded on the server beforehand, so finishing lesson 2 in the app
            // completes the skill and brings up the trial wall.
            Server.Finish(user, new { type = "LESSON", skillId = "es-basics", lessonIndex = 1, fromLanguage = "en", learningLanguage = "es", challengeTypes = new[] { "translate" } });
            Launch(user);
            Do("tap basics", "tap Start lesson 2", "tap El", "tap hombre", "tap checkButton", "tap checkButton",
               "tap A", "tap woman", "tap checkButton", "tap checkButton");
            Assert.Contains("== TrialWallPage ==", Do("tap checkButton"));
            Assert.True(Call(() => DuoApp.Settings.ShowTrialWall));
            Assert.Contains("== CreateProfilePage ==", Do("tap Create a profile"));
            Dispose();

            // ShowTrialWall is kept in settings, so passing it at launch lands on the wall again
            // without replaying the lesson.
            Assert.Contains("== TrialWallPage ==", Launch(user, settings: new() { ["ShowTrialWall"] = true }));
            Assert.Contains("dialog: Discard your progress?", Do("tap Discard progress"));
            Assert.Contains("== LoginPage ==", Do("choose Discard"));
            // Discarding clears the stored JWT as well as returning to LoginPage.
            Assert.Equal("", Call(() => DuoApp.Settings.JWT));
        }

        [Fact]
        public void LogOutSignsOutAndATrialUserConfirmsTheDiscard()
        {
            // A learner with an address logs out at once, with no confirmation.
            Launch(Server.Learner(Email()));
            Assert.Contains("== LoginPage ==", Do("tap Log out"));
            Assert.Equal("", Call(() => DuoApp.Settings.JWT));
            Dispose();

            Launch(Server.Learner());
            // A trial learner must confirm the discard in a dialog. Cancel keeps HomePage, and
            // only Discard signs out.
            Assert.Contains("== HomePage ==", Do("tap Discard progress", "choose Cancel"));
            Assert.Contains("== LoginPage ==", Do("tap Discard progress", "choose Discard"));
            Assert.Equal("", Call(() => DuoApp.Settings.JWT));
        }
    }
}
