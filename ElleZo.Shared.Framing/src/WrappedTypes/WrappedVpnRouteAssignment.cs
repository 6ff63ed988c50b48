/*
 * Holds the IPv4 and IPv6 inclusion and exclusion routes, each list starting empty, and a flag for
 * excluding local subnets.
 */
using System;
using System.Collections.Generic;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnRouteAssignment
{
    public List<WrappedVpnRoute> Ipv4InclusionRoutes { get; set; } = [];
    public List<WrappedVpnRoute> Ipv6InclusionRoutes { get; set; } = [];
    public List<WrappedVpnRoute> Ipv4ExclusionRoutes { get; set; } = [];
    public List<WrappedVpnRoute> Ipv6ExclusionRoutes { get; set; } = [];
    public bool ExcludeLocalSubnets { get; set; }


    public override string ToString()
    {
        return
            $"{nameof(Ipv4InclusionRoutes)}: [{string.Join("; ", Ipv4InclusionRoutes ?? new List<WrappedVpnRoute>())}]" + "\r\n" +
            $"{nameof(Ipv6InclusionRoutes)}: [{string.Join("; ", Ipv6InclusionRoutes ?? new List<WrappedVpnRoute>())}]" + "\r\n" +
            $"{nameof(Ipv4ExclusionRoutes)}: [{string.Join("; ", Ipv4ExclusionRoutes ?? new List<WrappedVpnRoute>())}]" + "\r\n" +
            $"{nameof(Ipv6ExclusionRoutes)}: [{string.Join("; ", Ipv6ExclusionRoutes ?? new List<WrappedVpnRoute>())}]";
    }
}
