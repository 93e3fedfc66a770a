/*
 * Prints the card readers and tokens that TokenManager finds, and for each supported PIN type of
 * each token its PIN and PUK states and certificates. The command-line arguments are split into
 * the two Settings lists before the manager is initialized. The manager is disposed in the finally
 * block, including when a query throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Models;
using Tokens;
using Tokens.Models;

namespace Example
{
    /// <summary>
    /// The caller's settings: arguments holding ';' are "ATR;mask;class" entries, the others
    /// PKCS#11 library paths.
    /// </summary>
    internal class Settings : ILocalConfiguration
    {
        public List<string> TokenImplementations { get; set; }
        public List<string> Pkcs11LibraryPaths { get; set; }
        /// <summary>
        /// This is fixed to true and cannot be changed from the command line.
        /// </summary>
        public bool Use64BitCKULong => true;
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var settings = new Settings
            {
                TokenImplementations = args.Where(a => a.Contains(";")).ToList(),
                Pkcs11LibraryPaths = args.Where(a => !a.Contains(";")).ToList()
            };
            ITokenManager manager = TokenManager.Instance.Initialize(settings);
            try
            {
                // A null reader list is replaced by an empty one, so nothing is printed instead of
                // the loop throwing.
                foreach (ReaderInfo reader in manager.GetAvailableReaders() ?? new List<ReaderInfo>())
                {
                    Console.WriteLine("Reader: {0} (token: {1}, serial: {2})", reader.ReaderId, reader.HasToken, reader.TokenId);
                }
                // A null token list is handled the same way, so a run with no usable library or no
                // matching entry prints no tokens.
                foreach (var token in manager.GetAvailableTokens() ?? new List<Tokens.Implementations.IToken>())
                {
                    Console.WriteLine("Token: {0}, serial number {1}", token.GetType().Name, token.GetSerialNumber());
                    foreach (PinType type in token.GetSupportedPINTypes())
                    {
                        Console.WriteLine("  {0}: PIN blocked {1}, final try {2}, PUK blocked {3}", type,
                            token.IsPinBlocked(type), token.IsPinFinalTry(type), token.IsPukBlocked(type));
                        foreach (X509TokenCertificate certificate in token.GetCertificates(type))
                        {
                            Console.WriteLine("    Certificate: {0} (read-only {1})", certificate.Subject, certificate.ReadOnly);
                        }
                    }
                }
            }
            finally
            {
                manager.Dispose();
            }
            // Main returns 0 whenever the listing completes; an exception leaves Main only after
            // the manager has been disposed.
            return 0;
        }
    }
}
