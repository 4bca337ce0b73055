/*
 * Holds one language course as read from JSON: its language pair, whether it is active, its skills
 * grouped into sections, and its shortcut indices. After Json.NET fills the marked properties,
 * PostDeserialize walks every skill once to derive FirstTime and Conquered. Those two flags are
 * not JSON properties, so they carry meaning only on objects produced by deserialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Course
    {
        [JsonProperty(PropertyName = "fromLanguage")]
        public string FromLanguage { get; set; }

        [JsonProperty(PropertyName = "learningLanguage")]
        public string LearningLanguage { get; set; }

        [JsonProperty(PropertyName = "learning")]
        public bool Learning { get; set; }

        [JsonProperty(PropertyName = "skills")]
        public Skill[][] Skills { get; set; }

        /// <summary>
        /// Defaults to an empty array, so a payload without "checkpointTests" leaves Shortcuts
        /// empty rather than null.
        /// </summary>
        [JsonProperty(PropertyName = "checkpointTests")]
        public int[] Shortcuts { get; set; } = new int[0];

        public bool FirstTime { get; set; }

        [JsonProperty(PropertyName = "trackingProperties")]
        public Dictionary<string, object> TrackingProperties { get; set; }

        public bool Conquered { get; set; }

        [OnDeserialized]
        public void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            // With no skills, both derived flags keep their previous values, which is false on a
            // fresh object.
            if (Skills != null)
            {
                var conquered = true;
                var firstTime = true;

                foreach (var section in Skills)
                {
                    foreach (var skill in section)
                    {
                        // Bonus skills never block Conquered. For example, a 5/5 regular skill
                        // plus a 0/3 bonus skill still counts as conquered, and its 5 finished
                        // lessons clear FirstTime.
                        if (!skill.Bonus && skill.FinishedLessons != skill.Lessons)
                        {
                            conquered = false;
                        }
                        if (skill.FinishedLessons > 0)
                        {
                            firstTime = false;
                        }
                    }
                }
                FirstTime = firstTime;
                Conquered = conquered;
            }
        }
    }
}
