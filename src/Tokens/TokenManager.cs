using Common.Models;
using Common.Utils;
using NLog;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using PCSC;
using PCSC.Monitoring;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens
{
    /// <summary>
    /// Process-wide singleton that turns PKCS#11 slots into token objects and raises TokensChanged
    /// when PC/SC reports card or reader changes.
    /// </summary>
    public class TokenManager : ITokenManager, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private List<IToken> availableTokens;
        private bool tokensChanged;
        /// <summary>
        /// Created on first use by Instance and set up by Initialize; both run under instanceMutex.
        /// </summary>
        private static ITokenManager instance;
        private static bool initialized = false;
        private static readonly object instanceMutex = new object();
        /// <summary>
        /// Separate from instanceMutex so a slow token reload never blocks Instance or Initialize.
        /// </summary>
        private static readonly object loadTokensMutex = new object();
        private Dictionary<string, ISCardMonitor> cardMonitors;
        private IDeviceMonitor deviceMonitor;
        private IPkcs11Library pkcs11Library;

        public static ITokenManager Instance
        {
            get
            {
                lock (instanceMutex)
                {
                    if (instance == null)
                    {
                        instance = new TokenManager();
                    }
                    return instance;
                }
            }
        }

        public event EventHandler TokensChanged;

        public IPkcs11Library GetPkcs11Library()
        {
            return pkcs11Library;
        }

        private TokenManager()
        {
            pkcs11Library = null;
        }

        /// <summary>
        /// May be called again: the cached token list is dropped so the next GetAvailableTokens
        /// rebuilds it, and the earlier call's monitors are stopped before a new set is started.
        /// </summary>
        public ITokenManager Initialize(ILocalConfiguration settings, IPkcs11Library library = null)
        {
            lock (instanceMutex)
            {
                if (initialized)
                {
                    Log.Debug("Re-initializing token manager as it was alrady initialized");
                    availableTokens = null;
                    // The device monitor goes first, so it no longer changes cardMonitors.
                    deviceMonitor?.Dispose();
                    cardMonitors?.Values.ToList().ForEach(monitor => monitor.Dispose());
                }

                // Set before the library is loaded, because LoadPKCS11Library reads the library
                // paths and the CK_ULONG size from these settings.
                LocalSettings = settings;

                if (library == null)
                {
                    Log.Debug("Initializing TokenManager using default PKCS#11 library");
                    // A library loaded by an earlier call is released first, and not kept if
                    // loading fails.
                    pkcs11Library?.Dispose();
                    pkcs11Library = null;
                    pkcs11Library = LoadPKCS11Library();
                }
                else
                {
                    Log.Debug("Initializing TokenManager using explicit PKCS#11 library");
                    pkcs11Library = library;
                }

                InitializePCSCMonitors();

                initialized = true;
                // Returns the singleton field, which stays null if this runs on an instance
                // reached without going through Instance.
                return instance;
            }
        }

        public ILocalConfiguration LocalSettings { get; private set; }

        public void EventHandler(object sender, EventArgs args)
        {
            TokensChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Returns null if no library was loaded or the reload lock is not acquired within
        /// Constants.ReloadTokensTimeout. Otherwise it returns the cached list, rebuilt when it is
        /// null, flagged as changed, or when refresh is true.
        /// </summary>
        public List<IToken> GetAvailableTokens(bool refresh = false)
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Token manager has not been initialized");
            }

            if (pkcs11Library == null)
            {
                Log.Error("No PKCS#11 library available, cannot get available tokens.");
                return null;
            }

            if (Monitor.TryEnter(loadTokensMutex, TimeSpan.FromMilliseconds(Constants.ReloadTokensTimeout)))
            {
                try
                {
                    Log.Debug("Aquired load tokens mutext");
                    if (availableTokens == null || tokensChanged || refresh)
                    {
                        try
                        {
                            Log.Debug("Starting to reload tokens");

                            if (availableTokens == null)
                            {
                                availableTokens = new List<IToken>();
                            }
                            else
                            {
                                // The same list object is cleared and refilled, so callers holding
                                // an earlier result see it change.
                                availableTokens.Clear();
                            }

                            try
                            {
                                Log.Debug("Getting available tokens (tokensChanged={0}, refresh={1})", tokensChanged, refresh);
                                // Cleared before the slots are read, so a change event during the
                                // reload marks the new list stale again. A failed reload is not
                                // retried until another change event or an explicit refresh.
                                tokensChanged = false;
                                Dictionary<string, List<ISlot>> initializedTokens = new Dictionary<string, List<ISlot>>();
                                Dictionary<string, string> initializedTokenAtrMap = new Dictionary<string, string>();

                                /*
                                 * Group available slots by serial number, since 2 reader slots might belong to the same 
                                 * multi use smart card. We need to instantiate a single token object representing the
                                 * card.
                                 */
                                foreach (ISlot slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                                {
                                    try
                                    {
                                        // GetTokenInfo is called twice; a Pkcs11Exception from
                                        // either call skips only this slot.
                                        if (slot.GetTokenInfo().TokenFlags.TokenInitialized)
                                        {
                                            string serialNumber = slot.GetTokenInfo().SerialNumber;
                                            if (initializedTokens.ContainsKey(serialNumber))
                                            {
                                                initializedTokens[serialNumber].Add(slot);
                                            }
                                            else
                                            {
                                                initializedTokens.Add(serialNumber, new List<ISlot>() { slot });
                                                // The ATR is read from the first slot seen for each
                                                // serial number only. If reading fails it is stored
                                                // as null, and CreateToken then throws for that
                                                // token.
                                                initializedTokenAtrMap.Add(serialNumber, GetATR(slot.GetSlotInfo().SlotDescription));
                                            }
                                        }
                                        else
                                        {
                                            Log.Debug("Skipping uninitialized token found in slot: {0}", slot.SlotId);
                                        }
                                    }
                                    catch (Pkcs11Exception e)
                                    {
                                        Log.Debug("Skipping invalid token found in slot: {0} ({1})", slot.SlotId, e.Message);
                                    }
                                }

                                /*
                                 * Instantiate a new token object for each unique serial number, based on
                                 * which implementation matches the token ATR. Pass along all slots with
                                 * a token inserted for the particualar serial number to the token.
                                 */
                                foreach (string serialNumber in initializedTokens.Keys)
                                {
                                    try
                                    {
                                        IToken token = CreateToken(initializedTokenAtrMap[serialNumber]);
                                        List<ISlot> slots = initializedTokens[serialNumber];
                                        token.Init(slots);
                                        // A TokenException here drops only this token; the
                                        // remaining serial numbers are still processed.
                                        availableTokens.Add(token);
                                        Log.Debug("Added new available token (S/N: {0}, ATR: {1}, Implementation: {2}", serialNumber, initializedTokenAtrMap[serialNumber], token.GetType().FullName);
                                    }
                                    catch (TokenException e)
                                    {
                                        Log.Error("Could not initialize token with serialnumber: {0} ({1})", serialNumber, e.Message);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                if (e is TokenException)
                                {
                                    // Rethrowing with "throw e" resets the stack trace. Any other
                                    // exception is wrapped so callers only need to catch
                                    // TokenException.
                                    throw e;
                                }
                                else
                                {
                                    throw new TokenException("Error during call to GetAvailableTokens: " + e.Message, e);
                                }
                            }
                        }
                        finally
                        {
                            Log.Debug("Finished reloading tokens");
                        }
                    }
                    else
                    {
                        Log.Debug("Returning cached list of available tokens");
                    }
                }
                finally
                {
                    Log.Debug("Releasing load tokens mutex");
                    Monitor.Exit(loadTokensMutex);
                }
            }
            else
            {
                Log.Error("Timeout occured while reloading tokens. cannot get list of available tokens.");
                return null;
            }

            return availableTokens;
        }

        /// <summary>
        /// The PKCS#11 slot description is used as the PC/SC reader name. Returns the ATR as a hex
        /// string, or null on any error.
        /// </summary>
        private string GetATR(string readerName)
        {
            string atr = null;

            try
            {
                Log.Debug("Reading ATR from card reader: {0}", readerName);
                // Soft-token slots have no physical reader, so they get the fixed SoftToken.ATR.
                if (!readerName.StartsWith(SoftToken.ReaderNamePrefix))
                {
                    using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                    {
                        using (ICardReader reader = context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
                        {
                            //ISO 7816 Attribute tag (ATR)
                            atr = HexUtils.ToHexString(reader.GetAttrib(SCardAttribute.AtrString));
                        }
                    }
                }
                else
                {
                    atr = SoftToken.ATR;
                }
                Log.Debug("ATR read from card reader: {0}", atr);
            }
            catch (Exception e)
            {
                Log.Error("Failed to read ATR from card reader ({0}): {1}", readerName, e.Message);
            }

            return atr;
        }

        /// <summary>
        /// Every matching entry is instantiated and the last match wins. Entries without exactly
        /// three ';'-separated parts are ignored.
        /// </summary>
        private IToken CreateToken(string atr)
        {
            IToken token = null;
            foreach (string tokenImpl in LocalSettings.TokenImplementations)
            {
                string[] atrClassPair = tokenImpl.Split(';');
                if (atrClassPair.Length == 3)
                {
                    /*
                     * Expect the following format:
                     *   Expected ATR;ATR bitmask;C# class name
                     */
                    string expectedAtr = atrClassPair[0];
                    string expectedAtrMask = atrClassPair[1];
                    string classToInstantiate = atrClassPair[2];
                    /*
                     * Check if the expected ATR matches the ATR from the card reader.
                     * The parameter 'expectedAtrMask' is a bitstring that specifies any wildcard 
                     * matching required for the comparison, since multiple similar tokens might
                     * have varitions in ATR based on the device serial number for example.
                     * 
                     * The bitstring expression 101X10X10X should as an example result in the follow comparisons:
                     * ATR='10110110', result=No
                     * ATR='10110111', result=No
                     * ATR='10111010', result=Yes
                     * ATR='10111011', result=Yes
                     * ATR='11110110', result=No
                     * ATR='11111010', result=No
                     */
                    if (HexUtils.AreEqual(atr, expectedAtr, expectedAtrMask))
                    {
                        // The class name must be a full type name within this assembly. Otherwise
                        // a TokenException is thrown, which skips only this token.
                        token = (IToken)Activator.CreateInstance(typeof(TokenManager).Assembly.GetType(classToInstantiate)
                            ?? throw new TokenException(String.Format("Unknown token implementation: {0}", classToInstantiate)));
                    }
                }
            }
            if (token == null)
            {
                throw new TokenException(String.Format("Could not create implementation of token with ATR: {0}", atr));
            }
            return token;
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        /// <summary>
        /// Monitors are disposed one by one, and a failure is logged so the others still get
        /// disposed. Subscribers are cleared and the PKCS#11 library is disposed; the singleton
        /// stays.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Disposing current card monitors...");
            if (cardMonitors != null)
            {
                foreach (KeyValuePair<string, ISCardMonitor> monitor in this.cardMonitors)
                {
                    try
                    {
                        monitor.Value.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error occured when disposing card monitor: {0}", e.Message);
                    }
                }
                this.cardMonitors = null;
            }

            Log.Debug("Disposing current device monitor...");
            if (deviceMonitor != null)
            {
                try
                {
                    deviceMonitor.Dispose();
                }
                catch (Exception e)
                {
                    Log.Error("Error occured when disposing device monitor: {0}", e.Message);
                }
                deviceMonitor = null;
            }

            TokensChanged = null;

            Log.Debug("Card and device monitors are disposed!");

            pkcs11Library?.Dispose();
            pkcs11Library = null;
        }

        /// <summary>
        /// Returns null when no configured library path exists, which leaves GetAvailableTokens and
        /// GetAvailableReaders returning null.
        /// </summary>
        private IPkcs11Library LoadPKCS11Library()
        {
            IPkcs11Library pkcs11LibraryResult = null;
            Pkcs11InteropFactories factories = CreatePKCS11InteropFactories();
            string libraryPath = GetPKCS11LibraryPath();
            if (libraryPath != null)
            {
                Log.Debug("Loading PKCS#11 library ({0})", libraryPath);
                String dllFolder = Directory.GetParent(libraryPath).FullName;
                // Appends the library's folder to this process's PATH, once and before the library
                // is loaded, so the native library can find its own DLLs.
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                if (!path.Split(Path.PathSeparator).Contains(dllFolder))
                    Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + dllFolder);
                pkcs11LibraryResult = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
            }

            return pkcs11LibraryResult;
        }

        private Pkcs11InteropFactories CreatePKCS11InteropFactories()
        {
            Pkcs11InteropFactories factories;
            // Selects the (packed) factories for PKCS#11 libraries built with a 64-bit CK_ULONG
            // where the platform's CK_ULONG is 4 bytes (Windows); elsewhere the defaults, which
            // follow the platform's size and struct packing, already use a 64-bit CK_ULONG.
            if (LocalSettings.Use64BitCKULong && Platform.NativeULongSize == 4)
            {
                factories = new Pkcs11InteropFactories(
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.Pkcs11LibraryFactory(),
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.SlotFactory(),
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.SessionFactory(),
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.ObjectAttributeFactory(),
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.ObjectHandleFactory(),
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.MechanismFactory(),
                    new Net.Pkcs11Interop.HighLevelAPI81.Factories.MechanismParamsFactory()
                );
                Log.Debug("Initialized Pkcs11InteropFactories with support for 64-bit CK_ULONG");
            }
            else
            {
                factories = new Pkcs11InteropFactories();
                Log.Debug("Initialized default Pkcs11InteropFactories");
            }

            return factories;
        }

        /// <summary>
        /// Checks a list of configured paths to PKCS#11 libraries and returns the first one that points
        /// to an existing file on the local file system.
        /// </summary>
        /// <returns>The path to the first PKCS#11 library found on the local file system.</returns>
        private string GetPKCS11LibraryPath()
        {
            // If no configured path exists, this returns null and no library is loaded.
            string libraryPath = null;
            foreach (string pkcs11LibraryPath in LocalSettings.Pkcs11LibraryPaths)
            {
                Log.Debug("Checking PKCS#11 library path: {0}", pkcs11LibraryPath);
                if (File.Exists(pkcs11LibraryPath))
                {
                    libraryPath = pkcs11LibraryPath;
                    break;
                }
            }
            Log.Debug("Returning PKCS#11 library path: {0}", libraryPath);

            return libraryPath;
        }
        
        private void OnCardInserted(object sender, CardEventArgs args)
        {
            try
            {
                Log.Debug("Card inserted (ATR={0})", HexUtils.ToHexString(args.Atr));
                // A short wait before the list is marked stale gives the PKCS#11 library time to
                // notice the change. Exceptions are swallowed so the monitor thread keeps running.
                Thread.Sleep(50);
                // Handlers only set this flag; the actual reload happens on the next
                // GetAvailableTokens call.
                tokensChanged = true;
                TokensChanged?.Invoke(sender, args);
            }
            catch (Exception e)
            {
                Log.Error("Error while processing OnCardInserted: {0}", e.Message);
            }
        }

        private void OnCardRemoved(object sender, CardEventArgs args)
        {
            try
            {
                Log.Debug("Card removed");
                Thread.Sleep(50);
                tokensChanged = true;
                TokensChanged?.Invoke(sender, args);
            }
            catch (Exception e)
            {
                Log.Error("Error while processing OnCardRemoved: {0}", e.Message);
            }
        }
        
        private void OnCardReaderInserted(object sender, DeviceChangeEventArgs args)
        {
            tokensChanged = true;
            TokensChanged?.Invoke(sender, args);

        }

        private void OnCardReaderRemoved(object sender, DeviceChangeEventArgs args)
        {
            tokensChanged = true;
            TokensChanged?.Invoke(sender, args);

        }

        private void OnCardReaderException(object sender, DeviceMonitorExceptionEventArgs args)
        {
            tokensChanged = true;
            TokensChanged?.Invoke(sender, args);
        }
        
        /// <summary>
        /// Starts one card monitor for each reader present now, plus a device monitor that adds or
        /// removes card monitors as readers come and go.
        /// </summary>
        private void InitializePCSCMonitors()
        {
            IContextFactory contextFactory = ContextFactory.Instance;
            IDeviceMonitorFactory deviceMonitorFactory = DeviceMonitorFactory.Instance;

            cardMonitors = new Dictionary<string, ISCardMonitor>();
            using (ISCardContext context = contextFactory.Establish(SCardScope.System))
            {
                foreach (var readerName in context.GetReaders())
                {
                    ISCardMonitor cardMonitor = new SCardMonitor(contextFactory, SCardScope.System);
                    cardMonitor.CardInserted += OnCardInserted;
                    cardMonitor.CardRemoved += OnCardRemoved;
                    cardMonitor.Start(readerName);
                    cardMonitors.Add(readerName, cardMonitor);

                }
            }

            deviceMonitor = deviceMonitorFactory.Create(SCardScope.System);

            deviceMonitor.MonitorException += OnCardReaderException;

            deviceMonitor.StatusChanged +=
                (object sender, DeviceChangeEventArgs args) =>
                {
                    if (args.DetachedReaders.Any())
                    {
                        foreach (string detachedReader in args.DetachedReaders)
                        {
                            // This dictionary is changed from the device monitor's thread without
                            // a lock.
                            if (cardMonitors.ContainsKey(detachedReader))
                            {
                                cardMonitors[detachedReader].Cancel();
                                cardMonitors[detachedReader].Dispose();
                                cardMonitors.Remove(detachedReader);
                            }

                        }
                        OnCardReaderRemoved(sender, args);
                    }
                    if (args.AttachedReaders.Any())
                    {
                        foreach (string attachedReader in args.AttachedReaders)
                        {
                            ISCardMonitor cardMonitor = new SCardMonitor(contextFactory, SCardScope.System);
                            cardMonitor.CardInserted += OnCardInserted;
                            cardMonitor.CardRemoved += OnCardRemoved;
                            cardMonitor.Start(attachedReader);
                            // Add throws if a monitor for this reader name already exists.
                            cardMonitors.Add(attachedReader, cardMonitor);
                        }
                        OnCardReaderInserted(sender, args);
                    }
                };

            deviceMonitor.Start();
        }

        /// <summary>
        /// Lists hardware slots, plus the soft-token slot, one entry per slot description. When a
        /// loaded token owns the slot as its authentication slot, that token's serial number is
        /// reported.
        /// </summary>
        public List<ReaderInfo> GetAvailableReaders(bool withTokenPresent = false)
        {

            if (!initialized)
            {
                throw new InvalidOperationException("Token manager has not been initialized");
            }

            if (pkcs11Library == null)
            {
                Log.Error("No PKCS#11 library available, cannot get available slots.");
                return null;
            }

            SlotsType slotType = withTokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent;
            Dictionary<string, ISlot> initializedSlots = new Dictionary<string, ISlot>();

            foreach (ISlot slot in pkcs11Library.GetSlotList(slotType))
            {
                try
                {
                    var slotInfo = slot.GetSlotInfo();
                    if (slotInfo == null)
                    {
                        Log.Debug("Skipping invalid slot ({0})", slot.SlotId);
                        continue;
                    }

                    /*
                     * Legacy CardOS SecureID OS token adapter slots do not have the 
                     * hardware capability flag set. However, we are still interested in 
                     * listing its slot.
                     */
                    if (!slotInfo.SlotFlags.HardwareSlot &&
                         !slotInfo.SlotDescription.StartsWith(SoftToken.ReaderNamePrefix))
                    {
                        Log.Debug("Skipping non-hardware slot ({0}): {1}", slot.SlotId, slotInfo.SlotDescription);
                        continue;
                    }

                    // Check for invalid token in slot
                    if (slotInfo.SlotFlags.TokenPresent)
                    {
                        // The result is discarded; the call is made so that a token that cannot be
                        // read throws and the slot is skipped by the catch below.
                        slot.GetTokenInfo();
                    }

                    /*
                     * When using legacy COSS tokens with PKI applet, the serial of a single stick
                     * will return '8888' in the token info, which will make it impossible to compared slots
                     * by serial number. Slot description seems to be unique across the legacy
                     * tokens, and will therefore serve as an explicit identifier.
                     */
                    string slotIdentifier = slot.GetSlotInfo().SlotDescription;
                    // When descriptions repeat, the first slot wins.
                    if (!initializedSlots.ContainsKey(slotIdentifier))
                    {
                        initializedSlots.Add(slotIdentifier, slot);
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("Skipping unrecognized slot: {0} ({1})", slot.SlotId, e.Message);
                }
            }

            List<ReaderInfo> readers = new List<ReaderInfo>();
            // A copy taken under the reload lock, so a reload on another thread cannot change it
            // while the slots below are matched.
            List<IToken> tokens;
            lock (loadTokensMutex) tokens = availableTokens?.ToList();

            foreach (ISlot slot in initializedSlots.Values)
            {
                var tokenPresent = slot.GetSlotInfo().SlotFlags.TokenPresent;
                var tokenId = tokenPresent ? slot.GetTokenInfo().SerialNumber : null;
                // This uses the cached list from the last reload and does not refresh it.
                foreach (IToken token in tokens ?? new List<IToken>())
                {
                    // The indexer throws if a token has no Authentication slot, and that exception
                    // is not caught here.
                    if (token.GetTokenSlots()[PinType.Authentication].SlotId == slot.SlotId)
                    {
                        tokenId = token.GetSerialNumber();
                    }
                }
                readers.Add(new ReaderInfo()
                {
                    ReaderId = slot.GetSlotInfo().SlotDescription,
                    HasToken = tokenPresent,
                    Type = ReaderType.Unknown,
                    TokenId = tokenId
                });
            }

            return readers;
        }

    }

}
