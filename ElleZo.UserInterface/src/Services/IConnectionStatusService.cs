using System;
using System.ComponentModel;
using ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress;
using ElleZo.UserInterface.Models.ConnectionProgress;

namespace ElleZo.UserInterface.Services;

/// <summary>
/// The window process's copy of the tunnel's connection status, kept from the statuses the tunnel
/// process pushes; it also drives the taskbar progress, overlay icon and badge.
/// </summary>
public interface IConnectionStatusService : INotifyPropertyChanged
{
    ConnectionStatus ConnectionStatus { get; }

    TimeSpan? ConnectedForDuration { get; }

    void HandlePushConnectionProgress(PushConnectionProgressRequest request);
}
