/*
 * Json.NET models for a hint table: headers, rows of cells carrying hint text, and a list of
 * integer references. Each class opts in, so only properties marked JsonProperty are read.
 */
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class HintTable
    {
        [JsonProperty(PropertyName = "references")] public int[] References { get; set; }

        [JsonProperty(PropertyName = "headers")] public HintHeader[] Headers { get; set; }

        [JsonProperty(PropertyName = "rows")] public HintRow[] Rows { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class HintHeader
    {
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }

        [JsonProperty(PropertyName = "selected")]
        public bool Selected { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class HintRow
    {
        [JsonProperty(PropertyName = "cells")]
        public HintCell[] Cells { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class HintCell
    {
        [JsonProperty(PropertyName = "hint")]
        public string Hint { get; set; }

        /// <summary>
        /// Nullable, so a cell without "colspan" in the JSON stays null and can be told apart from
        /// an explicit 0.
        /// </summary>
        [JsonProperty(PropertyName = "colspan")]
        public int? Colspan { get; set; }
    }
}
