// Stand-in for the PCSC and PCSC.Iso7816 packages (not served by the NuGet registry here).
// It holds only the members that src/ calls and does the real work over PC/SC-lite
// (Debian's libpcsclite.so.1). On 64-bit Linux PC/SC-lite's DWORD and LONG are 8 bytes: nuint/nint.
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    /// <summary>
    /// Carries the wrapper calls straight to the native PC/SC library. A context from
    /// ContextFactory is passed to IsoReader, which connects when it is constructed. IsoReader
    /// sends each APDU once through SCardTransmit and splits the raw reply into data and status
    /// word. The monitor blocks on SCardGetStatusChange on its own thread and disposes the context
    /// it was created with. A native failure becomes an InvalidOperationException that carries the
    /// PC/SC message and the hex code.
    /// </summary>
    public enum SCardScope { User = 0 }

    public enum SCardShareMode { Shared = 2 }

    public enum SCardProtocol { Any = 3 }

    internal static class Native
    {
        private const string Lib = "libpcsclite.so.1";
        public const long NoReadersAvailable = 0x8010002E;
        public const long Timeout = 0x8010000A;
        public const long Cancelled = 0x80100002;

        [DllImport(Lib)]
        public static extern nint SCardEstablishContext(nuint scope, nint reserved1, nint reserved2, out nint context);

        [DllImport(Lib)]
        public static extern nint SCardReleaseContext(nint context);

        [DllImport(Lib)]
        public static extern nint SCardListReaders(nint context, string? groups, byte[]? readers, ref nuint length);

        [DllImport(Lib)]
        public static extern nint SCardConnect(nint context, string reader, nuint shareMode, nuint protocols,
            out nint card, out nuint activeProtocol);

        [DllImport(Lib)]
        public static extern nint SCardDisconnect(nint card, nuint disposition);

        [DllImport(Lib)]
        public static extern nint SCardTransmit(nint card, in IoRequest sendPci, byte[] send, nuint sendLength,
            nint recvPci, byte[] recv, ref nuint recvLength);

        [DllImport(Lib)]
        public static extern nint SCardGetStatusChange(nint context, nuint timeout, [In, Out] ReaderState[] states,
            nuint count);

        [DllImport(Lib)]
        public static extern nint SCardCancel(nint context);

        [DllImport(Lib)]
        private static extern nint pcsc_stringify_error(nint error);

        public static Exception Error(nint rc, string what) =>
            new InvalidOperationException($"{what}: {Marshal.PtrToStringAnsi(pcsc_stringify_error(rc))} (0x{rc:X8})");

        public static void Check(nint rc, string what)
        {
            if (rc != 0)
            {
                throw Error(rc, what);
            }
        }
    }

    /// <summary>SCARD_IO_REQUEST.</summary>
    internal struct IoRequest
    {
        public nuint Protocol;
        public nuint PciLength;
    }

    /// <summary>SCARD_READERSTATE; the reader name is a native string owned by the monitor.</summary>
    internal unsafe struct ReaderState
    {
        public nint Reader;
        public nint UserData;
        public nuint CurrentState;
        public nuint EventState;
        public nuint AtrLength;
        public fixed byte Atr[33];
    }

    public sealed class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        public SCardContext Establish(SCardScope scope)
        {
            Native.Check(Native.SCardEstablishContext((nuint)scope, 0, 0, out var handle), "SCardEstablishContext");
            return new SCardContext(handle);
        }
    }

    public sealed class SCardContext(nint handle) : IDisposable
    {
        internal nint Handle { get; private set; } = handle;

        public string[] GetReaders()
        {
            nuint length = 0;
            var rc = Native.SCardListReaders(Handle, null, null, ref length);
            if (rc == Native.NoReadersAvailable)
            {
                return [];
            }

            Native.Check(rc, "SCardListReaders");
            var buffer = new byte[length];
            Native.Check(Native.SCardListReaders(Handle, null, buffer, ref length), "SCardListReaders");
            // NUL-separated names, closed by an empty one.
            return Encoding.UTF8.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            if (Handle != 0)
            {
                Native.SCardReleaseContext(Handle);
                Handle = 0;
            }
        }
    }
}

namespace PCSC.Iso7816
{
    public enum IsoCase { Case2Short, Case3Short }

    public sealed class CommandApdu(IsoCase isoCase, SCardProtocol protocol)
    {
        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte[] Data { get; set; } = [];
        public int Le { get; set; }

        // Case 2: header + Le (256 as 0x00); case 3: header + Lc + data.
        internal byte[] ToArray() => isoCase == IsoCase.Case2Short
            ? [CLA, INS, P1, P2, (byte)Le]
            : [CLA, INS, P1, P2, (byte)Data.Length, .. Data];
    }

    public sealed class Response(byte[] apdu)
    {
        public byte SW1 => apdu[^2];
        public byte SW2 => apdu[^1];

        public byte[] GetData() => apdu[..^2];
    }

    public sealed class IsoReader : IDisposable
    {
        private readonly SCardContext _context;
        private readonly bool _releaseContextOnDispose;
        private nint _card;
        private readonly nuint _protocol;

        /// <summary>Connects at once, so it throws when the reader holds no card.</summary>
        public IsoReader(SCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol,
            bool releaseContextOnDispose)
        {
            Native.Check(Native.SCardConnect(context.Handle, readerName, (nuint)mode, (nuint)protocol,
                out _card, out _protocol), $"SCardConnect '{readerName}'");
            _context = context;
            _releaseContextOnDispose = releaseContextOnDispose;
        }

        public Response Transmit(CommandApdu command)
        {
            var send = command.ToArray();
            var pci = new IoRequest { Protocol = _protocol, PciLength = (nuint)Marshal.SizeOf<IoRequest>() };
            var recv = new byte[258];
            nuint recvLength = (nuint)recv.Length;
            Native.Check(Native.SCardTransmit(_card, pci, send, (nuint)send.Length, 0, recv, ref recvLength),
                "SCardTransmit");
            if (recvLength < 2)
            {
                throw new InvalidOperationException("SCardTransmit: antwoord zonder status word");
            }

            return new Response(recv[..(int)recvLength]);
        }

        public void Dispose()
        {
            if (_card != 0)
            {
                Native.SCardDisconnect(_card, 0); // SCARD_LEAVE_CARD
                _card = 0;
            }

            if (_releaseContextOnDispose)
            {
                _context.Dispose();
            }
        }
    }
}

namespace PCSC.Monitoring
{
    public interface ISCardMonitor : IDisposable
    {
        event EventHandler<CardStatusEventArgs> CardInserted;
        event EventHandler<CardStatusEventArgs> CardRemoved;
        event EventHandler<Exception> MonitorException;

        void Start(string[] readerNames);
    }

    public sealed class CardStatusEventArgs(string readerName) : EventArgs
    {
        public string ReaderName { get; } = readerName;
    }

    public sealed class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new();

        public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(ContextFactory.Instance.Establish(scope));
    }

    /// <summary>A background thread on SCardGetStatusChange; Dispose stops it with SCardCancel.</summary>
    internal sealed class SCardMonitor(SCardContext context) : ISCardMonitor
    {
        private const nuint Infinite = 0xFFFFFFFF;
        private const nuint StateChanged = 0x0002;
        private const nuint StatePresent = 0x0020;

        private string[] _names = [];
        private ReaderState[] _states = [];
        private Thread? _thread;
        private volatile bool _stopped;

        public event EventHandler<CardStatusEventArgs>? CardInserted;
        public event EventHandler<CardStatusEventArgs>? CardRemoved;
        public event EventHandler<Exception>? MonitorException;

        public void Start(string[] readerNames)
        {
            _names = readerNames;
            _states = readerNames.Select(n => new ReaderState { Reader = Marshal.StringToCoTaskMemUTF8(n) }).ToArray();
            // The first call only learns the current state, so a card already present raises no event.
            Native.Check(Native.SCardGetStatusChange(context.Handle, 0, _states, (nuint)_states.Length),
                "SCardGetStatusChange");
            _thread = new Thread(Run) { IsBackground = true, Name = "SCardMonitor" };
            _thread.Start();
        }

        private void Run()
        {
            while (true)
            {
                for (int i = 0; i < _states.Length; i++)
                {
                    _states[i].CurrentState = _states[i].EventState & ~StateChanged;
                }

                var rc = Native.SCardGetStatusChange(context.Handle, Infinite, _states, (nuint)_states.Length);
                if (_stopped || rc == Native.Cancelled)
                {
                    return;
                }

                if (rc == Native.Timeout)
                {
                    continue;
                }

                if (rc != 0)
                {
                    MonitorException?.Invoke(this, Native.Error(rc, "SCardGetStatusChange"));
                    return;
                }

                for (int i = 0; i < _states.Length; i++)
                {
                    bool was = (_states[i].CurrentState & StatePresent) != 0;
                    bool now = (_states[i].EventState & StatePresent) != 0;
                    if (!was && now)
                    {
                        CardInserted?.Invoke(this, new CardStatusEventArgs(_names[i]));
                    }
                    else if (was && !now)
                    {
                        CardRemoved?.Invoke(this, new CardStatusEventArgs(_names[i]));
                    }
                }
            }
        }

        public void Dispose()
        {
            _stopped = true;
            Native.SCardCancel(context.Handle);
            _thread?.Join();
            context.Dispose();
            foreach (var state in _states)
            {
                Marshal.FreeCoTaskMem(state.Reader);
            }
        }
    }
}
