using System;
using System.Threading;
using Microsoft.UI.Xaml;
using ElleZo.UserInterface.Models.ConnectionProgress;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// Runs the tunnel container of the tunnel process and reports its connection status.
/// </summary>
public interface ITunnelContainerManager
{
    ConnectionStatus GetConnectionStatus();

    event EventHandler<EventArgs>? ConnectionStatusChanged;

    /// <summary>
    /// Runs the container until the VPN plug-in goes away, then exits the application.
    /// </summary>
    void BeginRunTunnel(SynchronizationContext synchronizationContext, Application application);
}
