using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using NLog;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Tokens.Implementations
{
    /// <summary>
    /// Test token backed by SoftHSM. SoftHSM cannot raise retry limits, so PIN and PUK attempts are
    /// counted in this instance's fields. The counts reset when the object is recreated and are not
    /// shared between instances.
    /// </summary>
    public class SoftToken : BaseToken
    {
        public static readonly string
            ATR = "0102030405060708090A0B0C0D0E0F";

        public static readonly string ReaderNamePrefix = "SoftHSM slot";

        private static readonly List<PinType> SupportedPinTypes =
            new List<PinType> {PinType.Authentication, PinType.Signature};

        /// <summary>
        /// Slots are matched to a PIN type when the lowercase token label contains one of these
        /// words, Swedish or English.
        /// </summary>
        private static readonly IReadOnlyDictionary<PinType, List<string>> SupportedPinLabels =
            new Dictionary<PinType, List<string>>
            {
                {
                    PinType.Authentication,
                    new List<string>
                    {
                        "legitimering",
                        "inloggning",
                        "autentisering",
                        "identification",
                        "authentication"
                    }
                },
                {PinType.Signature, new List<string> {"underskrift", "signering", "signatur", "signature", "signing"}}
            };

        // Each PIN type has its own retry counter for SoftHSM tokens
        private static readonly int MaxPukRetries = 10;
        /// <summary>
        /// The counters start full and only drop on CKR_PIN_INCORRECT.
        /// </summary>
        private static readonly int MaxPinRetries = 3;
        private int pukRetries = MaxPukRetries;
        private int basicPinRetries = MaxPinRetries;
        private int signaturePinRetries = MaxPinRetries;

        public SoftToken() { }

        public override List<PinType> GetSupportedPINTypes()
        {
            return SupportedPinTypes;
        }

        public override bool IsSlotSupported(ISlot slot, PinType type)
        {
            VerifyPINType(type);
            if (slot == null)
                throw new TokenException(string.Format("Slot not available when checking support for PIN type ({0})",
                    type.ToString()));

            var tokenLabel = slot.GetTokenInfo().Label;

            // tokenLabel.ToLower() is called on every pass through the loop, and a null label
            // would throw.
            foreach (var label in SupportedPinLabels[type])
                if (tokenLabel.ToLower().Contains(label))
                    return true;

            return false;
        }

        public override void Login(PinType type, SecureString pin)
        {
            VerifyInitialized();
            VerifyPINType(type);

            Exception deferredPkcs11Exception = null;
            var session = GetSession(type, SessionType.ReadWrite);
            try
            {
                // Once the local counter reaches zero the token is not contacted at all, and the
                // method throws CKR_PIN_LOCKED below.
                if ((type == PinType.Authentication && basicPinRetries > 0) ||
                    (type == PinType.Signature && signaturePinRetries > 0))
                {
                    StringUtils.ProcessSecureString(pin, pinBuf => { session.Login(CKU.CKU_USER, pinBuf); });

                    switch (type)
                    {
                        case PinType.Authentication:
                            // A successful login resets this PIN type's counter to full.
                            basicPinRetries = MaxPinRetries;
                            break;
                        case PinType.Signature:
                            signaturePinRetries = MaxPinRetries;
                            break;
                    }
                }
            }
            catch (Pkcs11Exception exc)
            {
                // Only a wrong PIN uses up a try. Other PKCS#11 errors are rethrown without
                // changing the counters.
                if (exc.RV == CKR.CKR_PIN_INCORRECT)
                {
                    switch (type)
                    {
                        case PinType.Authentication:
                        {
                            if (basicPinRetries > 0) basicPinRetries--;
                            break;
                        }
                        case PinType.Signature:
                        {
                            if (signaturePinRetries > 0) signaturePinRetries--;
                            break;
                        }
                    }
                }

                deferredPkcs11Exception = exc;
            }

            // Checked after the catch, so the attempt that reaches zero reports CKR_PIN_LOCKED
            // instead of CKR_PIN_INCORRECT.
            if ((type == PinType.Authentication && basicPinRetries == 0) ||
                (type == PinType.Signature && signaturePinRetries == 0))
                throw new Pkcs11Exception("C_Login", CKR.CKR_PIN_LOCKED);

            if (deferredPkcs11Exception != null) throw deferredPkcs11Exception;
        }

        public override void UnblockPIN(PinType type, SecureString newPin, SecureString puk)
        {
            VerifyInitialized();
            VerifyPINType(type);
            // A blocked PUK is not tried at all, so a correct PUK cannot refill the counters.
            if (pukRetries == 0) throw new Pkcs11Exception("C_Login", CKR.CKR_PIN_LOCKED);
            CloseAllSessions(); // If someone else entered wrong PUK during removal of our session fails with CKR_SESSION_READ_ONLY

            Exception deferredPkcs11Exception = null;

            var session = GetSession(type, SessionType.ReadWrite);
            try
            {
                StringUtils.ProcessSecureString(newPin, newPinBuf =>
                {
                    StringUtils.ProcessSecureString(puk, pukBuf =>
                    {
                        // The PUK is the SoftHSM SO PIN, so a successful SO login also resets the
                        // local PUK counter.
                        session.Login(CKU.CKU_SO, pukBuf); // In SoftHSM users is called "Security Officer" (SO)
                        pukRetries =
                            MaxPukRetries; // As it's impossible to increase the number of retries for the PUK we handle it in the module

                        switch (type)
                        {
                            case PinType.Authentication:
                                basicPinRetries =
                                    MaxPinRetries; // As it's impossible to increase the number of retries for the PIN we handle it in the module
                                break;
                            case PinType.Signature:
                                signaturePinRetries =
                                    MaxPinRetries; // As it's impossible to increase the number of retries for the PIN we handle it in the module
                                break;
                        }

                        // Counters are reset before InitPin, so they stay full even if InitPin
                        // then fails.
                        session.InitPin(newPinBuf);
                    });
                });

                session.Logout();
            }
            catch (Pkcs11Exception exc)
            {
                // Only a wrong PUK uses up a try. Once the counter is zero, every later call
                // throws CKR_PIN_LOCKED.
                if (exc.RV == CKR.CKR_PIN_INCORRECT &&
                    pukRetries >
                    0) // We handle the PUK retries in the module because it's impossible to increase the number of retries for the PUK
                    pukRetries--;
                deferredPkcs11Exception = exc;
                // A step that fails after the SO login must not leave the session logged in.
                Logout(type);
            }

            if (pukRetries ==
                0) // We handle the PUK retries in the module because it's impossible to increase the number of retries for the PUK
                throw new Pkcs11Exception("C_Login", CKR.CKR_PIN_LOCKED);

            if (deferredPkcs11Exception != null) throw deferredPkcs11Exception;
        }

        public override bool IsPinBlocked(PinType type)
        {
            if (type == PinType.Signature) return signaturePinRetries == 0;
            return basicPinRetries == 0;
        }

        /// <summary>
        /// There is one PUK counter shared by both PIN types, so type is ignored.
        /// </summary>
        public override bool IsPukBlocked(PinType type)
        {
            return pukRetries == 0;
        }

        public override bool IsPinFinalTry(PinType type)
        {
            // Exactly one try left. A blocked PIN with zero tries reports false.
            if (type == PinType.Signature) return signaturePinRetries == 1;
            return basicPinRetries == 1;
        }

        /// <summary>
        /// Issuer is added to the template so that certificates sharing a subject but signed by
        /// different issuers are not confused.
        /// </summary>
        protected override List<IObjectAttribute> GetCertificateSearchTemplate(ISession session,
            X509Certificate2 certificate)
        {
            // Trying to find the correct private key when using just the public key and subject name in the template does not work with SoftHSM
            // For example searching for private key matching certificate A could return private key B if the public key and subject name are the same for both certificates (but the issuer is different)
            return new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData)
            };
        }

        protected override bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle keyHandle,
            out byte[] ckaId)
        {
            // Trying to find the correct private key when using just the public key and subject name in the template does not work with SoftHSM
            // For example searching for private key matching certificate A could return private key B if the public key and subject name are the same for both certificates (but the issuer is different)
            ckaId = GetCkaIdFromKeyId(keyId);
            keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey),
                privateKey ? "private key" : "public key", true);
            return keyHandle != null && ckaId != null;
        }

        /// <summary>
        /// All identification keys share one fixed CKA_ID and all signature keys share another, so
        /// variants B, C and ADD cannot be told apart here. Unknown IDs give null, and
        /// FindKeyHandle then returns false.
        /// </summary>
        private byte[] GetCkaIdFromKeyId(string keyId)
        {
            byte[] ckaId = null;
            switch (keyId)
            {
                case "Identification":
                case "IdentificationB":
                case "IdentificationC":
                case "ADD_Identification":
                    ckaId = new byte[] {0x42}; //B in ASCII
                    break;
                case "Signature":
                case "SignatureB":
                case "SignatureC":
                case "ADD_Signature":
                    ckaId = new byte[] {0x23}; //# in ASCII
                    break;
            }
            return ckaId;
        }
    }
}
