/*
 * Data shapes for word hints read from JSON: a Hint holds tokens, and each token has an index, its
 * text value and a HintTable laid out in the companion model file.
 */
using System;
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Hint
    {
        [JsonProperty(PropertyName = "tokens")] public HintToken[] Tokens { get; set; }

        [JsonObject(MemberSerialization.OptIn)]
        public class HintToken
        {
            [JsonProperty(PropertyName = "index")] public int Index { get; set; }

            [JsonProperty(PropertyName = "value")] public string Value { get; set; }

            [JsonProperty(PropertyName = "hint_table")] public HintTable HintTable { get; set; }
        }
    }
}
