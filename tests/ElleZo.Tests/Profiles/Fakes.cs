using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.UserInterface.Commands;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Settings;
using ElleZo.UserInterface.ViewModel;
using Windows.Networking.Vpn;

namespace ElleZo.Tests.Profiles;

/// <summary>Stands for ApplicationData's local settings.</summary>
internal sealed class FakeSettingsService : ISettingsService
{
    /// <summary>
    /// Exposed so tests can share one store between view models or inspect what was written.
    /// </summary>
    public Dictionary<string, object> Values { get; } = new();

    public void SetValue<TValue>(string key, TValue value) => Values[key] = value;

    public bool TryGetValue<TValue>(string key, out TValue value)
    {
        // A stored value of another type counts as missing, so the caller gets the type's default
        // and false instead of a cast exception.
        var found = Values.TryGetValue(key, out var stored) && stored is TValue;
        value = found ? (TValue)stored : default;
        return found;
    }
}

/// <summary>Stands for the main window's frame.</summary>
internal sealed class FakeNavigationService : INavigationService
{
    public List<object> Navigated { get; } = new();

    /// <summary>
    /// Each navigation only appends the view model, so tests count entries and read what was
    /// opened.
    /// </summary>
    public void Navigate<T>(T viewModel) where T : class => Navigated.Add(viewModel);

    /// <summary>
    /// Replacement is not modelled; it records the same way as Navigate.
    /// </summary>
    public void NavigateOrReplace<T>(T viewModel, params Type[] replaceUntilNewParentIsTypeOrRoot) where T : class => Navigated.Add(viewModel);

    /// <summary>
    /// Going back is ignored.
    /// </summary>
    public void GoBack<T>(T currentSourceViewModel) where T : class { }
}

/// <summary>
/// Stands for the system's VPN profiles (VpnPlugInProfile objects exist only on Windows).
/// </summary>
internal sealed class FakeProfileService : IProfileService
{
    private readonly ObservableCollection<ProfileViewModel> profiles = new();

    public FakeProfileService(params ProfileViewModel[] existing)
    {
        foreach (var profile in existing)
        {
            profiles.Add(profile);
        }

        // The read-only wrapper views the private collection rather than a snapshot of it.
        Profiles = new ReadOnlyObservableCollection<ProfileViewModel>(profiles);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public VpnManagementConnectionStatus ActiveProfileConnectionStatus { get; private set; }
    /// <summary>
    /// Starts true, matching a service with no connected profile.
    /// </summary>
    public bool AllAreDisconnected { get; private set; } = true;
    public ReadOnlyObservableCollection<ProfileViewModel> Profiles { get; }
    public bool HasAnyProfiles => profiles.Any();
    public ProfileViewModel ActiveProfile { get; set; }
    /// <summary>
    /// Already complete, so code waiting for the first poll continues immediately.
    /// </summary>
    public Task InitialUpdateDone => Task.CompletedTask;

    /// <summary>
    /// When set, connect calls return its task and stay pending until the test completes it; when
    /// null they complete at once.
    /// </summary>
    public TaskCompletionSource PendingConnect { get; set; }
    /// <summary>
    /// Fields rather than properties because Interlocked.Increment needs a ref to them.
    /// </summary>
    public int ConnectCalls;
    public int DisconnectCalls;

    public Task ConnectProfile()
    {
        Interlocked.Increment(ref ConnectCalls);
        return PendingConnect?.Task ?? Task.CompletedTask;
    }

    public Task DisconnectProfile()
    {
        Interlocked.Increment(ref DisconnectCalls);
        return Task.CompletedTask;
    }

    public Task ForceUpdateAsync() => Task.CompletedTask;

    /// <summary>
    /// Removing and saving profiles throw NotSupportedException.
    /// </summary>
    public Task RemoveProfile(ProfileViewModel profile) => throw new NotSupportedException();

    public Task CreateOrUpdateAProfile(ProfileViewModel profileToSave) => throw new NotSupportedException();

    /// <summary>What a poll of the system's profiles reports for the active profile.</summary>
    public void SetActive(ProfileViewModel profile, VpnManagementConnectionStatus status)
    {
        // Each property is set before its notification, so a listener handling a later
        // notification already sees the earlier values updated.
        ActiveProfile = profile;
        Raise(nameof(ActiveProfile));
        ActiveProfileConnectionStatus = status;
        Raise(nameof(ActiveProfileConnectionStatus));
        // Only Disconnected counts as all disconnected; Connecting, Connected or Disconnecting
        // make it false.
        AllAreDisconnected = status == VpnManagementConnectionStatus.Disconnected;
        Raise(nameof(AllAreDisconnected));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal static class ConnectPageParts
{
    /// <summary>
    /// A real status service over a plain SynchronizationContext with a fake window and recording
    /// taskbar and badge parts.
    /// </summary>
    public static ConnectionStatusService NewConnectionStatusService() =>
        new(new FakeWindow(), new SynchronizationContext(), new RecordingTaskbar(), new EnvironmentConfiguration(), new RecordingBadges());

    /// <summary>
    /// Wraps a single step into a push request, with every other status field at its default.
    /// </summary>
    public static void Push(this ConnectionStatusService service, ConnectionProgressSteps step) =>
        service.HandlePushConnectionProgress(new PushConnectionProgressRequest { ConnectionStatus = new ConnectionStatus { ConnectionProgress = step } });

    /// <summary>
    /// The connection status view model is left unconstructed: its constructor reads the localized
    /// status text, which needs Windows' resource loader, and the connect view model only holds it.
    /// </summary>
    public static ConnectViewModel NewConnectViewModel(IProfileService profileService, IConnectionStatusService connectionStatusService, ISettingsService settingsService) =>
        new(profileService, connectionStatusService,
            (ConnectionStatusViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ConnectionStatusViewModel)),
            settingsService, new OpenProfileListCommand(new FakeNavigationService(), () => null));
}
