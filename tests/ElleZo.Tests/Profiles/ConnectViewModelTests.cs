/*
 * Checks how the connect page's view model combines the active profile's status from the profile
 * service with the tunnel's progress from the connection status service. Each test builds a fresh
 * view model over the shared fake profile service and a real status service. It drives the state
 * with SetActive on the fake and Push on the status service, then reads the overview state and
 * button flags. Commands are executed directly, and the fake's call counters show whether a
 * command reached the profile service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.ViewModel;
using Windows.Networking.Vpn;
using Xunit;
using static ElleZo.Tests.Profiles.ConnectPageParts;

namespace ElleZo.Tests.Profiles;

public class ConnectViewModelTests
{
    /// <summary>
    /// Shared with each test's view model; SetActive raises change notifications for the active
    /// profile, its status and AllAreDisconnected.
    /// </summary>
    private readonly FakeProfileService profiles = new();
    /// <summary>
    /// A real status service built over recording parts; Push feeds it a tunnel step as a push
    /// request would.
    /// </summary>
    private readonly UserInterface.Services.ConnectionStatusService tunnel = NewConnectionStatusService();

    private ConnectViewModel NewViewModel() => NewConnectViewModel(profiles, tunnel, new FakeSettingsService());

    /// <summary>
    /// Polls every 50 ms, at most 100 times (about 5 seconds), then asserts, so a condition that
    /// never turns true fails the test instead of hanging it.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    /// <summary>
    /// The rows show that a Disconnecting tunnel step wins over a Connected profile, and a
    /// Disconnecting profile wins over a Connected step. A Connecting profile shows Connecting even
    /// while the step is still Disconnected, and a ConnectFailed step with a disconnected profile
    /// reads as plain Disconnected.
    /// </summary>
    [Theory]
    //          tunnel step                                  active profile                                   overview                                      connect cancel disconnect enableDisconnect
    [InlineData(ConnectionProgressSteps.Disconnected, VpnManagementConnectionStatus.Disconnected, ConnectionStatusOverviewState.Disconnected, true, false, false, false)]
    [InlineData(ConnectionProgressSteps.ConnectFailed, VpnManagementConnectionStatus.Disconnected, ConnectionStatusOverviewState.Disconnected, true, false, false, false)]
    [InlineData(ConnectionProgressSteps.Disconnected, VpnManagementConnectionStatus.Connecting, ConnectionStatusOverviewState.Connecting, false, true, false, true)]
    [InlineData(ConnectionProgressSteps.TcpConnecting, VpnManagementConnectionStatus.Connecting, ConnectionStatusOverviewState.Connecting, false, true, false, true)]
    [InlineData(ConnectionProgressSteps.Connected, VpnManagementConnectionStatus.Connected, ConnectionStatusOverviewState.Connected, false, false, true, true)]
    [InlineData(ConnectionProgressSteps.Connected, VpnManagementConnectionStatus.Disconnecting, ConnectionStatusOverviewState.Disconnecting, false, false, true, false)]
    [InlineData(ConnectionProgressSteps.Disconnecting, VpnManagementConnectionStatus.Connected, ConnectionStatusOverviewState.Disconnecting, false, false, true, false)]
    public void The_overview_state_and_buttons_follow_the_profile_and_the_tunnel(ConnectionProgressSteps step, VpnManagementConnectionStatus profileStatus,
        ConnectionStatusOverviewState expected, bool connect, bool cancel, bool disconnect, bool enableDisconnect)
    {
        var viewModel = NewViewModel();
        var changed = new List<string>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // The profile is set before the step is pushed, and both sources feed the state asserted
        // below.
        profiles.SetActive(new ProfileViewModel { Name = "Office" }, profileStatus);
        tunnel.Push(step);

        Assert.Equal(expected, viewModel.ConnectionStatusOverviewState);
        Assert.Equal(connect, viewModel.ShowConnectButton);
        Assert.Equal(cancel, viewModel.ShowCancelConnectButton);
        Assert.Equal(disconnect, viewModel.ShowDisconnectButton);
        Assert.Equal(enableDisconnect, viewModel.EnableDisconnectButton);
        Assert.True(viewModel.HasActiveProfile);
        // Disconnected may equal the view model's starting value, in which case no change has to
        // be raised, so the notification is only required for the other states.
        if (expected != ConnectionStatusOverviewState.Disconnected)
        {
            Assert.Contains(nameof(ConnectViewModel.ConnectionStatusOverviewState), changed);
        }
    }

    [Fact]
    public async Task Connect_shows_cancel_until_the_connect_call_returns()
    {
        var viewModel = NewViewModel();
        profiles.SetActive(new ProfileViewModel { Name = "Office" }, VpnManagementConnectionStatus.Disconnected);
        // RunContinuationsAsynchronously keeps SetResult from running the view model's
        // continuation inline on the test thread, which is why the test later waits for the button
        // instead of asserting at once.
        profiles.PendingConnect = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Execute returns while the pending connect task is still incomplete, so the assertions
        // below see the state shown during the call.
        viewModel.ConnectCommand.Execute(null);

        Assert.Equal(1, profiles.ConnectCalls);
        Assert.False(viewModel.ShowConnectButton);
        Assert.True(viewModel.ShowCancelConnectButton);
        Assert.Equal(ConnectionStatusOverviewState.Connecting, viewModel.ConnectionStatusOverviewState);

        // With the profile's status left at Disconnected, finishing the call lets the view model
        // fall back to Disconnected and bring the connect button back.
        profiles.PendingConnect.SetResult();
        await WaitUntil(() => viewModel.ShowConnectButton);
        Assert.Equal(ConnectionStatusOverviewState.Disconnected, viewModel.ConnectionStatusOverviewState);
    }

    [Fact]
    public void Commands_do_nothing_while_their_buttons_are_hidden()
    {
        var viewModel = NewViewModel();

        // No profile is active yet, so the disconnect button is hidden and this call must not
        // reach the profile service.
        viewModel.DisconnectCommand.Execute(null);

        profiles.SetActive(new ProfileViewModel { Name = "Office" }, VpnManagementConnectionStatus.Connected);
        tunnel.Push(ConnectionProgressSteps.Connected);
        // While connected the connect button is hidden, so connecting again must be ignored as
        // well.
        viewModel.ConnectCommand.Execute(null);

        Assert.Equal(0, profiles.DisconnectCalls);
        Assert.Equal(0, profiles.ConnectCalls);
    }
}
