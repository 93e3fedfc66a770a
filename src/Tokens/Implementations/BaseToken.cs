/*
 * Gives token implementations a shared PKCS#11 layer. Init maps each supported PIN type to a slot.
 * The session-based operations then go through GetSession, which keeps at most one read-only and
 * one read-write session per PIN type and reopens them when a liveness check fails. Public
 * operations check Init and the PIN type first, then search objects with templates built by
 * overridable helpers. Keys and certificates are tied through a shared CKA_ID: GenerateCsr finds
 * or generates a key pair by key ID and signs a request with it. DownloadCertificate writes the
 * issued certificate with the matching public key's CKA_ID, and Sign, Decrypt and Verify later
 * follow that CKA_ID from the certificate to the key.
 */
using Common.Models;
using Common.Utils;
using NLog;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens.Implementations
{
	public abstract class BaseToken : IToken
	{
		protected BaseToken() { }
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		#region PKCS#11 helpers
		/// <summary>
		/// Set only when Init finishes with an authentication slot; VerifyInitialized throws until
		/// then, and no code here resets it.
		/// </summary>
		protected bool initialized = false;
		/// <summary>
		/// Static, so every token instance shares one map; GenerateCsr writes key ID to CKA_ID here
		/// after a successful signature, replacing any earlier entry for the same key ID.
		/// </summary>
		protected static readonly Dictionary<string, byte[]> ckaIdMappings = new Dictionary<string, byte[]>();
		/// <summary>
		/// Filled by Init; a PIN type with no matching slot has no entry, so a lookup for it throws
		/// KeyNotFoundException, which GetSerialNumber and GetTokenFlags wrap as TokenException.
		/// </summary>
		protected Dictionary<PinType, ISlot> tokenSlots = new Dictionary<PinType, ISlot>();
		/// <summary>
		/// Cached per PIN type by GetSession; a missing key or a null value (Logout sets one) both
		/// make the next GetSession open a new session.
		/// </summary>
		protected Dictionary<PinType, ISession> readOnlySessions = new Dictionary<PinType, ISession>();
		/// <summary>
		/// Kept the same way as the read-only cache; CloseAllSessions empties both maps together.
		/// </summary>
		protected Dictionary<PinType, ISession> readWriteSessions = new Dictionary<PinType, ISession>();

		/// <summary>
		/// The first GetSession call runs with retryCount 0, so up to three reopen attempts follow,
		/// four liveness checks in all, before it gives up.
		/// </summary>
		protected static readonly int MaxInvalidSessionRetries = 3;

		/// <summary>
		/// Creates and initializes a session object for a token.
		/// 
		/// Only one session of each type is persisted between calls.
		/// </summary>
		/// <param name="pinType">Used to decided which session to use.</param>
		/// <param name="sessionType"></param>
		/// <returns>Session object.</returns>
		protected ISession GetSession(PinType pinType, SessionType sessionType, int retryCount = 0)
		{
			// Stays null when sessionType is neither ReadOnly nor ReadWrite; the method then
			// logs and returns null. An unknown pinType instead throws KeyNotFoundException from
			// tokenSlots.
			ISession session = null;
			if(sessionType == SessionType.ReadOnly)
			{
				if(!readOnlySessions.ContainsKey(pinType) || readOnlySessions[pinType] == null)
				{
					ISlot slot = tokenSlots[pinType];
					readOnlySessions[pinType] = slot.OpenSession(SessionType.ReadOnly);
					Log.Debug("New R/O session opened (type={0})", pinType);
				}

				Log.Debug("Returning R/O session (type={0})", pinType);
				session = readOnlySessions[pinType];
			}
			else if(sessionType == SessionType.ReadWrite)
			{
				if(!readWriteSessions.ContainsKey(pinType) || readWriteSessions[pinType] == null)
				{
					ISlot slot = tokenSlots[pinType];
					readWriteSessions[pinType] = slot.OpenSession(SessionType.ReadWrite);
					Log.Debug("New R/W session opened (type={0})", pinType);
				}

				Log.Debug("Returning R/W session (type={0})", pinType);
				session = readWriteSessions[pinType];
			}

			if(session == null)
			{
				Log.Error("GetSession called for invalid PIN type: {0}", pinType);
			}
			else
			{
				// GetSessionInfo is used only as a probe; any exception it raises counts as an
				// invalid session.
				try
				{
					// Check if session is still valid.
					session.GetSessionInfo();
				}
				catch(Exception ex)
				{
					// If session is not valid; reopen.
					if(retryCount < MaxInvalidSessionRetries)
					{
						Log.Error("Invalid session detected. Trying to re-initialize: {0}", ex.Message);
						// Closes the sessions of every mapped slot and empties both caches, not
						// only the failing entry, so the recursive call opens a fresh session;
						// under PKCS#11 closing a slot's last session also ends its login, so the
						// caller may need to log in again.
						CloseAllSessions();
						// Trace: a stale handle fails at retryCount 0 and is reopened at 1; if the
						// checks at 1, 2 and 3 also fail, the call at 3 throws, reporting 3
						// attempts.
						return GetSession(pinType, sessionType, retryCount + 1);
					}
					else
					{
						throw new TokenException(string.Format("Could not get a valid session to token. Gave up after {0} attempts.", retryCount));
					}
				}
			}

			return session;
		}

		protected void CloseAllSessions()
		{
			Log.Debug("Closing all PKCS#11 sessions");
			// Errors for one slot are only logged, so the other slots are still closed and the
			// caches are still cleared.
			foreach(KeyValuePair<PinType, ISlot> kvp in tokenSlots)
			{
				try
				{
					kvp.Value.CloseAllSessions();
				}
				catch(Exception ex)
				{
					Log.Debug("Error while closing all sessions for PIN type {0}: {1}", kvp.Key, ex.Message);
				}
			}

			// Clear dictionaries.
			readWriteSessions.Clear();
			readOnlySessions.Clear();
		}

		/// <summary>
		/// Finds a single object handle by using search template.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="searchTemplate"></param>
		/// <param name="objectDescription"></param>
		/// <param name="allowMultiple"></param>
		/// <param name="throwIfNotFound">Throw a TokenException instead of returning null when nothing is found.</param>
		/// <returns></returns>
		protected IObjectHandle FindOneObject(ISession session, List<IObjectAttribute> searchTemplate, string objectDescription, bool allowMultiple = true, bool throwIfNotFound = false)
		{
			IObjectHandle objectHandle = null;
			Log.Debug("Searching for object: {0}", objectDescription);
			List<IObjectHandle> foundObjects = session.FindAllObjects(searchTemplate);
			if(foundObjects != null && foundObjects.Count > 0)
			{
				// With allowMultiple true, which every caller here passes, extra matches only
				// produce a warning and the first handle is used; with false a second match
				// throws.
				if(foundObjects.Count > 1)
				{
					Log.Warn("Found more then one {0}. First object will be returned.", objectDescription);
					if(!allowMultiple)
					{
						throw new TokenException(string.Format("More then one {0} found on token", objectDescription));
					}
				}
				else
				{
					Log.Debug("Found object: {0}", objectDescription);
				}
				objectHandle = foundObjects[0];
			}
			else
			{
				// Returns null unless throwIfNotFound is set; those callers test for null and
				// report failure in their own way.
				Log.Error("Could not find object: {0}", objectDescription);
				if(throwIfNotFound) throw new TokenException(string.Format("Could not find {0} on token", objectDescription));
			}

			return objectHandle;
		}

		/// <summary>
		/// Reads one attribute; when the session returns none it logs and returns null, which
		/// DownloadCertificate treats as no CKA_ID and moves on to the next PIN type.
		/// </summary>
		protected byte[] GetAttributeAsByteArray(ISession session, IObjectHandle objectHandle, CKA attributeKey)
		{ 
			byte[] value = null;
			List<CKA> requiredAttribs = new List<CKA> { attributeKey };
			var attribs = session.GetAttributeValue(objectHandle, requiredAttribs);
			if(attribs.Count > 0)
			{
				value = attribs[0].GetValueAsByteArray();
			}
			else
			{
				Log.Error("Object attribute does not exist: {0}", attributeKey.ToString());
			}

			return value;
		}
		#endregion

		#region IToken members
		public abstract void UnblockPIN(PinType type, SecureString newPin, SecureString puk);
		public abstract List<PinType> GetSupportedPINTypes();
		public abstract bool IsSlotSupported(ISlot label, PinType type);

		public virtual void Init(List<ISlot> slots)
		{
			try
			{
				// Each slot is tested against both PIN types, so one slot may serve both; when
				// several slots match a type, the last one in the list wins because later
				// assignments overwrite earlier ones.
				foreach(ISlot slot in slots)
				{
					if(GetSupportedPINTypes().Contains(PinType.Authentication) && IsSlotSupported(slot, PinType.Authentication))
					{
						Log.Debug("Using slot {0} for authentication", slot.SlotId);
						tokenSlots[PinType.Authentication] = slot;
					}

					if(GetSupportedPINTypes().Contains(PinType.Signature) && IsSlotSupported(slot, PinType.Signature))
					{
						Log.Debug("Using slot {0} for signature", slot.SlotId);
						tokenSlots[PinType.Signature] = slot;
					}
				}

				// At a minimum we require the authentication slot to be present.
				if(!tokenSlots.ContainsKey(PinType.Authentication))
				{
					throw new TokenException("No authentication slot found on token.");
				}

				// Mark this token as initialized.
				initialized = true;
			}
			catch(Exception ex)
			{
				// Every failure, including the TokenException above, is rewrapped with its message
				// prefixed, and initialized stays false.
				throw new TokenException(string.Format("Error during call to Init: {0}", ex.Message), ex);
			}
		}

		public virtual string GetSerialNumber()
		{
			try
			{
				// Skips VerifyInitialized; before Init this lookup throws and is wrapped below.
				// The serial is read only from the authentication slot's token info.
				ISlot slot = tokenSlots[PinType.Authentication];
				return slot.GetTokenInfo().SerialNumber;
			}
			catch(Exception ex)
			{
				throw new TokenException("Error during call to GetSerialNumber", ex);
			}
		}

		public virtual List<X509TokenCertificate> GetCertificates(PinType type)
		{
			VerifyInitialized();
			VerifyPINType(type);
			var certs = new List<X509TokenCertificate>();
			try
			{
				ISession session = GetSession(type, SessionType.ReadOnly, 0);
				var certSearchTemplate = new List<IObjectAttribute>()
				{
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
				};
				// Runs on a read-only session, so under PKCS#11 only public certificate objects
				// are visible until a user has logged in.
				var certObjectHandles = session.FindAllObjects(certSearchTemplate);
				List<CKA> requiredCertAttribs = new List<CKA> { CKA.CKA_VALUE, CKA.CKA_MODIFIABLE };
				foreach(var certHandle in certObjectHandles)
				{
					// Read certificate attributes.
					var certAttribs = session.GetAttributeValue(certHandle, requiredCertAttribs);
					if(certAttribs.Count > 0)
					{
						// Attributes come back in request order, so index 0 is CKA_VALUE and index
						// 1 is CKA_MODIFIABLE; a certificate that may not be modified is reported
						// as read-only.
						bool readOnly = !certAttribs[1].GetValueAsBool();
						certs.Add(new X509TokenCertificate(certAttribs[0].GetValueAsByteArray(), readOnly));
					}
					else
					{
						throw new TokenException("Could not read certificate object value");
					}
				}

				if(Log.IsDebugEnabled)
				{
					Log.Debug("Listing found certificates");
					foreach(var cert in certs)
					{
						Log.Debug("Serialnumber={0}, Subject={1}, Issuer={2}, ReadOnly={3}", cert.SerialNumber, cert.Subject, cert.Issuer, cert.ReadOnly);
					}
				}
			}
			catch(Exception ex)
			{
				// A TokenException passes through unchanged; any other error is wrapped, so
				// callers see only TokenException from this method.
				if(!(ex is TokenException))
				{
					throw new TokenException("Error during call to GetCertificates", ex);
				}
				else
				{
					throw ex;
				}
			}

			return certs;
		}

		public virtual void ChangePIN(PinType type, SecureString currentPin, SecureString newPin)
		{
			VerifyInitialized();
			VerifyPINType(type);
			// C_SetPIN needs a read-write session under PKCS#11; it changes the PIN of the user
			// logged in on that session, or the normal user's PIN when nobody is logged in.
			ISession session = GetSession(type, SessionType.ReadWrite, 0);
			// The callbacks are nested so that both PIN buffers are available at the single SetPin
			// call.
			StringUtils.ProcessSecureString(currentPin, (currentPinBuf) =>
			{
				StringUtils.ProcessSecureString(newPin, (newPinBuf) =>
				{
					Log.Debug("Calling SetPin");
					session.SetPin(currentPinBuf, newPinBuf);
				});
			});
		}

		public virtual ITokenFlags GetTokenFlags(PinType type)
		{
			VerifyInitialized();
			VerifyPINType(type);
			try
			{
				// Flags come from the slot mapped to this PIN type, so two types sharing one slot
				// report the same flags.
				ISlot slot = tokenSlots[type];
				return slot.GetTokenInfo().TokenFlags;
			}
			catch(Exception ex)
			{
				throw new TokenException("Error during call to GetTokenFlags", ex);
			}
		}

		public virtual void Login(PinType type, SecureString pin)
		{
			VerifyInitialized();
			VerifyPINType(type);
			// Under PKCS#11 login state is per token, so logging in on the read-write session also
			// applies to the cached read-only session of the same slot, which Sign and Decrypt
			// use.
			ISession session = GetSession(type, SessionType.ReadWrite, 0);
			StringUtils.ProcessSecureString(pin, (pinBuf) =>
			{
				// The Signature PIN also logs in as a normal user, on its own slot's session: a token
				// accepts CKU_CONTEXT_SPECIFIC only inside an operation that asks for it.
				Log.Debug("Calling C_Login as CKU_USER");
				session.Login(CKU.CKU_USER, pinBuf);
			});
		}

		public virtual void Logout(PinType type)
		{
			VerifyInitialized();
			VerifyPINType(type);
			ISession session = GetSession(type, SessionType.ReadWrite, 0);
			try
			{
				session.Logout();
			}
			catch(Pkcs11Exception ex)
			{
				// CKR_USER_NOT_LOGGED_IN counts as success, so Logout can be repeated; every other
				// PKCS#11 error propagates.
				if(ex.RV != CKR.CKR_USER_NOT_LOGGED_IN) throw ex;
				Log.Debug("Logout not needed since already logged out");
			}

			// PKCS#11 Standard Section 6.5 Logging in and out 
			// Invalidate all R/O sessions.
			readOnlySessions[type] = null;
		}

		public virtual byte[] Sign(PinType type, X509Certificate2 certificate, byte[] data, IMechanism mechanism)
		{
			VerifyInitialized();
			VerifyPINType(type);
			byte[] signature = null;
			// The private key is reached through the certificate: issuer and serial locate the
			// certificate object, and its CKA_ID then locates the key.
			ISession session = GetSession(type, SessionType.ReadOnly, 0);
			if(FindKeyHandle(session, certificate, true, out IObjectHandle privateKeyHandle, out byte[] ckaId))
			{
				signature = session.Sign(mechanism, privateKeyHandle, data);
			}
			// Null, not an exception, when no matching certificate or key exists; errors from
			// session.Sign propagate unwrapped.
			return signature;
		}

		public byte[] Decrypt(PinType type, X509Certificate2 certificate, byte[] encryptedData, IMechanism mechanism)
		{
			VerifyInitialized();
			VerifyPINType(type);
			byte[] cleartext = null;
			// Key lookup works the same way as in Sign, through the certificate's CKA_ID.
			ISession session = GetSession(type, SessionType.ReadOnly, 0);
			if(FindKeyHandle(session, certificate, true, out IObjectHandle privateKeyHandle, out byte[] ckaId))
			{
				cleartext = session.Decrypt(mechanism, privateKeyHandle, encryptedData);
			}
			// Null here means no key was found.
			return cleartext;
		}

		public virtual bool Verify(PinType type, X509Certificate2 certificate, byte[] data, byte[] signature, IMechanism mechanism)
		{
			VerifyInitialized();
			VerifyPINType(type);
			bool verified = false;
			// FindKeyHandle uses CKA_ID which can contain PIN protected data i.e. use a RW session.
			ISession session = GetSession(type, SessionType.ReadWrite, 0);
			// false selects the public key carrying the certificate's CKA_ID.
			if(FindKeyHandle(session, certificate, false, out IObjectHandle publicKeyHandle, out byte[] ckaId))
			{
				session.Verify(mechanism, publicKeyHandle, data, signature, out verified);
			}
			// False both when the signature check fails and when no public key matches.
			return verified;
		}

		/// <summary>
		/// Generate PKCS#10 CSR.
		/// 
		/// Note that the actual type (PB2 or PB5) used for signing is determined by the type of keySpec.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="subject"></param>
		/// <param name="keySpec"></param>
		/// <returns></returns>
		public virtual Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest GenerateCsr(PinType type, string subject, Token.Models.KeySpec keySpec)
		{
			VerifyInitialized();
			VerifyPINType(type);
			Org.BouncyCastle.Pkcs.Pkcs10CertificationRequestDelaySigned csr = null;
			List<IObjectAttribute> pubAttribs;
			Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters rsaKeyParams = null;
			// GetOrGenerateKeyPair uses RW session since we need access to PIN protected operations.
			ISession session = GetSession(type, SessionType.ReadWrite, 0);
			// Finds the pair named by keySpec.KeyId or generates one; when this returns false,
			// nothing else runs and the method returns null.
			if(GetOrGenerateKeyPair(session, keySpec, out var publicKeyHandle, out var privateKeyHandle, out byte[] ckaId))
			{
				List<CKA> requiredPublicKeyAttributes = new List<CKA>() { CKA.CKA_KEY_TYPE, CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT };
				Log.Debug("Reading attributes from public key object");
				pubAttribs = session.GetAttributeValue(publicKeyHandle, requiredPublicKeyAttributes);
				if(pubAttribs.Count > 0)
				{
					// Index 0 is CKA_KEY_TYPE because attributes come back in request order; a
					// non-RSA key throws NotSupportedException, which is not wrapped.
					if(pubAttribs[0].GetValueAsUlong() != (ulong)CKK.CKK_RSA)
					{
						throw new NotSupportedException("Currently only RSA keys are supported");
					}
					// Sign 1 makes BouncyCastle read the big-endian bytes as a positive number, so
					// a modulus whose top bit is set is not taken as negative.
					var modulus = new Org.BouncyCastle.Math.BigInteger(1, pubAttribs[1].GetValueAsByteArray());
					var exponent = new Org.BouncyCastle.Math.BigInteger(1, pubAttribs[2].GetValueAsByteArray());
					// false marks these as public key parameters.
					rsaKeyParams = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, modulus, exponent);
				}
				else
				{
					Log.Warn("Could not read public key information from token.");
				}

				// Create CSR.
				if(rsaKeyParams != null)
				{
					Log.Debug("Creating PKCS#10 from public key parameters");
					// The request is built delay-signed, without a private key (the null
					// argument); its signature is supplied afterwards from the token.
					csr = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequestDelaySigned(
						Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id,
						new Org.BouncyCastle.Asn1.X509.X509Name(subject),
						rsaKeyParams,
						null);

					// Sign it.
					IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
					// CKM_SHA256_RSA_PKCS hashes and PKCS#1 v1.5-signs the to-be-signed bytes
					// inside the token, matching the SHA-256 with RSA algorithm identifier given
					// above.
					byte[] signature = session.Sign(mechanism, privateKeyHandle, csr.GetDataToSign());
					// The raw signature is wrapped as a DER bit string; the CKA_ID mapping below
					// is stored only after this succeeds.
					csr.SignRequest(new Org.BouncyCastle.Asn1.DerBitString(signature));

					Log.Debug("PKCS#10 request successfully generated and signed");

					// Update CKA_ID mapping
					ckaIdMappings[keySpec.KeyId] = ckaId;
				}
				else
				{
					Log.Error("Could not create public key parameters from token");
				}
			}
			// Null when the key pair was neither found nor generated, or its public attributes
			// could not be read.
			return csr;
		}

		public void DownloadCertificate(X509Certificate2 certificate)
		{
			VerifyInitialized();
			if(certificate == null) throw new TokenException("No certificate to download!?");

			// OpenSC expects CKA_LABEL to contain a string consisting of CN & O from subjectname.
			IObjectHandle publicKeyHandle = null;
			byte[] ckaId = null;
			// Example: subject "CN=Test User, O=Test Org" gives the label "Test User, Test Org";
			// with no O, ?? yields an empty string and the label is just "Test User".
			string cn = CertUtils.GetDNComponent(certificate.SubjectName.Name, "CN");
			string o = CertUtils.GetDNComponent(certificate.SubjectName.Name, "O") ?? "";
			string ckaLabel = cn;
			if(o != null && o.Length > 0)
			{
				ckaLabel += string.Format(", {0}", o);
			}
			// The public key must come back as an RSACryptoServiceProvider; for any other type ?.
			// yields null and .Value throws InvalidOperationException before the token is touched.
			var publicKeyParams = ((certificate.PublicKey.Key as System.Security.Cryptography.RSACryptoServiceProvider)?.ExportParameters(false)).Value;
			bool success = false;

			// Search correct token.
			foreach(PinType type in GetSupportedPINTypes())
			{
				// Locate matching public key handle by searching for CKA_MODULUS/CKA_PUBLIC_EXPONENT.
				ISession session = GetSession(type, SessionType.ReadWrite, 0);
				// The certificate carries no CKA_ID, so the key is matched by modulus and exponent
				// among public token objects; when several match, the first is used.
				publicKeyHandle = FindOneObject(
					session,
					new List<IObjectAttribute> {
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, publicKeyParams.Modulus),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, publicKeyParams.Exponent)
					}, "public key", true);

				// Get public key CKA_ID.
				if(publicKeyHandle != null)
				{
					// The certificate object receives this same CKA_ID, which later lets
					// FindKeyHandle go from the certificate to its key.
					ckaId = GetAttributeAsByteArray(session, publicKeyHandle, CKA.CKA_ID);
				}

				// Write certificate object
				if(ckaId != null)
				{
					// Populate template.
					var attributes = new List<IObjectAttribute>()
					{
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, ckaLabel),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, HexUtils.FromHexString(certificate.SerialNumber)),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, certificate.RawData)
					};

					// Create object
					Log.Debug("Writing certificate object to token");
					// The first PIN type whose slot holds the key gets the certificate and the
					// loop stops, so the certificate is written at most once.
					session.CreateObject(attributes);
					success = true;
					break;
				}
			}

			// Reached when no supported PIN type's slot had a public key with a readable CKA_ID.
			if(!success) throw new TokenException("Cannot download certificate. Cannot find matching key pair on token.");
		}

		public void DeleteCertificate(X509Certificate2 certificate)
		{
			VerifyInitialized();

			// Filter on as much info as possible to make extra certain that the correct certificate is deleted.
			byte[] loadedCertIssuerDN = certificate.IssuerName.RawData;
			byte[] loadedCertSubjectDN = certificate.SubjectName.RawData;
			// certificate.SerialNumber is a hex string; it is turned into bytes in the same way
			// DownloadCertificate stored CKA_SERIAL_NUMBER, so the template can match exactly.
			byte[] loadedCertSerialNr = HexUtils.FromHexString(certificate.SerialNumber);
			bool deleted = false;
			foreach(PinType type in GetSupportedPINTypes())
			{
				// Search for certificate object handle.
				// Requires access to protected attributes hence the RW session.
				ISession session = GetSession(type, SessionType.ReadWrite, 0);
				Log.Debug("Searching for certificate to delete (PinType = {0}, issuer = {1}, subject = {2}, serialnumber = {3}", type, HexUtils.ToHexString(loadedCertIssuerDN), HexUtils.ToHexString(loadedCertSubjectDN), HexUtils.ToHexString(loadedCertSerialNr));
				List<IObjectAttribute> certSearchTemplate = new List<IObjectAttribute>
				{
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, loadedCertIssuerDN),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, loadedCertSubjectDN),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, loadedCertSerialNr)
				};
				List<IObjectHandle> objectHandles = session.FindAllObjects(certSearchTemplate);
				// Only a single exact match is destroyed; zero or several matches in one slot are
				// logged, and the next PIN type is tried.
				if(objectHandles.Count == 1)
				{
					// Destroy object.
					Log.Debug("Deleting certificate from token (Serialnumber: {0}, Subject: {1}, Issuer: {2})", certificate.SerialNumber, certificate.Subject, certificate.Issuer);
					session.DestroyObject(objectHandles[0]);
					deleted = true;
					break;
				}
				else if(objectHandles.Count == 0)
				{
					Log.Error("Cannot delete certificate. No matching certificate found.");
				}
				else if(objectHandles.Count > 1)
				{
					Log.Error("Cannot delete certificate. More then one certificate found.");
				}
			}

			// Thrown when no supported PIN type's slot yielded exactly one match.
			if(!deleted) throw new TokenException("Failed to delete certificate. Could not find a unique match on the token.");
		}

		/// <summary>
		/// Each of these three reads one flag through GetTokenFlags, so each inherits its
		/// initialization and PIN type checks and its TokenException wrapping.
		/// </summary>
		public virtual bool IsPinBlocked(PinType type)
		{
			return GetTokenFlags(type).UserPinLocked;
		}

		/// <summary>
		/// The PUK state is read from the security officer PIN lock flag.
		/// </summary>
		public virtual bool IsPukBlocked(PinType type)
		{
			return GetTokenFlags(type).SoPinLocked;
		}

		public virtual bool IsPinFinalTry(PinType type)
		{
			return GetTokenFlags(type).UserPinFinalTry;
		}

		/// <summary>
		/// Returns the field itself, not a copy, so a caller that changes it changes which slot
		/// GetSession and GetTokenFlags use.
		/// </summary>
		public virtual Dictionary<PinType, ISlot> GetTokenSlots()
		{
			return tokenSlots;
		}
		#endregion

		/// <summary>
		/// Token implementations can call this to verify that base Init() was called.
		/// </summary>
		protected void VerifyInitialized()
		{
			if(!initialized) throw new TokenException("Token is not initialized. This must be made through a call to init()");
		}

		protected void VerifyPINType(PinType type)
		{
			// Checks only the subclass's list; a listed type that Init found no slot for passes
			// here and fails later at the slot lookup.
			if(!GetSupportedPINTypes().Contains(type)) throw new TokenException("Unsupported PIN type (" + type.ToString() + ")");
		}

		/// <summary>
		/// Issuer plus serial number identify one X.509 certificate; subclasses may override the
		/// template to change the match.
		/// </summary>
		protected virtual List<IObjectAttribute> GetCertificateSearchTemplate(ISession session, X509Certificate2 certificate)
		{
			return new List<IObjectAttribute>()
			{
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, HexUtils.FromHexString(certificate.SerialNumber)),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
			};
		}

		/// <summary>
		/// Serves both halves of a pair: the same CKA_ID, with the object class choosing the
		/// private or the public key.
		/// </summary>
		protected virtual List<IObjectAttribute> GetKeySearchTemplate(ISession session, byte[] ckaId, bool privateKey)
		{
			return new List<IObjectAttribute>()
			{
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, privateKey ? CKO.CKO_PRIVATE_KEY : CKO.CKO_PUBLIC_KEY),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
			};
		}

		protected virtual bool GetOrGenerateKeyPair(ISession session, Token.Models.KeySpec keySpec, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle, out byte[] ckaId)
		{
			// A null keySpec and a null KeyId both throw here, before any token access.
			if(keySpec?.KeyId == null) throw new NotImplementedException("Unspecified key ID is not supported");

			// The CKA_ID comes from FindKeyHandle, which token implementations override; the
			// default uses the key ID itself (ASCII) as CKA_ID.
			// First, check if key pair already exists on token
			if(FindKeyHandle(session, keySpec.KeyId, true, out privateKeyHandle, out ckaId))
			{
				Log.Debug("Using existing key pair (Key ID = {0})", keySpec.KeyId);
				// Get public key.
				publicKeyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, false), string.Format("public key with CKA_ID = {0}", HexUtils.ToHexString(ckaId)), true);
			}
			else
			{
				// Generate new key pair.
				IMechanism mech = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
				// ckaId here is the value FindKeyHandle computed although it found nothing, so the
				// new pair gets the CKA_ID that a later lookup for the same key ID searches for.
				// The size comes from keySpec.Specification: "2048" gives 2048 bits, and a
				// non-numeric value throws FormatException. The exponent bytes 01 00 01 are 65537.
				List<IObjectAttribute> publicKeyAttribs = new List<IObjectAttribute>
					{
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true),
						// hel5 driver requires CKA_VERIFY to be true for a public key
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, ulong.Parse(keySpec.Specification)),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 }),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId)
					};
				// CKA_SENSITIVE keeps the private value from being read out;
				// CKA_ALWAYS_AUTHENTICATE is true only for signing keys, so under PKCS#11 each use
				// of such a key needs its own context-specific login.
				List<IObjectAttribute> privateKeyAttribs = new List<IObjectAttribute>
					{
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ALWAYS_AUTHENTICATE, keySpec.Type == Token.Models.KeySpecType.Sign),
						session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId)
					};
				Log.Debug("Generating new key pair (Key ID = {0})", keySpec.KeyId);
				// Errors from key generation propagate unwrapped to GenerateCsr's caller.
				session.GenerateKeyPair(mech, publicKeyAttribs, privateKeyAttribs, out publicKeyHandle, out privateKeyHandle);
				Log.Debug("Keypair successfully generated");
			}

			// ckaId is null only when FindKeyHandle knows no CKA_ID for the key ID. The result
			// depends on both handles; in the existing-key branch the public key may be missing.
			return publicKeyHandle != null && privateKeyHandle != null && ckaId != null;
		}

		/// <summary>
		/// Example: key ID "key1" becomes CKA_ID bytes 6B 65 79 31; the ASCII encoder turns
		/// characters outside ASCII into '?'.
		/// </summary>
		protected virtual bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId)
		{
			ckaId = System.Text.Encoding.ASCII.GetBytes(keyId);
			keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
			// GetBytes never yields null, so the result depends only on the key handle; ckaId is
			// still set when this returns false, and the key generation branch relies on that.
			return keyHandle != null && ckaId != null;
		}

		/// <summary>
		/// Find key handle on token using CKA_ID of public certificate counterpart.
		/// </summary>
		/// <param name="certificate">Public certificate.</param>
		/// <param name="privateKey">True = get private key, false = public key.</param>
		/// <param name="keyHandle"></param>
		/// <returns></returns>
		protected bool FindKeyHandle(ISession session, X509Certificate2 certificate, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId)
		{
			ckaId = null;
			keyHandle = null;
			Log.Debug("Finding {0} handle for certificate (Serialnumber={1}, Issuer={2})", privateKey ? "private key" : "public key", certificate.SerialNumber, certificate.IssuerName.Name);
			// Step one: locate the certificate with GetCertificateSearchTemplate, taking the first
			// if several match.
			IObjectHandle certHandle = FindOneObject(session, GetCertificateSearchTemplate(session, certificate), "certificate", true);
			// The CKA_ID can contain PIN protected attribute data hence the need for session to be passed in.
			if(certHandle != null)
			{
				var attribs = new List<CKA> { CKA.CKA_ID };
				var res = session.GetAttributeValue(certHandle, attribs);
				if(res.Count > 0)
				{
					ckaId = res[0].GetValueAsByteArray();
					Log.Debug("Read CKA_ID for certificate from token (CKA_ID={0}, Serialnumber={1}, Issuer={2})", HexUtils.ToHexString(ckaId), certificate.SerialNumber, certificate.IssuerName.Name);
				}
				else
				{
					Log.Warn("Could not read CKA_ID from token for certificate (Serialnumber={0}, Issuer={1})", certificate.SerialNumber, certificate.IssuerName.Name);
				}
			}

			if(ckaId != null)
			{
				// Step two: find the key of the requested class that carries the same CKA_ID.
				keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
			}

			// False when the certificate, its CKA_ID or the key is missing; keyHandle is then
			// null, while ckaId may still hold the certificate's CKA_ID.
			return keyHandle != null && ckaId != null;
		}
	}
}
