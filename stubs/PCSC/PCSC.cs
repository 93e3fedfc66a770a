// Stand-in for the pcsc-sharp package (namespaces PCSC and PCSC.Monitoring), which no registry
// here serves. It holds only the types and members the Tokens library uses, and calls the real
// PC/SC API of libpcsclite.so.1 (pcscd). Built for 64-bit Linux, where pcsclite's DWORD and LONG
// are 8 bytes (IntPtr here).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public enum SCardScope { User = 0, Terminal = 1, System = 2 }

    public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

    [Flags]
    public enum SCardProtocol { T0 = 1, T1 = 2, Any = T0 | T1 }

    public enum SCardAttribute { AtrString = 0x00090303 }

    public interface IContextFactory
    {
        ISCardContext Establish(SCardScope scope);
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
    }

    public interface ICardReader : IDisposable
    {
        byte[] GetAttrib(SCardAttribute attributeId);
    }

    public class ContextFactory : IContextFactory
    {
        public static IContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            return new SCardContext(scope);
        }
    }

    /// <summary>
    /// In this stub the class is internal and establishes its context in the constructor;
    /// pcsc-sharp's SCardContext is public and is established through Establish or a
    /// ContextFactory.
    /// </summary>
    internal class SCardContext : ISCardContext
    {
        internal IntPtr Handle;

        internal SCardContext(SCardScope scope)
        {
            Native.Check("SCardEstablishContext", Native.SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out Handle));
        }

        public string[] GetReaders()
        {
            IntPtr length = IntPtr.Zero;
            long rc = (long)Native.SCardListReaders(Handle, null, null, ref length);
            if (rc == Native.SCARD_E_NO_READERS_AVAILABLE) return new string[0];
            Native.Check("SCardListReaders", rc);
            var buffer = new byte[(long)length];
            rc = (long)Native.SCardListReaders(Handle, null, buffer, ref length);
            if (rc == Native.SCARD_E_NO_READERS_AVAILABLE) return new string[0];
            Native.Check("SCardListReaders", rc);
            return Encoding.UTF8.GetString(buffer, 0, (int)(long)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            Native.Check("SCardConnect", Native.SCardConnect(Handle, readerName, (IntPtr)mode, (IntPtr)preferredProtocol, out IntPtr card, out IntPtr _));
            return new CardReader(card);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) Native.SCardReleaseContext(Handle);
            Handle = IntPtr.Zero;
        }
    }

    internal class CardReader : ICardReader
    {
        private IntPtr card;

        internal CardReader(IntPtr card)
        {
            this.card = card;
        }

        public byte[] GetAttrib(SCardAttribute attributeId)
        {
            var buffer = new byte[Native.MaxAtrSize];
            IntPtr length = (IntPtr)buffer.Length;
            long rc = (long)Native.SCardGetAttrib(card, (IntPtr)attributeId, buffer, ref length);
            if (rc != 0 && attributeId == SCardAttribute.AtrString)
            {
                // Some readers (vpcd among them) do not serve the ATR as an attribute; the card
                // status carries it as well.
                IntPtr nameLength = IntPtr.Zero;
                length = (IntPtr)buffer.Length;
                rc = (long)Native.SCardStatus(card, null, ref nameLength, out IntPtr _, out IntPtr _, buffer, ref length);
            }
            Native.Check("SCardGetAttrib", rc);
            var result = new byte[(long)length];
            Array.Copy(buffer, result, result.Length);
            return result;
        }

        public void Dispose()
        {
            if (card != IntPtr.Zero) Native.SCardDisconnect(card, IntPtr.Zero);
            card = IntPtr.Zero;
        }
    }

    internal static class Native
    {
        private const string Library = "libpcsclite.so.1";
        internal const int MaxAtrSize = 33;
        internal const long SCARD_E_CANCELLED = 0x80100002;
        internal const long SCARD_E_TIMEOUT = 0x8010000A;
        internal const long SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
        internal const long SCARD_STATE_CHANGED = 0x0002;
        internal const long SCARD_STATE_PRESENT = 0x0020;
        // Milliseconds a monitor waits at a time, so that it sees a Cancel that came before its wait.
        internal static readonly IntPtr WaitTimeout = (IntPtr)500;

        [StructLayout(LayoutKind.Sequential)]
        internal struct ReaderState
        {
            [MarshalAs(UnmanagedType.LPStr)] public string Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)] public byte[] Atr;
        }

        internal static void Check(string function, IntPtr rc)
        {
            Check(function, (long)rc);
        }

        /// <summary>
        /// This stub throws InvalidOperationException, with the code masked to its low 32 bits;
        /// pcsc-sharp throws PCSCException or one of its subclasses.
        /// </summary>
        internal static void Check(string function, long rc)
        {
            if ((rc & 0xFFFFFFFF) != 0) throw new InvalidOperationException(string.Format("{0} failed: 0x{1:X8}", function, rc & 0xFFFFFFFF));
        }

        [DllImport(Library)]
        internal static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(Library)]
        internal static extern IntPtr SCardReleaseContext(IntPtr context);

        [DllImport(Library)]
        internal static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr length);

        [DllImport(Library)]
        internal static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr protocols, out IntPtr card, out IntPtr activeProtocol);

        [DllImport(Library)]
        internal static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);

        [DllImport(Library)]
        internal static extern IntPtr SCardGetAttrib(IntPtr card, IntPtr attributeId, byte[] attribute, ref IntPtr length);

        [DllImport(Library)]
        internal static extern IntPtr SCardStatus(IntPtr card, byte[] readerName, ref IntPtr readerLength, out IntPtr state, out IntPtr protocol, byte[] atr, ref IntPtr atrLength);

        [DllImport(Library)]
        internal static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);

        [DllImport(Library)]
        internal static extern IntPtr SCardCancel(IntPtr context);
    }
}
