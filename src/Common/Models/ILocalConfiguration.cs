using System.Collections.Generic;

namespace Common.Models
{
    /// <summary>
    /// Local settings handed in by the caller of TokenManager.Initialize.
    /// </summary>
    public interface ILocalConfiguration
    {
        /// <summary>
        /// Entries of the form "ATR;ATR bitmask;class name", both in hex.
        /// </summary>
        List<string> TokenImplementations { get; }

        /// <summary>
        /// Candidate PKCS#11 library paths; the first existing file is loaded.
        /// </summary>
        List<string> Pkcs11LibraryPaths { get; }

        bool Use64BitCKULong { get; }
    }
}
