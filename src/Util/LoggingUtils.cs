/*
 * Builds error reports and posts them as JSON to a remote error-tracking endpoint. GetMetadata
 * supplies device, locale and user fields that Log merges into each report's custom data. When an
 * HTTP response is passed, Log replaces the message with a "status METHOD path" name from
 * GetItemNameForLoggedResponse and attaches the redacted request and the response body. Password
 * values are masked with regexes both in the request body and in the final serialized payload, and
 * the Authorization header is masked before sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Taldeno.Extensions;
using Newtonsoft.Json;
using Windows.Web.Http;

namespace Taldeno.Util
{
    public static class LoggingUtils
    {
        private const string RollbarAccessToken = "YOUR_ROLLBAR_ACCESS_TOKEN";
        /// <summary>
        /// Matches any path segment containing a digit or uppercase letter, so
        /// "/users/ab12/courses" becomes "/users/#/courses" and reports differing only by IDs share
        /// one name.
        /// </summary>
        private static readonly Regex RedactMatchDictRegex = new Regex(@"[^/]*?(\d|[A-Z])[^/]*");
        /// <summary>
        /// The pattern starts at "assword", so both "password=" and "Password=" match. The value
        /// runs up to an ampersand, quote or backslash.
        /// </summary>
        private static readonly Regex QueryPasswordRegex = new Regex(@"assword=[^&""\\]+");
        /// <summary>
        /// For example, "password": "abc" becomes "password":"REDACTED", with the closing quote
        /// kept because it lies outside the match.
        /// </summary>
        private static readonly Regex RedactJsonPasswordRegex = new Regex(@"assword"": ?""[^""]+");

        public static Dictionary<string, object> GetMetadata()
        {
            var metadata = new Dictionary<string, object>
            {
                ["app_version"] = DuoApp.Version,
                ["device_family"] = DuoApp.DeviceFamily ?? "undefined",
                ["locale"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
                ["launches"] = DuoApp.Settings.LaunchCount,
                ["model"] = DuoApp.DeviceInfo.SystemManufacturer + " " + DuoApp.DeviceInfo.SystemProductName
            };

            if (DuoApp.User != null)
            {
                metadata["user_id"] = DuoApp.User.Id;
                // Formatted as learning language, "<", then source language, e.g. "es<en".
                metadata["course"] = DuoApp.User.LearningLanguage + "<" + DuoApp.User.FromLanguage;
            }

            return metadata;
        }

        /// <summary>
        /// Async void, so callers cannot await it or see its errors. Any exception, including a
        /// failed send, is swallowed by the catch below.
        /// </summary>
        public static async void Log(string level, string message, Dictionary<string, object> customData = null, HttpResponseMessage response = null)
        {
            try
            {
                var data = new Dictionary<string, object>
                {
                    ["custom"] = Utils.Extend(GetMetadata(), customData),
                    ["environment"] = "production",
                    ["language"] = "c#",
                    ["level"] = level,
                    ["platform"] = "client",
                    ["timestamp"] = Utils.GetUnixTimestamp(),
                    ["uuid"] = Guid.NewGuid().ToString()
                };

                if (DuoApp.User != null)
                {
                    data["person"] = new Dictionary<string, object>
                    {
                        ["email"] = DuoApp.User.Email,
                        ["id"] = DuoApp.User.Id,
                        ["username"] = DuoApp.User.Username
                    };
                }

                if (response != null)
                {
                    var request = response.RequestMessage;

                    var path = request.RequestUri.AbsolutePath;
                    // Responses from login or password-reset paths are dropped entirely, and no
                    // report is sent.
                    if (path.Contains("login") || path.Contains("password-reset"))
                    {
                        return;
                    }

                    // The caller's message is discarded here in favour of a name derived from the
                    // response.
                    message = GetItemNameForLoggedResponse(response);

                    var logRequest = new Dictionary<string, object>
                    {
                        ["method"] = request.Method.ToString().ToUpper(),
                        ["url"] = request.RequestUri.AbsoluteUri,
                        ["user_ip"] = "$remote_ip"
                    };

                    if (request.Content != null)
                    {
                        var body = await request.Content.ReadAsStringAsync();
                        body = RedactJsonPasswordRegex.Replace(body, "assword\":\"REDACTED");
                        logRequest["body"] = body;

                        // Headers are recorded only when the request has content, and the
                        // Authorization value is replaced whatever its case.
                        logRequest["headers"] = request.Headers.ToDictionary(
                            kvp => kvp.Key,
                            kvp => kvp.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                                ? "REDACTED"
                                : kvp.Value.ToString());
                    }

                    data["request"] = logRequest;

                    data["response"] = new Dictionary<string, object>
                    {
                        ["body"] = await response.Content.ReadAsStringAsync()
                    };
                }

                data["body"] = new Dictionary<string, object>
                {
                    ["message"] = new Dictionary<string, object>
                    {
                        ["body"] = message
                    }
                };

                // Fingerprint and title equal the message, so reports with the same message are
                // grouped together.
                data["fingerprint"] = message;
                data["title"] = message;

                var postBody = new Dictionary<string, object>
                {
                    ["access_token"] = RollbarAccessToken,
                    ["data"] = data
                };

                var serializedBody = JsonConvert.SerializeObject(postBody);
                // Redaction runs on the serialized text and is then deserialized, so the payload
                // sent is the masked version.
                serializedBody = QueryPasswordRegex.Replace(serializedBody, "assword=REDACTED");

                await NetworkUtils.Request(new NetworkUtils.RequestConfig
                {
                    Verb = HttpMethod.Post,
                    Location = "https://api.rollbar.com/api/1/item/",
                    Content = new Dictionary<string, object>
                    {
                        ["payload"] = JsonConvert.DeserializeObject(serializedBody)
                    }
                });
            }
            catch
            {
                // If the logging itself failed, fail silently
            }
        }

        /// <summary>
        /// Prefers the X-Http-Method-Override header over the actual verb. For example, status 404
        /// on a POST overridden to "patch" for "/users/Ab12" gives "404 PATCH /users/#".
        /// </summary>
        private static string GetItemNameForLoggedResponse(HttpResponseMessage response)
        {
            var request = response.RequestMessage;

            var statusCode = (int) response.StatusCode;
            var realMethod = request.Method.ToString().ToUpper();

            if (request.Headers.ContainsKey("X-Http-Method-Override"))
            {
                realMethod = request.Headers["X-Http-Method-Override"].ToUpper();
            }

            var endpoint = request.RequestUri.AbsolutePath.Split('?')[0];
            endpoint = RedactMatchDictRegex.Replace(endpoint, "#");
            
            return statusCode + " " + realMethod + " " + endpoint;
        }
    }
}
