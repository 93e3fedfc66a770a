/*
 * Tests the TokenManager.Instance singleton as set up by Hsm.Start or Initialize. The tests cover
 * loading the library from a path list or an explicit instance, caching and refreshing the token
 * list, and listing readers. They also check TokensChanged on card insert and removal in two
 * readers and when pcscd stops, and that a second Initialize replaces the earlier monitors.
 * Dispose must unload the library and drop subscribers. Events lets a test thread wait for handler
 * calls that may run on other threads. The test that kills pcscd restarts it in finally and waits
 * for the readers to return, so later tests still find them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using PCSC;
using PCSC.Monitoring;
using Tokens.Implementations;
using Xunit;

namespace Tokens.Tests
{
    public class TokenManagerTests
    {
        /// <summary>
        /// Inserted as a card to trigger events; the event arguments must return this same ATR.
        /// </summary>
        private const string CardAtr = "3B8F8001804F0CA000000306030001000000006A";

        /// <summary>
        /// Counts TokensChanged events and lets a test wait for the next one.
        /// </summary>
        private class Events
        {
            /// <summary>
            /// Starts at zero: each Handler call releases once and each Wait consumes once, so an
            /// event raised before Wait is still counted.
            /// </summary>
            private readonly SemaphoreSlim raised = new SemaphoreSlim(0);
            public readonly List<EventArgs> Args = new List<EventArgs>();

            public void Handler(object sender, EventArgs args)
            {
                // The lock keeps concurrent handler calls from adding to the list at the same
                // time.
                lock (Args) Args.Add(args);
                raised.Release();
            }

            public bool Wait(int seconds = 10)
            {
                // Returns false on timeout instead of throwing, so tests can assert that no event
                // came.
                return raised.Wait(TimeSpan.FromSeconds(seconds));
            }
        }

        [Fact]
        public void InitializeLoadsTheFirstExistingLibraryWithEitherCkUlongSetting()
        {
            Hsm.CreateTokens("Identification and Signature");
            foreach (bool use64BitCkUlong in new[] { false, true })
            {
                // The first path does not exist, so the library must load from the next one; this
                // runs once with each CK_ULONG width.
                var manager = Hsm.Start(new Hsm.Settings
                {
                    TokenImplementations = { Hsm.SoftTokenEntry },
                    Pkcs11LibraryPaths = { "/nonexistent/libpkcs11.so", Hsm.SoftHsmLibrary },
                    Use64BitCKULong = use64BitCkUlong
                });
                Assert.True(manager.IsInitialized());
                Assert.NotNull(manager.GetPkcs11Library());
                Assert.Single(manager.GetAvailableTokens());
            }
        }

        [Fact]
        public void InitializeUsesAnExplicitLibraryAsGiven()
        {
            Hsm.CreateTokens("Identification and Signature");
            // Disposes whatever the singleton holds from earlier tests before it gets a library
            // loaded here.
            TokenManager.Instance.Dispose();
            var factories = new Pkcs11InteropFactories();
            IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Hsm.SoftHsmLibrary, AppType.MultiThreaded);
            // With an empty path list, the given library is the one used, as Assert.Same confirms.
            var manager = TokenManager.Instance.Initialize(new Hsm.Settings { TokenImplementations = { Hsm.SoftTokenEntry }, Pkcs11LibraryPaths = new List<string>() }, library);
            Assert.Same(library, manager.GetPkcs11Library());
            Assert.Single(manager.GetAvailableTokens());
        }

        [Fact]
        public void GetAvailableTokensIsCachedUntilRefreshAndNullWithoutLibrary()
        {
            Hsm.CreateTokens("Identification one", "Identification two");
            var manager = Hsm.Start(Hsm.SoftTokenEntry);
            List<IToken> first = manager.GetAvailableTokens().ToList();
            Assert.Equal(2, first.Count);
            // Without refresh, the same token objects come back; refresh builds new ones, so no
            // refreshed token equals any earlier one.
            Assert.Equal(first, manager.GetAvailableTokens());
            List<IToken> refreshed = manager.GetAvailableTokens(refresh: true).ToList();
            Assert.Equal(2, refreshed.Count);
            Assert.Empty(refreshed.Intersect(first));

            manager = Hsm.Start(new Hsm.Settings { Pkcs11LibraryPaths = new List<string> { "/nonexistent/libpkcs11.so" } });
            // If no library loads, both lists are null rather than empty.
            Assert.Null(manager.GetAvailableTokens());
            Assert.Null(manager.GetAvailableReaders());
        }

        [Fact]
        public void GetAvailableReadersListsEachSoftHsmSlotOnce()
        {
            List<string> serials = Hsm.CreateTokens("Identification one", "Identification two");
            var manager = Hsm.Start(Hsm.SoftTokenEntry);
            manager.GetAvailableTokens();
            List<Common.Models.ReaderInfo> readers = manager.GetAvailableReaders();
            // Two initialized tokens and SoftHSM's free slot.
            Assert.Equal(3, readers.Select(r => r.ReaderId).Distinct().Count());
            Assert.All(readers, r => Assert.StartsWith(SoftToken.ReaderNamePrefix, r.ReaderId));
            // Readers that hold a token with a non-empty id give exactly the serials CreateTokens
            // returned.
            Assert.Equal(serials.OrderBy(s => s), readers.Where(r => r.HasToken && r.TokenId != "").Select(r => r.TokenId).OrderBy(s => s));
        }

        [Fact]
        public void TokensChangedOnCardInsertAndRemoveInEitherReader()
        {
            Hsm.CreateTokens("Identification and Signature");
            var manager = Hsm.Start(Hsm.SoftTokenEntry);
            var events = new Events();
            manager.TokensChanged += events.Handler;
            IToken before = manager.GetAvailableTokens().Single();

            // One pass per reader port; each insert and each removal must raise its own event.
            foreach (int port in new[] { 35963, 35964 })
            {
                var card = Hsm.InsertCard(CardAtr, port);
                Assert.True(events.Wait(), "no event on insert");
                // The last event is a CardEventArgs whose ATR, as hex, equals CardAtr.
                Assert.Equal(CardAtr, Common.Utils.HexUtils.ToHexString(Assert.IsType<CardEventArgs>(events.Args.Last()).Atr));
                Hsm.RemoveCard(card, port);
                Assert.True(events.Wait(), "no event on removal");
            }
            // After the card events the token list is rebuilt, so the single token is a new
            // instance.
            Assert.NotSame(before, manager.GetAvailableTokens().Single());
        }

        [Fact]
        public void InitializeAgainStopsTheEarlierMonitors()
        {
            Hsm.CreateTokens("Identification and Signature");
            Hsm.Start(Hsm.SoftTokenEntry);
            // Initialize runs a second time, with no Dispose after the first.
            var manager = TokenManager.Instance.Initialize(new Hsm.Settings { TokenImplementations = { Hsm.SoftTokenEntry } });
            Assert.Single(manager.GetAvailableTokens());
            // After two initializations, the SoftHSM library's directory appears exactly once in
            // PATH.
            Assert.Single(Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator), p => p == Path.GetDirectoryName(Hsm.SoftHsmLibrary));
            var events = new Events();
            manager.TokensChanged += events.Handler;
            var card = Hsm.InsertCard(CardAtr);
            try
            {
                Assert.True(events.Wait(), "no event on insert");
                // Any further event within two seconds would come from monitors left by the first
                // initialization.
                Assert.False(events.Wait(2), "event from the earlier monitors");
            }
            finally
            {
                Hsm.RemoveCard(card);
            }
        }

        [Fact]
        public void TokensChangedWhenPcscdStops()
        {
            Hsm.CreateTokens("Identification and Signature");
            var manager = Hsm.Start(Hsm.SoftTokenEntry);
            var events = new Events();
            manager.TokensChanged += events.Handler;
            try
            {
                // Kills pcscd so the monitors fail; the handler must receive
                // DeviceMonitorExceptionEventArgs.
                Hsm.Run("pkill", "-x pcscd");
                Assert.True(events.Wait(), "no event when pcscd stopped");
                Assert.Contains(events.Args, a => a is DeviceMonitorExceptionEventArgs);
            }
            finally
            {
                StartPcscd();
            }
        }

        [Fact]
        public void DisposeStopsMonitorsClearsSubscribersAndUnloadsTheLibrary()
        {
            Hsm.CreateTokens("Identification and Signature");
            var manager = Hsm.Start(Hsm.SoftTokenEntry);
            var events = new Events();
            manager.TokensChanged += events.Handler;
            manager.Dispose();
            // Dispose unloads the library, so GetPkcs11Library returns null.
            Assert.Null(manager.GetPkcs11Library());

            var card = Hsm.InsertCard(CardAtr);
            Assert.False(events.Wait(3), "event after Dispose");
            Hsm.RemoveCard(card);

            manager = TokenManager.Instance.Initialize(new Hsm.Settings { TokenImplementations = { Hsm.SoftTokenEntry } });
            Assert.Single(manager.GetAvailableTokens());
            card = Hsm.InsertCard(CardAtr);
            // After Initialize starts new monitors, the handler added before Dispose is no longer
            // called.
            Assert.False(events.Wait(3), "old subscriber called after Dispose");
            Hsm.RemoveCard(card);
        }

        /// <summary>
        /// Waits until no pcscd process remains, starts one, then polls every 100 ms, up to 100
        /// times (about ten seconds), until two readers show. It returns either way, even if they
        /// never appear.
        /// </summary>
        private static void StartPcscd()
        {
            while (System.Diagnostics.Process.GetProcessesByName("pcscd").Length > 0) Thread.Sleep(100);
            Hsm.Run("pcscd", "");
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                    {
                        // Two readers match the two ports the insert test uses; a context that
                        // fails before pcscd is ready throws and is retried.
                        if (context.GetReaders().Length >= 2) return;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                Thread.Sleep(100);
            }
        }
    }
}
