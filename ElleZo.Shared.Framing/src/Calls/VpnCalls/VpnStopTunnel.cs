using ElleZo.Shared.Framing.WrappedTypes;

namespace ElleZo.Shared.Framing.Calls.VpnCalls
{
    /// <summary>
    /// Asks the VPN plug-in to stop the channel after a failed connect.
    /// </summary>
    public sealed class VpnStopTunnelRequest : CallBaseRequest
    {
        public VpnChannelReference ChannelReference { get; set; }

        public string ErrorMessage { get; set; }

        public bool IsReconnect { get; set; }
    }

    public sealed class VpnStopTunnelResponse : CallBaseResponse
    {
    }
}
