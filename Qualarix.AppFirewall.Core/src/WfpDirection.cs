using System.Text.Json;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

/// <summary>
/// Direction of a blocked connection as WFP reports it: the ALE layer settles it where it can,
/// else the event's direction value (FWP_DIRECTION or the MS_FWP_DIRECTION_IN/OUT audit values).
/// </summary>
public static class WfpDirection
{
    public static string From(ushort layerId, uint direction) => layerId switch
    {
        // ALE_AUTH_LISTEN and ALE_AUTH_RECV_ACCEPT (v4, v6 and their discard layers).
        >= 40 and <= 47 => "Inbound",
        // ALE_AUTH_CONNECT (v4, v6 and their discard layers).
        >= 48 and <= 51 => "Outbound",
        _ => direction is 1 or 0x3900 ? "Inbound" : "Outbound",
    };

    /// <summary>
    /// Stored observations carry Direction; older ones are read back from Raw's layerId and
    /// direction.
    /// </summary>
    public static string Of(Observation observation)
    {
        if (observation.Direction.Length > 0) return observation.Direction;
        try
        {
            using JsonDocument raw = JsonDocument.Parse(observation.Raw);
            JsonElement root = raw.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("layerId", out JsonElement layer) && layer.TryGetUInt16(out ushort layerId)
                && root.TryGetProperty("direction", out JsonElement value) && value.TryGetUInt32(out uint direction)
                ? From(layerId, direction)
                : "Outbound";
        }
        catch (JsonException)
        {
            return "Outbound";
        }
    }
}
