/*
 * Holds the signed-in user's profile and the app configuration as read from JSON. User derives
 * today's XP from its event list and timezone offset, and treats a missing username as a trial
 * account. Config combines course directions reported by the server, or a built-in default map,
 * with the languages the app itself supports. SupportedDirections is rebuilt in the
 * ServerSupportedCourses setter, so it follows every assignment, including the one made during
 * deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taldeno.Extensions;
using Taldeno.Util;
using Windows.Globalization.DateTimeFormatting;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Newtonsoft.Json;

namespace Taldeno.Models {
    [JsonObject(MemberSerialization.OptIn)]
    public class User {
        [JsonProperty(PropertyName = "abOptions")]
        public Dictionary<string, object> AbOptions { get; set; }

        [JsonProperty(PropertyName = "courses")]
        public List<Course> Courses { get; set; }

        [JsonProperty(PropertyName = "currentCourse")]
        public Course CurrentCourse { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "fromLanguage")]
        public string FromLanguage { get; set; }

        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }

        [JsonProperty(PropertyName = "learningLanguage")]
        public string LearningLanguage { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        
        [JsonProperty(PropertyName = "streak")]
        public int Streak { get; set; }

        [JsonProperty(PropertyName = "timezone")]
        public string Timezone { get; set; }

        [JsonProperty(PropertyName = "timezoneOffset")]
        public string TimezoneOffset { get; set; }

        [JsonProperty(PropertyName = "trackingProperties")]
        public Dictionary<string, object> TrackingProperties { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "xpGains")]
        public XpEvent[] XpGains { get; set; }

        /// <summary>
        /// Sums the XP from events whose age in seconds is less than the seconds elapsed since
        /// local midnight. TimezoneOffset is read as a signed hours part plus two minute digits:
        /// "-0530" gives hours -5 and minutes 30, which are negated to -30; "+0200" gives hours 2.
        /// A null TimezoneOffset or XpGains, or an offset not in that form, throws.
        /// </summary>
        public int PointsEarnedToday {
            get {
                long now = Utils.GetUnixTimestamp();
                int hours = Convert.ToInt32(TimezoneOffset.Substring(0, TimezoneOffset.Length - 2));
                int minutes = Convert.ToInt32(
                    TimezoneOffset.Substring(TimezoneOffset.Length - 2));
                if (TimezoneOffset.StartsWith("-")) {
                    minutes = -minutes;
                }
                
                // Seconds elapsed since the user's local midnight
                double todayCutoff = DateTime.UtcNow
                    .AddHours(hours)
                    .AddMinutes(minutes)
                    .TimeOfDay
                    .TotalSeconds;

                int pointsEarnedToday = 0;
                foreach (XpEvent xpGain in XpGains) {
                    // At local 09:00 the cutoff is 32400, so an event 3 hours old (age 10800)
                    // counts and one 10 hours old does not.
                    if (now - xpGain.Time < todayCutoff) {
                        pointsEarnedToday += xpGain.Xp;
                    }
                }
                return pointsEarnedToday;
            }
        }
        
        [JsonProperty(PropertyName = "xpGoal")]
        public int? XpGoal { get; set; }

        [JsonProperty(PropertyName = "xpGoalMetToday")]
        public bool XpGoalMetToday { get; set; }
        
        public bool IsTrialUser {
            get {
                return Username == null;
            }
        }

        [JsonProperty(PropertyName = "experiments")]
        public Dictionary<string, ExperimentUtils.Record> Experiments { get; set; }
            = new Dictionary<string, ExperimentUtils.Record>();

        [JsonObject(MemberSerialization.OptIn)]
        public class XpEvent {
            [JsonProperty(PropertyName = "time")]
            public int Time { get; set; }

            [JsonProperty(PropertyName = "xp")]
            public int Xp { get; set; }
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Config {
        /// <summary>
        /// Codes the app can show or teach; the directions reported by the server are filtered
        /// against these lists.
        /// </summary>
        private static readonly string[] AppSupportedFromLanguages =
            "cs de el en es fr hi hu id it ja ko nl-NL pl pt ro ru tr uk vi".Split(' ');

        private static readonly string[] AppSupportedLearningLanguages =
            "ca cy da de el en eo es fr ga gn he hu it nl-NL no-BO pl pt ru sv tr uk vi".Split(' ');

        /// <summary>
        /// Maps each from-language to the learning languages offered from it; this map is used
        /// until the server supplies its own "courses" map.
        /// </summary>
        private static readonly Dictionary<string, string[]> DefaultServerSupportedDirections =
            new Dictionary<string, string[]> {
                {"cs", new [] { "en" }},
                {"de", new [] { "en", "es", "fr" }},
                {"el", new [] { "en" }},
                {"en", new [] { "es", "fr", "de", "it", "pt", "nl-NL", "ga", "da", "sv", "tr", "eo",
                    "no-BO", "uk", "ru", "pl", "cy", "he", "vi", "hu" }},
                {"es", new [] { "en", "fr", "pt", "de", "it", "ca" }},
                {"fr", new [] { "de", "en", "es", "it" }},
                {"hi", new [] { "en" }},
                {"hu", new [] { "en" }},
                {"id", new [] { "en" }},
                {"it", new [] { "en", "fr" }},
                {"ja", new [] { "en" }},
                {"ko", new [] { "en" }},
                {"nl-NL", new [] { "en" }},
                {"pl", new [] { "en" }},
                {"pt", new [] { "en", "es", "de", "fr" }},
                {"ro", new [] { "en" }},
                {"ru", new [] { "de", "en" }},
                {"tr", new [] { "en", "de" }},
                {"uk", new [] { "en" }},
                {"vi", new [] { "en" }},
                {"zs", new [] { "en" }}
            };

        private Dictionary<string, string[]> _serverSupportedDirections;
        
        [JsonProperty(PropertyName = "dictionaryHost")]
        public string DictionaryHost { get; set; } = "d2.dictionary.example";

        [JsonProperty(PropertyName = "trackingProperties")]
        public Dictionary<string, object> TrackingProperties { get; set; }
            = new Dictionary<string, object>();

        /// <summary>
        /// The backing field is still null here, so the default map is always installed, and
        /// assigning it through the setter already fills SupportedDirections. A later "courses"
        /// value from JSON replaces both.
        /// </summary>
        public Config() {
            ServerSupportedCourses = ServerSupportedCourses ?? DefaultServerSupportedDirections;
            SupportedDirections = DetermineSupportedDirections(ServerSupportedCourses);
        }

        /// <summary>
        /// Replace makes Json.NET build a new dictionary and assign it through the setter, so
        /// SupportedDirections is recomputed. Reusing the existing dictionary would add entries
        /// into the default map without running the setter.
        /// </summary>
        [JsonProperty(PropertyName = "courses", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public Dictionary<string, string[]> ServerSupportedCourses {
            get { return _serverSupportedDirections; }
            set {
                _serverSupportedDirections = value;
                SupportedDirections = DetermineSupportedDirections(value);
            }
        }

        public Dictionary<string, string[]> SupportedDirections { get; set; }

        /// <summary>
        /// Keeps a from-language only if the app supports it and at least one of its targets is an
        /// app learning language. Intersect keeps the server's order and drops duplicates. In the
        /// default map, "zs" is dropped because it is not an app from-language.
        /// </summary>
        private Dictionary<string, string[]> DetermineSupportedDirections(
                Dictionary<string, string[]> serverDirections) {
            Dictionary<string, string[]> supportedDirections = new Dictionary<string, string[]>();
            foreach (KeyValuePair<string, string[]> pair in serverDirections) {
                if (AppSupportedFromLanguages.Contains(pair.Key)) {
                    IEnumerable<string> directions =
                        pair.Value.Intersect(AppSupportedLearningLanguages);
                    if (directions.Any()) {
                        supportedDirections.Add(pair.Key, directions.ToArray());
                    }
                }
            }
            return supportedDirections;
        }
    }
}
