using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using ElleZo.UserInterface.ViewModel;
using Windows.Networking.Vpn;

namespace ElleZo.UserInterface.Services;

/// <summary>
/// The system's VPN profiles of this app, the active one, and connecting, saving and removing them.
/// </summary>
public interface IProfileService : INotifyPropertyChanged
{
    VpnManagementConnectionStatus ActiveProfileConnectionStatus { get; }

    bool AllAreDisconnected { get; }

    ReadOnlyObservableCollection<ProfileViewModel> Profiles { get; }

    bool HasAnyProfiles { get; }

    ProfileViewModel ActiveProfile { get; set; }

    /// <summary>
    /// Completes once the profiles have been read the first time.
    /// </summary>
    Task InitialUpdateDone { get; }

    Task ConnectProfile();

    Task DisconnectProfile();

    Task RemoveProfile(ProfileViewModel profile);

    Task CreateOrUpdateAProfile(ProfileViewModel profileToSave);

    /// <summary>
    /// Completes after a full read of the profiles that started after this call.
    /// </summary>
    Task ForceUpdateAsync();
}
