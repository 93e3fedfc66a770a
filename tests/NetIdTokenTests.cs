/*
 * Tests a token implementation that spreads over two SoftHSM tokens, one per PinType, and is
 * reached through a card library started with this class's ATR. Token() creates the tokens through
 * Hsm, starts the card with the chosen implementation name and returns the one token the manager
 * assembles, or null if there is none. The tests then check which slot each PinType maps to, how
 * the serial number is found, and login on each slot. They also cover CSR, certificate and signing
 * on both slots, PIN unblock and change, and how the legacy implementation reuses an existing key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Tokens.Implementations;
using Tokens.Models;
using Xunit;

namespace Tokens.Tests
{
    /// <summary>
    /// Two SoftHSM tokens, "Identification" (PIN 1234, SO PIN 123456) and "Signature" (5678,
    /// 567890), shown as one Net iD card by the middleware stand-in.
    /// </summary>
    public class NetIdTokenTests : StandInCardTests
    {
        /// <summary>
        /// The same ATR goes to the base constructor, which inserts the card, and to Hsm.StartCard
        /// in Token, so both always agree.
        /// </summary>
        private const string CardAtr = "3B7F96000080318065B0846160FB120FFD829000";

        /// <summary>
        /// The serial given here is what GetSerialNumber returns while the token holds no serial
        /// data object; the first assertion of the serial test expects exactly this value.
        /// </summary>
        public NetIdTokenTests() : base(CardAtr, "9752001234")
        {
        }

        /// <summary>
        /// SingleOrDefault gives null when the manager assembles no token and throws when it
        /// assembles several; with signatureOnly set, the null case is reached.
        /// </summary>
        private static IToken Token(string implementation = "NetIDToken", bool signatureOnly = false)
        {
            Hsm.CreateTokens();
            // The Identification token is created with Hsm's default PINs, which the tests use as
            // 1234 for login and 123456 for unblocking.
            if (!signatureOnly) Hsm.CreateToken("Identification");
            Hsm.CreateToken("Signature", "5678", "567890");
            return Hsm.StartCard("libiidp11.so", CardAtr, implementation).GetAvailableTokens().SingleOrDefault();
        }

        private static string Label(ISlot slot)
        {
            return slot.GetTokenInfo().Label;
        }

        [Fact]
        public void InitMapsEachPinTypeToItsOwnSlot()
        {
            IToken token = Token();
            Assert.IsType<NetIDToken>(token);
            Assert.Equal("Identification", Label(token.GetTokenSlots()[PinType.Authentication]));
            Assert.Equal("Signature", Label(token.GetTokenSlots()[PinType.Signature]));
            // With only the Signature token present, no token is assembled, so a missing
            // Identification slot yields null rather than a half-built token.
            Assert.Null(Token(signatureOnly: true));
        }

        [Fact]
        public void SerialNumberIsReadFromTheCardSerialNumberObjectElsePkcs11()
        {
            IToken token = Token();
            Assert.Equal("9752001234", token.GetSerialNumber());
            using (ISession session = token.GetTokenSlots()[PinType.Authentication].OpenSession(SessionType.ReadWrite))
            {
                var factory = session.Factories.ObjectAttributeFactory;
                // A public token data object labelled "Card Serial Number" is written to the
                // Authentication slot, and its UTF-8 value is used verbatim as the serial, prefix
                // included.
                session.CreateObject(new List<IObjectAttribute> { factory.Create(CKA.CKA_CLASS, CKO.CKO_DATA), factory.Create(CKA.CKA_TOKEN, true), factory.Create(CKA.CKA_PRIVATE, false), factory.Create(CKA.CKA_LABEL, "Card Serial Number"), factory.Create(CKA.CKA_VALUE, Encoding.UTF8.GetBytes("SE9752001234")) });
            }
            // The value changes after the object is created, so the serial is looked up again on
            // each call rather than kept from the first.
            Assert.Equal("SE9752001234", token.GetSerialNumber());
        }

        [Fact]
        public void LoginPerPinTypeWithItsSlotsPin()
        {
            IToken token = Token();
            // Each slot keeps its own PIN: 1234 opens Authentication but is rejected on the
            // Signature slot.
            Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("1234")));
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            // Logging in again to a slot that is already logged in must not throw.
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            token.Login(PinType.Signature, Hsm.Secure("5678"));
        }

        [Fact]
        public void KeysCertificatesAndSigningOnBothSlots()
        {
            IToken token = Token();
            var ca = new TestCa();
            byte[] data = Encoding.UTF8.GetBytes("data to sign");
            // Each tuple runs the same sequence on one slot with that slot's PIN and key spec.
            foreach (var (type, pin, keySpec) in new[]
            {
                (PinType.Authentication, "1234", Hsm.IdentificationKey),
                (PinType.Signature, "5678", Hsm.SignatureKey)
            })
            {
                token.Login(type, Hsm.Secure(pin));
                var certificate = ca.Issue(token.GenerateCsr(type, "CN=Card Holder, O=Test Org", keySpec));
                token.DownloadCertificate(certificate);
                // Assert.Single in the second pass shows GetCertificates(Signature) does not list
                // the certificate stored on the Authentication slot.
                Assert.Equal(certificate.Thumbprint, Assert.Single(token.GetCertificates(type)).Thumbprint);
                byte[] signature = token.Sign(type, certificate, data, Hsm.Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS));
                // The signature is checked off the token with the certificate's public key, as RSA
                // PKCS#1 v1.5 over SHA-256, the same scheme as CKM_SHA256_RSA_PKCS.
                Assert.True(((RSACryptoServiceProvider)certificate.PublicKey.Key).VerifyData(data, "SHA256", signature));
                Assert.True(token.Verify(type, certificate, data, signature, Hsm.Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS)));
                // Exactly one private key per slot after a CSR, download and signing.
                Assert.Equal(1, Hsm.Find(token, type, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)).Count);
            }
        }

        [Fact]
        public void UnblockPinThroughTheVendorCall()
        {
            IToken token = Token();
            // The wrong SO PIN 000000 leaves the PIN unchanged; the correct 123456 then sets it to
            // 1111.
            Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.Authentication, Hsm.Secure("1111"), Hsm.Secure("000000")));
            token.UnblockPIN(PinType.Authentication, Hsm.Secure("1111"), Hsm.Secure("123456"));
            token.Login(PinType.Authentication, Hsm.Secure("1111"));
        }

        [Fact]
        public void ChangePinOnTheSignatureSlot()
        {
            IToken token = Token();
            token.ChangePIN(PinType.Signature, Hsm.Secure("5678"), Hsm.Secure("8765"));
            token.Login(PinType.Signature, Hsm.Secure("8765"));
        }

        [Fact]
        public void LegacyNetIdTokenUsesTheExistingKeyWithId45()
        {
            IToken token = Token("LegacyNetIDToken");
            token.Login(PinType.Authentication, Hsm.Secure("1234"));
            // Hsm.MakeKeyPair puts a key pair with CKA_ID 0x45 on the token and returns its
            // modulus, which the CSR must carry; a single private key afterwards shows no new pair
            // was generated.
            byte[] modulus = Hsm.MakeKeyPair(token, new byte[] { 0x45 });
            var csr = token.GenerateCsr(PinType.Authentication, "CN=Card Holder", Hsm.IdentificationKey);
            Assert.Equal(modulus, ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)csr.GetPublicKey()).Modulus.ToByteArrayUnsigned());
            Assert.Single(Hsm.Find(token, PinType.Authentication, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)));
        }
    }
}
