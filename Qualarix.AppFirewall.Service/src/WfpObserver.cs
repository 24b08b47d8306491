/*
 * Opens a Windows Filtering Platform engine session, subscribes to its network events and turns
 * each classify-drop event into an Observation handed to the callback given at construction. Start
 * opens the engine, records a message in Error if event collection is off, then subscribes with
 * OnEvent as the native callback. GetFilter looks up the filter id carried by an event and returns
 * its name, provider, layer and weight. Native failures throw Win32Exception, except inside
 * OnEvent, StopEvents and Dispose, which record text in Error instead. Dispose unsubscribes before
 * closing the engine, and both steps can be repeated.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Qualarix.AppFirewall;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

// Subscribed classify-drop events carry an embedded classification whose filterId and layerId
// name the exact filter that voted, so no log scan is needed to correlate them.

internal sealed partial class WfpObserver : IDisposable
{
    private static class Native
    {
        private const string Dll = "fwpuclnt.dll";

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint FwpmEngineOpen0(string? server, uint auth, nint identity, nint session, out nint engine);

        [DllImport(Dll)]
        internal static extern uint FwpmEngineClose0(nint engine);

        [DllImport(Dll)]
        internal static extern uint FwpmEngineGetOption0(nint engine, uint option, out nint value);

        [DllImport(Dll)]
        internal static extern uint FwpmNetEventSubscribe1(nint engine, in Subscription subscription, Callback callback, nint context, out nint handle);

        [DllImport(Dll)]
        internal static extern uint FwpmNetEventUnsubscribe0(nint engine, nint handle);

        [DllImport(Dll)]
        internal static extern uint FwpmFilterGetById0(nint engine, ulong id, out nint filter);

        [DllImport(Dll)]
        internal static extern void FwpmFreeMemory0(ref nint memory);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ConvertSidToStringSidW(nint sid, out nint text);

        [DllImport("kernel32.dll")]
        internal static extern nint LocalFree(nint memory);
    }

    // Winapi: stdcall on x86, the platform default elsewhere.
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Callback(nint context, nint value);

    [StructLayout(LayoutKind.Sequential)]
    private struct Subscription
    {
        public nint Template;
        public uint Flags;
        public Guid Key;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        // FWP_BYTE_BLOB.size: Win32 ULONG, 32 bits on x86 as well.
        public uint Size;
        public nint Data;
    }

    /// <summary>
    /// Value holds either the scalar itself or a pointer to it, depending on Type; readers must
    /// check Type before reading through it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FwpValue
    {
        public uint Type;
        public nint Value;
    }

    /// <summary>
    /// V4 and V6 share offset 0, so the 16 bytes hold either address family and Header keeps its
    /// native size either way.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private unsafe struct IpUnion
    {
        [FieldOffset(0)]
        public uint V4;
        [FieldOffset(0)]
        public fixed byte V6[16];
    }

    /// <summary>
    /// Field order and sizes must match the native event header, because PtrToStructure reads it by
    /// position; a shifted field would misread everything after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Header
    {
        public long Time;
        public uint Flags;
        public uint Version;

        public byte Protocol;
        public IpUnion Local;
        public IpUnion Remote;
        public ushort LocalPort;
        public ushort RemotePort;

        public uint Scope;
        public Blob App;
        public nint User;
        public uint Family;
        public nint PackageSid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Classify
    {
        public ulong FilterId;
        public ushort LayerId;
        public uint Reason;
        public uint OriginalProfile;
        public uint CurrentProfile;
        public uint Direction;
        public int Loopback;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NetEvent
    {
        public Header Header;
        public uint Type;
        public nint Data;
    }

    // FWPM_DISPLAY_DATA0 on every architecture: two pointers, 8 on x86 and 16 on x64.
    [StructLayout(LayoutKind.Sequential)]
    private struct Display
    {
        public nint Name;
        public nint Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FilterAction
    {
        public uint Type;
        public Guid Key;
    }

    /// <summary>
    /// Only some of these fields are read, but every one must stay in native order so that Id and
    /// EffectiveWeight land at the right offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Filter
    {
        public Guid Key;
        public Display Display;
        public uint Flags;
        public nint Provider;
        public Blob ProviderData;
        public Guid Layer;
        public Guid Sublayer;
        public FwpValue Weight;
        public uint Conditions;
        public nint Condition;
        public FilterAction Action;
        public ulong Context1;
        public ulong Context2;
        public nint Reserved;
        public ulong Id;
        public FwpValue EffectiveWeight;
    }

    public string Error { get; private set; } = "";

    private nint _engine;
    private nint _subscription;
    private readonly Callback _callback;
    private readonly Action<Observation> _receive;

    public WfpObserver(Action<Observation> receive)
    {
        _receive = receive;
        // The delegate is kept in a field because native code holds only a function pointer; if
        // the delegate were collected, the next event would call freed code.
        _callback = OnEvent;
    }

    public void Start()
    {
        Check(Native.FwpmEngineOpen0(null, 10, 0, 0, out _engine));
        // If anything after the engine opens throws, the catch disposes the open engine before
        // rethrowing, so a failed Start leaves no session behind.
        try
        {
            if (!CollectingNetEvents())
            {
                Error = Strings.WfpEventsDisabled;
            }

            Check(Native.FwpmNetEventSubscribe1(_engine, default, _callback, 0, out _subscription));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private bool CollectingNetEvents()
    {
        // The option value is allocated by the engine and is released in the finally even if
        // reading it throws.
        Check(Native.FwpmEngineGetOption0(_engine, 0, out nint pointer));
        try
        {
            FwpValue value = Marshal.PtrToStructure<FwpValue>(pointer);
            // Type 3 holds a 32-bit value inline and type 4 points at a 64-bit one, which is read
            // through the pointer; any other type counts as collecting, so only an explicit zero
            // reports events as disabled.
            return value.Type == 3 ? (uint)value.Value != 0 : value.Type != 4 || Marshal.ReadInt64(value.Value) != 0;
        }
        finally
        {
            Native.FwpmFreeMemory0(ref pointer);
        }
    }

    /// <summary>
    /// Runs on a native thread; every exception is caught here so none reaches native code, and
    /// only the latest message stays in Error.
    /// </summary>
    private void OnEvent(nint context, nint pointer)
    {
        try
        {
            NetEvent value = Marshal.PtrToStructure<NetEvent>(pointer);
            // Any other event type, or one without a payload, is ignored.
            if (value.Type != 3 || value.Data == 0)
            {
                return;
            }

            Classify classification = Marshal.PtrToStructure<Classify>(value.Data);
            Header header = value.Header;
            // The app id blob holds UTF-16 bytes, so Size / 2 gives the character count: Size 40
            // reads 20 characters, and a trailing NUL is trimmed. An odd size, one above 65536, or
            // an unset flag leaves the path empty.
            string path = (header.Flags & 0x20) != 0 && header.App.Size <= 65536 && header.App.Size % 2 == 0
                ? Marshal.PtrToStringUni(header.App.Data, (int)header.App.Size / 2)?.TrimEnd('\0') ?? ""
                : "";
            path = DevicePath(path);
            // The package SID is kept only if its string form starts with S-1-15-2-; a failed
            // conversion or any other prefix gives an empty value.
            string appContainer = (header.Flags & 0x400) != 0 && header.PackageSid != 0 ? SidText(header.PackageSid) : "";
            if (!appContainer.StartsWith("S-1-15-2-", StringComparison.Ordinal))
            {
                appContainer = "";
            }

            // The event carries no process id, so the identity holds zeros and placeholder text
            // instead of a pid and a signature result.
            ProcessIdentity identity = new(0, 0, path, "", Strings.SignatureNotChecked, Strings.EventHasNoPid);
            // Each address and port is reported only when its own flag bit is set, otherwise the
            // port is 0; protocols 6 and 17 are named TCP and UDP, and any other number is written
            // as digits.
            _receive(new Observation(
                DateTimeOffset.FromFileTime(header.Time),
                "decision",
                identity,
                Address(header.Local, header.Version, (header.Flags & 0x02) != 0),
                (header.Flags & 0x08) != 0 ? header.LocalPort : 0,
                Address(header.Remote, header.Version, (header.Flags & 0x04) != 0),
                (header.Flags & 0x10) != 0 ? header.RemotePort : 0,
                header.Protocol == 6 ? "TCP" : header.Protocol == 17 ? "UDP" : header.Protocol.ToString(CultureInfo.InvariantCulture),
                0,
                0,
                Strings.DecisionBlocked,
                classification.FilterId,
                Strings.WaitingForFilter,
                "",
                DataJson.Write(new
                {
                    flags = header.Flags,
                    header.Version,
                    header.Protocol,
                    layerId = classification.LayerId,
                    classification.CurrentProfile,
                    classification.OriginalProfile,
                    classification.Direction,
                    loopback = classification.Loopback,
                    eventType = value.Type
                }),
                WfpDirection.From(classification.LayerId, classification.Direction),
                appContainer));
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
    }

    public FilterInfo GetFilter(ulong id)
    {
        // A lookup failure throws before the try, so there is no memory to free in that case.
        Check(Native.FwpmFilterGetById0(_engine, id, out nint pointer));
        try
        {
            Filter filter = Marshal.PtrToStructure<Filter>(pointer);
            // A filter with no provider pointer reports Guid.Empty.
            Guid provider = filter.Provider == 0 ? Guid.Empty : Marshal.PtrToStructure<Guid>(filter.Provider);
            string name = Marshal.PtrToStringUni(filter.Display.Name) ?? Strings.UnnamedFilter;
            string description = Marshal.PtrToStringUni(filter.Display.Description) ?? "";
            // At most 4096 bytes of provider data are copied; with Size 5000, 4096 bytes go into
            // the hex string, the full size is still reported, and the truncated flag is true.
            byte[] data = new byte[(int)Math.Min(filter.ProviderData.Size, 4096u)];
            if (data.Length > 0)
            {
                Marshal.Copy(filter.ProviderData.Data, data, 0, data.Length);
            }

            return new FilterInfo(
                filter.Id,
                name,
                description,
                provider,
                filter.Layer,
                filter.Sublayer,
                filter.Action.Type,
                filter.EffectiveWeight.Type == 4
                    ? ((ulong)Marshal.ReadInt64(filter.EffectiveWeight.Value)).ToString(CultureInfo.InvariantCulture)
                    : filter.EffectiveWeight.Value.ToString(CultureInfo.InvariantCulture),
                DataJson.Write(new
                {
                    filter.Key,
                    flags = filter.Flags,
                    conditionCount = filter.Conditions,
                    providerDataHex = Convert.ToHexString(data),
                    providerDataSize = filter.ProviderData.Size,
                    providerDataTruncated = filter.ProviderData.Size > 4096,
                    note = Strings.FilterNameNotRuleId
                }));
        }
        finally
        {
            Native.FwpmFreeMemory0(ref pointer);
        }
    }

    private static string SidText(nint sid)
    {
        // A failed conversion returns an empty string; on success the text is allocated by the
        // system and is freed with LocalFree after it is copied.
        if (!Native.ConvertSidToStringSidW(sid, out nint pointer))
        {
            return "";
        }

        try
        {
            return Marshal.PtrToStringUni(pointer) ?? "";
        }
        finally
        {
            Native.LocalFree(pointer);
        }
    }

    /// <summary>
    /// Only paths that start with \device\, in any letter case, are mapped to a drive path; if the
    /// mapping yields nothing, the device path is returned unchanged.
    /// </summary>
    public static string DevicePath(string path)
    {
        if (!path.StartsWith(@"\device\", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        string converted = DevicePaths.ToFilePath(path, DevicePaths.Drives());
        return converted.Length > 0 ? converted : path;
    }

    /// <summary>
    /// The handle is reset to zero even when unsubscribing fails, so a second call does nothing;
    /// the failure code is kept in Error.
    /// </summary>
    public void StopEvents()
    {
        if (_subscription != 0)
        {
            uint result = Native.FwpmNetEventUnsubscribe0(_engine, _subscription);
            if (result != 0)
            {
                Error = Strings.WfpUnsubscribeFailedPrefix + result;
            }

            _subscription = 0;
        }
    }

    /// <summary>
    /// A close failure is recorded only if Error is still empty, so an earlier message is not
    /// overwritten; the engine handle is reset to zero either way.
    /// </summary>
    public void Dispose()
    {
        StopEvents();
        if (_engine != 0)
        {
            uint result = Native.FwpmEngineClose0(_engine);
            if (result != 0 && Error.Length == 0)
            {
                Error = Strings.WfpCloseFailedPrefix + new System.ComponentModel.Win32Exception((int)result).Message;
            }

            _engine = 0;
        }

        // Keeps the callback delegate reachable until after the subscription and engine are
        // closed.
        GC.KeepAlive(_callback);
    }

    /// <summary>
    /// Any nonzero result becomes a Win32Exception carrying that code.
    /// </summary>
    private static void Check(uint result)
    {
        if (result != 0)
        {
            throw new System.ComponentModel.Win32Exception((int)result);
        }
    }
}
