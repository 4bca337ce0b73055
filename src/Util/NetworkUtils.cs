/*
 * Builds HTTP requests to the API from a RequestConfig, sends them either directly or queued in a
 * batch, and turns the JSON replies into dictionaries or typed models. ModelRequest and
 * DictionaryRequest call Request, which builds the message with GetRequestMessage and then either
 * sends it through SendRequest or hands it to a BatchManager, whose returned task finishes only
 * when Hydrate is given the batch reply. The token in DuoApp.Settings.JWT is shared state:
 * GetRequestMessage puts it in the Authorization header, SendRequest replaces it from a JWT
 * response header, and GetLoggedInUserId reads the user id from it or, without it, from the
 * auth_tkt cookie. Failed responses become HttpException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.Web;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Newtonsoft.Json;

namespace Taldeno.Util
{
    public class NetworkUtils
    {
        /// <summary>
        /// Holds everything for one call; GetRequestMessage writes into QueryParams, so each use of
        /// the same config adds or overwrites the "_" entry (and ModelRequest may add "fields").
        /// </summary>
        public class RequestConfig
        {
            public Dictionary<string, string> QueryParams { get; set; } = new Dictionary<string, string>();
            /// <summary>
            /// When true, ModelRequest adds a "fields" query parameter listing the JSON property
            /// names of the target type, unless the caller already set one.
            /// </summary>
            public bool KnownFieldsOnly { get; set; } = true;

            public HttpMethod Verb { get; set; }
            public string Location { get; set; }
            public object Content { get; set; }
            /// <summary>
            /// When not null, ModelRequest fills this object from the reply instead of creating a
            /// new one.
            /// </summary>
            public object ObjectToPopulate { get; set; }
            /// <summary>
            /// When set, Request queues the message here instead of sending it.
            /// </summary>
            public BatchManager BatchManager { get; set; }

            public HttpRequestMessage GetRequestMessage()
            {
                var requestLocation = Location.Split('#')[0];

                if (Verb == HttpMethod.Get)
                {
                    // Include a timestamp to avoid any caching
                    QueryParams["_"] = Utils.GetUnixTimestamp().ToString();
                }

                var encodedQueryParams = new HttpFormUrlEncodedContent(QueryParams).ToString();
                if (!string.IsNullOrEmpty(encodedQueryParams))
                {
                    requestLocation += (requestLocation.Contains("?") ? "&" : "?") + encodedQueryParams;
                }

                var uri = new Uri(requestLocation);
                // Only GET or POST go on the wire; any other verb is sent as POST.
                var requestMessage = new HttpRequestMessage(Verb == HttpMethod.Get ? HttpMethod.Get : HttpMethod.Post, uri);

                if (Verb != HttpMethod.Get && Verb != HttpMethod.Post)
                {
                    // The real verb travels in the override header, so DELETE is sent as a POST
                    // with this header set to "DELETE".
                    requestMessage.Headers[NetworkUtils.MethodOverrideHeader] = Verb.ToString().ToUpper();
                }
                requestMessage.Headers["User-Agent"] = "DuoWindows/" + DuoApp.Version;

                if (Content != null)
                {
                    // Serialized with ToJson, so properties that are null are left out of the
                    // body.
                    requestMessage.Content = new HttpStringContent(NetworkUtils.ToJson(Content), Windows.Storage.Streams.UnicodeEncoding.Utf8, "application/json");
                }

                if (!string.IsNullOrEmpty(DuoApp.Settings.JWT))
                {
                    requestMessage.Headers["Authorization"] = "Bearer " + DuoApp.Settings.JWT;
                }

                return requestMessage;
            }
        }

        public class BatchManager
        {
            /// <summary>
            /// The two lists stay parallel: the message at index i belongs to the lock at index i,
            /// and Hydrate relies on that order.
            /// </summary>
            List<HttpRequestMessage> subrequestMessages = new List<HttpRequestMessage>();
            List<TaskCompletionSource<string>> batchLocks = new List<TaskCompletionSource<string>>();

            /// <summary>
            /// Maps the queued messages, in queue order, into the shape a BatchRequest carries.
            /// </summary>
            public BatchSubrequest[] GetSubrequests()
            {
                return subrequestMessages.Select(m => new NetworkUtils.BatchSubrequest
                {
                    Body = m.Content?.ToString(),
                    Method = m.Method.ToString(),
                    Url = m.RequestUri.ToString()
                }).ToArray();
            }

            /// <summary>
            /// Request awaits the task of the returned source, so a caller that awaits Request does
            /// not resume until Hydrate has run for this batch.
            /// </summary>
            public TaskCompletionSource<string> AddSubrequest(HttpRequestMessage subrequestMessage)
            {
                subrequestMessages.Add(subrequestMessage);
                TaskCompletionSource<string> batchLock = new TaskCompletionSource<string>();
                batchLocks.Add(batchLock);
                return batchLock;
            }

            public void Hydrate(BatchResponse batchResponse)
            {
                // Pairs subresponses with locks by position and completes each with its body; Zip
                // is lazy, so ToList forces it to run, and if the counts differ only the shorter
                // length is paired and the remaining locks stay pending.
                Enumerable.Zip(batchResponse.Subresponses, batchLocks, (sr, bl) =>
                {
                    bl.SetResult(sr.Body);
                    return true;
                }).ToList();
            }
        }

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Used by ToJson so null-valued properties are omitted from request bodies.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };
        public const string MethodOverrideHeader = "X-Http-Method-Override";

        public static string ToJson(object model)
        {
            return JsonConvert.SerializeObject(model, Formatting.None, JsonSerializerSettings);
        }

        public static async Task<Dictionary<string, object>> DictionaryRequest(RequestConfig config)
        {
            // Turned off because a dictionary has no declared fields to list; this changes the
            // caller's config object.
            config.KnownFieldsOnly = false;
            var dict = await ModelRequest<Dictionary<string, object>>(config);
            return dict;
        }

        public static async Task<T> ModelRequest<T>(RequestConfig config)
        {
            if (config.KnownFieldsOnly && !config.QueryParams.ContainsKey("fields"))
            {
                config.QueryParams["fields"] = String.Join(",", GetKnownFields(typeof(T)));
            }

            var rawJson = await Request(config);

            // With no object to populate (null for reference types), a new T is deserialized from
            // the reply.
            if (object.Equals(config.ObjectToPopulate, default(T)))
            {
                return JsonConvert.DeserializeObject<T>(rawJson);
            }

            // Replace makes existing collections and objects on the target be replaced by the
            // reply's values rather than merged or appended to.
            var jsonSerializerSettings = new JsonSerializerSettings()
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            JsonConvert.PopulateObject(rawJson, config.ObjectToPopulate, jsonSerializerSettings);
            return (T)config.ObjectToPopulate;
        }

        /// <summary>
        /// Collects the PropertyName named argument from every attribute on every runtime property,
        /// so JsonProperty(PropertyName = "id") yields "id"; properties without one add nothing,
        /// and sorting keeps the resulting fields list stable.
        /// </summary>
        static List<string> GetKnownFields(Type type)
        {
            var result = type.GetRuntimeProperties()
                             .SelectMany(p => p.CustomAttributes)
                             .SelectMany(ca => ca.NamedArguments)
                             .Where(na => na.MemberName == "PropertyName")
                             .Select(na => na.TypedValue.Value.ToString())
                             .OrderBy(s => s)
                             .ToList();

            return result;
        }

        public static async Task<string> Request(RequestConfig config)
        {
            var requestMessage = config.GetRequestMessage();
            // Either waits on the batch lock that BatchManager.Hydrate completes later, or sends
            // the message now.
            var rawJson = await (config.BatchManager != null ? config.BatchManager.AddSubrequest(requestMessage).Task : SendRequest(requestMessage));
            return rawJson;
        }

        static async Task<string> SendRequest(HttpRequestMessage requestMessage)
        {
            // A new client per call, disposed when the using block ends.
            using (var httpClient = new HttpClient(new HttpBaseProtocolFilter()))
            {
                HttpResponseMessage response;

                // The token cancels the send after RequestTimeout (90 seconds), which shows up as
                // a cancellation exception from the awaited task.
                response = await httpClient
                    .SendRequestAsync(requestMessage)
                    .AsTask(new CancellationTokenSource(RequestTimeout).Token);

                if (!response.IsSuccessStatusCode)
                {
                    // Only failures from the API host are logged, but every failure is thrown.
                    if (requestMessage.RequestUri.AbsoluteUri.Contains(DuoApi.ApiHost))
                    {
                        LoggingUtils.Log("error", null, response: response);
                    }
                    throw new HttpException(response);
                }

                // A JWT response header replaces the stored token, after which the cookie ticket
                // is dropped.
                if (response.Headers.ContainsKey("JWT"))
                {
                    DuoApp.Settings.JWT = response.Headers["JWT"];
                    NetworkUtils.ClearCookie("auth_tkt"); // No need to keep this around
                }

                var rawContent = await response.Content.ReadAsStringAsync();
                return rawContent;
            }
        }

        /// <summary>
        /// Shows the localized connection-error dialog and returns the command the user chose.
        /// </summary>
        public static async Task<IUICommand> NotifyRequestTimeout()
        {
            var message = new MessageDialog(Utils.GetString("connectionError"));
            var response = await message.ShowAsync();
            return response;
        }

        public static void ClearCookie(string cookieName)
        {
            var httpCookieManager = new HttpBaseProtocolFilter().CookieManager;
            // Deletes only the first matching cookie for the API host; the break stops after one.
            foreach (var httpCookie in httpCookieManager.GetCookies(new Uri(DuoApi.ApiHost)).Where(c => c.Name == cookieName))
            {
                httpCookieManager.DeleteCookie(httpCookie);
                break;
            }
        }

        /// <summary>
        /// Returns the user id from the stored token, otherwise from the auth_tkt cookie, otherwise
        /// -1.
        /// </summary>
        public static long GetLoggedInUserId()
        {
            if (DuoApp.Settings.JWT.Length > 0)
            {
                // Takes the middle (payload) segment and turns base64url characters back into
                // standard base64 ones.
                var payloadPart = DuoApp.Settings.JWT.Split('.')[1].Replace('-', '+').Replace('_', '/');
                // For example, a 10-character payload gets (4 - 10 % 4) % 4 = 2 "=" signs to reach
                // 12, while a length already divisible by 4 gets none.
                payloadPart = payloadPart.PadRight(payloadPart.Length + (4 - payloadPart.Length % 4) % 4, '='); // Base64 URL payloads omit the "=" padding
                var payload = Convert.FromBase64String(payloadPart);
                var payloadJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(payload, 0, payload.Length));
                ClearCookie("auth_tkt"); // No need to keep it around unless it becomes valid for another reason later
                // Json.NET reads JSON integers into object as long, so the direct cast works when
                // "sub" is numeric.
                return (long)payloadJson["sub"];
            }
            else
            {
                var httpCookieManager = new HttpBaseProtocolFilter().CookieManager;
                foreach (var httpCookie in httpCookieManager.GetCookies(new Uri(DuoApi.ApiHost)).Where(c => c.Name == "auth_tkt"))
                {
                    {
                        var ticket = httpCookie.Value;
                        // Skips the first 41 characters of the ticket and parses the text before
                        // the next "!" as the id.
                        var userId = Convert.ToInt64(ticket.Substring(41).Split('!')[0]);

                        return userId;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Body sent for a batch: the "requests" array filled from BatchManager.GetSubrequests.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class BatchRequest
        {
            [JsonProperty(PropertyName = "requests")]
            public BatchSubrequest[] Subrequests { get; set; }
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class BatchSubrequest
        {
            [JsonProperty(PropertyName = "body")]
            public string Body { get; set; }

            [JsonProperty(PropertyName = "method")]
            public string Method { get; set; }

            [JsonProperty(PropertyName = "url")]
            public string Url { get; set; }
        }

        /// <summary>
        /// Reply to a batch; Hydrate matches its responses to the queued requests by position.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class BatchResponse
        {
            [JsonProperty(PropertyName = "responses")]
            public BatchSubresponse[] Subresponses { get; set; }
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class BatchSubresponse
        {
            [JsonProperty(PropertyName = "body")]
            public string Body { get; set; }

            [JsonProperty(PropertyName = "status")]
            public int Status { get; set; }
        }
    }

    /// <summary>
    /// Carries the status of a failed response, and for status 400 also tries to read "error" and
    /// an optional "details" from a JSON body.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorCode { get; set; }
        public object ErrorDetails { get; set; }

        public HttpException(HttpResponseMessage response)
        {
            StatusCode = response.StatusCode;

            if ((int)StatusCode == 400)
            {
                // If the body is not the expected JSON, the empty catch swallows the error and
                // ErrorCode and ErrorDetails stay null.
                try
                {
                    var errorJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content.ToString());
                    ErrorCode = (string)errorJson["error"];
                    if (errorJson.ContainsKey("details"))
                    {
                        ErrorDetails = errorJson["details"];
                    }
                }
                catch { }
            }
        }
    }
}
