using System;
using System.Diagnostics;

namespace Tokens.Tests
{
    /// <summary>
    /// Tests of a card shown by the middleware stand-in (stubs/middleware) in "Virtual PCD 00 00",
    /// with the card stand-in holding its ATR there for the test's length.
    /// </summary>
    public abstract class StandInCardTests : IDisposable
    {
        private readonly Process card;

        protected StandInCardTests(string atr, string serial)
        {
            Environment.SetEnvironmentVariable("STANDIN_READER", "Virtual PCD 00 00");
            Environment.SetEnvironmentVariable("STANDIN_SERIAL", serial);
            card = Hsm.InsertCard(atr);
        }

        public void Dispose()
        {
            Hsm.RemoveCard(card);
        }
    }
}
