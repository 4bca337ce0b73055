/*
 * Models a learning session read from JSON, holding its challenges, hearts, timing, XP and learned
 * skills. After loading, the raw "type" string is mapped to a SessionType. Hearts and the untimed
 * flag are then overwritten locally, whatever the JSON said.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Session : Base
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string TypeString { get; set; }
        /// <summary>
        /// Not serialized; set only from TypeString in PostDeserialize.
        /// </summary>
        public SessionType Type { get; set; }

        /// <summary>
        /// "CHECKPOINT_TEST" maps to Shortcut; any string not listed makes the lookup in
        /// PostDeserialize throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, SessionType> TypeMapping = new Dictionary<string, SessionType>
            {
                {"LESSON", SessionType.Lesson},
                {"SKILL_TEST", SessionType.SkillTest},
                {"SKILL_PRACTICE", SessionType.SkillPractice},
                {"CHECKPOINT_TEST", SessionType.Shortcut},
                {"GLOBAL_PRACTICE", SessionType.GlobalPractice},
                {"PLACEMENT_TEST", SessionType.PlacementTest}
            };

        [JsonProperty(PropertyName = "beginner")]
        public bool Beginner { get; set; }

        /// <summary>
        /// Each entry is built by SessionElement's converter according to its own "type" field.
        /// </summary>
        [JsonProperty(PropertyName = "challenges")]
        public SessionElement[] SessionElements { get; set; }

        [JsonProperty(PropertyName = "heartsLeft")]
        public int HeartsLeft { get; set; }

        [JsonProperty(PropertyName = "heartBonus")]
        public int HeartBonus { get; set; }

        [JsonProperty(PropertyName = "failed")]
        public bool Failed { get; set; }

        [JsonProperty(PropertyName = "startTime")]
        public long StartTime { get; set; }

        [JsonProperty(PropertyName = "endTime")]
        public long EndTime { get; set; }

        [JsonProperty(PropertyName = "untimed")]
        public bool Untimed { get; set; }

        [JsonProperty(PropertyName = "xpGain")]
        public int XpGain { get; set; }

        [JsonProperty(PropertyName = "learnedSkills")]
        public Skill[] LearnedSkills { get; set; }

        [JsonProperty(PropertyName = "trackingProperties")]
        public Dictionary<string, dynamic> TrackingProperties { get; set; }

        [OnDeserialized]
        private void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            this.Type = TypeMapping[this.TypeString];
            // Beginners get 4 hearts and everyone else 3, replacing any heartsLeft value from the
            // JSON.
            this.HeartsLeft = (this.Beginner ? 4 : 3);
            this.Untimed = true;
        }
    }
}
