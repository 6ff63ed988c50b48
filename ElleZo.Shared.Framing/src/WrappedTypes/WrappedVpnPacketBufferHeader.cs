/*
 * Holds the header fields of a packet buffer: its capacity, used length, status, transport
 * affinity, app identity and payload type.
 */
using ElleZo.Common.Enums;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnPacketBufferHeader
{
    public int Capacity { get; set; }

    public int Length { get; set; }

    public WrappedVpnPacketBufferStatus Status { get; set; }

    public byte TransportAffinity { get; set; }

    public WrappedVpnAppIdType VpnAppIdType { get; set; }

    public string VpnAppId { get; set; }

    public PayloadType PayloadType { get; set; }
}
