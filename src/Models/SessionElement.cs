/*
 * Provides the abstract base for session challenges. A nested converter picks the concrete
 * subclass from the JSON "type" field and then fills that instance from the same buffered JSON.
 * Shared result fields live here, such as correctness, solutions and the blame message. Subclasses
 * implement Grade, which returns the element to treat as the graded result, either itself or
 * another instance. After deserialization the blame message is normalized for display.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Taldeno.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    [JsonConverterAttribute(typeof(SessionElementConverter))]
    public abstract class SessionElement : Base
    {
        /// <summary>
        /// The subtype cannot be known from the declared type alone, so creation is driven by the
        /// JSON content instead.
        /// </summary>
        private class SessionElementConverter : CustomCreationConverter<SessionElement>
        {
            public override SessionElement Create(Type objectType)
            {
                // The content-free overload cannot pick a subclass, so it refuses; ReadJson calls
                // the JObject overload instead.
                throw new NotSupportedException();
            }

            public SessionElement Create(Type objectType, JObject jObject)
            {
                // A missing or unrecognized "type" falls through to the default case and throws
                // NotSupportedException.
                switch ((string) jObject.Property("type"))
                {
                    case "form":
                        return new FormElement();
                    case "judge":
                        return new JudgeElement();
                    case "listen":
                        return new ListenElement();
                    case "name":
                        return new NameElement();
                    case "select":
                        return new SelectElement();
                    case "translate":
                        return new TranslateElement();
                    default:
                        throw new NotSupportedException();
                }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // The whole object is buffered first so "type" can be read before any property is
                // populated.
                var jObject = JObject.Load(reader);

                var target = Create(objectType, jObject);
                // A fresh reader over the buffered object is needed because the original reader
                // has already been consumed.
                serializer.Populate(jObject.CreateReader(), target);

                return target;
            }
        }

        public abstract Task<SessionElement> Grade(object guess);

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "type")]
        // ReSharper disable once InconsistentNaming
        public string Type { get; set; }

        [JsonProperty(PropertyName = "newWords")]
        public string[] NewWords { get; set; }

        [JsonProperty(PropertyName = "correct")]
        public bool Correct { get; set; }

        [JsonProperty(PropertyName = "closestTranslation")]
        public string ClosestTranslation { get; set; }

        [JsonProperty(PropertyName = "blameMessage")]
        public string BlameMessage { get; set; }

        [JsonProperty(PropertyName = "correctSolutions")]
        public string[] CorrectSolutions { get; set; }

        [JsonProperty(PropertyName = "solutionTranslation")]
        public string SolutionTranslation { get; set; }

        [JsonProperty(PropertyName = "timeTaken")]
        public double? TimeTaken { get; set; }
        /// <summary>
        /// Not serialized; kept only locally.
        /// </summary>
        public double StartTime { get; set; }

        public bool IsTextPredictionEnabled { get; set; }

        [OnDeserialized]
        private void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            if (this.BlameMessage != null) {
                // Trims the message, applies ToDesignCase, then collapses every whitespace run,
                // including newlines, to a single space.
                this.BlameMessage = Regex.Replace(this.BlameMessage.Trim().ToDesignCase(), @"\s+", " ");
                // The lazy tag pattern strips markup such as "<b>" and "</b>" from "<b>x</b>",
                // leaving "x".
                this.BlameMessage = Regex.Replace(this.BlameMessage, "<[^<]+?>", "");
            }
        }
    }
}
