/*
 * Turns profile and VPN connection status from two services into bindable state for a connect
 * page: which of the connect, cancel and disconnect buttons show or are enabled, a single overview
 * state, and whether a MyApps link is offered. Change events from both services call small Update
 * methods, which set private flags whose setters raise PropertyChanged for every computed property
 * built on them. Connect and disconnect run as async void methods that change these flags while
 * the service calls run, so the buttons change at once. Both then poll the profile service until
 * the state settles or a timeout ends the loop.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using NLog;
using ElleZo.UserInterface.Commands;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Settings;
using Windows.Networking.Vpn;
using Windows.System;

namespace ElleZo.UserInterface.ViewModel
{
    public sealed class
        ConnectViewModel : INotifyPropertyChanged
    {
        public ConnectViewModel(
            IProfileService profileService,
            IConnectionStatusService connectionStatusService,
            ConnectionStatusViewModel connectionStatusViewModel,
            ISettingsService settingsService,
            OpenProfileListCommand openProfileListCommand )
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            ProfileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            ConnectionStatusService = connectionStatusService ??
                                      throw new ArgumentNullException(nameof(connectionStatusService));
            ConnectionStatus = connectionStatusViewModel ??
                               throw new ArgumentNullException(nameof(connectionStatusViewModel));
            OpenListOfProfile =
                openProfileListCommand ?? throw new ArgumentNullException(nameof(openProfileListCommand));

            // Does nothing unless the connect button is currently shown, so a command fired from a
            // stale binding cannot start a second connect.
            ConnectCommand = new RelayCommand(() =>
            {
                if (ShowConnectButton == false)
                    return;

                DoConnect();
            });

            // One command serves both Disconnect and Cancel, so it acts when either button is
            // shown.
            DisconnectCommand = new RelayCommand(() =>
            {
                if (!ShowDisconnectButton && !ShowCancelConnectButton)
                    return;

                DoDisconnect();
            });


            // Reads the address at click time, not from the value used for ShowOpenMyApps. The
            // inner catch logs failures from building the Uri or launching it, with the address;
            // the outer one logs anything else.
            OpenMyApps = new RelayCommand(async () =>
            {
                try
                {
                    var uri = ConnectionStatusService.ConnectionStatus?.MyAppsAddress;
                    if (uri != null)
                    {
                        try
                        {
                            await Launcher.LaunchUriAsync(new Uri(uri));
                        }
                        catch (Exception e)
                        {
                            AnotarLogger.ErrorException("Could not open MyApps: " + uri, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    AnotarLogger.ErrorException("Unknown error when attempting to open MyApps", e);
                }
            });

            // Subscribes first and then computes the starting values, so later changes are caught
            // and the bound properties are correct before any event arrives.
            ProfileService.PropertyChanged += HandleProfileServicePropertyChanged;
            UpdateShowConnectButtonDueToAllDisconnected();
            UpdateHasActiveProfile();

            ConnectionStatusService.PropertyChanged += HandleConnectionStatusServicePropertyChanged;
            UpdateShowConnectButtonDueToConnectionStatusIsDisconnected();
            // Must run before UpdateOpenMyAppsState, which reads the overview state this sets; the
            // same order is kept in the handler below.
            UpdateConnectionStatusOverviewState();
            UpdateOpenMyAppsState();
        }

        /// <summary>
        /// Recomputes everything for any property name, unlike the profile handler, which filters
        /// by name.
        /// </summary>
        private void HandleConnectionStatusServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateShowConnectButtonDueToConnectionStatusIsDisconnected();
            UpdateConnectionStatusOverviewState();
            UpdateOpenMyAppsState();
        }

        private void UpdateOpenMyAppsState()
        {
            // The link shows only when the overview is Connected and the current status carries a
            // MyApps address.
            ShowOpenMyApps = ConnectionStatusOverviewState == ConnectionStatusOverviewState.Connected &&
                                  ConnectionStatusService.ConnectionStatus?.MyAppsAddress != null;
        }

        /// <summary>
        /// Cases are tried in order, and the first match wins. Connected needs the subsystem
        /// connected while the active profile is not Disconnecting. Connecting also covers a
        /// connect attempt this view model started. Example: subsystem connected, profile
        /// Disconnecting, no attempt running: the first two cases fail, and Disconnected fails
        /// unless the subsystem also reports it, so the result is Disconnecting.
        /// </summary>
        private void UpdateConnectionStatusOverviewState()
        {
            var activeProfileConnectionStatus = ProfileService.ActiveProfileConnectionStatus;
            var subsystemConnectionStatus = ConnectionStatusService.ConnectionStatus;
            switch (subsystemConnectionStatus.IsConnected, subsystemConnectionStatus.IsConnecting,
                    subsystemConnectionStatus.IsDisconnected, subsystemConnectionStatus.IsDisconnecting,
                    activeProfileConnectionStatus)
            {
                // The tuple elements take their names from the members they were read from, so
                // state.IsConnected is the subsystem flag.
                case var state
                    when (state.IsConnected
                          && activeProfileConnectionStatus != VpnManagementConnectionStatus.Disconnecting):
                    ConnectionStatusOverviewState = ConnectionStatusOverviewState.Connected;
                    break;
                case var state
                    when state.IsConnecting
                         || activeProfileConnectionStatus == VpnManagementConnectionStatus.Connecting
                         || !ShowConnectButtonDueToNotConnecting:
                    ConnectionStatusOverviewState = ConnectionStatusOverviewState.Connecting;
                    break;
                case var state
                    when state.IsDisconnected:
                    ConnectionStatusOverviewState = ConnectionStatusOverviewState.Disconnected;
                    break;
                case var state
                    when state.IsDisconnecting
                         || activeProfileConnectionStatus == VpnManagementConnectionStatus.Disconnecting:
                    ConnectionStatusOverviewState = ConnectionStatusOverviewState.Disconnecting;
                    break;
                // Reached only when none of the flags above match; it is treated as Disconnected.
                default:
                    ConnectionStatusOverviewState = ConnectionStatusOverviewState.Disconnected;
                    break;
            }
        }

        private void UpdateShowConnectButtonDueToConnectionStatusIsDisconnected()
        {
            ShowConnectButtonDueToConnectionStatusIsDisconnected =
                ConnectionStatusService.ConnectionStatus.IsDisconnected;
        }

        /// <summary>
        /// Only these three profile properties affect this view model; other names are ignored.
        /// </summary>
        private void HandleProfileServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IProfileService.AllAreDisconnected):
                    UpdateShowConnectButtonDueToAllDisconnected();
                    break;

                // A new active profile can have a different connection status, so the overview is
                // recomputed as well.
                case nameof(IProfileService.ActiveProfile):
                    UpdateHasActiveProfile();
                    UpdateConnectionStatusOverviewState();
                    break;
                case nameof(IProfileService.ActiveProfileConnectionStatus):
                    UpdateConnectionStatusOverviewState();
                    break;
            }
        }

        /// <summary>
        /// False while DoConnect runs. The setter raises the computed button properties that read
        /// it, and raising its own name last makes OnPropertyChanged recompute the overview state.
        /// </summary>
        private bool ShowConnectButtonDueToNotConnecting
        {
            get => _showConnectButtonDueToNotConnecting;
            set
            {
                if (_showConnectButtonDueToNotConnecting == value)
                    return;

                _showConnectButtonDueToNotConnecting = value;
                OnPropertyChanged(nameof(ShowConnectButton));
                OnPropertyChanged(nameof(ShowDisconnectButton));
                OnPropertyChanged(nameof(ShowCancelConnectButton));
                OnPropertyChanged(nameof(EnableCancelConnectButton));
                OnPropertyChanged(nameof(ShowConnectButtonDueToNotConnecting));
            }
        }

        /// <summary>
        /// This is async void, so the try block keeps exceptions from escaping to the caller; the
        /// finally block always sets the flag back to true so Connect can return.
        /// </summary>
        private async void DoConnect()
        {
            try
            {
                // Setting this flag before awaiting hides Connect and shows Cancel at once, and
                // moves the overview to Connecting.
                ShowConnectButtonDueToNotConnecting = false;
                await Task.WhenAll(
                        ForceUpdateAsync(), 
                        ProfileService.ConnectProfile());
            }
            catch (Exception e)
            {
                AnotarLogger.ErrorException("Failed to connect", e);
            }
            finally
            {
                ShowConnectButtonDueToNotConnecting = true;
            }
        }

        /// <summary>
        /// Repeats a forced refresh every 500 ms while no connect attempt is flagged and the active
        /// profile reads Disconnected. After 20 seconds the token cancels Task.Delay. The exception
        /// from that cancel is logged at info level and ends the loop.
        /// </summary>
        private async Task ForceUpdateAsync()
        {
            try
            {
                using var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                while (ShowConnectButtonDueToNotConnecting &&
                       ProfileService.ActiveProfileConnectionStatus == VpnManagementConnectionStatus.Disconnected)
                {
                    await ProfileService.ForceUpdateAsync();
                    await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationTokenSource.Token);
                }
            }
            catch (Exception e)
            {
                AnotarLogger.InfoException(
                    "Error when attempting to force update of profile states while connecting", e);
            }
        }
        
        /// <summary>
        /// Refreshes every 500 ms until the overview state becomes Disconnected, which happens
        /// through the change events the refreshes raise. The 10 second token cancels only the
        /// delay, and the resulting exception is logged at info level.
        /// </summary>
        private async Task ForceUpdateAsyncDisconnecting()
        {
            try
            {
                using var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                while (ConnectionStatusOverviewState != ConnectionStatusOverviewState.Disconnected)
                {
                    await ProfileService.ForceUpdateAsync();
                    await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationTokenSource.Token);
                }
            }
            catch (Exception e)
            {
                AnotarLogger.InfoException(
                    "Error when attempting to force update of profile states while disconnecting", e);
            }
        }

        /// <summary>
        /// Disables Disconnect and Cancel while it runs, then re-enables them in finally whether
        /// the calls succeed or throw.
        /// </summary>
        private async void DoDisconnect()
        {
            EnableDisconnectButtonDueToDisconnecting = false;
            try
            {
                await Task.WhenAll(ForceUpdateAsyncDisconnecting(), ProfileService.DisconnectProfile());
                // After the disconnect call and the polling both finish, three more refreshes
                // spaced one second apart pick up status changes that arrive late.
                for (var i = 0; i < 3; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    await ProfileService.ForceUpdateAsync();
                }
            }
            
            catch (Exception e)
            {
                AnotarLogger.ErrorException("Failed to connect", e);
            }
            finally
            {
                EnableDisconnectButtonDueToDisconnecting = true;
            }
        }

        /// <summary>
        /// Raises EnableDisconnectButton and the cancel and disconnect properties because each of
        /// them reads this value.
        /// </summary>
        public ConnectionStatusOverviewState ConnectionStatusOverviewState
        {
            get => _connectionStatusOverviewState;
            set
            {
                if (_connectionStatusOverviewState == value)
                    return;

                _connectionStatusOverviewState = value;
                OnPropertyChanged(nameof(EnableDisconnectButton));
                OnPropertyChanged(nameof(ShowCancelConnectButton));
                OnPropertyChanged(nameof(ShowDisconnectButton));
                OnPropertyChanged(nameof(EnableCancelConnectButton));
                OnPropertyChanged(nameof(ConnectionStatusOverviewState));
            }
        }

        /// <summary>
        /// Connect shows only when all three flags are true: every profile is disconnected, no
        /// connect attempt is running, and the subsystem reports disconnected.
        /// </summary>
        public bool ShowConnectButton =>
            ShowConnectButtonDueToAllDisconnected && ShowConnectButtonDueToNotConnecting &&
            ShowConnectButtonDueToConnectionStatusIsDisconnected;

        public bool HasActiveProfile
        {
            get => _hasActiveProfile;
            set
            {
                if (_hasActiveProfile == value)
                    return;

                _hasActiveProfile = value;
                OnPropertyChanged(nameof(HasActiveProfile));
            }
        }
        
        /// <summary>
        /// False when the setting is missing or is not a bool. This class raises no PropertyChanged
        /// for it.
        /// </summary>
        public bool StatusInformationExpanded =>
            _settingsService.TryGetValue("ConnectPageStatusInformationExpanded", out bool expanded) && expanded;

        /// <summary>
        /// The three buttons never overlap, because Disconnect shows only when neither Connect nor
        /// Cancel does.
        /// </summary>
        public bool ShowDisconnectButton => !ShowConnectButton && !ShowCancelConnectButton;

        /// <summary>
        /// Enabled only while Connected or Connecting and no disconnect started here is still
        /// running.
        /// </summary>
        public bool EnableDisconnectButton
        {
            get
            {
                var state = ConnectionStatusOverviewState;
                var isConnected = state == ConnectionStatusOverviewState.Connected
                                  || state == ConnectionStatusOverviewState.Connecting;
                return isConnected && EnableDisconnectButtonDueToDisconnecting;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ConnectionStatusViewModel ConnectionStatus { get; }
        public IProfileService ProfileService { get; }
        public IConnectionStatusService ConnectionStatusService { get; }

        /// <summary>
        /// Example: a connect was just started, so ShowConnectButton is false and the
        /// not-connecting flag is false; Cancel shows until the overview reaches Connected.
        /// </summary>
        public bool ShowCancelConnectButton
        {
            get =>
                !ShowConnectButton
                && (ConnectionStatusOverviewState == ConnectionStatusOverviewState.Connecting
                    || ShowConnectButtonDueToNotConnecting == false)
                && ConnectionStatusOverviewState != ConnectionStatusOverviewState.Connected;
        }

        /// <summary>
        /// Uses the same disconnecting flag as Disconnect, so Cancel is greyed out while
        /// DoDisconnect runs.
        /// </summary>
        public bool EnableCancelConnectButton
        {
            get => ShowCancelConnectButton && EnableDisconnectButtonDueToDisconnecting;
        }

        public ICommand OpenMyApps { get; }
        public ICommand OpenListOfProfile { get; }

        public bool ShowOpenMyApps
        {
            get => _showOpenMyApps; private set
            {
                if (_showOpenMyApps == value)
                    return;

                _showOpenMyApps = value;
                OnPropertyChanged(nameof(ShowOpenMyApps));
            }
        }

        /// <summary>
        /// False while DoDisconnect runs. The enable properties that read it are raised here,
        /// because they have no setters of their own.
        /// </summary>
        private bool EnableDisconnectButtonDueToDisconnecting
        {
            get => _enableDisconnectButtonDueToDisconnecting;
            set
            {
                if (_enableDisconnectButtonDueToDisconnecting == value)
                    return;

                _enableDisconnectButtonDueToDisconnecting = value;
                OnPropertyChanged(nameof(EnableDisconnectButton));
                OnPropertyChanged(nameof(EnableCancelConnectButton));
                OnPropertyChanged(nameof(EnableDisconnectButtonDueToDisconnecting));
            }
        }

        /// <summary>
        /// Set from ProfileService.AllAreDisconnected. The setter raises the same computed
        /// properties as the other two ShowConnectButton flags, and a new property built on these
        /// flags must be added to all three setters.
        /// </summary>
        private bool ShowConnectButtonDueToAllDisconnected
        {
            get => _showConnectButtonDueToAllDisconnected;
            set
            {
                if (_showConnectButtonDueToAllDisconnected == value)
                    return;

                _showConnectButtonDueToAllDisconnected = value;
                OnPropertyChanged(nameof(ShowConnectButton));
                OnPropertyChanged(nameof(ShowDisconnectButton));
                OnPropertyChanged(nameof(ShowCancelConnectButton));
                OnPropertyChanged(nameof(EnableCancelConnectButton));
                OnPropertyChanged(nameof(ShowConnectButtonDueToAllDisconnected));
            }
        }

        /// <summary>
        /// Set from the subsystem's IsDisconnected, each time the connection status service raises
        /// a change.
        /// </summary>
        private bool ShowConnectButtonDueToConnectionStatusIsDisconnected
        {
            get => _showConnectButtonDueToConnectionStatusIsDisconnected;
            set
            {
                if (_showConnectButtonDueToConnectionStatusIsDisconnected == value)
                    return;

                _showConnectButtonDueToConnectionStatusIsDisconnected = value;
                OnPropertyChanged(nameof(ShowConnectButton));
                OnPropertyChanged(nameof(ShowDisconnectButton));
                OnPropertyChanged(nameof(ShowCancelConnectButton));
                OnPropertyChanged(nameof(EnableCancelConnectButton));
                OnPropertyChanged(nameof(ShowConnectButtonDueToConnectionStatusIsDisconnected));
            }
        }


        private void UpdateHasActiveProfile()
        {
            HasActiveProfile = ProfileService.ActiveProfile != null;
        }

        private void UpdateShowConnectButtonDueToAllDisconnected()
        {
            ShowConnectButtonDueToAllDisconnected = ProfileService.AllAreDisconnected;
        }

        /// <summary>
        /// Besides raising the event, recomputes the overview state when the connect-attempt flag
        /// changes, because the Connecting case reads that flag.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            switch (propertyName)
            {
                case nameof(ShowConnectButtonDueToNotConnecting):
                    UpdateConnectionStatusOverviewState();
                    break;
            }
        }

        private static readonly Logger AnotarLogger = LogManager.GetLogger(typeof(ConnectViewModel).FullName);

        private bool
            _hasActiveProfile;

        private bool _showOpenMyApps;

        private ConnectionStatusOverviewState
            _connectionStatusOverviewState;

        private bool _showConnectButtonDueToConnectionStatusIsDisconnected;
        private bool _showConnectButtonDueToAllDisconnected;
        /// <summary>
        /// Starts true so that Connect is not blocked before any attempt is made.
        /// </summary>
        private bool _showConnectButtonDueToNotConnecting = true;
        /// <summary>
        /// Starts true so that Disconnect and Cancel can be enabled before any disconnect has run.
        /// </summary>
        private bool _enableDisconnectButtonDueToDisconnecting = true;
        private readonly ISettingsService _settingsService;
    }
}
