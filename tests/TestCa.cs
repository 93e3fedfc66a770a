/*
 * Acts as a small certificate authority in memory. The constructor makes a 2048-bit RSA key with
 * BouncyCastle and issues Certificate to itself. The public Issue first checks a CSR's signature,
 * then builds a v3 certificate from the CSR's subject and public key, signed SHA256withRSA with
 * the CA key, and returns it as an X509Certificate2.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Tokens.Tests
{
    /// <summary>
    /// A certificate authority of the test's own, issuing certificates for CSRs made on a token.
    /// </summary>
    public class TestCa
    {
        /// <summary>
        /// Static, so all TestCa instances share one counter; each issued certificate takes the
        /// next value, starting at 1.
        /// </summary>
        private static int serial = 1;
        private readonly AsymmetricCipherKeyPair key;
        private readonly X509Name name = new X509Name("CN=Test CA, O=Tests");

        public TestCa()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            key = generator.GenerateKeyPair();
            Certificate = Issue(name, key.Public);
        }

        public X509Certificate2 Certificate { get; }

        public X509Certificate2 Issue(Pkcs10CertificationRequest csr)
        {
            // A CSR whose signature does not verify throws InvalidOperationException and gets no
            // certificate.
            Assert(csr.Verify(), "CSR signature");
            var info = csr.GetCertificationRequestInfo();
            return Issue(info.Subject, csr.GetPublicKey());
        }

        private X509Certificate2 Issue(X509Name subject, AsymmetricKeyParameter publicKey)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(serial++));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(subject);
            // The validity runs from one day back to thirty days ahead, so a certificate is valid
            // as soon as it is issued.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(publicKey);
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
            // Reloading the DER encoding as X509Certificate2 gives tests Thumbprint and
            // PublicKey.Key.
            return new X509Certificate2(certificate.GetEncoded());
        }

        private static void Assert(bool condition, string what)
        {
            if (!condition) throw new InvalidOperationException(what + " does not verify");
        }
    }
}
