using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Token.Models;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Xunit;

namespace Tokens.Tests
{
    /// <summary>
    /// A SoftHSM token shown as an eToken card by the middleware stand-in (stubs/middleware), with
    /// the card stand-in in "Virtual PCD 00 00".
    /// </summary>
    public class SacTokenTests : IDisposable
    {
        public const string CardAtr = "3BD518008131FE7D8073C82110F4";
        private static readonly MechanismFactory Mechanisms = new MechanismFactory();
        private static readonly KeySpec Identification = new KeySpec { Algorithm = AlgorithmType.Rsa, Specification = "2048", Type = KeySpecType.Auth, KeyId = AvailableKeyIds.AuthenticationKey1 };
        private static readonly KeySpec Signature = new KeySpec { Algorithm = AlgorithmType.Rsa, Specification = "2048", Type = KeySpecType.Sign, KeyId = AvailableKeyIds.SignatureKey1 };
        private readonly Process card;
        private ITokenManager manager;

        public SacTokenTests()
        {
            Environment.SetEnvironmentVariable("STANDIN_READER", "Virtual PCD 00 00");
            Environment.SetEnvironmentVariable("STANDIN_SERIAL", "2070123456");
            card = Hsm.InsertCard(CardAtr);
        }

        public void Dispose()
        {
            Hsm.RemoveCard(card);
        }

        /// <summary>
        /// Starts TokenManager over the stand-in with the card's ATR mapped to the given class.
        /// </summary>
        public static ITokenManager StartCard(string library, string atr, string implementation)
        {
            return Hsm.Start(new Hsm.Settings
            {
                Pkcs11LibraryPaths = new List<string> { Hsm.Stub("middleware/" + library) },
                TokenImplementations = { Hsm.SoftTokenEntry, atr + ";" + new string('F', atr.Length) + ";Tokens.Implementations." + implementation }
            });
        }

        private IToken Token(string label = "Card #4711", string implementation = "SACToken")
        {
            Hsm.CreateTokens(label);
            manager = StartCard("libeToken.so", CardAtr, implementation);
            IToken token = manager.GetAvailableTokens().Single();
            Assert.Equal("Tokens.Implementations." + implementation, token.GetType().FullName);
            return token;
        }

        private static List<IObjectHandle> Find(IToken token, params (CKA, object)[] attributes)
        {
            using (ISession session = token.GetTokenSlots()[PinType.Authentication].OpenSession(SessionType.ReadOnly))
            {
                var factory = session.Factories.ObjectAttributeFactory;
                return session.FindAllObjects(attributes.Select(a => a.Item2 is byte[] bytes ? factory.Create(a.Item1, bytes) : factory.Create(a.Item1, Convert.ToUInt64(a.Item2))).ToList());
            }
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
            token.Login(PinType.Signature, Hsm.Secure("1234"));
            token.Logout(PinType.Signature);
            Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("0000")));
        }

        [Fact]
        public void KeysCertificatesAndSigning()
        {
            IToken token = Token();
            token.Login(PinType.Authentication, Hsm.Secure("1234"));

            var identificationCsr = token.GenerateCsr(PinType.Authentication, "CN=Card Holder, O=Test Org", Identification);
            var signatureCsr = token.GenerateCsr(PinType.Signature, "CN=Card Holder, O=Test Org", Signature);
            Assert.True(identificationCsr.Verify());
            Assert.True(signatureCsr.Verify());
            Assert.Equal(identificationCsr.GetPublicKey(), token.GenerateCsr(PinType.Authentication, "CN=Card Holder, O=Test Org", Identification).GetPublicKey());
            Assert.Equal(2, Find(token, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)).Count);
            // The stand-in keeps each pair's container: 1 for identification, 0 for signature.
            foreach (ulong container in new ulong[] { 0, 1 })
            {
                Assert.Single(Find(token, (CKA.CKA_CLASS, 0x80005001UL), ((CKA)0x80001229, container)));
            }
            Assert.Throws<TokenException>(() => token.GenerateCsr(PinType.Authentication, "CN=X", new KeySpec { Specification = "2048", KeyId = "Unknown" }));

            var ca = new TestCa();
            var identification = ca.Issue(identificationCsr);
            var signature = ca.Issue(signatureCsr);
            token.DownloadCertificate(identification);
            token.DownloadCertificate(signature);
            Assert.Equal(identification.Thumbprint, Assert.Single(token.GetCertificates(PinType.Authentication)).Thumbprint);
            Assert.Equal(signature.Thumbprint, Assert.Single(token.GetCertificates(PinType.Signature)).Thumbprint);

            byte[] data = Encoding.UTF8.GetBytes("data to sign");
            byte[] signed = token.Sign(PinType.Signature, signature, data, Mechanisms.Create(CKM.CKM_SHA256_RSA_PKCS));
            Assert.True(((RSACryptoServiceProvider)signature.PublicKey.Key).VerifyData(data, "SHA256", signed));
        }

        [Fact]
        public void UnblockBothPinsWithThePuk()
        {
            IToken token = Token();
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
            CKR WrongPin() => Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("0000"))).RV;
            Assert.Equal(CKR.CKR_PIN_INCORRECT, WrongPin());
            Assert.False(token.IsPinFinalTry(PinType.Signature));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, WrongPin());
            Assert.True(token.IsPinFinalTry(PinType.Signature));
            Assert.False(token.IsPinBlocked(PinType.Signature));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, WrongPin());
            Assert.True(token.IsPinBlocked(PinType.Signature));
            Assert.False(token.IsPinFinalTry(PinType.Signature));
            Assert.Equal(CKR.CKR_PIN_LOCKED, Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.Signature, Hsm.Secure("1234"))).RV);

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
            byte[] modulus = MakeKeyPair(token, new byte[] { 0x45 });
            var csr = token.GenerateCsr(PinType.Authentication, "CN=Card Holder", Identification);
            Assert.Equal(modulus, ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)csr.GetPublicKey()).Modulus.ToByteArrayUnsigned());
            Assert.Single(Find(token, (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)));
        }

        [Fact]
        public void GetAvailableReadersListsTheCardReader()
        {
            Token();
            var reader = Assert.Single(manager.GetAvailableReaders(), r => r.ReaderId == "Virtual PCD 00 00");
            Assert.True(reader.HasToken);
            Assert.Equal("4711", reader.TokenId);
        }

        /// <summary>
        /// A key pair made as a personalisation tool would, with a fixed CKA_ID. Returns its modulus.
        /// </summary>
        public static byte[] MakeKeyPair(IToken token, byte[] ckaId, PinType type = PinType.Authentication)
        {
            using (ISession session = token.GetTokenSlots()[type].OpenSession(SessionType.ReadWrite))
            {
                var factory = session.Factories.ObjectAttributeFactory;
                session.GenerateKeyPair(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                    new List<IObjectAttribute> { factory.Create(CKA.CKA_TOKEN, true), factory.Create(CKA.CKA_PRIVATE, false), factory.Create(CKA.CKA_VERIFY, true), factory.Create(CKA.CKA_MODULUS_BITS, 2048UL), factory.Create(CKA.CKA_ID, ckaId) },
                    new List<IObjectAttribute> { factory.Create(CKA.CKA_TOKEN, true), factory.Create(CKA.CKA_PRIVATE, true), factory.Create(CKA.CKA_SIGN, true), factory.Create(CKA.CKA_ID, ckaId) },
                    out IObjectHandle publicKey, out IObjectHandle privateKey);
                return session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_MODULUS })[0].GetValueAsByteArray();
            }
        }
    }
}
