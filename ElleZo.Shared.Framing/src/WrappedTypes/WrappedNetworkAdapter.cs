/*
 * Holds data for one network adapter: link speeds in bits per second, interface type, network item
 * and adapter id.
 */
using System;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedNetworkAdapter
{
    public ulong OutboundMaxBitsPerSecond { get; set; }

    public ulong InboundMaxBitsPerSecond { get; set; }

    public uint IanaInterfaceType { get; set; }

    public WrappedNetworkItem NetworkItem { get; set; }
    public Guid NetworkAdapterId { get; set; }
}
