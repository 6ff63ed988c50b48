namespace ElleZo.Shared.Framing.Calls.VpnCalls
{
    /// <summary>
    /// The VPN plug-in asks the tunnel process to disconnect the channel.
    /// </summary>
    public sealed class VpnDisconnectRequest : CallBaseRequest
    {
    }

    public sealed class VpnDisconnectResponse : CallBaseResponse
    {
    }
}
