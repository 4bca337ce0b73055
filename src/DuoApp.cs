/*
 * Holds the app's global session state (the signed-in user, the current course, settings and
 * device details) and the helpers that read it. Assigning User fans out into course, UI language,
 * reminder and timezone updates, and Logout undoes the session by clearing credentials and
 * assigning null. GetSupportedDirectionList and IsSupportedCourse both read the language pairs
 * cached in Settings.SavedVersionInfo. Track merges session, device and user data into an
 * analytics event and sends it as a base64 query parameter.
 */
namespace Taldeno
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Windows.ApplicationModel;
    using Windows.Security.ExchangeActiveSyncProvisioning;
    using Windows.System.Profile;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Media;
    using Taldeno.Extensions;
    using Taldeno.Models;
    using Taldeno.Pages;
    using Taldeno.Util;

    public static class DuoApp
    {
        const string MixpanelToken = "YOUR_MIXPANEL_TOKEN";

        static User _user;

        /// <summary>
        /// Extra properties that callers can add here; they are merged into every event Track
        /// sends.
        /// </summary>
        public static Dictionary<string, object> RegisteredProperties = new Dictionary<string, object>();

        static DuoApp()
        {
            Settings = new Settings();
            DeviceInfo = new EasClientDeviceInformation();
            DeviceFamily = AnalyticsInfo.VersionInfo.DeviceFamily;

            var packageId = new PackageVersion {
                Major = 1,
                Minor = 9,
                Build = 0,
                Revision = 0
            };
            Version = packageId.Major + "." + packageId.Minor + "." + packageId.Build;
        }

        public static User User {
            get {
                return _user;
            }
            set {
                _user = value;
                // Assigning null only clears the backing field; CurrentCourse and the other state
                // set below keep their previous values.
                if (_user == null) {
                    return;
                }

                CurrentCourse = _user.CurrentCourse;
                Utils.SetAppUiLanguage(_user.FromLanguage);

                if (_user.XpGoalMetToday) {
                    NotificationUtils.UnscheduleReminderForToday();
                }

                var timezone = Utils.GetTimezone();
                // The server is updated only when the stored timezone differs from the device's,
                // and the offset is sent as null. The request is not awaited, so the setter
                // returns before it completes and its outcome does not affect the assignment.
                if (_user.Timezone != timezone) {
                    Dictionary<string, object> userData = new Dictionary<string, object> {
                        { "timezone", timezone },
                    { "timezoneOffset", null }
					};

                    DuoApi.UpdateUser(userData).FireAndForget();
                }

                // The home page tree cache is reset on every non-null assignment, including
                // reassigning the same user.
                HomePage.TreeCache = null;
            }
        }

        public static Task<User> UserTask {
            get;
            set;
        }

        public static Course CurrentCourse {
            get;
            set;
        }

        public static Settings Settings {
            get;
        }

        public static string Version {
            get;
        }

        public static EasClientDeviceInformation DeviceInfo {
            get;
        }

        public static string DeviceFamily {
            get;
        }

        /// <summary>
        /// Language pairs are keyed by the source language. The key is checked first so that an
        /// unknown source returns false instead of throwing. With SupportedDirections {"en":
        /// ["es","fr"]}, ("es","en") is true, ("de","en") is false, and ("en","es") is false
        /// because "es" is not a key.
        /// </summary>
        public static bool IsSupportedCourse(string to, string from)
        {
            if (!Settings.SavedVersionInfo.SupportedDirections.ContainsKey(from)) {
                return false;
            }

            return Settings.SavedVersionInfo.SupportedDirections[from].Contains(to);
        }

        public static bool NeedsScrollbars {
            get {
                // Only desktop windows shorter than 400 units get scrollbars.
                if (DeviceFamily == "Windows.Desktop") {
                    return Window.Current.Bounds.Height < 400;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a flat list in which each category header (no From/To) is followed by its
        /// courses. It starts with the signed-in user's source language, or the app UI language
        /// when no user is set, then adds every other source language in the dictionary's
        /// enumeration order. With UI language "en" and directions {en:[es], es:[en]}, the result
        /// is: header for en, course en→es, header for es, course es→en.
        /// </summary>
        public static List<LoginPage.CourseItem> GetSupportedDirectionList(Style courseStyle, Style categoryStyle)
        {
            var courses = new List<LoginPage.CourseItem>();

            var uiLanguage = (User != null) ? User.FromLanguage : Utils.GetAppUiLanguage();

            courses.Add(new LoginPage.CourseItem {
                Text = Utils.GetString("forSpeakersOf", new Dictionary<string, object> { { "language_name", Utils.LanguageAbbrevs[uiLanguage] } }),
                Style = categoryStyle
            });

            foreach (var language in Settings.SavedVersionInfo.SupportedDirections[uiLanguage]) {
                courses.Add(new LoginPage.CourseItem {
                    Text = Utils.GetString("language_course_name", new Dictionary<string, object> { { "language_name", Utils.LanguageAbbrevs[language] } }),
                    Style = courseStyle,
                    From = uiLanguage,
                    To = language
                });
            }

            // The UI language's group was already added above, so it is skipped here to avoid
            // listing it twice.
            foreach (var course in Settings.SavedVersionInfo.SupportedDirections) {
                if (course.Key == uiLanguage) {
                    continue;
                }

                courses.Add(new LoginPage.CourseItem {
                    Text = Utils.GetString("forSpeakersOf", new Dictionary<string, object> { { "language_name", Utils.LanguageAbbrevs[course.Key] } }),
                    Style = categoryStyle
                });

                foreach (var language in Settings.SavedVersionInfo.SupportedDirections[course.Key]) {
                    courses.Add(new LoginPage.CourseItem {
                        Text = Utils.GetString("language_course_name", new Dictionary<string, object> { { "language_name", Utils.LanguageAbbrevs[language] } }),
                        Style = courseStyle,
                        From = course.Key,
                        To = language
                    });
                }
            }
            return courses;
        }

        public static async Task Logout()
        {
            // Restores the UI language recorded at first launch before the session is cleared.
            Utils.SetAppUiLanguage(Settings.FirstLaunchDeviceUiLanguage);
            await Task.Delay(200);

            NetworkUtils.ClearCookie("auth_tkt");
            Settings.JWT = "";
            // Assigning null goes through the setter, which returns early and skips all of its
            // side effects.
            User = null;
            UserTask = null;
            // A fresh 64-character id becomes the distinct_id for events sent while signed out, so
            // they are not tied to the previous anonymous id.
            Settings.DefaultTrackingId = Utils.GetRandomString(64);
        }

        /// <summary>
        /// Builds the event properties in layers. First come the caller's properties, the fixed
        /// client and device fields, the saved version-info properties and RegisteredProperties.
        /// For a signed-in user it then adds the user's tracking and A/B data, plus the course's
        /// properties and language names when a course is set.
        /// </summary>
        public static async Task Track(string eventName, Dictionary<string, object> properties = null)
        {
            var timestamp = Utils.GetUnixTimestamp();
            properties = Utils.Extend<object>(null,
                                             properties,
                                             new Dictionary<string, object> {
                    { "Operating System", "Windows Phone" },
					{ "Client", "Windows" },
                    { "api_version", "2" },
                    { "trial_account", false },
                    { "token", MixpanelToken },
					{ "distinct_id", (User != null) ? User.Id.ToString() : Settings.DefaultTrackingId },
					{ "time", timestamp },
					{ "client_utc_datetime", timestamp },
                    { "App Version", Version },
					{ "Manufacturer", DeviceInfo.SystemManufacturer },
					{ "Model", DeviceInfo.SystemProductName },
					{ "Screen Height", Window.Current.Bounds.Height },
					{ "Screen Width", Window.Current.Bounds.Width },
                },
                                             Settings.SavedVersionInfo.TrackingProperties,
                                             RegisteredProperties);

            if (User != null) {
                Utils.Extend(properties,
                            User.TrackingProperties,
                            User.AbOptions);

                if (CurrentCourse != null) {
                    Utils.Extend(properties, CurrentCourse.TrackingProperties, new Dictionary<string, object> {
                        { "learning_language", Utils.LanguageAbbrevs[User.LearningLanguage] },
                        { "ui_language", Utils.LanguageAbbrevs[User.FromLanguage] },
                    });
                }
            }

            // The payload is a JSON object holding event and properties; it is encoded to UTF-8,
            // then base64, and sent as the data query parameter of a GET request.
            var data = NetworkUtils.ToJson(new Dictionary<string, object> {
                { "event", eventName },
                { "properties", properties },
            });

            // Exceptions thrown by the request are caught and dropped, so a failed send does not
            // reach the caller.
            try {
                var requestConfig = new NetworkUtils.RequestConfig {
                    Verb = Windows.Web.Http.HttpMethod.Get,
                    Location = "https://api.mixpanel.com/track/",
                    QueryParams = new Dictionary<string, string> {
                        { "ip", "1" },
                        { "data", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data)) }
                    }
                };

                await NetworkUtils.Request(requestConfig);
            } catch (Exception) {
            }
        }
    }
}
