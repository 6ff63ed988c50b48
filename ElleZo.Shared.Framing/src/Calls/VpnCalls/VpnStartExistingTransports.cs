using System.Collections.Generic;
using ElleZo.Shared.Framing.WrappedTypes;

namespace ElleZo.Shared.Framing.Calls.VpnCalls
{
    /// <summary>
    /// Asks the VPN plug-in to start the channel with the negotiated addresses, routes and sizes.
    /// </summary>
    public sealed class VpnStartExistingTransportsRequest : CallBaseRequest
    {
        public VpnChannelReference ChannelReference { get; set; }

        public uint Mtu { get; set; }

        public uint FrameSize { get; set; }

        public List<WrappedHostName> AssignedClientIPv4List { get; set; }

        public WrappedVpnDomainNameAssignment AssignedDomainName { get; set; }

        public WrappedVpnRouteAssignment AssignedRoutes { get; set; }
    }

    public sealed class VpnStartExistingTransportsResponse : CallBaseResponse
    {
    }
}
