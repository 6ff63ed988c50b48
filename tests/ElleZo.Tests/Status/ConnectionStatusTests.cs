/*
 * Tests ConnectionStatusService as it receives status pushes from the tunnel process and reflects
 * them on the taskbar and the app badge, and tests ConnectionStatus itself. The service runs on an
 * inline synchronization context with recording taskbar and badge parts and a fake window for the
 * tunnel pipe, so each push is visible right after the call. The tests cover the status flags and
 * badge for each step, the progress of connecting steps, the reset when the tunnel process goes
 * away, and what the copy constructor duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElleZo.Shared.Native.TaskbarList;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Badges;
using Xunit;

namespace ElleZo.Tests.Status;

public class ConnectionStatusTests
{
    private readonly RecordingBadges badges = new();
    private readonly RecordingTaskbar taskbar = new();
    private readonly FakeWindow tunnelPipe = new();
    /// <summary>
    /// Set in the constructor because a field initializer cannot refer to the other instance fields
    /// it needs.
    /// </summary>
    private readonly ConnectionStatusService service;

    public ConnectionStatusTests()
    {
        service = new ConnectionStatusService(tunnelPipe, new InlineSynchronizationContext(), taskbar, new EnvironmentConfiguration(), badges);
    }

    /// <summary>
    /// Delivers a status the way the tunnel process's push request would.
    /// </summary>
    private void Push(ConnectionStatus status) =>
        service.HandlePushConnectionProgress(new PushConnectionProgressRequest { ConnectionStatus = status });

    [Fact]
    public void A_pushed_status_reaches_the_service_raises_what_the_view_models_listen_to_and_sets_the_badge()
    {
        var changed = new List<string>();
        service.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var pushed = new ConnectionStatus
        {
            ConnectionProgress = ConnectionProgressSteps.Connected,
            UdpConnectionProgress = UdpConnectionProgressSteps.Connected,
            ConnectedForDurationAtLatestStatusUpdateMoment = TimeSpan.FromSeconds(90),
        };

        Push(pushed);

        // The service keeps the pushed object itself, not a copy.
        Assert.Same(pushed, service.ConnectionStatus);
        Assert.Contains(nameof(IConnectionStatusService.ConnectionStatus), changed);
        Assert.Contains(nameof(IConnectionStatusService.ConnectedForDuration), changed);
        // At least rather than equal, because the duration may grow with the time that has passed
        // since the push.
        Assert.True(service.ConnectedForDuration >= TimeSpan.FromSeconds(90));
        Assert.Equal(BadgeValues.Connected, badges.Values.Last());
        // The icons lie at the package root, the folder above the program's own.
        Assert.Equal(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "Icons", "badge-available.ico")), taskbar.OverlayIconPath);
    }

    [Fact]
    public void Losing_the_tunnel_process_resets_the_status_taskbar_and_badge_to_disconnected()
    {
        Push(new ConnectionStatus { ConnectionProgress = ConnectionProgressSteps.Connected });
        var changed = new List<string>();
        service.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Dropping the pipe connection and raising its change event stands for the tunnel process
        // going away.
        tunnelPipe.IsConnected = false;
        tunnelPipe.RaiseIsConnectedChanged();

        Assert.True(service.ConnectionStatus.IsDisconnected);
        Assert.Null(service.ConnectedForDuration);
        Assert.Contains(nameof(IConnectionStatusService.ConnectionStatus), changed);
        Assert.Null(taskbar.OverlayIconPath);
        Assert.Null(badges.Values.Last());
    }

    /// <summary>
    /// UDP progress only changes the badge while connected: a failed or pending UDP path gives away
    /// instead of available, and a pending one also sets an indeterminate taskbar. Waiting for
    /// credentials gives attention and a paused taskbar. ConnectFailedBegun counts as failed but
    /// not yet disconnected, and ConnectFailed as both.
    /// </summary>
    [Theory]
    //          step                                                        UDP                                             connected connecting failed disconnected badge        taskbar
    [InlineData(ConnectionProgressSteps.Connected, UdpConnectionProgressSteps.Connected, true, false, false, false, "available", TaskbarProgressStatus.NoProgress)]
    [InlineData(ConnectionProgressSteps.Connected, UdpConnectionProgressSteps.ConnectionFailed, true, false, false, false, "away", TaskbarProgressStatus.NoProgress)]
    [InlineData(ConnectionProgressSteps.Connected, UdpConnectionProgressSteps.Connecting, true, false, false, false, "away", TaskbarProgressStatus.Indeterminate)]
    [InlineData(ConnectionProgressSteps.TcpConnecting, UdpConnectionProgressSteps.WaitingForTunnelToStart, false, true, false, false, "activity", TaskbarProgressStatus.Normal)]
    [InlineData(ConnectionProgressSteps.AuthenticatingWaitingForCredentials, UdpConnectionProgressSteps.WaitingForTunnelToStart, false, true, false, false, "attention", TaskbarProgressStatus.Paused)]
    [InlineData(ConnectionProgressSteps.ConnectFailedBegun, UdpConnectionProgressSteps.Disconnected, false, false, true, false, null, TaskbarProgressStatus.Indeterminate)]
    [InlineData(ConnectionProgressSteps.ConnectFailed, UdpConnectionProgressSteps.Disconnected, false, false, true, true, null, TaskbarProgressStatus.NoProgress)]
    [InlineData(ConnectionProgressSteps.Disconnected, UdpConnectionProgressSteps.Disconnected, false, false, false, true, null, TaskbarProgressStatus.NoProgress)]
    public void Each_state_and_its_copy_give_the_same_flags_and_badge_and_the_taskbar_follows(ConnectionProgressSteps step, UdpConnectionProgressSteps udp,
        bool connected, bool connecting, bool failed, bool disconnected, string badge, TaskbarProgressStatus taskbarStatus)
    {
        Push(new ConnectionStatus { ConnectionProgress = step, UdpConnectionProgress = udp });

        // The tunnel process hands out copies of its status (GetConnectionStatus); a copy must read the same.
        foreach (var status in new[] { service.ConnectionStatus, new ConnectionStatus(service.ConnectionStatus) })
        {
            Assert.Equal((connected, connecting, failed, disconnected), (status.IsConnected, status.IsConnecting, status.IsFailed, status.IsDisconnected));
            Assert.Equal(badge, status.GetBadgeValueForConnectionStatus()?.Value);
        }

        Assert.Equal(badge, badges.Values.Last()?.Value);
        Assert.Equal(taskbarStatus, taskbar.Status);
        // The overlay icon file is named after the badge value, and no badge means no overlay.
        Assert.Equal(badge is null ? null : $"badge-{badge}.ico", Path.GetFileName(taskbar.OverlayIconPath));
    }

    [Fact]
    public void Connecting_steps_fill_the_taskbar_progress_in_their_order()
    {
        // Two connecting steps in their order; the later one must fill a larger share of the same
        // total.
        Push(new ConnectionStatus { ConnectionProgress = ConnectionProgressSteps.TcpConnecting });
        var early = taskbar.WorkDone;
        Push(new ConnectionStatus { ConnectionProgress = ConnectionProgressSteps.StartingTunnel });
        var late = taskbar.WorkDone;

        Assert.Equal(early.chunks, late.chunks);
        // Both chunks lie strictly between zero and the total, so the bar is neither empty nor
        // full while connecting.
        Assert.InRange(early.chunk, 1, late.chunk - 1);
        Assert.InRange(late.chunk, early.chunk + 1, late.chunks - 1);
    }

    [Fact]
    public void A_copy_owns_its_lists_and_keeps_the_errors()
    {
        var source = new ConnectionStatus
        {
            ConnectionProgress = ConnectionProgressSteps.ConnectFailed,
            FailedErrorMessage = "Wrong username or password",
            TunnelDnsServers = new[] { "dns.example.test" },
        };
        // Errors is filled after construction, so the copy must take its entries too.
        source.Errors.Add(ConnectionStatusError.AuthenticationFailed);

        var copy = new ConnectionStatus(source);
        // Changing the source after copying must leave the copy as it was, which shows that Errors
        // went into a new list and TunnelDnsServers into a new array.
        source.Errors.Clear();
        source.TunnelDnsServers[0] = "changed";

        Assert.Equal("Wrong username or password", copy.FailedErrorMessage);
        Assert.Equal(new[] { ConnectionStatusError.AuthenticationFailed }, copy.Errors);
        Assert.Equal(new[] { "dns.example.test" }, copy.TunnelDnsServers);
    }
}
