/*
 * Exercises the client's experiment treatment, request batching, user-id reading and request
 * building, partly against the in-process test server and partly by calling the utility types
 * directly. Tests that need the app launch it through AppTest and run code on its thread with
 * Call. The others set DuoApp.User or DuoApp.Settings themselves after opening a fresh temporary
 * data folder with ApplicationData.Open, because settings are kept in that folder. Jwt builds
 * tokens whose middle part is the encoded payload, which is the part these tests rely on.
 */
using System.Text;
using Newtonsoft.Json;
using Taldeno.Models;
using Taldeno.Util;
using Windows.Storage;
using HttpMethod = Windows.Web.Http.HttpMethod;
using HttpRequestMessage = Windows.Web.Http.HttpRequestMessage;
using Xunit;

namespace Taldeno.Tests
{
    /// <summary>The public calls (experiments, batches) and how requests are built and answered.</summary>
    public class ApiTests : AppTest
    {
        public ApiTests(Server server) : base(server) { }

        /// <summary>
        /// Builds a three-part token with fixed header and signature text around a base64url
        /// payload: trailing '=' padding is trimmed, '+' becomes '-' and '/' becomes '_'.
        /// </summary>
        static string Jwt(string payload)
        {
            var part = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "header." + part + ".signature";
        }

        [Fact]
        public void ExperimentsReportTheFirstTreatmentToTheServer()
        {
            var user = Server.Learner();
            Launch(user);
            // A known experiment yields this learner's condition, and an unknown name falls back
            // to "control" rather than failing.
            Assert.Equal("experiment", Call(() => ExperimentUtils.GetConditionAndTreat("hint_explanation")));
            Assert.Equal("control", Call(() => ExperimentUtils.GetConditionAndTreat("no_such_experiment")));
            // A console command runs before the server record is read, and the test expects the
            // treatment to be recorded on the server by then.
            Do("look");
            Assert.True((bool)Server.Get(user)["experiments"]["hint_explanation"]["treated"]);
            // Treating also registers the condition in RegisteredProperties under the experiment's
            // name.
            Assert.Equal("experiment", Call(() => DuoApp.RegisteredProperties["hint_explanation"]));
        }

        [Fact]
        public void ExperimentsTreatOnlyEligibleUsersAndNewContexts()
        {
            // No app is launched, so DuoApp.User is set directly with one ineligible and one
            // eligible experiment.
            DuoApp.User = new User
            {
                Timezone = Utils.GetTimezone(),
                Experiments = new Dictionary<string, ExperimentUtils.Record>
                {
                    ["closed"] = new ExperimentUtils.Record { Eligible = false, Condition = "forced" },
                    ["open"] = new ExperimentUtils.Record { Condition = "on", Destiny = "on" }
                }
            };
            // An ineligible record still returns its stored condition but is not marked treated.
            Assert.Equal("forced", ExperimentUtils.GetConditionAndTreat("closed"));
            Assert.False(DuoApp.User.Experiments["closed"].Treated);
            Assert.Equal("on", ExperimentUtils.GetConditionAndTreat("open", "home"));
            Assert.True(DuoApp.User.Experiments["open"].Treated);
            // Treating again in a second context adds that context, and sorting makes the
            // comparison independent of collection order.
            ExperimentUtils.GetConditionAndTreat("open", "session");
            Assert.Equal(new[] { "home", "session" }, DuoApp.User.Experiments["open"].Contexts.OrderBy(c => c));
        }

        [Fact]
        public async Task BatchedCallsAreAnsweredByOneRequest()
        {
            var user = Server.Learner();
            // Settings live under the data folder, so a folder is opened before the JWT is stored.
            ApplicationData.Open(Directory.CreateTempSubdirectory("taldeno").FullName);
            DuoApi.ApiHost = Server.Url;
            DuoApp.Settings.JWT = user.Jwt;
            // Both API calls register subrequests with the same batch and return tasks that stay
            // pending until Hydrate runs.
            var batch = new NetworkUtils.BatchManager();
            var config = DuoApi.GetConfig(batch);
            var fetched = DuoApi.GetUser(user.Id, batch);
            Assert.False(config.IsCompleted);
            // GetBatchResponse sends the queued subrequests as one request, and Hydrate then
            // completes each pending task from its subresponse.
            batch.Hydrate(await DuoApi.GetBatchResponse(batch));
            Assert.Equal(Server.Url.Substring("https://".Length), (await config).DictionaryHost);
            Assert.Equal(user.Id, (await fetched).Id);
        }

        [Fact]
        public async Task HydrationAnswersCallersInOrderAndLeavesTheRestWaiting()
        {
            var batch = new NetworkUtils.BatchManager();
            var first = batch.AddSubrequest(new HttpRequestMessage(HttpMethod.Get, new Uri("https://h/a")));
            var second = batch.AddSubrequest(new HttpRequestMessage(HttpMethod.Get, new Uri("https://h/b")));
            var third = batch.AddSubrequest(new HttpRequestMessage(HttpMethod.Get, new Uri("https://h/c")));
            // Two subresponses answer three subrequests by position, and a 404 status still
            // delivers its body to the second caller.
            batch.Hydrate(new NetworkUtils.BatchResponse
            {
                Subresponses = new[] { new NetworkUtils.BatchSubresponse { Body = "A" }, new NetworkUtils.BatchSubresponse { Body = "B", Status = 404 } }
            });
            Assert.Equal("A", await first.Task);
            Assert.Equal("B", await second.Task);
            // The third subrequest has no matching subresponse, so its task stays pending.
            Assert.False(third.Task.IsCompleted);
            // GetSubrequests still lists all three, in the order they were added.
            Assert.Equal(new[] { "https://h/a", "https://h/b", "https://h/c" }, batch.GetSubrequests().Select(s => s.Url));
        }

        [Fact]
        public void TheJwtPayloadGivesTheUserId()
        {
            ApplicationData.Open(Directory.CreateTempSubdirectory("taldeno").FullName);
            // Each payload's sub claim comes back as the user id, including a nine-digit value and
            // a payload with an extra field.
            foreach (var (payload, id) in new[] { ("{\"sub\":5}", 5L), ("{\"sub\":42,\"n\":\"??>\"}", 42L), ("{\"sub\":123456789}", 123456789L) })
            {
                DuoApp.Settings.JWT = Jwt(payload);
                Assert.Equal(id, NetworkUtils.GetLoggedInUserId());
            }
            // With an empty JWT the id is -1.
            DuoApp.Settings.JWT = "";
            Assert.Equal(-1, NetworkUtils.GetLoggedInUserId());
        }

        [Fact]
        public void RequestsCarryTheOverrideTheQueryAndTheBearer()
        {
            ApplicationData.Open(Directory.CreateTempSubdirectory("taldeno").FullName);
            DuoApp.Settings.JWT = "token";
            var patch = new NetworkUtils.RequestConfig
            {
                Verb = HttpMethod.Patch,
                Location = "https://h/users/1?a=1#top",
                QueryParams = new Dictionary<string, string> { { "fields", "xpGoal,name" } },
                Content = new Session { Id = "s1", TypeString = "LESSON" }
            }.GetRequestMessage();
            // PATCH is sent as POST, with the real verb carried in the override header.
            Assert.Equal(HttpMethod.Post, patch.Method);
            Assert.Equal("PATCH", patch.Headers[NetworkUtils.MethodOverrideHeader]);
            // The fragment is dropped, and the extra parameter is appended after the existing
            // query with its comma percent-encoded.
            Assert.Equal("https://h/users/1?a=1&fields=xpGoal%2Cname", patch.RequestUri.AbsoluteUri);
            Assert.Equal("Bearer token", patch.Headers["Authorization"]);
            // The Session body is serialized with its type from TypeString and without
            // trackingProperties.
            Assert.DoesNotContain("trackingProperties", patch.Content.ToString());
            Assert.Contains("\"type\":\"LESSON\"", patch.Content.ToString());

            DuoApp.Settings.JWT = "";
            // A plain GET with no JWT gets neither the override header nor an Authorization
            // header.
            var get = new NetworkUtils.RequestConfig { Verb = HttpMethod.Get, Location = "https://h/config" }.GetRequestMessage();
            Assert.Equal(HttpMethod.Get, get.Method);
            Assert.False(get.Headers.ContainsKey(NetworkUtils.MethodOverrideHeader));
            Assert.False(get.Headers.ContainsKey("Authorization"));
            // GET URLs gain a "_" query parameter, whose value is not checked.
            Assert.StartsWith("https://h/config?_=", get.RequestUri.AbsoluteUri);
        }
    }
}
