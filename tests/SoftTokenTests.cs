/*
 * Tests SoftToken on a plain SoftHSM token labelled "Identification and Signature", started
 * through Hsm.Start with Hsm.SoftTokenEntry and no card. Token() creates the token and returns the
 * single one the manager finds, so each test that calls it starts from a new token. The tests
 * check PIN retry counters and locking per PinType, the PUK and its own counter, and PIN change.
 * They also walk one certificate through CSR, download, listing, sign, verify, decrypt and delete,
 * and check the JSON names of the model types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Token.Models;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Xunit;

namespace Tokens.Tests
{
    /// <summary>
    /// It has no base class, so no card process runs and the reader and serial environment
    /// variables are not set.
    /// </summary>
    public class SoftTokenTests
    {
        private static IToken Token()
        {
            Hsm.CreateTokens("Identification and Signature");
            // Single throws unless the manager finds exactly one token.
            return Hsm.Start(Hsm.SoftTokenEntry).GetAvailableTokens().Single();
        }

        /// <summary>
        /// Returns the PKCS#11 return value of a login expected to fail, so tests can tell
        /// CKR_PIN_INCORRECT from CKR_PIN_LOCKED.
        /// </summary>
        private static CKR LoginError(IToken token, PinType type, string pin)
        {
            return Assert.Throws<Pkcs11Exception>(() => token.Login(type, Hsm.Secure(pin))).RV;
        }

        [Fact]
        public void WrongPinsCountDownPerPinTypeUntilLocked()
        {
            IToken token = Token();
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            token.Logout(PinType.Authentication);
            // A second Logout while already logged out must not throw.
            token.Logout(PinType.Authentication);

            Assert.Equal(CKR.CKR_PIN_INCORRECT, LoginError(token, PinType.Authentication, "0000"));
            Assert.False(token.IsPinFinalTry(PinType.Authentication));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, LoginError(token, PinType.Authentication, "0000"));
            // After two wrong PINs Authentication is on its final try, while the Signature counter
            // is untouched.
            Assert.True(token.IsPinFinalTry(PinType.Authentication));
            Assert.False(token.IsPinFinalTry(PinType.Signature));
            // The third wrong PIN reports CKR_PIN_LOCKED straight away; the card-based test class
            // sees CKR_PIN_INCORRECT at this step.
            Assert.Equal(CKR.CKR_PIN_LOCKED, LoginError(token, PinType.Authentication, "0000"));
            Assert.True(token.IsPinBlocked(PinType.Authentication));
            Assert.False(token.IsPinFinalTry(PinType.Authentication));
            Assert.False(token.IsPinBlocked(PinType.Signature));
            // Once locked, even the right PIN 1234 is refused with CKR_PIN_LOCKED.
            Assert.Equal(CKR.CKR_PIN_LOCKED, LoginError(token, PinType.Authentication, "1234"));
        }

        [Fact]
        public void UnblockPinWithThePukSetsTheNewPinAndRefillsTheCounter()
        {
            IToken token = Token();
            // A one-digit new PIN fails with CKR_PIN_LEN_RANGE, and the following login shows PIN
            // 1234 unchanged.
            Assert.Equal(CKR.CKR_PIN_LEN_RANGE, Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.Authentication, Hsm.Secure("1"), Hsm.Secure("123456"))).RV);
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            token.Logout(PinType.Authentication);
            LoginError(token, PinType.Authentication, "0000");
            LoginError(token, PinType.Authentication, "0000");
            // Two failures leave one try; unblocking with the PUK sets PIN 4321 and resets the
            // counter, so the type is no longer on its final try.
            token.UnblockPIN(PinType.Authentication, Hsm.Secure("4321"), Hsm.Secure("123456"));
            Assert.False(token.IsPinFinalTry(PinType.Authentication));
            token.Login(PinType.Authentication, Hsm.Secure("4321"));
        }

        [Fact]
        public void WrongPuksCountDownUntilThePukIsBlocked()
        {
            IToken token = Token();
            // Nine wrong PUKs each give CKR_PIN_INCORRECT and leave the PUK usable.
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal(CKR.CKR_PIN_INCORRECT, Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.Authentication, Hsm.Secure("4321"), Hsm.Secure("000000"))).RV);
            }
            Assert.False(token.IsPukBlocked(PinType.Authentication));
            // The tenth wrong PUK gives CKR_PIN_LOCKED, and from then on the right PUK 123456 is
            // refused as well.
            Assert.Equal(CKR.CKR_PIN_LOCKED, Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.Authentication, Hsm.Secure("4321"), Hsm.Secure("000000"))).RV);
            Assert.Equal(CKR.CKR_PIN_LOCKED, Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.Authentication, Hsm.Secure("4321"), Hsm.Secure("123456"))).RV);
            // The PUK was only tried through Authentication, yet Signature reports it blocked, so
            // both types share one PUK counter.
            Assert.True(token.IsPukBlocked(PinType.Signature));
        }

        [Fact]
        public void ChangePinThenLoginWithTheNewPin()
        {
            IToken token = Token();
            token.ChangePIN(PinType.Authentication, Hsm.Secure("1234"), Hsm.Secure("5678"));
            // After the change, the old PIN 1234 counts as a wrong PIN.
            Assert.Equal(CKR.CKR_PIN_INCORRECT, LoginError(token, PinType.Authentication, "1234"));
            token.Login(PinType.Authentication, Hsm.Secure("5678"));
        }

        [Fact]
        public void CertificateLifecycle()
        {
            IToken token = Token();
            token.Login(PinType.Authentication, Hsm.Secure("1234"));

            // GenerateCsr: signed by a new key pair with SoftToken's CKA_ID, reused the second time.
            var csr = token.GenerateCsr(PinType.Authentication, "CN=Test User, O=Test Org", Hsm.IdentificationKey);
            Assert.True(csr.Verify());
            // BouncyCastle's X509Name drops the space after the comma, so "CN=Test User, O=Test
            // Org" reads back as "CN=Test User,O=Test Org".
            Assert.Equal("CN=Test User,O=Test Org", csr.GetCertificationRequestInfo().Subject.ToString());
            // Exactly one private key has CKA_ID 0x42 after the first CSR, and still one after the
            // second.
            Assert.Single(Hsm.Find(token, PinType.Authentication, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), (CKA.CKA_ID, new byte[] { 0x42 })));
            var again = token.GenerateCsr(PinType.Authentication, "CN=Test User, O=Test Org", Hsm.IdentificationKey);
            Assert.Equal(csr.GetPublicKey(), again.GetPublicKey());
            Assert.Single(Hsm.Find(token, PinType.Authentication, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), (CKA.CKA_ID, new byte[] { 0x42 })));

            // DownloadCertificate: beside its key pair, listed with the label "CN, O".
            var ca = new TestCa();
            var certificate = ca.Issue(csr);
            token.DownloadCertificate(certificate);
            var listed = Assert.Single(token.GetCertificates(PinType.Authentication));
            Assert.Equal(certificate.Thumbprint, listed.Thumbprint);
            // A certificate downloaded to the token is listed as not read-only.
            Assert.False(listed.ReadOnly);
            using (ISession session = token.GetTokenSlots()[PinType.Authentication].OpenSession(SessionType.ReadOnly))
            {
                var handle = session.FindAllObjects(new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) }).Single();
                // Trace: subject CN=Test User, O=Test Org gives the label "Test User, Test Org".
                Assert.Equal("Test User, Test Org", session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_LABEL })[0].GetValueAsString());
            }
            // The CA's own certificate has no matching key pair on the token, so downloading it
            // throws TokenException.
            Assert.Throws<TokenException>(() => token.DownloadCertificate(ca.Certificate));

            // Sign, Verify and Decrypt with the certificate's key.
            byte[] data = Encoding.UTF8.GetBytes("data to sign");
            byte[] signature = token.Sign(PinType.Authentication, certificate, data, Hsm.Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS));
            var publicKey = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            Assert.True(publicKey.VerifyData(data, "SHA256", signature));
            Assert.True(token.Verify(PinType.Authentication, certificate, data, signature, Hsm.Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS)));
            // Altered data makes Verify return false rather than throw.
            Assert.False(token.Verify(PinType.Authentication, certificate, Encoding.UTF8.GetBytes("altered"), signature, Hsm.Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS)));
            // Encrypt with fOAEP false uses PKCS#1 v1.5 padding, which matches CKM_RSA_PKCS on the
            // decrypting side.
            byte[] encrypted = publicKey.Encrypt(data, false);
            Assert.Equal(data, token.Decrypt(PinType.Authentication, certificate, encrypted, Hsm.Mechanisms.Create(CKM.CKM_RSA_PKCS)));

            // DeleteCertificate: gone, and a second delete finds nothing.
            token.DeleteCertificate(certificate);
            Assert.Empty(token.GetCertificates(PinType.Authentication));
            // A second delete finds no certificate and throws TokenException.
            Assert.Throws<TokenException>(() => token.DeleteCertificate(certificate));
        }

        [Fact]
        public void ModelsUseTheShortJsonNames()
        {
            string json = JsonConvert.SerializeObject(new KeySpec { Algorithm = AlgorithmType.Rsa, Specification = "2048", Type = KeySpecType.Sign, KeyId = "Signature" });
            // Properties serialize as alg, spec, type and keyId in declaration order, and enum
            // values as lowercase strings.
            Assert.Equal("{\"alg\":\"rsa\",\"spec\":\"2048\",\"type\":\"sign\",\"keyId\":\"Signature\"}", json);
            Assert.Equal(KeySpecType.Sign, JsonConvert.DeserializeObject<KeySpec>(json).Type);
            Assert.Equal("[\"basic\",\"signature\"]", JsonConvert.SerializeObject(new[] { PinType.Authentication, PinType.Signature }));
            // PinType.Authentication travels as "basic" in both directions, and Signature as
            // "signature".
            Assert.Equal(PinType.Authentication, JsonConvert.DeserializeObject<PinType>("\"basic\""));
            Assert.Equal(KeySpecType.Auth, JsonConvert.DeserializeObject<KeySpecType>("\"auth\""));
        }
    }
}
