/*
 * String identifiers for three authentication keys and three signature keys, plus one extra key of
 * each kind. The Unspecified constant is null.
 */
using System.Security.Cryptography;

namespace Tokens.Models
{
    public static class AvailableKeyIds
    {
        public const string Unspecified = null;

        public const string AuthenticationKey1 = "Identification";
        public const string AuthenticationKey2 = "IdentificationB";
        public const string AuthenticationKey3 = "IdentificationC";
        public const string AuthenticationExtraKey = "ADD_Identification";

        public const string SignatureKey1 = "Signature";
        public const string SignatureKey2 = "SignatureB";
        public const string SignatureKey3 = "SignatureC";
        public const string SignatureExtraKey = "ADD_Signature";
    }
}
