/*
 * Tests implementations that serve both PinTypes from one SoftHSM token with one PIN, reached
 * through a card library started with this class's ATR. Token() labels the token, starts the card,
 * stores the manager for the reader test and checks the concrete type by full name. The tests
 * cover a serial number taken from the label or else from the base constructor, login and logout
 * per PinType, and two key pairs on the same token. They also check per-type certificates, PUK
 * unblock per PinType, how the retry counters move, reuse of an existing key by the legacy
 * implementation, and the card reader listing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Net.Pkcs11Interop.Common;
using Token.Models;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Xunit;

namespace Tokens.Tests
{
    /// <summary>
    /// A SoftHSM token shown as an eToken card by the middleware stand-in.
    /// </summary>
    public class SacTokenTests : StandInCardTests
    {
        /// <summary>
        /// The same ATR goes to the base constructor, which inserts the card, and to Hsm.StartCard
        /// in Token.
        /// </summary>
        private const string CardAtr = "3BD518008131FE7D8073C82110F4";
        /// <summary>
        /// Set by each Token() call and read by the reader test; it stays null if Token has not
        /// been called.
        /// </summary>
        private ITokenManager manager;

        /// <summary>
        /// This serial is returned when the label gives none: the label "Identification" yields
        /// 2070123456.
        /// </summary>
        public SacTokenTests() : base(CardAtr, "2070123456")
        {
        }

        /// <summary>
        /// With the default label "Card #4711" the serial is 4711; a label without that form falls
        /// back to the constructor's serial.
        /// </summary>
        private IToken Token(string label = "Card #4711", string implementation = "SACToken")
        {
            Hsm.CreateTokens(label);
            manager = Hsm.StartCard("libeToken.so", CardAtr, implementation);
            // Single throws unless exactly one token is available.
            IToken token = manager.GetAvailableTokens().Single();
            // The implementation name must match a class name in Tokens.Implementations, or this
            // assertion fails.
            Assert.Equal("Tokens.Implementations." + implementation, token.GetType().FullName);
            return token;
        }

        [Fact]
        public void SerialNumberComesFromTheCardLabelElsePkcs11()
        {
            Assert.Equal("4711", Token().GetSerialNumber());
            Assert.Equal("2070123456", Token("Identification").GetSerialNumber());
        }

        [Fact]
        public void LoginWithBothPinTypes()
        {
            IToken token = Token();
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            token.Logout(PinType.Authentication);
            // The Signature login takes the same PIN 1234 as Authentication, because both use one
            // token.
            token.Login(PinType.Signature, Hsm.Secure("1234"));
            token.Logout(PinType.Signature);
            Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("0000")));
        }

        [Fact]
        public void KeysCertificatesAndSigning()
        {
            IToken token = Token();
            token.Login(PinType.Authentication, Hsm.Secure("1234"));

            var identificationCsr = token.GenerateCsr(PinType.Authentication, "CN=Card Holder, O=Test Org", Hsm.IdentificationKey);
            // The Signature CSR is made with only the earlier Authentication login.
            var signatureCsr = token.GenerateCsr(PinType.Signature, "CN=Card Holder, O=Test Org", Hsm.SignatureKey);
            Assert.True(identificationCsr.Verify());
            Assert.True(signatureCsr.Verify());
            // A second CSR for the identification key spec reuses the existing pair, so its public
            // key is the same.
            Assert.Equal(identificationCsr.GetPublicKey(), token.GenerateCsr(PinType.Authentication, "CN=Card Holder, O=Test Org", Hsm.IdentificationKey).GetPublicKey());
            // Two private keys in all, one per key spec, and both are visible from the
            // Authentication slot because it is the same token.
            Assert.Equal(2, Hsm.Find(token, PinType.Authentication, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)).Count);
            // The stand-in keeps each pair's container: 1 for identification, 0 for signature.
            foreach (ulong container in new ulong[] { 0, 1 })
            {
                Assert.Single(Hsm.Find(token, PinType.Authentication, (CKA.CKA_CLASS, 0x80005001UL), ((CKA)0x80001229, container)));
            }
            // A KeySpec whose KeyId names neither known key is rejected with TokenException.
            Assert.Throws<TokenException>(() => token.GenerateCsr(PinType.Authentication, "CN=X", new KeySpec { Specification = "2048", KeyId = "Unknown" }));

            var ca = new TestCa();
            var identification = ca.Issue(identificationCsr);
            var signature = ca.Issue(signatureCsr);
            token.DownloadCertificate(identification);
            token.DownloadCertificate(signature);
            Assert.Equal(identification.Thumbprint, Assert.Single(token.GetCertificates(PinType.Authentication)).Thumbprint);
            // Each PinType lists only its own certificate, even though both sit on one token.
            Assert.Equal(signature.Thumbprint, Assert.Single(token.GetCertificates(PinType.Signature)).Thumbprint);

            byte[] data = Encoding.UTF8.GetBytes("data to sign");
            byte[] signed = token.Sign(PinType.Signature, signature, data, Hsm.Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS));
            Assert.True(((RSACryptoServiceProvider)signature.PublicKey.Key).VerifyData(data, "SHA256", signed));
        }

        [Fact]
        public void UnblockBothPinsWithThePuk()
        {
            IToken token = Token();
            foreach (PinType type in new[] { PinType.Authentication, PinType.Signature })
            {
                // A one-digit new PIN fails with CKR_PIN_LEN_RANGE, and the login that follows
                // shows the old PIN 1234 still holds.
                Assert.Equal(CKR.CKR_PIN_LEN_RANGE, Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(type, Hsm.Secure("1"), Hsm.Secure("123456"))).RV);
                token.Login(type, Hsm.Secure("1234"));
                token.Logout(type);
            }
            // One PUK, 123456, unblocks each PinType, and each receives its own new PIN: 1111,
            // then 2222.
            token.UnblockPIN(PinType.Authentication, Hsm.Secure("1111"), Hsm.Secure("123456"));
            token.Login(PinType.Authentication, Hsm.Secure("1111"));
            token.Logout(PinType.Authentication);
            token.UnblockPIN(PinType.Signature, Hsm.Secure("2222"), Hsm.Secure("123456"));
            token.Login(PinType.Signature, Hsm.Secure("2222"));
        }

        [Fact]
        public void SignaturePinStateFollowsTheHardwareCounters()
        {
            IToken token = Token();
            // Local helper that returns the RV of a failed Signature login with PIN 0000.
            CKR WrongPin() => Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("0000"))).RV;
            Assert.Equal(CKR.CKR_PIN_INCORRECT, WrongPin());
            // Trace: one wrong PIN leaves the type neither on its final try nor blocked, and two
            // put it on its final try.
            Assert.False(token.IsPinFinalTry(PinType.Signature));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, WrongPin());
            Assert.True(token.IsPinFinalTry(PinType.Signature));
            Assert.False(token.IsPinBlocked(PinType.Signature));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, WrongPin());
            // After the third wrong PIN it is blocked and no longer on its final try, and even the
            // right PIN then fails with CKR_PIN_LOCKED. The third failure itself still reports
            // CKR_PIN_INCORRECT.
            Assert.True(token.IsPinBlocked(PinType.Signature));
            Assert.False(token.IsPinFinalTry(PinType.Signature));
            Assert.Equal(CKR.CKR_PIN_LOCKED, Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("1234"))).RV);

            // The PUK is not blocked before any of ten wrong attempts and is blocked after the
            // tenth.
            for (int i = 0; i < 10; i++)
            {
                Assert.False(token.IsPukBlocked(PinType.Signature));
                Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.Signature, Hsm.Secure("2222"), Hsm.Secure("000000")));
            }
            Assert.True(token.IsPukBlocked(PinType.Signature));
        }

        [Fact]
        public void LegacySacTokenUsesTheExistingKeyWithId45()
        {
            IToken token = Token(implementation: "LegacySACToken");
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            // A key pair with CKA_ID 0x45 is placed on the token; the CSR must carry its modulus,
            // and a single private key remains.
            byte[] modulus = Hsm.MakeKeyPair(token, new byte[] { 0x45 });
            var csr = token.GenerateCsr(PinType.Authentication, "CN=Card Holder", Hsm.IdentificationKey);
            Assert.Equal(modulus, ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)csr.GetPublicKey()).Modulus.ToByteArrayUnsigned());
            Assert.Single(Hsm.Find(token, PinType.Authentication, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)));
        }

        [Fact]
        public void GetAvailableReadersListsTheCardReader()
        {
            Token();
            // The reader name is the one StandInCardTests puts in STANDIN_READER, and TokenId
            // equals the serial taken from the label.
            var reader = Assert.Single(manager.GetAvailableReaders(), r => r.ReaderId == "Virtual PCD 00 00");
            Assert.True(reader.HasToken);
            Assert.Equal("4711", reader.TokenId);
        }
    }
}
