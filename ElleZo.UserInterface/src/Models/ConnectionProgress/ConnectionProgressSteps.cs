namespace ElleZo.UserInterface.Models.ConnectionProgress
{
	/// <summary>
	/// Steps of the tunnel connection, in the order a connect goes through them. Every value between
	/// <see cref="Disconnected"/> and <see cref="Connected"/> counts as connecting; the two
	/// underscored markers bound that range for the taskbar progress.
	/// </summary>
	public enum ConnectionProgressSteps
	{
		Disconnected,
		__Initializing,
		TunnelInitialize,
		TcpConnecting,
		TcpTlsAuthenticationStarted,
		Authenticating,
		AuthenticatingWaitingForCredentials,
		AuthenticatingWaitingForOneTouch,
		AuthenticatingWaitingForWebBrowser,
		HandshakingTunnel,
		StartingTunnel,
		__LastConnectionProgressStep,
		Connected,
		Disconnecting,
		AwaitingClosing,
		ConnectFailedBegun,
		ConnectFailed,
		SoftStop,
		Stopped,
	}
}
