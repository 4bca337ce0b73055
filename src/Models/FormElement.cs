/*
 * A fill-in-the-blank exercise in which one of several strings is chosen. After deserialization it
 * splits the prompt into the text before and after the blank and records the correct choice as the
 * only accepted solution. It then randomly drops wrong choices until at most four remain. Grade
 * compares the picked string with that correct choice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Taldeno.Util;
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FormElement : SessionElement
    {
        private static readonly int MaxChoicesShown = 4;

        [JsonProperty(PropertyName = "choices")] public string[] Choices { get; set; }

        [JsonProperty(PropertyName = "promptPieces")] public string[] PromptPieces { get; set; }

        [JsonProperty(PropertyName = "correctIndex")] public int CorrectIndex { get; set; }

        public string BeforeBlank { get; set; }
        public string AfterBlank { get; set; }
        public string CorrectChoice { get; set; }

        [OnDeserialized]
        public void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            // Expects at least two prompt pieces; only the first two are used.
            BeforeBlank = PromptPieces[0];
            AfterBlank = PromptPieces[1];
            CorrectChoice = Choices[CorrectIndex];
            CorrectSolutions = new[] {CorrectChoice};

            var choiceList = new List<string>(Choices);
            // Removes random wrong entries one at a time, so six choices lose two wrong ones. A
            // pick that lands on the correct choice simply retries. Remove drops the first equal
            // string, so duplicates go one by one.
            while (choiceList.Count > MaxChoicesShown)
            {
                var wrongChoice = choiceList[Utils.Random.Next(choiceList.Count)];
                if (wrongChoice != CorrectChoice)
                {
                    choiceList.Remove(wrongChoice);
                }
            }

            Choices = choiceList.ToArray();
        }

        public override Task<SessionElement> Grade(object guess)
        {
            // Compares by string value. A null guess is simply wrong, and a non-string guess fails
            // the cast.
            Correct = (string) guess == CorrectChoice;
            return Task.FromResult<SessionElement>(this);
        }
    }
}
