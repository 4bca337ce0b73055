/*
 * Gives JSON models a shared opt-in "metadata" dictionary that holds arbitrary values under string
 * keys.
 */
using System.Collections.Generic;
using System.Resources;
using Newtonsoft.Json;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Base
    {        
        [JsonProperty(PropertyName = "metadata")]
        public Dictionary<string, object> Metadata { get; set; }
    }
}
