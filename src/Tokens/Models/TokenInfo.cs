/*
 * Holds what is known about one token and its holder: person details, certificates grouped by PIN
 * type and keyed by credential id, certificate statuses by string key, the token object and its
 * flags, serial number and expiry date. Every property is freely settable, with no checks.
 */
using Common.Models;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using Tokens.Implementations;

namespace Tokens.Models
{
    public class TokenInfo
    {
        public string PersonIdentifier { get; set; }
        public string PersonDisplayName { get; set; }
        public string PersonOrganisation { get; set; }
        public Dictionary<PinType, List<X509TokenCertificate>> Certificates { get; set; }
        public Dictionary<string, X509TokenCertificate> CredentialIds { get; set; }
        public Dictionary<string, CertificateStatus> CertificateStatuses { get; set; }
        public IToken Token { get; set; }
        public ITokenFlags TokenFlags { get; set; }
        public string TokenSerialNumber { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
