/*
 * Describes one key as a JSON object with its algorithm, specification text, type and key id, each
 * stored under the short name in its JsonProperty attribute.
 */
using Common.Models;
using Newtonsoft.Json;

namespace Token.Models
{
    public class KeySpec : JsonData<KeySpec>
    {
        [JsonProperty("alg")]
        public AlgorithmType Algorithm { get; set; }
        [JsonProperty("spec")]
        public string Specification { get; set; }
        [JsonProperty("type")]
        public KeySpecType Type { get; set; }
        [JsonProperty("keyId")]
        public string KeyId { get; set; }
    }

}
