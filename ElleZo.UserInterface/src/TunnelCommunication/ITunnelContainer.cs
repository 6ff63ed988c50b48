using System;
using System.Threading.Tasks;
using ElleZo.UserInterface.Models.ConnectionProgress;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// One run of the tunnel: the pipes to the VPN plug-in and the connection they drive.
/// </summary>
public interface ITunnelContainer : IAsyncDisposable
{
    ConnectionStatus GetConnectionStatus();

    event EventHandler<EventArgs>? ConnectionStatusChanged;

    /// <summary>
    /// Completes when the communication with the VPN plug-in has ended.
    /// </summary>
    Task Run();
}
