namespace ElleZo.UserInterface.Models.ConnectionProgress
{
	/// <summary>
	/// State of the UDP (DTLS) data channel beside the TCP tunnel.
	/// </summary>
	public enum UdpConnectionProgressSteps
	{
		Disconnected,
		WaitingForTunnelToStart,
		DisabledByConfiguration,
		Connecting,
		Handshaking,
		Connected,
		ConnectionFailed,
	}
}
