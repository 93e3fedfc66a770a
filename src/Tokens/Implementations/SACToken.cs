/*
 * Drives a smart card through the PKCS#11 high-level interop API. Vendor-specific object classes,
 * attributes and user roles are kept as raw numeric constants, and one native call, ETC_InitPIN,
 * is imported directly. Login and UnblockPIN pick a different role and a different PIN-setting
 * path for authentication and signature PINs. The signature PIN's retry counters are attributes of
 * a hardware feature object found by GetHwFeatureObject; when that object is missing, the status
 * queries fall back to the base class. Certificates are sorted by PIN type through their shadow
 * private key, and key pairs are matched to containers by key ID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using NLog;
using Token.Models;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens.Implementations
{
    /// <summary>
    /// The signature PIN follows vendor roles and the vendor native call. The authentication PIN
    /// follows standard CKU_USER and CKU_SO handling.
    /// </summary>
    public class SACToken : BaseToken
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// GetSupportedPINTypes hands this shared list out as it is, and IsSlotSupported uses it to
        /// decide which PIN types are accepted.
        /// </summary>
        private static readonly List<PinType> SupportedPinTypes =
            new List<PinType> {PinType.Authentication, PinType.Signature};
        /// <summary>
        /// These vendor codes are cast to CKO, CKA, CKU or CKH at each call site, because the
        /// interop enums have no named members for them.
        /// </summary>
        protected static readonly uint ETCKO_SHADOW_PRIVATE_KEY = 0x80005001;
        protected static readonly uint ETCKA_PRIVATEKEY_NO_AUTH_CHECK = 0x80001307;
        protected static readonly uint ETCKA_CONTAINER_INDEX = 0x80001229;
        protected static readonly uint ETCKA_CAPI_KEYSIGNATURE = 0x80001302;
        protected static readonly uint ETCKA_ALWAYS_LOGIN_USER = 0x80001306;
        protected static readonly uint ETCKA_2NDAUTH_PIN = 0x80001402;
        protected static readonly uint ETCKU_ROLE_3 = 0x80000002;
        protected static readonly uint ETCKU_ROLE_4 = 0x80000003;
        protected static readonly uint ETCKH_TOKEN_OBJECT = 0x80005002;
        protected static readonly uint ETCKA_RETRY_IMPORT_PIN = 0x80001152;
        protected static readonly uint ETCKA_RETRY_IMPORT_PIN_MAX = 0x80001153;
        protected static readonly uint ETCKA_RETRY_PUK = 0x80001154;
        /// <summary>
        /// Used as the retry limit for a new signature PIN only when the token's hardware feature
        /// object cannot be found.
        /// </summary>
        protected static readonly ulong DEFAULT_SIGNATURE_PIN_MAX_RETRIES = 3;
        /// <summary>
        /// GetSerialNumber strips this prefix from the authentication token label to get the card
        /// number.
        /// </summary>
        protected static readonly string SITHS_TOKEN_LABEL_PREFIX = "Card #";

        public SACToken() { }

        /// <summary>
        /// Returns a raw CKR code rather than throwing, so the caller must cast it and check it.
        /// The arguments are the session handle, the PIN bytes, their length, the retry limit and a
        /// must-change flag.
        /// </summary>
        [DllImport("eToken.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint ETC_InitPIN(ulong session, byte[] pPin, ulong ulPinLen, ulong ulRetryCounter, bool toBeChanged);

        public override List<PinType> GetSupportedPINTypes()
        {
            return SupportedPinTypes;
        }

        public override void UnblockPIN(PinType type, SecureString newPin, SecureString puk)
        {
            VerifyInitialized();
            VerifyPINType(type);
            CloseAllSessions(); // If someone else entered wrong PIN during removal of our session fails with CKR_SESSION_READ_ONLY
            // A read-write session is needed because both paths below log in with a privileged
            // role and then rewrite the PIN.
            var session = GetSession(type, SessionType.ReadWrite);

            try
            {
                if (type == PinType.Signature)
                {
                    // This limit is later passed to ETC_InitPIN as the new PIN's retry counter.
                    var signaturePinMaxRetries = DEFAULT_SIGNATURE_PIN_MAX_RETRIES;

                    // Init PIN must be executed with role 4 to actually set the PIN, if not, it only sets the unblock PIN
                    Log.Debug("Calling C_Login as ETCKU_ROLE_4");
                    StringUtils.ProcessSecureString(puk, pukBuf => { session.Login((CKU) ETCKU_ROLE_4, pukBuf); });

                    // Read PIN max retries from token
                    var hwObjectHandle = GetHwFeatureObject(session);
                    // GetHwFeatureObject can return null, and in that case the default limit of 3
                    // is kept.
                    if (hwObjectHandle != null)
                    {
                        var pinMaxAttributeList = session.GetAttributeValue(hwObjectHandle,
                            new List<CKA> {(CKA)ETCKA_RETRY_IMPORT_PIN_MAX});
                        // Only one attribute was requested, so index 0 is
                        // ETCKA_RETRY_IMPORT_PIN_MAX. If the token reports 5, for example, the new
                        // signature PIN gets five tries instead of three.
                        signaturePinMaxRetries = pinMaxAttributeList[0].GetValueAsUlong();
                        Log.Debug("Read signature PIN max retries from token: {0}", signaturePinMaxRetries);
                    }
                    else
                        Log.Warn("Could not find H/W feature object on token. Using default signature PIN max retries: {0}",
                            DEFAULT_SIGNATURE_PIN_MAX_RETRIES);

                    // Init PIN only works with Men&Crypto's C_InitPin function
                    StringUtils.ProcessSecureString(newPin, newPinBuf =>
                    {
                        // The PIN length is the buffer's byte length, and false is passed for the
                        // must-change flag.
                        var rv = (CKR) ETC_InitPIN(session.SessionId, newPinBuf, (ulong) newPinBuf.Length, signaturePinMaxRetries,
                            false);
                        // A non-OK return code is turned into a Pkcs11Exception here so that it
                        // reaches the catch below like any interop failure.
                        if (rv != CKR.CKR_OK) throw new Pkcs11Exception("ETC_InitPIN", rv);
                    });
                }
                else
                {
                    // For the authentication PIN, the PUK is used as the CKU_SO PIN. The nested
                    // calls keep both buffers available while the login and InitPin run.
                    StringUtils.ProcessSecureString(puk, pukBuf =>
                    {
                        StringUtils.ProcessSecureString(newPin, newPinBuf =>
                        {
                            Log.Debug("Calling C_Login as CKU_SO");
                            session.Login(CKU.CKU_SO, pukBuf);
                            session.InitPin(newPinBuf);
                        });
                    });
                }
            }
            catch
            {
                // A step that fails after the privileged login must not leave the session logged
                // in; Logout tolerates a session that never got logged in.
                Logout(type);
                // A bare throw rethrows the original exception, so callers still see the
                // Pkcs11Exception and its return value.
                throw;
            }

            // Only the success path reaches this logout; failures log out through Logout(type) in
            // the catch.
            session.Logout();
        }

        public override void Login(PinType type, SecureString pin)
        {
            VerifyInitialized();
            VerifyPINType(type);
            // The session comes from the PIN type, so each PIN type logs in on its own session.
            var session = GetSession(type, SessionType.ReadWrite);

            StringUtils.ProcessSecureString(pin, pinBuf =>
            {
                if (type == PinType.Signature)
                {
                    Log.Debug("Calling C_Login as ETCKU_ROLE_3");
                    // The signature PIN logs in as vendor role 3, while unblocking it uses role 4
                    // together with the PUK.
                    session.Login((CKU) ETCKU_ROLE_3, pinBuf);
                    // Returning here skips the CKU_USER login below, so exactly one login runs per
                    // call.
                    return;
                }

                Log.Debug("Calling C_Login as CKU_USER");
                session.Login(CKU.CKU_USER, pinBuf);
            });
        }

        public override bool IsSlotSupported(ISlot slot, PinType type)
        {
            // Only null is checked on the slot; any non-null slot is accepted for a PIN type found
            // in SupportedPinTypes.
            if (slot != null && GetSupportedPINTypes().Contains(type))
                return true;
            return false;
        }

        /// <summary>
        /// Each certificate is classified by its shadow private key with the same CKA_ID. No key
        /// means authentication. A key with CKA_ALWAYS_AUTHENTICATE set means signature; a key
        /// without it means authentication.
        /// </summary>
        public override List<X509TokenCertificate> GetCertificates(PinType type)
        {
            VerifyInitialized();
            VerifyPINType(type);

            var certs = new List<X509TokenCertificate>();
            try
            {
                var session = GetSession(type, SessionType.ReadOnly);

                // Collects every certificate object visible in this PIN type's session, whatever
                // key it belongs to.
                var foundObjects = session.FindAllObjects(new List<IObjectAttribute>
                    {session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)});

                Log.Debug("Found {0} certificate objects on token", foundObjects.Count);

                foreach (var foundObject in foundObjects)
                {
                    // The attribute values come back in request order, so indexes 0, 1 and 2 are
                    // the ID, the DER value and the modifiable flag.
                    var objectProps = session.GetAttributeValue(foundObject, new List<CKA>
                        {CKA.CKA_ID, CKA.CKA_VALUE, CKA.CKA_MODIFIABLE});
                    var id = objectProps[0].GetValueAsByteArray();
                    // The ReadOnly flag is the negation of CKA_MODIFIABLE, so a certificate the
                    // token marks unmodifiable is reported as read-only.
                    var readOnly = !objectProps[2].GetValueAsBool();

                    // Without a CKA_ID a certificate cannot be paired with a key, so it is always
                    // skipped. It is parsed only to name it in the log, and a parse failure still
                    // skips it.
                    if (id == null || id.Length == 0)
                    {
                        try
                        {
                            var cert = new X509Certificate2(objectProps[1].GetValueAsByteArray());
                            Log.Warn("Skipping certificate with No CKA_ID (Serialnumber={0}, Subject={1}, Issuer={2})",
                                cert.SerialNumber, cert.Subject, cert.Issuer);
                        }
                        catch (Exception exc)
                        {
                            Log.Error("Could not load corrupted certificate without CKA_ID: {0}", exc.Message);
                        }

                        continue;
                    }

                    Log.Debug("Finding private shadow key for certificate (CKA_ID={0})",
                        HexUtils.ToHexString(id));
                    // Looks for shadow private keys with the certificate's CKA_ID; the class
                    // ETCKO_SHADOW_PRIVATE_KEY is what links certificates to keys here.
                    var keys = session.FindAllObjects(new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS,
                            (ulong) ETCKO_SHADOW_PRIVATE_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id)
                    });

                    // A certificate with no matching key is listed only for Authentication
                    // requests and is dropped for Signature requests.
                    if (keys.Count == 0)
                    {
                        if (type == PinType.Authentication)
                        {
                            Log.Debug("Found authentication certificate (CKA_ID={0})",
                                HexUtils.ToHexString(id));
                            certs.Add(new X509TokenCertificate(objectProps[1].GetValueAsByteArray(), readOnly));
                        }

                        continue;
                    }

                    // With duplicates, only keys[0] decides the PIN type below.
                    if (keys.Count > 1)
                        Log.Warn("Multiple private keys are using the same CKA_ID: {0}", HexUtils.ToHexString(id));

                    var alwaysAuthList = session.GetAttributeValue(keys[0], new List<CKA> {CKA.CKA_ALWAYS_AUTHENTICATE, (CKA) ETCKA_PRIVATEKEY_NO_AUTH_CHECK});
                    // Only the first value, CKA_ALWAYS_AUTHENTICATE, is used for classification.
                    var alwaysAuth = alwaysAuthList[0].GetValueAsBool();

                    // For example, a Signature request keeps a certificate whose key requires
                    // authentication on every use. A key without that flag falls through to the
                    // skip at the end.
                    if (alwaysAuth && type == PinType.Signature)
                    {
                        Log.Debug("Found signature certificate (CKA_ID={0}, CKA_ALWAYS_AUTHENTICATE=True)",
                            HexUtils.ToHexString(id));
                        certs.Add(new X509TokenCertificate(objectProps[1].GetValueAsByteArray(), readOnly));
                        continue;
                    }

                    if (!alwaysAuth && type == PinType.Authentication)
                    {
                        Log.Debug("Found authentication certificate (CKA_ID={0}, CKA_ALWAYS_AUTHENTICATE=False)",
                            HexUtils.ToHexString(id));
                        certs.Add(new X509TokenCertificate(objectProps[1].GetValueAsByteArray(), readOnly));
                        continue;
                    }

                    Log.Debug("Skipping certificate not matching requested PIN type");
                }

                // The guard avoids walking the list again when debug logging is off.
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Listing found certificates");
                    foreach (var cert in certs)
                        Log.Debug("Serialnumber={0}, Subject={1}, Issuer={2}, ReadOnly={3}",
                            cert.SerialNumber, cert.Subject, cert.Issuer, cert.ReadOnly);
                }
            }
            catch (Exception exc)
            {
                // Any other exception is wrapped in a TokenException; a TokenException passes
                // through unchanged.
                if (!(exc is TokenException))
                    throw new TokenException("Error during call to GetCertificates", exc);
                throw;
            }

            return certs;
        }

        public override bool IsPinFinalTry(PinType type)
        {
            // Only the signature PIN is read from the token. Other types, and a missing hardware
            // object, use the base class answer.
            if (type == PinType.Signature)
            {
                VerifyInitialized();
                VerifyPINType(type);

                var session = GetSession(type, SessionType.ReadOnly);
                var hwObjectHandle = GetHwFeatureObject(session);
                if (hwObjectHandle != null)
                {
                    // ETCKA_RETRY_IMPORT_PIN holds the tries remaining; a value of 1 counts as the
                    // final try.
                    var pinRetriesAttributeList = session.GetAttributeValue(hwObjectHandle,
                        new List<CKA> {(CKA) ETCKA_RETRY_IMPORT_PIN});
                    // Exactly one retry left is the final try; a blocked PIN (0) is not.
                    if (pinRetriesAttributeList[0].GetValueAsUlong() == 1) return true;
                    return false;
                }

                // Logged, then control falls through to the base class answer below.
                Log.Error("Could not find H/W feature object on token. Unable to determine if signature PIN is final try.");
            }

            return base.IsPinFinalTry(type);
        }

        public override bool IsPinBlocked(PinType type)
        {
            if (type == PinType.Signature)
            {
                VerifyInitialized();
                VerifyPINType(type);

                var session = GetSession(type, SessionType.ReadOnly);
                var hwObjectHandle = GetHwFeatureObject(session);
                if (hwObjectHandle != null)
                {
                    var pinRetriesAttributeList = session.GetAttributeValue(hwObjectHandle,
                        new List<CKA> {(CKA) ETCKA_RETRY_IMPORT_PIN});
                    // Zero tries remaining means blocked. A count of 1 returns false here but true
                    // from IsPinFinalTry.
                    if (pinRetriesAttributeList[0].GetValueAsUlong() == 0) return true;
                    return false;
                }

                Log.Error("Could not find H/W feature object on token. Unable to determine if signature PIN is locked.");
            }

            return base.IsPinBlocked(type);
        }

        public override bool IsPukBlocked(PinType type)
        {
            if (type == PinType.Signature)
            {
                VerifyInitialized();
                VerifyPINType(type);

                var session = GetSession(type, SessionType.ReadOnly);
                var hwObjectHandle = GetHwFeatureObject(session);
                if (hwObjectHandle != null)
                {
                    // ETCKA_RETRY_PUK holds the PUK tries remaining on the same hardware object;
                    // zero means the PUK is blocked.
                    var pukRetriesAttributeList = session.GetAttributeValue(hwObjectHandle,
                        new List<CKA> {(CKA) ETCKA_RETRY_PUK});
                    if (pukRetriesAttributeList[0].GetValueAsUlong() == 0) return true;
                    return false;
                }

                Log.Error("Could not find H/W feature object on token. Unable to determine if signature PIN is locked.");
            }

            return base.IsPukBlocked(type);
        }

        public override string GetSerialNumber()
        {
            string sithsSerialNumber = null;
            try
            {
                // Only the authentication slot's label is read, whatever PIN types the card has.
                var label = tokenSlots[PinType.Authentication].GetTokenInfo().Label;

                // Siths card S5.3.1.7.5 check: “Used only when Type=SITHS. The serial number of the Smart card.”
                if (label != null && label.StartsWith(SITHS_TOKEN_LABEL_PREFIX))
                    sithsSerialNumber = label.Remove(0, SITHS_TOKEN_LABEL_PREFIX.Length).Trim();
                else
                    Log.Warn(
                        "Card serialnumber could not be read from token label. PKCS#11 serialnumber will be used.");
            }
            catch (Exception exc)
            {
                // Any failure while reading the label is reported as a TokenException that carries
                // the cause.
                throw new TokenException("Error during call to GetSerialNumber", exc);
            }

            // The fallback reads the token info again outside the try, so an exception from this
            // call is not wrapped.
            return (sithsSerialNumber != null)
                ? sithsSerialNumber
                : tokenSlots[PinType.Authentication].GetTokenInfo().SerialNumber;
        }

        protected override bool GetOrGenerateKeyPair(ISession session, KeySpec keySpec, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle, out byte[] ckaId)
        {
            // A null keySpec or KeyId is rejected before any token access.
            if (keySpec?.KeyId == null)
                throw new NotImplementedException("Unspecified key ID is not supported");

            // Computed first, so an unknown key ID throws a TokenException before any search or
            // generation.
            var containerIndex = GetContainerId(keySpec.KeyId);
            if (FindKeyHandle(session, keySpec.KeyId, true, out privateKeyHandle, out ckaId))
            {
                Log.Debug("Using existing key pair (Key ID = {0})", keySpec.KeyId);
                // The public key is found through the CKA_ID read from the existing private key.
                publicKeyHandle = FindOneObject(session,
                    GetKeySearchTemplate(session, ckaId, false),
                    $"public key with CKA_ID = {HexUtils.ToHexString(ckaId)}", true);
            }
            else
            {
                // A new random 40-byte CKA_ID is shared by both halves of the pair, which later
                // lets certificates and public keys be matched by ID.
                ckaId = GenerateRandomCkaId();

                var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);

                // CKA_MODULUS_BITS comes from ulong.Parse of keySpec.Specification, so "2048"
                // gives a 2048-bit key and non-numeric text throws a FormatException.
                var pubKeyAttrs = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, ulong.Parse(keySpec.Specification)),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] {0x01, 0x00, 0x01}), // 65537
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keySpec.KeyId),
                    session.Factories.ObjectAttributeFactory.Create((CKA) ETCKA_CONTAINER_INDEX, containerIndex)
                };

                // Decrypt and derive are allowed only for Auth keys. CKA_ALWAYS_AUTHENTICATE is
                // set only for Sign keys, and GetCertificates uses that flag to sort certificates
                // into signature and authentication.
                var privKeyAttrs = new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, keySpec.Type == KeySpecType.Auth),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, keySpec.Type == KeySpecType.Auth),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keySpec.KeyId),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ALWAYS_AUTHENTICATE, keySpec.Type == KeySpecType.Sign),
                    session.Factories.ObjectAttributeFactory.Create((CKA) ETCKA_CONTAINER_INDEX, containerIndex)
                };

                Log.Debug("Generating new key pair (Key ID = {0})", keySpec.KeyId);
                // Both templates carry ETCKA_CONTAINER_INDEX, so FindKeyHandle can find the new
                // pair later by container instead of by ID.
                session.GenerateKeyPair(mechanism, pubKeyAttrs, privKeyAttrs, out publicKeyHandle, out privateKeyHandle);
                Log.Debug("Keypair successfully generated");
            }

            // True only when both handles and the CKA_ID are all set.
            return publicKeyHandle != null && privateKeyHandle != null && ckaId != null;
        }

        protected override bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId)
        {
            var containerIndex = GetContainerId(keyId);
            // Searches by container index, not by CKA_ID. The privateKey flag changes only the
            // description text passed to FindOneObject.
            keyHandle = FindOneObject(session, new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, (ulong) ETCKO_SHADOW_PRIVATE_KEY),
                    session.Factories.ObjectAttributeFactory.Create((CKA) ETCKA_CONTAINER_INDEX, containerIndex),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
                },
                privateKey ? "private key" : "public key", true);

            // The CKA_ID is read from the found object so that callers can locate the matching
            // public key or certificate.
            ckaId = keyHandle != null ? GetAttributeAsByteArray(session, keyHandle, CKA.CKA_ID) : null;
            return keyHandle != null && ckaId != null;
        }

        protected ulong GetContainerId(string keyId)
        {
            // Identification keys map to odd containers (1, 3, 5, 7) and Signature keys to even
            // ones (0, 2, 4, 6). For example, "SignatureB" gives 2.
            switch (keyId)
            {
                case "Identification":
                    return 1;
                case "IdentificationB":
                    return 3;
                case "IdentificationC":
                    return 5;
                case "ADD_Identification":
                    return 7;
                case "Signature":
                    return 0;
                case "SignatureB":
                    return 2;
                case "SignatureC":
                    return 4;
                case "ADD_Signature":
                    return 6;
                default:
                    // Any key ID not listed here, including differently cased ones, stops the
                    // operation with a TokenException.
                    throw new TokenException($"Cannot get container ID (Invalid keyId: {keyId})");
            }
        }

        protected byte[] GenerateRandomCkaId()
        {
            var id = new byte[40];
            // Fills all 40 bytes from the instance's Random field, which is declared at the end of
            // the class.
            random.NextBytes(id);
            return id;
        }

        protected IObjectHandle GetHwFeatureObject(ISession session)
        {
            // Selects the hardware feature object of type ETCKH_TOKEN_OBJECT. Every caller treats
            // a null result as "not found" and falls back to a default.
            return FindOneObject(session, new List<IObjectAttribute>
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_HW_FEATURE_TYPE, (ulong) ETCKH_TOKEN_OBJECT)
                },
                "H/W feature object", true);
        }

        /// <summary>
        /// This is a per-instance field, so each token object draws CKA_IDs from its own generator.
        /// </summary>
        private readonly Random random = new Random();
    }
}
