/*
 * Mirrors the tunnel connection status pushed over the front communication channel and shows it in
 * the window's taskbar progress bar, taskbar overlay icon and badge. Each push replaces the stored
 * status. It also restarts or resets a stopwatch, which together with a stored offset gives a live
 * connected-for duration. The push then refreshes the taskbar and badge and raises change
 * notifications for bindings. When the front connection drops, the status is reset to an empty one
 * on the synchronization context. Failures while updating the taskbar and badge are logged rather
 * than thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElleZo.Shared.Native.TaskbarList;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Services.Badges;
using NLog;

namespace ElleZo.UserInterface.Services;

/// <inheritdoc cref="IConnectionStatusService"/>
public sealed class ConnectionStatusService : IConnectionStatusService, INotifyPropertyChanged
{
    /// <summary>
    ///     Zero, or contains the adjustment (if any) to be added to the value returned by <see cref="connectedSinceStopwatch"/>.
    /// </summary>
    private TimeSpan connectedSinceAdjustment;

    private static Logger AnotarLogger = LogManager.GetLogger(typeof(ConnectionStatusService).FullName);

    /// <summary>
    /// Starts as an empty status, the same value used when a push carries none or the front
    /// connection drops.
    /// </summary>
    private ConnectionStatus connectionStatus = new();
    /// <summary>
    /// Measures time since the latest push that reported a connected duration, and is stopped at
    /// zero otherwise.
    /// </summary>
    private readonly Stopwatch connectedSinceStopwatch = new();

    private readonly IBadgesService badgesService;
    private readonly IEnvironmentConfiguration environmentConfiguration;
    private readonly IFrontCommunicationServerCaller frontCommunicationServerCaller;
    private readonly SynchronizationContext synchronizationContext;
    private readonly ITaskbarListWrapper taskbarListWrapper;

    public ConnectionStatusService(IFrontCommunicationServerCaller frontCommunicationServerCaller, SynchronizationContext synchronizationContext, ITaskbarListWrapper taskbarListWrapper, IEnvironmentConfiguration environmentConfiguration, IBadgesService badgesService)
    {
        this.frontCommunicationServerCaller = frontCommunicationServerCaller ?? throw new ArgumentNullException(nameof(frontCommunicationServerCaller));
        this.synchronizationContext = synchronizationContext ?? throw new ArgumentNullException(nameof(synchronizationContext));
        this.taskbarListWrapper = taskbarListWrapper ?? throw new ArgumentNullException(nameof(taskbarListWrapper));
        this.environmentConfiguration = environmentConfiguration ?? throw new ArgumentNullException(nameof(environmentConfiguration));
        this.badgesService = badgesService ?? throw new ArgumentNullException(nameof(badgesService));

        this.frontCommunicationServerCaller.IsConnectedChanged += HandleFrontCommunicationServerCallerIsConnectedChanged;

        // The first taskbar and badge refresh is posted to the synchronization context rather than
        // run here, so it runs on that context with the initial empty status.
        this.synchronizationContext.Post(_ => UpdateTaskbarAndBadge(), null);
    }

    public ConnectionStatus ConnectionStatus
    {
        get { return connectionStatus; }
        private set
        {
            // Equal statuses raise no notifications. ConnectedForDuration is raised before
            // ConnectionStatus itself, and the no-argument call reports the name ConnectionStatus
            // through CallerMemberName.
            if (Equals(connectionStatus, value))
            {
                return;
            }
            connectionStatus = value;
            OnPropertyChanged(nameof(ConnectedForDuration));
            OnPropertyChanged();
        }
    }

    public void HandlePushConnectionProgress(PushConnectionProgressRequest request)
    {
        // A push without a status is treated as an empty status.
        ConnectionStatus = request.ConnectionStatus ?? new ConnectionStatus();
        // The stopwatch restarts at the push and the reported duration becomes the offset, so
        // ConnectedForDuration keeps counting between pushes: a push reporting 5 minutes, read 30
        // seconds later, gives 5 minutes 30 seconds.
        if (ConnectionStatus.IsConnected && ConnectionStatus.ConnectedForDurationAtLatestStatusUpdateMoment.HasValue)
        {
            connectedSinceStopwatch.Restart();
            connectedSinceAdjustment = ConnectionStatus.ConnectedForDurationAtLatestStatusUpdateMoment.Value;
        }
        else
        {
            // When not connected, or connected without a reported duration, the offset is zero and
            // the stopwatch is stopped at zero. A connected status without a duration therefore
            // reads as TimeSpan.Zero until a later push supplies one.
            connectedSinceAdjustment = TimeSpan.Zero;
            connectedSinceStopwatch.Reset();
        }

        UpdateTaskbarAndBadge();
        // Raised again here because the setter raised it before the stopwatch was updated, and
        // skipped it entirely when the pushed status equalled the stored one.
        OnPropertyChanged(nameof(ConnectedForDuration));
    }

    /// <summary>
    /// Null whenever the status is not connected; otherwise the stopwatch's elapsed time plus the
    /// offset, computed fresh on each read.
    /// </summary>
    public TimeSpan? ConnectedForDuration => ConnectionStatus.IsConnected
                                                 ? connectedSinceStopwatch.Elapsed.Add(connectedSinceAdjustment)
                                                 : null;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void HandleFrontCommunicationServerCallerIsConnectedChanged(object? sender, EventArgs e)
    {
        // Only a drop is handled here; becoming connected changes nothing until the next push
        // arrives.
        if (!frontCommunicationServerCaller.IsConnected)
        {
            // When the front connection drops, the status is replaced with an empty one on the UI
            // context. This goes through the setter, so it raises change notifications, and the
            // taskbar and badge follow it.
            synchronizationContext.Post(_ => { ConnectionStatus = new ConnectionStatus(); UpdateTaskbarAndBadge(); }, null);
        }
    }

    private void UpdateTaskbarAndBadge()
    {
        try
        {
            // The badge value is computed once and shared by the overlay icon and the badge, while
            // the progress bar reads the status directly. Any exception from these synchronous
            // steps is logged and not rethrown.
            BadgeValue badgeValue = ConnectionStatus.GetBadgeValueForConnectionStatus();
            UpdateTaskbarOverlayIcon(badgeValue);
            UpdateTaskbarProgress();
            BeginUpdateBadge(badgeValue);
        }
        catch (Exception e)
        {
            AnotarLogger.ErrorException("Method: 'Void Taskbar()'. Line: ~125. " + "Unhandled exception", e);
        }
    }

    /// <remarks>
    /// Updates the taskbar progress bar based on <see cref="ConnectionStatus"/>.
    /// </remarks>
    private void UpdateTaskbarProgress()
    {
        // Defaults to no progress with (0, 0) work done, which is what is sent when the status
        // matches none of the three cases below, such as connected with UDP not connecting.
        TaskbarProgressStatus status = TaskbarProgressStatus.NoProgress;
        (int chunk, int chunks) workDone = (0, 0);

        if (ConnectionStatus.IsConnecting) // connecting
        {
            status = TaskbarProgressStatus.Normal;
            // Steps that wait on the user show the bar as paused instead of normal.
            if (ConnectionStatus.ConnectionProgress is ConnectionProgressSteps.AuthenticatingWaitingForCredentials or ConnectionProgressSteps.AuthenticatingWaitingForOneTouch)
            {
                status = TaskbarProgressStatus.Paused;
            }

            int min = (int) ConnectionProgressSteps.__Initializing;
            int max = (int) ConnectionProgressSteps.__LastConnectionProgressStep;
            // The step's offset from the first step is the done part of an inclusive range of
            // steps: if the first step were 10 and the last 19, there would be 10 chunks and step
            // 13 would report (3, 10).
            int chunks = max - min + 1;
            int chunk = (int) ConnectionStatus.ConnectionProgress - min;
            workDone = (chunk, chunks);
        }
        else if (ConnectionStatus.IsDisconnecting) // disconnecting
        {
            status = TaskbarProgressStatus.Indeterminate;
        }
        else if (ConnectionStatus.IsConnected && ConnectionStatus.UdpConnectionProgress == UdpConnectionProgressSteps.Connecting) // udp is connecting
        {
            status = TaskbarProgressStatus.Indeterminate;
        }

        taskbarListWrapper.SetProgress(status, workDone);
    }
    private async void BeginUpdateBadge(BadgeValue? badgeValue)
    {
        try
        {
            // Awaited without returning to the caller's context and without cancellation. Since
            // the method is async void, failures are caught and logged here, because the caller's
            // try block does not see them.
            await badgesService.SetBadgeValue(badgeValue, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            AnotarLogger.ErrorException("Method: 'Void BeginUpdateBadge(BadgeValue)'. Line: ~178. " + "Failed to update badge", e);
        }
    }


    private void UpdateTaskbarOverlayIcon(BadgeValue? badgeValue)
    {
        // Only a badge with a non-null Value gets an overlay, loaded from
        // Resources\Icons\badge-<value>.ico under the package root; otherwise null is passed to
        // the wrapper.
        string? overlayIconPath = badgeValue is {Value: { } badgeText}
                                      ? Path.Combine(environmentConfiguration.PackageRootDirectory, "Resources", "Icons", $"badge-{badgeText}.ico")
                                      : null;
        taskbarListWrapper.SetCurrentOverlayIcon(overlayIconPath);
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
