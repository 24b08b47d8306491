using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

// Name lookups and live traffic come from ETW real-time sessions. The DNS client logs each finished
// query in the process that asked, and the kernel network provider logs each send and receive with
// the owning pid, so no packet is read and no process has to be matched by address.

internal sealed class TraceObserver : IDisposable
{
    private static class Native
    {
        private const string Dll = "advapi32.dll";

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint StartTraceW(out ulong session, string name, nint properties);

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint ControlTraceW(ulong session, string? name, nint properties, uint code);

        [DllImport(Dll)]
        internal static extern uint EnableTraceEx2(ulong session, in Guid provider, uint code, byte level, ulong matchAny, ulong matchAll, uint timeout, nint parameters);

        [DllImport(Dll, SetLastError = true)]
        internal static extern ulong OpenTraceW(ref LogFile logFile);

        [DllImport(Dll)]
        internal static extern uint ProcessTrace(in ulong handle, uint count, nint start, nint end);

        [DllImport(Dll)]
        internal static extern uint CloseTrace(ulong handle);
    }

    // Winapi: stdcall on x86, the platform default elsewhere.
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RecordCallback(nint record);

    /// <summary>
    /// EVENT_TRACE_PROPERTIES with its WNODE_HEADER spelled out. The session name follows it in the
    /// same buffer, at LoggerNameOffset, where StartTraceW writes it back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Properties
    {
        public uint WnodeSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext;
        public uint WnodeFlags;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public nint LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    /// <summary>
    /// TRACE_LOGFILE_HEADER. OpenTraceW fills it and nothing here reads it, but its two pointers
    /// decide where the fields after it sit on x86 and x64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct LogfileHeader
    {
        public fixed byte Counts[56];
        public nint LoggerName;
        public nint LogFileName;
        public fixed byte TimeZone[172];
        public long BootTime;
        public long PerfFreq;
        public long StartTime;
        public uint ReservedFlags;
        public uint BuffersLost;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct LogFile
    {
        public nint LogFileName;
        public nint LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        // EVENT_TRACE: 88 bytes, 8-aligned, on x86 and x64 alike; only OpenTraceW writes it.
        public fixed long CurrentEvent[11];
        public LogfileHeader LogfileHeader;
        public nint BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        public nint EventRecordCallback;
        public uint IsKernelTrace;
        public nint Context;
    }

    /// <summary>
    /// EVENT_RECORD with its EVENT_HEADER, EVENT_DESCRIPTOR and ETW_BUFFER_CONTEXT inlined. With
    /// no raw time stamp mode asked for, TimeStamp is a FILETIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Record
    {
        public ushort Size;
        public ushort HeaderType;
        public ushort Flags;
        public ushort EventProperty;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public Guid ProviderId;
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;
        public ulong ProcessorTime;
        public Guid ActivityId;
        public byte ProcessorNumber;
        public byte Alignment;
        public ushort LoggerId;
        public ushort ExtendedDataCount;
        public ushort UserDataLength;
        public nint ExtendedData;
        public nint UserData;
        public nint UserContext;
    }

    private static readonly Guid DnsClient = new("1c95126e-7eea-49a9-a3fe-a378b03ddb4d"); // Microsoft-Windows-DNS-Client
    private static readonly Guid KernelNetwork = new("7dd42a49-5329-4832-8dfd-43d979153a88"); // Microsoft-Windows-Kernel-Network
    // INVALID_PROCESSTRACE_HANDLE is INVALID_HANDLE_VALUE widened, so 32 bits of ones on x86.
    private static readonly ulong InvalidTrace = nuint.MaxValue;
    private const uint AlreadyExists = 183;
    private const uint Cancelled = 1223;
    private const uint ControlStop = 1;
    private const uint EnableProvider = 1;
    private const byte LevelVerbose = 5;
    private const uint RealTimeMode = 0x100;
    private const uint EventRecordMode = 0x10000000;
    private const uint TracedGuid = 0x20000;

    public string? Error { get; private set; }

    private readonly string _name;
    private readonly Guid _provider;
    private readonly ulong _keywords;
    private readonly Action<Observation> _receive;
    private readonly RecordCallback _callback;
    private nint _properties;
    private nint _loggerName;
    private ulong _session;
    private ulong _trace;
    private Thread? _thread;

    private TraceObserver(string name, Guid provider, ulong keywords, Action<Observation> receive)
    {
        _name = name;
        _provider = provider;
        _keywords = keywords;
        _receive = receive;
        _trace = InvalidTrace;
        // The field holds the delegate for as long as native code may call it.
        _callback = OnRecord;
    }

    // Keyword 0 lets the DNS client write everything; its finished-query event is picked out in Lookup.
    public static TraceObserver Dns(Action<Observation> receive) =>
        new("Qualarix.AppFirewall.Dns", DnsClient, 0, receive);

    // KERNEL_NETWORK_KEYWORD_IPV4 (0x10) and _IPV6 (0x20).
    public static TraceObserver Traffic(Action<Observation> receive) =>
        new("Qualarix.AppFirewall.Traffic", KernelNetwork, 0x30, receive);

    public void Start()
    {
        // Whatever fails after the first allocation is released by Dispose before the exception
        // is rethrown.
        try
        {
            _properties = Marshal.AllocHGlobal(Marshal.SizeOf<Properties>() + (_name.Length + 1) * 2);
            uint result = Native.StartTraceW(out _session, _name, Prepare());
            // A session of this name outlives a service that did not stop cleanly; it is stopped
            // and started afresh.
            if (result == AlreadyExists)
            {
                Native.ControlTraceW(0, _name, Prepare(), ControlStop);
                result = Native.StartTraceW(out _session, _name, Prepare());
            }

            Check(result);
            Check(Native.EnableTraceEx2(_session, _provider, EnableProvider, LevelVerbose, _keywords, 0, 0, 0));
            _loggerName = Marshal.StringToHGlobalUni(_name);
            LogFile logFile = new()
            {
                LoggerName = _loggerName,
                ProcessTraceMode = RealTimeMode | EventRecordMode,
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(_callback),
            };
            _trace = Native.OpenTraceW(ref logFile);
            if (_trace == InvalidTrace)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            // ProcessTrace blocks until the session stops or the trace is closed, and calls
            // OnRecord on this thread.
            _thread = new Thread(Run) { IsBackground = true, Name = _name };
            _thread.Start();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// StartTraceW and ControlTraceW write into the properties, so each call gets a fresh copy:
    /// a real-time session with the name's room after the structure.
    /// </summary>
    private nint Prepare()
    {
        int size = Marshal.SizeOf<Properties>();
        Properties properties = new()
        {
            WnodeSize = (uint)(size + (_name.Length + 1) * 2),
            ClientContext = 1,
            WnodeFlags = TracedGuid,
            LogFileMode = RealTimeMode,
            LoggerNameOffset = (uint)size,
        };
        Marshal.StructureToPtr(properties, _properties, false);
        Marshal.Copy(new byte[(_name.Length + 1) * 2], 0, _properties + size, (_name.Length + 1) * 2);
        return _properties;
    }

    private void Run()
    {
        ulong trace = _trace;
        uint result = Native.ProcessTrace(in trace, 1, 0, 0);
        // Success means the session stopped and ERROR_CANCELLED that Dispose closed the trace;
        // anything else ended the trace early and is kept.
        if (result != 0 && result != Cancelled)
        {
            Error = new Win32Exception((int)result).Message;
        }
    }

    /// <summary>
    /// Runs on the ProcessTrace thread. Every exception is caught here so none crosses back into
    /// native code, and only the last message is kept in Error.
    /// </summary>
    private void OnRecord(nint pointer)
    {
        Observation? observation;
        try
        {
            Record record = Marshal.PtrToStructure<Record>(pointer);
            if (record.ProviderId != _provider)
            {
                return;
            }

            byte[] data = new byte[record.UserDataLength];
            if (data.Length > 0)
            {
                Marshal.Copy(record.UserData, data, 0, data.Length);
            }

            observation = _provider == DnsClient ? Lookup(record, data) : Transfer(record, data);
        }
        catch (Exception exception)
        {
            Error = _provider == DnsClient ? Strings.DnsEventParseFailedPrefix + exception.Message : exception.Message;
            return;
        }

        try
        {
            if (observation is not null)
            {
                _receive(observation);
            }
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
    }

    /// <summary>
    /// Event 3008 is a finished query: QueryName, QueryType, QueryOptions, QueryStatus and
    /// QueryResults. The results are separated by ';' and hold addresses (IPv4 sometimes in
    /// IPv4-mapped form) and "type: 5 name" alias entries, which are skipped. A failed query or one
    /// without addresses gives nothing.
    /// </summary>
    private static Observation? Lookup(in Record record, byte[] data)
    {
        if (record.Id != 3008)
        {
            return null;
        }

        int offset = 0;
        string name = Text(data, ref offset);
        uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
        ulong options = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 4));
        uint status = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 12));
        offset += 16;
        string results = Text(data, ref offset);
        string[] addresses = results.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => IPAddress.TryParse(part, out IPAddress? address) ? address : null)
            .OfType<IPAddress>()
            .Select(address => (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (status != 0 || name.Length == 0 || addresses.Length == 0)
        {
            return null;
        }

        return new Observation(
            DateTimeOffset.FromFileTime(record.TimeStamp),
            "dns",
            new ProcessIdentity((int)record.ProcessId, 0, "", "", "", ""),
            "",
            0,
            string.Join(", ", addresses),
            0,
            "",
            0,
            0,
            Strings.ObservedResolution,
            0,
            "",
            name,
            DataJson.Write(new
            {
                eventId = record.Id,
                processId = record.ProcessId,
                queryName = name,
                queryType = type,
                queryOptions = options,
                queryStatus = status,
                queryResults = results
            }),
            "Outbound",
            "");
    }

    /// <summary>
    /// Send and receive events of TCP and UDP over IPv4 and IPv6; connects, disconnects and
    /// retransmits are left out. Each starts with PID, size, daddr (the remote end), saddr (the
    /// local end), dport and sport, addresses and ports in network byte order. The owning pid is
    /// the one in the data: the header's is often the system's.
    /// </summary>
    private static Observation? Transfer(in Record record, byte[] data)
    {
        (string Protocol, bool Sent, int Length)? kind = record.Id switch
        {
            10 => ("TCP", true, 4),
            11 => ("TCP", false, 4),
            26 => ("TCP", true, 16),
            27 => ("TCP", false, 16),
            42 => ("UDP", true, 4),
            43 => ("UDP", false, 4),
            58 => ("UDP", true, 16),
            59 => ("UDP", false, 16),
            _ => null,
        };
        if (kind is not { } known)
        {
            return null;
        }

        ReadOnlySpan<byte> span = data;
        uint pid = BinaryPrimitives.ReadUInt32LittleEndian(span);
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        IPAddress remote = new(span.Slice(8, known.Length));
        IPAddress local = new(span.Slice(8 + known.Length, known.Length));
        int remotePort = BinaryPrimitives.ReadUInt16BigEndian(span[(8 + 2 * known.Length)..]);
        int localPort = BinaryPrimitives.ReadUInt16BigEndian(span[(10 + 2 * known.Length)..]);
        return new Observation(
            DateTimeOffset.FromFileTime(record.TimeStamp),
            "traffic",
            new ProcessIdentity((int)pid, 0, "", "", "", ""),
            local.ToString(),
            localPort,
            remote.ToString(),
            remotePort,
            known.Protocol,
            known.Sent ? size : 0,
            known.Sent ? 0 : size,
            Strings.BytesDontMeanAllowed,
            0,
            "",
            "",
            DataJson.Write(new { eventId = record.Id, processId = pid, size }),
            known.Sent ? "Outbound" : "Inbound",
            "");
    }

    // A NUL-terminated UTF-16 field; without a terminator it runs to the end of the data.
    private static string Text(byte[] data, ref int offset)
    {
        int end = offset;
        while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
        {
            end += 2;
        }

        string text = Encoding.Unicode.GetString(data, offset, Math.Max(0, Math.Min(end, data.Length) - offset));
        offset = end + 2;
        return text;
    }

    public void Dispose()
    {
        // Stopping the session ends ProcessTrace; closing the trace then frees the consumer.
        if (_session != 0)
        {
            Native.ControlTraceW(_session, null, Prepare(), ControlStop);
            _session = 0;
        }

        if (_trace != InvalidTrace)
        {
            Native.CloseTrace(_trace);
            _trace = InvalidTrace;
        }

        // OnRecord runs on that thread, so a Dispose from inside a callback does not wait for
        // itself.
        if (_thread is not null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }

        _thread = null;
        if (_loggerName != 0)
        {
            Marshal.FreeHGlobal(_loggerName);
            _loggerName = 0;
        }

        if (_properties != 0)
        {
            Marshal.FreeHGlobal(_properties);
            _properties = 0;
        }

        // Keeps the callback delegate reachable until the trace is closed.
        GC.KeepAlive(_callback);
    }

    private static void Check(uint result)
    {
        if (result != 0)
        {
            throw new Win32Exception((int)result);
        }
    }
}
