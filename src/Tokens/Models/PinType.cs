using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Tokens.Models
{
    /// <summary>
    /// This enum defines what kind of PIN that should be used when login in HSM and when doing operations like sign/verify and encrypt/decrypt.
    /// The token has two PINs: one for authentication and one for signature.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PinType
    {
        /// <summary>
        /// The JSON value for authentication is "basic", which differs from the member name; stored
        /// or sent data depends on these strings.
        /// </summary>
        [EnumMember(Value = "basic")]
        Authentication,
        [EnumMember(Value = "signature")]
        Signature
    }
}
