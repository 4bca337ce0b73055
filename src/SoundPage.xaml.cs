/*
 * Wraps a versioned REST API in static async methods that each build a RequestConfig (verb, URL,
 * optional body and query) and hand it to NetworkUtils.ModelRequest, DictionaryRequest or Request,
 * returning the typed or raw result. Every method takes an optional BatchManager and copies it
 * into its config; GetBatchResponse then posts the subrequests that a manager holds as one call to
 * the batch endpoint. The session fetchers all go through the private GetSession, which combines
 * the caller's parameters with challenge types and languages read from DuoApp. URLs are built at
 * call time from the shared ApiHost, so a change to it affects every later request.
 */
using Windows.UI.Xaml.Navigation;
using Windows.UI.Popups;
using Windows.Storage;
using Taldeno.Models;
using Taldeno.Util;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Foundation.Collections;
using Windows.System.Threading;
using BatchManager = Taldeno.Util.NetworkUtils.BatchManager;
using BatchRequest = Taldeno.Util.NetworkUtils.BatchRequest;
using BatchResponse = Taldeno.Util.NetworkUtils.BatchResponse;
using RequestConfig = Taldeno.Util.NetworkUtils.RequestConfig;

namespace Taldeno
{
    /// <summary>
    /// Holds no per-call state; the inputs beyond the arguments are ApiHost, DuoApp.User,
    /// DuoApp.Settings and the logged-in user id from NetworkUtils.
    /// </summary>
    public static class DuoApi
    {
        /// <summary>
        /// Public and not readonly, so assigning it redirects every URL built afterwards; GetHint
        /// is the one method that ignores it and uses its own host.
        /// </summary>
        public static string ApiHost = "https://api.taldeno.com";
        /// <summary>
        /// Placed between host and resource path, so the config URL becomes ApiHost +
        /// "/2016-04-13/config".
        /// </summary>
        private static readonly string ApiVersion = "/2016-04-13";

        private const string BatchUrl = "/batch";
        private const string ConfigUrl = "/config";
        private const string UserUrl = "/users";
        private const string SkillUrl = "/skills";
        private const string SessionUrl = "/sessions";
        private const string GradeUrl = "/challenges";
        /// <summary>
        /// The observer and experiment paths below are appended to ApiHost directly, without
        /// ApiVersion.
        /// </summary>
        private const string GetObserverUrl = "/api/1/observers/get_observer";
        private const string SetObserverUrl = "/api/1/observers/set_observer";
        private const string ExperimentUrl = "/api/1/experiments";
        private const string LoginUrl = "/login";
        private const string ForgotUrl = "/password-reset";

        public static string DebugType = "all";

        /// <summary>
        /// The config has no BatchManager of its own, so this call is made directly, and its body
        /// carries whatever subrequests the manager returns at the moment of the call.
        /// </summary>
        public static async Task<BatchResponse> GetBatchResponse(BatchManager batchManager)
        {
            return await NetworkUtils.ModelRequest<BatchResponse>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Post,
                Location = ApiHost + ApiVersion + BatchUrl,
                Content = new BatchRequest
                {
                    Subrequests = batchManager.GetSubrequests()
                }
            });
        }

        public static async Task<Config> GetConfig(BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<Config>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Get,
                Location = ApiHost + ApiVersion + ConfigUrl,
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Creates a user through a POST to /users with both languages and the local timezone from
        /// Utils.GetTimezone.
        /// </summary>
        public static async Task<User> TrialRegister(string fromLanguage, string toLanguage, BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<User>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Post,
                Location = ApiHost + ApiVersion + UserUrl,
                Content = new Dictionary<string, object>
                {
                    { "fromLanguage", fromLanguage },
                    { "learningLanguage", toLanguage },
                    { "timezone", Utils.GetTimezone() }
                },
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Patches the logged-in user's resource; name and email are trimmed but the password is
        /// sent unchanged, and a null name or email throws before any request is made.
        /// </summary>
        public static async Task<User> EndTrial(string fullName, string email, string password, BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<User>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Patch,
                Location = string.Format("{0}{1}{2}{3}", ApiHost, ApiVersion, "/users/", NetworkUtils.GetLoggedInUserId()),
                Content = new Dictionary<string, object>
                {
                    { "name", fullName.Trim() },
                    { "email", email.Trim() },
                    { "password", password }
                },
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Only the identifier is trimmed; the body is a string-to-string dictionary, unlike the
        /// object-valued bodies elsewhere.
        /// </summary>
        public static async Task<User> Login(string username, string password, BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<User>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Post,
                Location = ApiHost + ApiVersion + LoginUrl,
                Content = new Dictionary<string, string>
                {
                    { "identifier", username.Trim() },
                    { "password", password }
                },
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Returns the response as a raw dictionary rather than a model; the email is sent
        /// untrimmed.
        /// </summary>
        public static async Task<Dictionary<string, object>> ForgotPassword(string email, BatchManager batchManager = null)
        {
            return await NetworkUtils.DictionaryRequest(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Post,
                Location = ApiHost + ApiVersion + ForgotUrl,
                Content = new Dictionary<string, object>
                {
                    { "email", email }
                },
                BatchManager = batchManager
            });
        }


        /// <summary>
        /// For userId 42 the URL becomes ApiHost + "/2016-04-13/users/42".
        /// </summary>
        public static async Task<User> GetUser(long userId, BatchManager batchManager = null)
        {
            var user = await NetworkUtils.ModelRequest<User>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Get,
                Location = string.Format("{0}{1}{2}{3}", ApiHost, ApiVersion, "/users/", userId),
                BatchManager = batchManager
            });

            return user;
        }

        /// <summary>
        /// The fields query lists the body's keys in enumeration order, so {"name", "email"} gives
        /// fields=name,email; an empty dictionary gives an empty fields value, and a null one
        /// throws on Keys.
        /// </summary>
        public static async Task<User> UpdateUser(Dictionary<string, object> properties, BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<User>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Patch,
                Location = string.Format("{0}{1}{2}{3}", ApiHost, ApiVersion, "/users/", NetworkUtils.GetLoggedInUserId()),
                QueryParams = new Dictionary<string, string>
                {
                    { "fields", string.Join(",", properties.Keys) }
                },
                Content = properties,
                ObjectToPopulate = DuoApp.User, 
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Same resource as UpdateUser, but with no fields query and no ObjectToPopulate.
        /// </summary>
        public static async Task<User> SwitchLanguage(string learningLanguage, string fromLanguage, BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<User>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Patch,
                Location = string.Format("{0}{1}{2}{3}", ApiHost, ApiVersion, "/users/", NetworkUtils.GetLoggedInUserId()),
                Content = new Dictionary<string, object> {
                    { "learningLanguage", learningLanguage },
                    { "fromLanguage", fromLanguage }
                },
                BatchManager = batchManager
            });
        }

        public static async Task<string[]> GetObserver(BatchManager batchManager = null)
        {
            string observerString = await NetworkUtils.Request(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Get,
                Location = ApiHost + GetObserverUrl,
                BatchManager = batchManager
            });

            // A literal "null" body maps to a null array; anything else is deserialized as a JSON
            // string array and throws if it is not one.
            return observerString == "null" ? null : JsonConvert.DeserializeObject<string[]>(observerString);
        }

        /// <summary>
        /// The response text is awaited but discarded.
        /// </summary>
        public static async Task SetObserver(string email, string section, BatchManager batchManager = null)
        {
            await NetworkUtils.Request(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Post,
                Location = ApiHost + SetObserverUrl,
                Content = new Dictionary<string, object>
                {
                    {"email_address", email},
                    {"tag", section}
                },
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Returns the raw response string; experimentName is inserted as a path segment, so "foo"
        /// gives ApiHost + "/api/1/experiments/foo/treatments".
        /// </summary>
        public static async Task<string> TreatUser(string experimentName, string context = null, BatchManager batchManager = null)
        {
            var content = new Dictionary<string, object>();

            // Context is added only when given, so without it the body is an empty dictionary.
            if (context != null)
            {
                content["context"] = context;
            }

            return await NetworkUtils.Request(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Post,
                Location = string.Format("{0}{1}/{2}/treatments", ApiHost, ExperimentUrl, experimentName),
                Content = content,
                BatchManager = batchManager
            });
        }

        public static async Task<Skill> GetSkill(string skillId, BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<Skill>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Get,
                Location = ApiHost + ApiVersion + "/skills/" + skillId,
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Each public session method passes a session type string and its own parameters to
        /// GetSession; GetGlobalPractice passes no parameters.
        /// </summary>
        public static async Task<Session> GetLesson(string skillId, int lessonIndex,
            BatchManager batchManager = null)
        {
            return await GetSession("LESSON",
                new Dictionary<string, object>
                {
                    { "skillId", skillId },
                    { "lessonIndex", lessonIndex}
                }, batchManager);
        }

        public static async Task<Session> GetSkillPractice(string skillId,
            BatchManager batchManager = null)
        {
            return await GetSession("SKILL_PRACTICE",
                new Dictionary<string, object>
                {
                    { "skillId", skillId }
                }, batchManager);
        }

        public static async Task<Session> GetSkillTest(string skillId,
            BatchManager batchManager = null)
        {
            return await GetSession("SKILL_TEST",
                new Dictionary<string, object>
                {
                    { "skillId", skillId }
                }, batchManager);
        }

        public static async Task<Session> GetShortcut(int index,
            BatchManager batchManager = null)
        {
            return await GetSession("CHECKPOINT_TEST",
                new Dictionary<string, object>
                {
                    { "checkpointIndex", index }
                }, batchManager);
        }

        public static async Task<Session> GetGlobalPractice(
            BatchManager batchManager = null)
        {
            return await GetSession("GLOBAL_PRACTICE",
                batchManager: batchManager);
        }

        private static async Task<Session> GetSession(string type,
            Dictionary<string, object> parameters = null,
            BatchManager batchManager = null)
        {
            // The base challenge types are requested on every session.
            var testTypes = new List<string> { "form", "judge", "name", "select", "translate" };

            if (DuoApp.Settings.ListenChallengesOn)
            {
                testTypes.Add("listen");
            }

            // Sorting keeps the list alphabetical once listen is added: form, judge, listen, name,
            // select, translate.
            testTypes.Sort();

            // Parameters may be null, as from GetGlobalPractice, and are combined here with the
            // fixed fields; the capability and offline flags are the strings "false", not
            // booleans. This runs outside the try, so a null DuoApp.User throws to the caller
            // instead of yielding null.
            parameters = Utils.Extend(parameters, new Dictionary<string, object>
            {
                {"challengeTypes", testTypes},
                {"type", type},
                {"speak_capable", "false"},
                {"select_capable", "false"},
                {"device", "mobile"},
                {"offline", "false"},
                {"fromLanguage", DuoApp.User.FromLanguage},
                {"learningLanguage", DuoApp.User.LearningLanguage}
            });

            // Any exception from the request is swallowed, and only then are the timeout notice
            // and the null return reached; callers must check for null rather than catch.
            try
            {
                var result = await NetworkUtils.ModelRequest<Session>(new RequestConfig
                {
                    Verb = Windows.Web.Http.HttpMethod.Post,
                    Location = ApiHost + ApiVersion + SessionUrl,
                    Content = parameters,
                    BatchManager = batchManager
                });
                
                return result;
            }
            catch
            {
            }

            await NetworkUtils.NotifyRequestTimeout();

            return null;
        }

        /// <summary>
        /// The host comes from DictionaryHost in DuoApp.Settings.SavedVersionInfo over https, and
        /// both language names are turned into path segments through Utils.LanguageAbbrevs; the
        /// sentence goes in the query with format=new and cache=true.
        /// </summary>
        public static async Task<Hint> GetHint(string sourceLanguage, string targetLanguage, string sentence,
            BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<Hint>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Get,
                Location = "https://" + DuoApp.Settings.SavedVersionInfo.DictionaryHost + "/words/hints/" + Utils.LanguageAbbrevs[sourceLanguage] + "/" + Utils.LanguageAbbrevs[targetLanguage],
                QueryParams = new Dictionary<string, string>
                {
                    {"sentence", sentence},
                    {"format", "new"},
                    {"cache", "true"}
                },
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Sends the whole session object with PUT to its own /sessions/{Id} path and returns the
        /// session model parsed from the response.
        /// </summary>
        public static async Task<Session> PutSession(Session session,
            BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<Session>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Put,
                Location = ApiHost + ApiVersion + SessionUrl + "/" + session.Id,
                Content = session,
                BatchManager = batchManager
            });
        }

        /// <summary>
        /// Sends the element with PUT to /challenges/{Id}; this is the one config here that sets
        /// KnownFieldsOnly to false.
        /// </summary>
        public static async Task<SessionElement> GetSolution(SessionElement element,
            BatchManager batchManager = null)
        {
            return await NetworkUtils.ModelRequest<SessionElement>(new RequestConfig
            {
                Verb = Windows.Web.Http.HttpMethod.Put,
                Location = ApiHost + ApiVersion + GradeUrl + "/" + element.Id,
                Content = element,
                KnownFieldsOnly = false,
                BatchManager = batchManager
            });
        }
    }
}
