/*
 * Models a multiple-choice challenge whose options each carry a phrase and an image URL, with
 * CorrectIndex naming the right option. After deserialization it localizes the header and sets
 * CorrectSolutions to the correct option's phrase. Grading is a synchronous string comparison
 * returned as an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Taldeno.Util;
using Newtonsoft.Json;
using Windows.UI.Xaml.Media.Imaging;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SelectElement : SessionElement
    {
        [JsonProperty(PropertyName = "prompt")]
        public string Prompt { get; set; }

        [JsonProperty(PropertyName = "correctIndex")]
        public int CorrectIndex { get; set; }

        /// <summary>
        /// Not serialized; built from Prompt after loading.
        /// </summary>
        public string Hint { get; set; }

        [JsonProperty(PropertyName = "choices")]
        public SelectOption[] Options { get; set; }

        [OnDeserialized]
        public void PostDeserialize(StreamingContext context)
        {
            this.Hint = Utils.GetString("selectChallengeHeader/text", new Dictionary<string, dynamic> { { "prompt", this.Prompt } });
            // CorrectIndex must fall within Options, or this throws during deserialization.
            this.CorrectSolutions = new string[] { this.Options[this.CorrectIndex].Phrase };
        }
        
        public override Task<SessionElement> Grade(object guess)
        {
            // The guess must be a string; == on strings is an ordinal, case-sensitive match.
            this.Correct = (string)guess == this.Options[this.CorrectIndex].Phrase;
            return Task.FromResult((SessionElement) this);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SelectOption
    {
        [JsonProperty(PropertyName = "tts")]
        public string Tts { get; set; }

        [JsonProperty(PropertyName = "phrase")]
        public string Phrase { get; set; }

        [JsonProperty(PropertyName = "image")]
        public string Image { get; set; }

        public BitmapImage ImageSource { get; set; }

        [OnDeserialized]
        public void PostDeserialize(StreamingContext context)
        {
            // Image must be an absolute URI; a null or relative value makes the Uri constructor
            // throw.
            this.ImageSource = new BitmapImage(new Uri(this.Image));
        }
    }
}
