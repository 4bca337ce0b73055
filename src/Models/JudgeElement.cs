/*
 * A multiple-choice exercise in which every correct sentence must be selected. Once deserialized,
 * each choice is paired with its index in Options, and the choices at the correct indices become
 * CorrectSolutions. Grade expects the selected indices as a HashSet<int>. It marks the answer
 * correct only when that set matches the correct indices exactly.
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
    public class JudgeElement : SessionElement
    {
        [JsonProperty(PropertyName = "sourceLanguage")]
        public string SourceLanguage { get; set; }

        [JsonProperty(PropertyName = "targetLanguage")]
        public string TargetLanguage { get; set; }
        
        [JsonProperty(PropertyName = "prompt")]
        public string Text { get; set; }

        [JsonProperty(PropertyName = "choices")]
        public string[] Choices { get; set; }

        [JsonProperty(PropertyName = "correctIndices")]
        public int[] CorrectIndices { get; set; }

        public JudgeOption[] Options { get; set; } 

        public class JudgeOption
        {
            public int Index { get; set; }
            public string Sentence { get; set; }
        }

        [OnDeserialized]
        public void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            // Options mirrors Choices one to one and keeps each sentence's original index, so a
            // selection maps back to CorrectIndices.
            Options = new JudgeOption[Choices.Length];
            for (var i = 0; i < Choices.Length; i++)
            {
                Options[i] = new JudgeOption { Index = i, Sentence = Choices[i] };
            }

            var list = new List<string>();
            // Keeps the order of Choices. With choices A, B, C and correct indices [2, 0], the
            // solutions come out as A then C.
            for (var i = 0; i < Choices.Length; i++)
            {
                if (CorrectIndices.Contains(i))
                    list.Add(Choices[i]);
            }

            CorrectSolutions = list.ToArray();
        }

        public override Task<SessionElement> Grade(object guess)
        {
            // SetEquals ignores order and duplicates, so {0, 2} matches [2, 0]. Any missing or
            // extra index makes the answer wrong, and a null guess is wrong.
            Correct = guess != null && ((HashSet<int>) guess).SetEquals(CorrectIndices);
            return Task.FromResult<SessionElement>(this);
        }
    }
}
