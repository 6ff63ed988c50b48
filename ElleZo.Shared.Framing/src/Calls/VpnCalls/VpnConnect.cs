using ElleZo.Shared.Framing.WrappedTypes;

namespace ElleZo.Shared.Framing.Calls.VpnCalls
{
    /// <summary>
    /// The VPN plug-in asks the tunnel process to connect the channel of a profile. A session token
    /// from an earlier connect is tried before signing in again.
    /// </summary>
    public sealed class VpnConnectRequest : CallBaseRequest
    {
        public WrappedVpnChannel Channel { get; set; }

        public string ProfileName { get; set; }

        public string CurrentSessionToken { get; set; }
    }

    /// <summary>
    /// The session token of the connection, for the next connect of the same profile.
    /// </summary>
    public sealed class VpnConnectResponse : CallBaseResponse
    {
        public string SessionToken { get; set; }
    }
}
