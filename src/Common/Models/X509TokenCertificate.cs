using System.Security.Cryptography.X509Certificates;

namespace Common.Models
{
    /// <summary>
    /// A certificate read from a token; ReadOnly when the token marks it not modifiable.
    /// </summary>
    public class X509TokenCertificate : X509Certificate2
    {
        public X509TokenCertificate(byte[] rawData, bool readOnly) : base(rawData)
        {
            ReadOnly = readOnly;
        }

        public bool ReadOnly { get; }
    }
}
