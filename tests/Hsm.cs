using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Common.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Token.Models;
using Tokens;
using Tokens.Implementations;
using Tokens.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tokens.Tests
{
    /// <summary>
    /// A SoftHSM token directory of this test run's own, and TokenManager.Instance started over it.
    /// </summary>
    public static class Hsm
    {
        public const string SoftHsmLibrary = "/usr/lib/softhsm/libsofthsm2.so";
        public const string SoftTokenEntry = "0102030405060708090A0B0C0D0E0F;FFFFFFFFFFFFFFFFFFFFFFFFFFFFFF;Tokens.Implementations.SoftToken";
        public static readonly MechanismFactory Mechanisms = new MechanismFactory();
        public static readonly KeySpec IdentificationKey = new KeySpec { Algorithm = AlgorithmType.Rsa, Specification = "2048", Type = KeySpecType.Auth, KeyId = AvailableKeyIds.AuthenticationKey1 };
        public static readonly KeySpec SignatureKey = new KeySpec { Algorithm = AlgorithmType.Rsa, Specification = "2048", Type = KeySpecType.Sign, KeyId = AvailableKeyIds.SignatureKey1 };
        /// <summary>
        /// Including the process id keeps the token folders of separate test runs on one machine
        /// apart.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tokens-tests-" + Process.GetCurrentProcess().Id);
        private static readonly string TokenFolder = Path.Combine(Folder, "tokens");

        /// <summary>
        /// The static constructor runs before any member of Hsm is first used, so SOFTHSM2_CONF is
        /// set before softhsm2-util or the SoftHSM library reads it. With the file backend each
        /// token lives in a subfolder of TokenFolder, which is what CreateTokens deletes.
        /// </summary>
        static Hsm()
        {
            Directory.CreateDirectory(TokenFolder);
            string conf = Path.Combine(Folder, "softhsm2.conf");
            File.WriteAllText(conf, "directories.tokendir = " + TokenFolder + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        }

        public class Settings : ILocalConfiguration
        {
            public List<string> TokenImplementations { get; set; } = new List<string>();
            public List<string> Pkcs11LibraryPaths { get; set; } = new List<string> { SoftHsmLibrary };
            /// <summary>
            /// This is left false unless a test sets it, unlike the example program, which fixes it
            /// to true.
            /// </summary>
            public bool Use64BitCKULong { get; set; }
        }

        /// <summary>
        /// Removes every token, then creates one per label (PIN 1234, SO PIN 123456).
        /// Returns their serial numbers.
        /// </summary>
        public static List<string> CreateTokens(params string[] labels)
        {
            TokenManager.Instance.Dispose();
            // Each token subfolder is deleted with its contents, so afterwards the only tokens are
            // the ones created below.
            foreach (string dir in Directory.GetDirectories(TokenFolder)) Directory.Delete(dir, true);
            var serials = new List<string>();
            foreach (string label in labels) serials.Add(CreateToken(label));
            return serials;
        }

        public static string CreateToken(string label, string pin = "1234", string soPin = "123456")
        {
            // --free places the token in the first free slot, and softhsm2-util then reports the
            // slot it was reassigned to as the last number in its output. For example, output
            // ending in "slot 1234567" parses to 1234567, and the serial is then looked up for
            // that slot.
            string output = Run("softhsm2-util", "--init-token --free --label \"" + label + "\" --pin " + pin + " --so-pin " + soPin);
            return ShowSerial(ulong.Parse(output.Substring(output.LastIndexOf("slot ") + 5).Trim()));
        }

        private static string ShowSerial(ulong slot)
        {
            // --show-slots prints a "Slot N" line followed by that slot's details. The inner scan
            // starts at the matching line and returns the value after the first "Serial number:"
            // it meets.
            string[] lines = Run("softhsm2-util", "--show-slots").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim() == "Slot " + slot)
                {
                    for (int j = i; j < lines.Length; j++)
                    {
                        if (lines[j].Trim().StartsWith("Serial number:")) return lines[j].Split(':')[1].Trim();
                    }
                }
            }
            // This is reached only when no "Slot N" line matches, or when no serial line follows
            // the matching one.
            throw new InvalidOperationException("No serial for slot " + slot);
        }

        public static ITokenManager Start(Settings settings)
        {
            TokenManager.Instance.Dispose();
            return TokenManager.Instance.Initialize(settings);
        }

        public static ITokenManager Start(params string[] implementations)
        {
            // Each string becomes one TokenImplementations entry, and the library list keeps the
            // SoftHSM default.
            return Start(new Settings { TokenImplementations = new List<string>(implementations) });
        }

        /// <summary>
        /// Puts the card stand-in (stubs/card) with this ATR into a vpcd reader; disposing the
        /// process removes the card.
        /// </summary>
        public static Process InsertCard(string atr, int port = 35963)
        {
            // Output is not redirected, so the card process writes to the test's console. The port
            // selects the vpcd reader, as mapped in WaitForAtr.
            var card = Process.Start(new ProcessStartInfo("python3", Stub("card/vpcd_card.py") + " " + atr + " " + port) { UseShellExecute = false });
            // This blocks until pcscd reports the ATR, or until the polling limit is reached,
            // after which it returns without throwing.
            WaitForAtr(port, atr);
            return card;
        }

        public static void RemoveCard(Process card, int port = 35963)
        {
            // The process is killed and awaited before polling, so the reader is checked only once
            // the card process has ended.
            card.Kill();
            card.WaitForExit();
            card.Dispose();
            WaitForAtr(port, null);
        }

        /// <summary>
        /// Waits until pcscd reads this ATR (null: no card) in the vpcd reader on that port.
        /// </summary>
        private static void WaitForAtr(int port, string atr)
        {
            // Port 35963 maps to the first virtual reader, and any other port maps to the second.
            string reader = port == 35963 ? "Virtual PCD 00 00" : "Virtual PCD 00 01";
            // The loop makes up to 100 attempts 100 ms apart, roughly ten seconds plus connect
            // time, and then returns without throwing, so a timeout shows up only in later
            // assertions.
            for (int i = 0; i < 100; i++)
            {
                string read = null;
                try
                {
                    // The PC/SC stub throws InvalidOperationException when connecting or reading
                    // fails, for example with no card present. That leaves read null, which is
                    // exactly what RemoveCard waits for.
                    using (var context = PCSC.ContextFactory.Instance.Establish(PCSC.SCardScope.System))
                    using (var card = context.ConnectReader(reader, PCSC.SCardShareMode.Shared, PCSC.SCardProtocol.Any))
                    {
                        // HexUtils gives upper-case hex, so an atr argument must be written in
                        // upper case to match this ordinal comparison.
                        read = Common.Utils.HexUtils.ToHexString(card.GetAttrib(PCSC.SCardAttribute.AtrString));
                    }
                }
                catch (InvalidOperationException)
                {
                }
                if (read == atr) return;
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A file under stubs/, found upwards from the test assembly.
        /// </summary>
        public static string Stub(string path)
        {
            // BaseDirectory ends with a separator, so the first step only strips it. The walk then
            // climbs one folder at a time. At the root GetDirectoryName returns null, and
            // Path.Combine throws if no stubs folder was found.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs", path);
        }


        /// <summary>
        /// Starts TokenManager over a middleware stand-in library with the card's ATR mapped to
        /// the given class.
        /// </summary>
        public static ITokenManager StartCard(string library, string atr, string implementation)
        {
            // The collection initializer adds both entries to the empty list that Settings
            // creates. The card's ATR gets an all-F mask of the same length, so every bit must
            // match; for example, atr "3B8F" gets mask "FFFF".
            return Start(new Settings
            {
                Pkcs11LibraryPaths = new List<string> { Stub("middleware/" + library) },
                TokenImplementations = { SoftTokenEntry, atr + ";" + new string('F', atr.Length) + ";Tokens.Implementations." + implementation }
            });
        }

        /// <summary>
        /// The objects on the slot of that PIN type matching the attributes (byte[] or numbers).
        /// </summary>
        public static List<IObjectHandle> Find(IToken token, PinType type, params (CKA, object)[] attributes)
        {
            // The slot is chosen by PIN type from the token's slot map. The read-only session is
            // disposed as soon as the search returns.
            using (ISession session = token.GetTokenSlots()[type].OpenSession(SessionType.ReadOnly))
            {
                var factory = session.Factories.ObjectAttributeFactory;
                // A byte[] value becomes a byte-array attribute. Any other value goes through
                // Convert.ToUInt64, so enum values and integers become numeric attributes, and a
                // negative number throws OverflowException.
                return session.FindAllObjects(attributes.Select(a => a.Item2 is byte[] bytes ? factory.Create(a.Item1, bytes) : factory.Create(a.Item1, Convert.ToUInt64(a.Item2))).ToList());
            }
        }

        /// <summary>
        /// A key pair made as a personalisation tool would, with a fixed CKA_ID. Returns its modulus.
        /// </summary>
        public static byte[] MakeKeyPair(IToken token, byte[] ckaId)
        {
            // The key pair is generated on the Authentication slot in a read-write session. Both
            // keys are token objects under the same CKA_ID; the private key is marked private and
            // the public key is not.
            using (ISession session = token.GetTokenSlots()[PinType.Authentication].OpenSession(SessionType.ReadWrite))
            {
                var factory = session.Factories.ObjectAttributeFactory;
                session.GenerateKeyPair(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                    new List<IObjectAttribute> { factory.Create(CKA.CKA_TOKEN, true), factory.Create(CKA.CKA_PRIVATE, false), factory.Create(CKA.CKA_VERIFY, true), factory.Create(CKA.CKA_MODULUS_BITS, 2048UL), factory.Create(CKA.CKA_ID, ckaId) },
                    new List<IObjectAttribute> { factory.Create(CKA.CKA_TOKEN, true), factory.Create(CKA.CKA_PRIVATE, true), factory.Create(CKA.CKA_SIGN, true), factory.Create(CKA.CKA_ID, ckaId) },
                    out IObjectHandle publicKey, out IObjectHandle privateKey);
                // Only the public key's CKA_MODULUS is read back, which for the 2048-bit key is
                // 2048 bits long.
                return session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_MODULUS })[0].GetValueAsByteArray();
            }
        }

        public static SecureString Secure(string text)
        {
            // The SecureString is built one character at a time and is not made read-only; the
            // caller owns it and should dispose it.
            var secure = new SecureString();
            foreach (char c in text) secure.AppendChar(c);
            return secure;
        }

        public static string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before standard error, and the two are
                // joined. The callers search this combined text for "slot " and "Serial number:".
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code becomes an exception carrying the command line and
                // everything the process printed.
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + ": " + output);
                return output;
            }
        }
    }
}
