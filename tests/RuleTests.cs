/*
 * Tests the model rules and helpers directly, without the scripted UI: JSON is parsed into models
 * with Newtonsoft, and their computed properties, grading and text helpers are compared with fixed
 * results. The constructor opens a new temp folder for ApplicationData, creates App if none
 * exists, and sets a shared DuoApp.User. Several tests change fields of that user, such as
 * FromLanguage, TimezoneOffset and XpGains, before reading results. Tests in the same xUnit
 * collection run one after another, so those statics do not change under a running test. One test
 * also calls Server's API with a new learner's JWT.
 */
using Newtonsoft.Json;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Util;
using Windows.Storage;
using Windows.UI.Xaml;
using Xunit;

namespace Taldeno.Tests
{
    /// <summary>The rules the jobs rest on, tried on the program's models and helpers.</summary>
    [Collection("app")]
    public class RuleTests
    {
        readonly Server _server;

        public RuleTests(Server server)
        {
            _server = server;
            // xUnit builds a new instance for each test, so each test gets its own storage folder
            // and settings do not leak between tests.
            ApplicationData.Open(Directory.CreateTempSubdirectory("taldeno").FullName);
            // Application.Current is process-wide, so App is created only once.
            if (Application.Current == null) new App();
            // Later tests rely on this English-to-Spanish user as the baseline they modify.
            DuoApp.User = new User { FromLanguage = "en", LearningLanguage = "es", Timezone = Utils.GetTimezone(), TimezoneOffset = "+0000" };
        }

        /// <summary>
        /// Single quotes become double quotes, so JSON can be written inline. A value that itself
        /// holds an apostrophe would be altered, which is why the l' case further down is parsed
        /// with escaped quotes instead.
        /// </summary>
        static T Read<T>(string json) { return JsonConvert.DeserializeObject<T>(json.Replace('\'', '"')); }

        [Fact]
        public void CourseIsConqueredAndFirstTimeByItsSkills()
        {
            // The first case has a 2/2 skill plus a bonus skill with no finished lessons, which
            // reads as conquered and not first time. The second has 0/2 done, so it is first time
            // and not conquered. At 1/2 done it is neither.
            var course = Read<Course>("{'skills':[[{'lessons':2,'finishedLessons':2,'accessible':true},{'lessons':3,'bonus':true}]]}");
            Assert.True(course.Conquered);
            Assert.False(course.FirstTime);
            course = Read<Course>("{'skills':[[{'lessons':2,'finishedLessons':0,'accessible':true}],[{'lessons':2}]]}");
            Assert.False(course.Conquered);
            Assert.True(course.FirstTime);
            course = Read<Course>("{'skills':[[{'lessons':2,'finishedLessons':1,'accessible':true}]]}");
            Assert.False(course.Conquered || course.FirstTime);
        }

        [Fact]
        public void SessionTypesMapAndBeginnersGetOneMoreHeart()
        {
            // The server type names map to enum values. CHECKPOINT_TEST maps to Shortcut.
            var types = new Dictionary<string, SessionType>
            {
                ["LESSON"] = SessionType.Lesson, ["SKILL_TEST"] = SessionType.SkillTest, ["SKILL_PRACTICE"] = SessionType.SkillPractice,
                ["CHECKPOINT_TEST"] = SessionType.Shortcut, ["GLOBAL_PRACTICE"] = SessionType.GlobalPractice, ["PLACEMENT_TEST"] = SessionType.PlacementTest
            };
            foreach (var type in types)
            {
                Assert.Equal(type.Value, Read<Session>("{'type':'" + type.Key + "'}").Type);
            }
            // A beginner session with heartsLeft 1 reads as 4 hearts. A normal one with heartsLeft
            // 9 reads as 3.
            Assert.Equal(4, Read<Session>("{'type':'LESSON','beginner':true,'heartsLeft':1}").HeartsLeft);
            Assert.Equal(3, Read<Session>("{'type':'LESSON','heartsLeft':9}").HeartsLeft);
            // An unknown session type fails with an exception that wraps a KeyNotFoundException.
            // An unknown challenge type fails with NotSupportedException.
            Assert.IsType<KeyNotFoundException>(Assert.ThrowsAny<Exception>(() => Read<Session>("{'type':'SPEAKING'}")).InnerException);
            Assert.ThrowsAny<NotSupportedException>(() => Read<Session>("{'type':'LESSON','challenges':[{'type':'speak'}]}"));
        }

        [Fact]
        public void FormAndNameShowFewerChoicesButKeepTheAnswer()
        {
            // The parse is repeated 20 times, and each time the shown subset must keep the answer:
            // form shows 4 of its 6 choices including e (correctIndex 4), and name shows 3 of its
            // 5 articles including die.
            for (var i = 0; i < 20; i++)
            {
                var form = Read<FormElement>("{'type':'form','choices':['a','b','c','d','e','f'],'correctIndex':4,'promptPieces':['x ',' y']}");
                Assert.Equal(4, form.Choices.Length);
                Assert.Contains("e", form.Choices);
                var name = Read<NameElement>("{'type':'name','articles':['der','die','das','ein','eine'],'correctSolutions':['die Katze'],'images':['https://h/cat.png'],'prompt':'cat'}");
                Assert.Equal(3, name.ShownArticles.Length);
                Assert.Contains("die", name.ShownArticles);
            }
        }

        [Fact]
        public async Task FormJudgeSelectAndNameGradeLocally()
        {
            var form = Read<FormElement>("{'type':'form','choices':['un','una'],'correctIndex':1,'promptPieces':['',' casa']}");
            // Form grading compares the choice text with choices[correctIndex].
            Assert.True((await form.Grade("una")).Correct);
            Assert.False((await form.Grade("un")).Correct);

            var judge = Read<JudgeElement>("{'type':'judge','choices':['a','b','c'],'correctIndices':[0,2]}");
            // CorrectSolutions maps correctIndices 0 and 2 to a and c. Grading compares index
            // sets, so {2,0} passes, {0} fails, and null fails.
            Assert.Equal(new[] { "a", "c" }, judge.CorrectSolutions);
            Assert.True((await judge.Grade(new HashSet<int> { 2, 0 })).Correct);
            Assert.False((await judge.Grade(new HashSet<int> { 0 })).Correct);
            Assert.False((await judge.Grade(null)).Correct);

            var select = Read<SelectElement>("{'type':'select','prompt':'girl','correctIndex':1,'choices':[{'phrase':'el niño','image':'https://h/1'},{'phrase':'la niña','image':'https://h/2'}]}");
            // The hint is built from the prompt. Grading is case-sensitive, so "La niña" fails.
            Assert.Equal("Select the word for “girl”", select.Hint);
            Assert.True((await select.Grade("la niña")).Correct);
            Assert.False((await select.Grade("La niña")).Correct);

            var name = JsonConvert.DeserializeObject<NameElement>("{\"type\":\"name\",\"articles\":[\"l'\",\"le\"],\"correctSolutions\":[\"l'eau\"],\"images\":[\"https://h/water.png\"],\"prompt\":\"water\"}");
            // Article and word together make l'eau, which matches the solution. A correct answer
            // leaves Guess null.
            Assert.True((await name.Grade(new Dictionary<string, string> { { "article", "l'" }, { "word", "eau" } })).Correct);
            Assert.Null(name.Guess);
        }

        [Fact]
        public async Task TranslateGradesMatchingTilesLocallyAndTypedAnswersOnTheServer()
        {
            var account = _server.Learner();
            // Pointing the API at Server and saving the JWT lets TranslateElement reach the server
            // when it grades typed text.
            DuoApi.ApiHost = _server.Url;
            DuoApp.Settings.JWT = account.Jwt;
            var session = _server.Call("POST", "/2016-04-13/sessions", new { type = "LESSON", skillId = "es-basics", lessonIndex = 2, fromLanguage = "en", learningLanguage = "es", challengeTypes = new[] { "translate" } }, account.Jwt).Json;
            // Challenge 0 of the session uses tiles, which are compared in order on the device. A
            // wrong order is kept in Guess joined by spaces, here "hombre El".
            var tiles = JsonConvert.DeserializeObject<TranslateElement>(session["challenges"][0].ToJsonString());
            Assert.True((await tiles.Grade(new[] { "El", "hombre" })).Correct);
            Assert.Null(tiles.Guess);
            Assert.False((await tiles.Grade(new[] { "hombre", "El" })).Correct);
            Assert.Equal("hombre El", tiles.Guess);

            // Challenge 1 expects typed text, which the test expects to be graded by the server.
            var typed = JsonConvert.DeserializeObject<TranslateElement>(session["challenges"][1].ToJsonString());
            Assert.True((await typed.Grade("a woman")).Correct);
            Assert.False((await typed.Grade("a man")).Correct);
        }

        [Fact]
        public void TapTilesNeedADistinctDistractorAndRoom()
        {
            TranslateElement Element(string correct, string wrong)
            {
                // Builds a translate element; wrongTokens is left out of the JSON when wrong is
                // null.
                return Read<TranslateElement>("{'type':'translate','sourceLanguage':'en','targetLanguage':'es','prompt':'x','correctTokens':" + correct + (wrong == null ? "" : ",'wrongTokens':" + wrong) + "}");
            }
            // Tap tokens are refused with no distractors, or with distractors that differ from the
            // answer only by case. They are also refused when the first argument is 2, or with 30
            // correct words at the same 450.
            Assert.False(Element("['El','hombre']", null).GenerateTapTokens(6, 450));
            Assert.False(Element("['El','hombre']", "['el','HOMBRE']").GenerateTapTokens(6, 450));
            Assert.False(Element("['El','hombre']", "['la']").GenerateTapTokens(2, 450));
            var words = "[" + string.Join(",", Enumerable.Repeat("'palabra'", 30)) + "]";
            Assert.False(Element(words, "['la']").GenerateTapTokens(6, 450));

            // Two correct tokens and two distinct wrong ones give four tap buttons in two solution
            // rows.
            var element = Element("['El','hombre']", "['la','mujer']");
            Assert.True(element.GenerateTapTokens(9, 450));
            Assert.True(element.IsTap);
            Assert.Equal(4, element.TapButtons.Count);
            Assert.Equal(2, element.SolutionRows);
        }

        [Fact]
        public void MustachePluralizesByTheUiLanguageAndNamesLanguages()
        {
            // The pluralize block picks one of the four listed forms. In Russian, 21 takes the
            // first, 3 the second and 11 the third. With nl-NL, 2 takes the second form.
            const string days = "{{#pluralize}}[\"{{n}} one\", \"{{n}} few\", \"{{n}} many\", \"{{n}}\"]{{/pluralize}}";
            DuoApp.User.FromLanguage = "ru";
            Assert.Equal(new[] { "21 one", "3 few", "11 many" }, new[] { 21, 3, 11 }.Select(n => days.Mustache(new Dictionary<string, object> { { "n", n } })));
            DuoApp.User.FromLanguage = "nl-NL";
            Assert.Equal("2 few", days.Mustache(new Dictionary<string, object> { { "n", 2 } }));
            // Language codes become display names through the resource strings. LanguageAbbrevs
            // maps nl-NL to the code used for Dutch.
            Assert.Equal("For speakers of Spanish", Utils.GetString("forSpeakersOf", new Dictionary<string, object> { { "language_name", "es" } }));
            Assert.Equal("Dutch", Utils.GetString("language_course_name", new Dictionary<string, object> { { "language_name", Utils.LanguageAbbrevs["nl-NL"] } }));
            Assert.Equal("no-BO", Utils.LanguageIds["nb"]);
            // With no values supplied, Mustache returns the template unchanged.
            Assert.Equal(days, days.Mustache());
        }

        [Fact]
        public void CleanJoinsApostrophesButKeepsPo()
        {
            // The space after the elided l' is removed, but po' keeps the space that follows it.
            Assert.Equal("l'acqua e un po' di pane", "l' acqua e un po' di pane".Clean());
        }

        [Fact]
        public void SupportedDirectionsKeepWhatTheServerAndTheAppBothAllow()
        {
            // Only directions both sides allow remain. Under en, ja and xx are dropped. es loses
            // its only target, ja, and disappears, and zz goes as well.
            var config = Read<Config>("{'courses':{'en':['es','ja','xx'],'zz':['en'],'es':['ja'],'de':['en']}}");
            Assert.Equal(new[] { "de", "en" }, config.SupportedDirections.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "es" }, config.SupportedDirections["en"]);

            DuoApp.Settings.SavedVersionInfo = config;
            DuoApp.User.FromLanguage = "de";
            // The user's own source language, de, is listed first. Header entries have To null and
            // get a colon here. IsSupportedCourse takes the learning language first, then the
            // source.
            var list = DuoApp.GetSupportedDirectionList(null, null).Select(c => c.Text + (c.To == null ? ":" : "")).ToList();
            Assert.Equal(new[] { "For speakers of German:", "English", "For speakers of English:", "Spanish" }, list);
            Assert.True(DuoApp.IsSupportedCourse("es", "en"));
            Assert.False(DuoApp.IsSupportedCourse("ja", "en"));
            Assert.False(DuoApp.IsSupportedCourse("en", "xx"));
        }

        [Fact]
        public void PointsEarnedTodayCountFromLocalMidnight()
        {
            // For each offset, one gain is placed 60 s after local midnight and one 60 s before,
            // and only the first counts. At 10:00 UTC with +0100, local time is 11:00, so
            // sinceMidnight is 39600 and the two gains fall at 00:01 and 23:59 local.
            foreach (var (offset, minutes) in new[] { ("+0100", 60), ("-0530", -330) })
            {
                var now = Utils.GetUnixTimestamp();
                var sinceMidnight = (long)DateTime.UtcNow.AddMinutes(minutes).TimeOfDay.TotalSeconds;
                DuoApp.User.TimezoneOffset = offset;
                DuoApp.User.XpGains = new[]
                {
                    new User.XpEvent { Time = (int)(now - sinceMidnight + 60), Xp = 10 },
                    new User.XpEvent { Time = (int)(now - sinceMidnight - 60), Xp = 5 }
                };
                Assert.Equal(10, DuoApp.User.PointsEarnedToday);
            }
        }
    }
}
