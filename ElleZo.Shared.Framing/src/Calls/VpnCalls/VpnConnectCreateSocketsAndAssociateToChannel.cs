using ElleZo.Shared.Framing.WrappedTypes;

namespace ElleZo.Shared.Framing.Calls.VpnCalls
{
    /// <summary>
    /// Asks the VPN plug-in to associate its transport with the channel, for the server address the
    /// tunnel is connected to.
    /// </summary>
    public sealed class VpnConnectCreateSocketsAndAssociateToChannelRequest : CallBaseRequest
    {
        public VpnChannelReference ChannelReference { get; set; }

        public string RemoteAddress { get; set; }
    }

    public sealed class VpnConnectCreateSocketsAndAssociateToChannelResponse : CallBaseResponse
    {
    }
}
