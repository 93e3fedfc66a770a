/*
 * Contract for one card token reached through PKCS#11 slots. Init hands over the slots, and every
 * later operation is keyed by a PinType. The PinType selects which of the token's slots, as
 * returned by GetTokenSlots, the call works on. Passing PINs and PUKs as SecureString keeps them
 * out of ordinary managed strings.
 */
using Common.Models;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Pkcs;
using System.Collections.Generic;
using Tokens.Models;
using Token.Models;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Tokens.Implementations
{
    public interface IToken
    {
        void Init(List<ISlot> slots);
        string GetSerialNumber();
        List<PinType> GetSupportedPINTypes();
        /// <summary>
        /// Decides from the slot itself whether it serves the given PIN type, so a list of slots
        /// can be sorted into per-type slots.
        /// </summary>
        bool IsSlotSupported(ISlot slot, PinType type);
        List<X509TokenCertificate> GetCertificates(PinType type);
        void ChangePIN(PinType type, SecureString currentPin, SecureString newPin);
        void UnblockPIN(PinType type, SecureString newPin, SecureString puk);
        ITokenFlags GetTokenFlags(PinType type);
        void Login(PinType type, SecureString pin);
        void Logout(PinType type);
        byte[] Sign(PinType type, X509Certificate2 certificate, byte[] data, IMechanism mechanism);
        bool Verify(PinType type, X509Certificate2 certificate, byte[] data, byte[] signature, IMechanism mechanism);
        byte[] Decrypt(PinType type, X509Certificate2 certificate, byte[] encryptedData, IMechanism mechanism);
        Pkcs10CertificationRequest GenerateCsr(PinType type, string subject, KeySpec keySpec);
        void DownloadCertificate(X509Certificate2 certificate);
        void DeleteCertificate(X509Certificate2 certificate);
        Dictionary<PinType, ISlot> GetTokenSlots();

        // PIN / PUK retry counter
        bool IsPinBlocked(PinType type);
        /// <summary>
        /// These retry-counter checks take a PinType because each PIN type has its own PIN and PUK
        /// counters.
        /// </summary>
        bool IsPukBlocked(PinType type);
        bool IsPinFinalTry(PinType type);

    }
}
