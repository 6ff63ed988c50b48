/*
 * Holds the id of the network that an adapter belongs to.
 */
using System;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedNetworkItem
{
    public Guid NetworkId { get; set; }
}
