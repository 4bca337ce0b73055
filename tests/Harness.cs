/*
 * Provides the shared fixtures: an in-process HTTPS server reached through plain HttpClient calls,
 * and a base class that resets the app's static state and launches it in a host driven by text
 * commands. xUnit creates one Server for the "app" collection and passes it to each AppTest
 * subclass. Parallel runs are turned off for the assembly because the app keeps its user, settings
 * and caches in static fields and finds the server through an environment variable. Tests create
 * accounts with Trial or Learner, start the app with Launch, drive its pages with Do and read its
 * state with Call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Taldeno.Pages;
using Taldeno.Server;
using Windows.Storage;
using Windows.UI.Xaml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taldeno.Tests
{
    /// <summary>
    /// An account as the server created it: its numeric id and the token returned in the JWT
    /// response header.
    /// </summary>
    public record Account(long Id, string Jwt);

    /// <summary>
    /// The server stand-in, started in process over HTTPS on a free port; the program finds it
    /// through TALDENO_API_HOST. Tests prepare their users through its API.
    /// </summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Path prefix for the user and session routes.
        /// </summary>
        const string V = "/2016-04-13";
        readonly WebApplication _app;
        readonly HttpClient _http = new HttpClient();
        public readonly string Url;

        public Server()
        {
            // Port 0 lets the system choose a free port; the real URL is read back from the
            // started app and exported so the launched program finds the server.
            _app = StandIn.Start("https://localhost:0");
            Url = _app.Urls.First();
            Environment.SetEnvironmentVariable("TALDENO_API_HOST", Url);
        }

        public void Dispose() { _app.StopAsync().Wait(); }

        /// <summary>
        /// Sends synchronously and returns the status, the parsed JSON body (null when the body is
        /// empty) and the first JWT header value, or null when there is none.
        /// </summary>
        public (int Status, JsonNode Json, string Jwt) Call(string method, string path, object body = null, string jwt = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
            if (body != null) request.Content = JsonContent.Create(body);
            if (jwt != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            var response = _http.Send(request);
            var text = response.Content.ReadAsStringAsync().Result;
            return ((int)response.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null,
                response.Headers.TryGetValues("JWT", out var jwts) ? jwts.First() : null);
        }

        public Account Trial(string learning = "es", string from = "en")
        {
            var answer = Call("POST", V + "/users", new { fromLanguage = from, learningLanguage = learning, timezone = "UTC" });
            // The id is read from the JSON body and the token from the header of the
            // account-creation response.
            return new Account((long)answer.Json["id"], answer.Jwt);
        }

        public JsonNode Patch(Account user, object body) { return Call("PATCH", V + "/users/" + user.Id, body, user.Jwt).Json; }

        public JsonNode Get(Account user) { return Call("GET", V + "/users/" + user.Id, null, user.Jwt).Json; }

        /// <summary>A trial user with a daily goal, registered when an email is given.</summary>
        public Account Learner(string email = null, string learning = "es", int goal = 20)
        {
            // Registration is a separate PATCH, so accounts created without an email stay trial
            // accounts.
            var user = Trial(learning);
            Patch(user, new { xpGoal = goal });
            if (email != null) Patch(user, new { name = "Ana", email, password = "secret1" });
            return user;
        }

        /// <summary>Finishes a session of the given kind with every challenge right, as the client would.</summary>
        public JsonNode Finish(Account user, object parameters)
        {
            // The server creates the session and its challenges; each challenge is marked correct
            // and hearts are set to 3 before the whole session is sent back with PUT.
            var session = Call("POST", V + "/sessions", parameters, user.Jwt).Json;
            foreach (var challenge in session["challenges"].AsArray()) challenge["correct"] = true;
            session["heartsLeft"] = 3;
            return Call("PUT", V + "/sessions/" + session["id"], session, user.Jwt).Json;
        }
    }

    /// <summary>
    /// Every class tagged Collection("app") shares this one Server instance.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<Server> { }

    /// <summary>
    /// Launches the program's App in the stand-in host with a fresh data folder and works its pages
    /// as a user would, through the console commands.
    /// </summary>
    [Collection("app")]
    public abstract class AppTest : IDisposable
    {
        protected readonly Server Server;
        internal Host Host;
        protected string Folder;

        protected AppTest(Server server) { Server = server; }

        protected string Launch(Account user = null, string arguments = "", Dictionary<string, object> settings = null, string folder = null)
        {
            // Resets what an earlier launch left in statics (user, pending user task, registered
            // properties, tree cache, the private launch flag and the storage file cache) so each
            // launch starts like a first run. Given settings are written into the new folder
            // before App starts, and the first screen text is returned.
            Folder = folder ?? Directory.CreateTempSubdirectory("taldeno").FullName;
            ApplicationData.Open(Folder);
            var values = ApplicationData.Current.LocalSettings.Values;
            if (user != null) values["JWT"] = user.Jwt;
            foreach (var pair in settings ?? new Dictionary<string, object>()) values[pair.Key] = pair.Value;
            DuoApp.User = null;
            DuoApp.UserTask = null;
            DuoApp.RegisteredProperties.Clear();
            HomePage.TreeCache = null;
            typeof(HomePage).GetField("_launchRecorded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ((HashSet<string>)typeof(Taldeno.Util.StorageUtils).GetField("cachedFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Host = Host.Launch(() => new App(), Folder, arguments);
            return Host.Screen;
        }

        /// <summary>
        /// Runs the commands in order and returns the screen after the last one, or an empty string
        /// when none are given.
        /// </summary>
        protected string Do(params string[] commands)
        {
            var screen = "";
            foreach (var command in commands) screen = Host.Do(command);
            return screen;
        }

        protected T Call<T>(Func<T> func) { return Host.Call(func); }

        /// <summary>
        /// Type name of the page shown in the window's root frame.
        /// </summary>
        protected string Page { get { return Call(() => ((Windows.UI.Xaml.Controls.Frame)Window.Current.Content).Content.GetType().Name); } }

        public void Dispose()
        {
            // Quits only if the app is still running, so tests that already quit are not affected.
            if (Host != null && !Host.Ended) Host.Do("quit");
        }
    }
}
