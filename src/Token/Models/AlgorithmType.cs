/*
 * Defines the only key algorithm value, which Newtonsoft.Json writes and reads as the string
 * "rsa".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Token.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AlgorithmType
    {
        [EnumMember(Value = "rsa")]
        Rsa
    }
}
