using CommunityToolkit.Mvvm.Messaging.Messages;
using Common.Models;
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.HighLevelAPI;
using Tokens.Implementations;

namespace Tokens
{
    /// <summary>
    /// Discovers and caches tokens from the PKCS#11 library and raises TokensChanged when the set
    /// changes.
    /// </summary>
    public interface ITokenManager
    {
        event EventHandler TokensChanged;

        /// <summary>
        /// This is the first function that should be called.
        /// </summary>
        /// <param name="settings">This settings object is used to read out path of HSM library and which implementation is used.</param>
        /// <param name="library">(Optional) The PKCS#11 library. This library is disposed when TokenManager is disposed</param>
        ITokenManager Initialize(ILocalConfiguration settings, IPkcs11Library library = null);

        /// <summary>
        /// This function updates the cached readers and also checks if all the supported tokens are still there, removes the ones that are missing and adds the ones that are new.
        /// </summary>
        /// <param name="refresh"> (Optional,default=false) If true, then the cached readers and tokens is ignored and retrives new from HSM library. This is an expensive operation.
        /// </param>
        List<IToken> GetAvailableTokens(bool refresh = false);

        /// <summary>
        /// Retrieves the available card readers.
        /// </summary>
        /// <param name="withTokenPresent"> (Optional,default=false) If true, only readers with a token present are returned.
        /// </param>
        List<ReaderInfo> GetAvailableReaders(bool withTokenPresent = false);

        /// <summary>
        /// Retrieves the PKCS#11 library
        /// </summary>
        IPkcs11Library GetPkcs11Library();

        /// <summary>
        /// Check if TokenManager (and PKCS#11 library) is initialized
        /// </summary>
        bool IsInitialized();

        /// <summary>
        /// This function disposes the PKCS#11 library. After this function has been called PKCS#11 functions cannot be invoked.
        /// </summary>
        void Dispose();
    }

}
