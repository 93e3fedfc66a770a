/*
 * Specializes BaseToken for a card whose authentication and signature PINs sit on separate slots,
 * recognized by words in each slot's token label. PIN unblocking calls C_UnblockPIN in iidp11.dll
 * directly with the raw session handle. It does this after closing all sessions and getting a
 * read-write one. Login and unblock only see PINs as byte buffers handed to callbacks by
 * StringUtils.ProcessSecureString. The serial number comes from a labelled data object on the
 * authentication slot, and the slot's own PKCS#11 serial number is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using NLog;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Tokens.Models;

namespace Tokens.Implementations
{
    public class NetIDToken : BaseToken
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// GetSupportedPINTypes returns this same static list instance, so it is shared by every
        /// token and callers must not change it.
        /// </summary>
        private static readonly List<PinType> SupportedPinTypes = new List<PinType>()
        {
            PinType.Authentication,
            PinType.Signature
        };

        /// <summary>
        /// Lower-case substrings in several languages that IsSlotSupported looks for in the
        /// lower-cased token label. For example, a label "Signering PIN" becomes "signering pin"
        /// and matches Signature.
        /// </summary>
        private static readonly IReadOnlyDictionary<PinType, List<string>> SupportedPinLabels =
            new Dictionary<PinType, List<string>>()
            {
                { PinType.Authentication, new List<string>() { "legitimering", "inloggning", "autentisering", "identification", "authentication" } },
                { PinType.Signature, new List<string>() { "underskrift", "signering", "signatur", "signature", "signing" } }
            };

        /// <summary>
        /// Exact CKA_LABEL of the CKO_DATA object that GetSerialNumber looks up.
        /// </summary>
        protected static readonly string SERIAL_NUMBER_OBJECT_LABEL = "Card Serial Number";

        /// <summary>
        /// Bound to the native library by name with the Cdecl convention and called with the
        /// session's numeric handle and explicit buffer lengths.
        /// </summary>
        [DllImport("iidp11.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint C_UnblockPIN(ulong session, byte[] pinData, uint pinDataLength, byte[] pukData,
            uint pukDataLength);

        public override void UnblockPIN(PinType type, SecureString newPin, SecureString puk)
        {
            VerifyInitialized();
            VerifyPINType(type);

            //The PIN modification functions shall only be used when all other sessions are closed.
            CloseAllSessions();
            var session = GetSession(type, SessionType.ReadWrite);

            // The PUK buffer is obtained inside the new-PIN callback, so both buffers exist
            // together for the single native call.
            StringUtils.ProcessSecureString(newPin,
                (newPinBuf) =>
                {
                    StringUtils.ProcessSecureString(puk, (pukBuf) => {
                        var rv = (CKR)C_UnblockPIN(session.SessionId, newPinBuf, (uint)newPinBuf.Length, pukBuf,
                            (uint)pukBuf.Length);
                        // The native result is cast to CKR, and any value other than CKR_OK is
                        // raised as a Pkcs11Exception naming the function.
                        if (rv != CKR.CKR_OK)
                        {
                            throw new Pkcs11Exception(nameof(C_UnblockPIN), rv);
                        }
                    });
                });
        }
        
        public override List<PinType> GetSupportedPINTypes()
        {
            return SupportedPinTypes;
        }

        public override bool IsSlotSupported(ISlot slot, PinType type)
        {
            VerifyPINType(type);
            if (slot == null)
            {
                // A null slot is reported as a TokenException naming the PIN type, not as a null
                // dereference on GetTokenInfo.
                throw new Models.Exceptions.TokenException($"Slot not available when checking support for PIN type ({type.ToString()})");
            }

            var tokenLabel = slot.GetTokenInfo().Label;
            foreach (var supportedPinLabel in SupportedPinLabels[type])
            {
                // ToLower uses the current culture. The first keyword found returns true, and if
                // none is found the method returns false.
                if (tokenLabel.ToLower().Contains(supportedPinLabel))
                {
                    return true;
                }
            }

            return false;
        }

        public override void Login(PinType type, SecureString pin)
        {
            VerifyInitialized();
            VerifyPINType(type);
            // Uses a read-write session for the slot of the requested PIN type. Each PIN type
            // therefore has its own login.
            var session = GetSession(type, SessionType.ReadWrite);
            try
            {
                StringUtils.ProcessSecureString(pin, (pinBuf) =>
                {
                    Log.Debug("Calling C_Login as CKU_USER");
                    session.Login(CKU.CKU_USER, pinBuf);
                });
            }
            catch (Pkcs11Exception e)
            {
                // A session that is already logged in counts as success, so calling Login twice is
                // harmless. Every other PKCS#11 error propagates.
                if (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    Log.Debug("User was already logged in");
                }
                else
                {
                    throw e;
                }
            }
        }

        public override string GetSerialNumber()
        {
            string serialNumber = null;
            try
            {
                // The serial number object is always read through the authentication slot,
                // whatever PIN type the caller uses.
                var session = GetSession(PinType.Authentication, SessionType.ReadOnly);
                // The object must be a token data object with this exact label; a missing object
                // gives null, and the slot's serial number below is used.
                var serialNumberObject = FindOneObject(session, new List<IObjectAttribute>()
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, SERIAL_NUMBER_OBJECT_LABEL),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA)
                }, "serial number object", throwIfNotFound: false);
                if (serialNumberObject != null)
                {
                    var serialNumberBytes = GetAttributeAsByteArray(session, serialNumberObject, CKA.CKA_VALUE);
                    // The object's CKA_VALUE bytes are decoded as UTF-8 text.
                    serialNumber = System.Text.Encoding.UTF8.GetString(serialNumberBytes);
                }
                else
                {
                    Log.Debug(
                        "Card serialnumber could not be read from token object. PKCS#11 serialnumber will be used.");
                }
            }
            catch (Exception e)
            {
                // Any failure in lookup or reading is wrapped as a TokenException.
                throw new Models.Exceptions.TokenException("Error during call to GetSerialNumber", e);
            }

            if (serialNumber != null)
            {
                return serialNumber;
            }

            // This fallback runs outside the try, so a failure here is not wrapped in
            // TokenException.
            return tokenSlots[PinType.Authentication].GetTokenInfo().SerialNumber;
        }
    }
}
