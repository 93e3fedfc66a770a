/*
 * Two key purposes, which Newtonsoft.Json writes and reads as the strings "auth" and "sign"
 * instead of numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Token.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum KeySpecType
    {
        [EnumMember(Value = "auth")]
        Auth,
        [EnumMember(Value = "sign")]
        Sign,
    }
}
