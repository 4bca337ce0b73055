/*
 * A listening exercise in which the learner types what an audio prompt says. After deserialization
 * it turns off text prediction and derives the normal and slow audio sources from the tts value.
 * Grade stores the typed guess and passes this element to DuoApi.GetSolution, then copies the
 * returned element's Correct flag.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Taldeno.Util;
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ListenElement : SessionElement
    {
        [JsonProperty(PropertyName = "guess")]
        public string Guess { get; set; }

        [JsonProperty(PropertyName = "prompt")]
        public string Text { get; set; }

        [JsonProperty(PropertyName = "tts")]
        public string Tts { get; set; }

        public string AudioSource { get; set; }
        public string AudioSourceSlow { get; set; }
        public bool AutoPlayAudioSource { get; set; }
        public bool AutoPlayAudioSourceSlow { get; set; }

        [OnDeserialized]
        public void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            IsTextPredictionEnabled = false;
            AudioSource = Tts;
            // The slow variant is the tts value with "_slow" appended; for example, "abc" gives
            // "abc_slow".
            AudioSourceSlow = Tts + "_slow";
        }

        public override async Task<SessionElement> Grade(object guess)
        {
            // Set before the call because the whole element, including Guess, is handed to
            // GetSolution.
            Guess = (string) guess;
            var session = await DuoApi.GetSolution(this);
            Correct = session.Correct;
            // Returns the element from GetSolution, which need not be this instance.
            return session;
        }
    }
}
