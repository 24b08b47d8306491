using System.Buffers.Binary;
using System.Net;

namespace Qualarix.AppFirewall.Service;

internal sealed partial class WfpObserver
{
    /// <summary>
    /// "" when the header's flag says the address is absent. FWP_IP_VERSION_V4 (0) holds the
    /// address as a host-order UINT32 in V4; FWP_IP_VERSION_V6 (1) holds 16 bytes in network order.
    /// </summary>
    private static unsafe string Address(IpUnion address, uint version, bool present)
    {
        if (!present) return "";
        if (version == 0)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, address.V4);
            return new IPAddress(bytes).ToString();
        }
        return version == 1 ? new IPAddress(new ReadOnlySpan<byte>(address.V6, 16)).ToString() : "";
    }
}
