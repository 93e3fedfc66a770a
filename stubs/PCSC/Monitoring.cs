// Stand-in for pcsc-sharp's PCSC.Monitoring (see PCSC.cs): card and device monitors that each run
// on their own thread, wait in SCardGetStatusChange with a timeout and are stopped with SCardCancel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PCSC.Monitoring
{
    public class CardEventArgs : EventArgs
    {
        public CardEventArgs(string readerName, byte[] atr)
        {
            ReaderName = readerName;
            Atr = atr;
        }

        public string ReaderName { get; }
        public byte[] Atr { get; }
    }

    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AttachedReaders = attachedReaders;
            DetachedReaders = detachedReaders;
        }

        public IEnumerable<string> AttachedReaders { get; }
        public IEnumerable<string> DetachedReaders { get; }
    }

    public class DeviceMonitorExceptionEventArgs : EventArgs
    {
        public DeviceMonitorExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public interface ISCardMonitor : IDisposable
    {
        event EventHandler<CardEventArgs> CardInserted;
        event EventHandler<CardEventArgs> CardRemoved;
        void Start(string readerName);
        void Cancel();
    }

    public interface IDeviceMonitor : IDisposable
    {
        event EventHandler<DeviceChangeEventArgs> StatusChanged;
        event EventHandler<DeviceMonitorExceptionEventArgs> MonitorException;
        void Start();
    }

    public interface IDeviceMonitorFactory
    {
        IDeviceMonitor Create(SCardScope scope);
    }

    public class DeviceMonitorFactory : IDeviceMonitorFactory
    {
        public static IDeviceMonitorFactory Instance { get; } = new DeviceMonitorFactory();

        public IDeviceMonitor Create(SCardScope scope)
        {
            return new DeviceMonitor(scope);
        }
    }

    /// <summary>
    /// Common part of both monitors: a context of their own, a thread waiting on reader states,
    /// and SCardCancel to wake and end it.
    /// </summary>
    public abstract class StatusChangeMonitor : IDisposable
    {
        private readonly SCardScope scope;
        private SCardContext context;
        private Thread thread;
        private volatile bool cancelled;

        protected StatusChangeMonitor(SCardScope scope)
        {
            this.scope = scope;
        }

        protected void StartThread(string readerName)
        {
            Cancel();
            cancelled = false;
            var started = new SCardContext(scope);
            context = started;
            var states = new[] { new Native.ReaderState { Reader = readerName, Atr = new byte[Native.MaxAtrSize] } };
            thread = new Thread(() => Run(started, states)) { IsBackground = true, Name = "PC/SC monitor " + readerName };
            thread.Start();
        }

        private void Run(SCardContext context, Native.ReaderState[] states)
        {
            OnStarted(context);
            while (!cancelled)
            {
                long rc = (long)Native.SCardGetStatusChange(context.Handle, Native.WaitTimeout, states, (IntPtr)1);
                if (cancelled || rc == Native.SCARD_E_CANCELLED) break;
                if (rc == Native.SCARD_E_TIMEOUT) continue;
                if (rc != 0)
                {
                    OnError(new InvalidOperationException(string.Format("SCardGetStatusChange failed: 0x{0:X8}", rc)));
                    break;
                }
                long previous = (long)states[0].CurrentState;
                long current = (long)states[0].EventState & ~Native.SCARD_STATE_CHANGED;
                states[0].CurrentState = (IntPtr)current;
                OnChanged(context, previous, current, states[0]);
            }
        }

        internal abstract void OnStarted(SCardContext context);

        internal abstract void OnChanged(SCardContext context, long previousState, long currentState, Native.ReaderState state);

        internal virtual void OnError(Exception exception)
        {
        }

        public void Cancel()
        {
            cancelled = true;
            if (context != null) Native.SCardCancel(context.Handle);
            if (thread != null && thread != Thread.CurrentThread) thread.Join(5000);
            context?.Dispose();
            context = null;
            thread = null;
        }

        public void Dispose()
        {
            Cancel();
        }
    }

    /// <summary>
    /// Raises CardInserted / CardRemoved when a card comes into or leaves one reader.
    /// </summary>
    public class SCardMonitor : StatusChangeMonitor, ISCardMonitor
    {
        /// <summary>
        /// This stub ignores the context factory, and each start opens its own SCardContext
        /// directly; pcsc-sharp establishes the monitor's context through the factory.
        /// </summary>
        public SCardMonitor(IContextFactory contextFactory, SCardScope scope) : base(scope)
        {
        }

        public event EventHandler<CardEventArgs> CardInserted;
        public event EventHandler<CardEventArgs> CardRemoved;

        /// <summary>
        /// In this stub, a failed wait ends the thread without raising any event, because this
        /// class has no MonitorException event of the kind pcsc-sharp's SCardMonitor offers.
        /// </summary>
        public void Start(string readerName)
        {
            StartThread(readerName);
        }

        internal override void OnStarted(SCardContext context)
        {
        }

        internal override void OnChanged(SCardContext context, long previousState, long currentState, Native.ReaderState state)
        {
            bool wasPresent = (previousState & Native.SCARD_STATE_PRESENT) != 0;
            bool isPresent = (currentState & Native.SCARD_STATE_PRESENT) != 0;
            // The first answer (from SCARD_STATE_UNAWARE) only tells the starting state.
            if (previousState == 0 || wasPresent == isPresent) return;
            if (isPresent)
            {
                var atr = new byte[(long)state.AtrLength];
                Array.Copy(state.Atr, atr, atr.Length);
                CardInserted?.Invoke(this, new CardEventArgs(state.Reader, atr));
            }
            else
            {
                CardRemoved?.Invoke(this, new CardEventArgs(state.Reader, null));
            }
        }
    }

    /// <summary>
    /// Watches pcscd's reader list through the "\\?PnP?\Notification" reader and raises
    /// StatusChanged with the readers attached and detached; MonitorException when waiting fails,
    /// e.g. when pcscd stops.
    /// </summary>
    public class DeviceMonitor : StatusChangeMonitor, IDeviceMonitor
    {
        private const string PnpNotification = "\\\\?PnP?\\Notification";
        private string[] readers = new string[0];

        public DeviceMonitor(SCardScope scope) : base(scope)
        {
        }

        public event EventHandler<DeviceChangeEventArgs> StatusChanged;
        public event EventHandler<DeviceMonitorExceptionEventArgs> MonitorException;

        public void Start()
        {
            StartThread(PnpNotification);
        }

        internal override void OnStarted(SCardContext context)
        {
            readers = context.GetReaders();
        }

        internal override void OnChanged(SCardContext context, long previousState, long currentState, Native.ReaderState state)
        {
            string[] now = context.GetReaders();
            var attached = now.Except(readers).ToList();
            var detached = readers.Except(now).ToList();
            readers = now;
            if (attached.Count > 0 || detached.Count > 0)
            {
                StatusChanged?.Invoke(this, new DeviceChangeEventArgs(attached, detached));
            }
        }

        internal override void OnError(Exception exception)
        {
            MonitorException?.Invoke(this, new DeviceMonitorExceptionEventArgs(exception));
        }
    }
}
