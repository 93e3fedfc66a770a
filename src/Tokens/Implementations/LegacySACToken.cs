using NLog;
using Net.Pkcs11Interop.HighLevelAPI;
using System;

namespace Tokens.Implementations
{
    /// <summary>
    /// This class is used to provide compatibility for legacy tokens which did not store the
    /// key and certificate id value with the familiar readable key identifier. The reason for
    /// this implementation is that the PDK personalization tool does not set the key identifier
    /// attribute, but only the PKCS#11 specified ID value.
    ///
    /// The PDK tool uses the values 0x45 for identity and 0x46 for signature (which is not relevant
    /// for this token type) encoded as hex.
    ///
    /// This class need to override the lookup of KeyHandle.
    /// </summary>
    public class LegacySACToken : SACToken
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The key is searched by a fixed CKA_ID that comes from the key name. This returns false
        /// for an unknown name, even though the search still runs with a null ID.
        /// </summary>
        protected override bool FindKeyHandle(ISession session, string keyId, Boolean privateKey, out IObjectHandle keyHandle, out byte[] ckaId)
        {
            ckaId = GetCkaIdFromKeyId(keyId);
            keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
            return keyHandle != null && ckaId != null;
        }

        /// <summary>
        /// Returns 0x45 for the Identification names and 0x46 for the Signature names. Any other
        /// name gives null and is logged as an error.
        /// </summary>
        private byte[] GetCkaIdFromKeyId(string keyId)
        {
            byte[] result = null;
            switch (keyId)
            {
                case "Identification":
                case "IdentificationB":
                case "IdentificationC":
                case "ADD_Identification":
                    result = new byte[] { 0x45 };
                    break;
                case "Signature":
                case "SignatureB":
                case "SignatureC":
                case "ADD_Signature":
                    result = new byte[] { 0x46 };
                    break;
                default:
                    Log.Error("Unknown Key ID: {0}", keyId);
                    break;
            }
            return result;
        }
    }
}
