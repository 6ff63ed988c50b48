/*
 * Builds the DryIoc container that wires the user interface together. The constructor creates the
 * container and registers every service, view model, view and factory before anything can resolve
 * from it. Other code resolves through ResolverContext, while GetServiceRegistrations and Validate
 * let callers inspect the registrations and check that each can be resolved. Singletons give one
 * shared instance for the container's lifetime, such as the main window, main view model and
 * profile service. Transients hand out a new instance on every resolve.
 */
using DryIoc;
using Microsoft.Windows.System.Power;
using ElleZo.Shared.Native.RasPhonePbk;
using ElleZo.Shared.Native.TaskbarList;
using ElleZo.UserInterface.Commands;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.DeepLinks;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Activation;
using ElleZo.UserInterface.Services.Badges;
using ElleZo.UserInterface.Services.Credentials;
using ElleZo.UserInterface.Services.Dialogs;
using ElleZo.UserInterface.Services.Notification;
using ElleZo.UserInterface.Services.Settings;
using ElleZo.UserInterface.TunnelCommunication;
using ElleZo.UserInterface.View;
using ElleZo.UserInterface.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;
using ElleZo.UserInterface.VpnManagementAgentWrapper;
using Windows.Networking.Vpn;
using Windows.Storage;
using Windows.System.Profile;

namespace ElleZo.UserInterface.Dependencies
{
    public sealed class DependenciesContainer
    {
        private readonly Container container;
        public IResolverContext ResolverContext => container;

        public DependenciesContainer()
        {
            container = new Container();
            SetupRegistrations();
        }

        private void SetupRegistrations()
        {
            // allowDisposableTransient lifts DryIoc's objection to registering disposable types as
            // transient. The container does not track these instances, so whatever resolves one is
            // responsible for disposing it.
            container.Register<ITunnelContainer, TunnelContainer>(Reuse.Transient, setup: Setup.With(allowDisposableTransient: true));

            // GUI specific registrations
            container.Register<IVpnManagementAgentWrapper, VpnManagementAgentWrapperImplementation>(Reuse.Singleton);
            // The concrete VpnManagementAgent is registered as a singleton, so every consumer in
            // this container shares one agent instance.
            container.Register<VpnManagementAgent>(Reuse.Singleton);
            container.Register<ITunnelCommunicationManager, TunnelCommunicationManager>(Reuse.Transient, setup: Setup.With(allowDisposableTransient: true));
            container.Register<INamedPipesFactory, NamedPipesFactory>(Reuse.Transient);
            container.Register<TunnelContainerContext>(Reuse.Transient, setup: Setup.With(allowDisposableTransient: true));
            container.Register<ITunnelContainerManager, TunnelContainerManager>(Reuse.Transient);

            container.Register<IStreamFramer, StreamFramer>(Reuse.Transient, setup: Setup.With(allowDisposableTransient: true));
            container.Register<ICallStreamFramer, CallStreamFramer>(Reuse.Transient, setup: Setup.With(allowDisposableTransient: true));
            container.Register<ICallsManager, CallsManager>(Reuse.Transient, setup: Setup.With(allowDisposableTransient: true));

            // ConnectViewModel is a singleton, so every view that resolves it shares its state.
            // This differs from the transient list, settings and status view models registered
            // below.
            container.Register<ConnectViewModel>(Reuse.Singleton);
            container.Register<ProfileListViewModel>(Reuse.Transient);
            container.Register<INavigationService, NavigationService>(Reuse.Transient);

            container.Register<MainWindow>(Reuse.Singleton);
            container.Register<MainViewModel>(Reuse.Singleton);
            container.Register<ConnectionStatusViewModel>(Reuse.Transient);
            container.Register<ConnectionProgressViewModel>(Reuse.Transient);

            container.Register<ConnectionProgressContentDialog>(Reuse.Transient);
            container.Register<OpenProfileListCommand>(Reuse.Transient);
            container.Register<SettingsViewModel>(Reuse.Transient);
            container.Register<IConnectionStatusService, ConnectionStatusService>(Reuse.Singleton);
            container.Register<IPasswordService, PasswordService>(Reuse.Singleton);
            container.Register<IProfileService, ProfileService>(Reuse.Singleton);

            // The delegate runs only on first resolve and gives a logs folder under the app's
            // local data folder, which is then reused. ApplicationData.Current is not touched
            // until that first resolve.
            container.RegisterDelegate(() => new LogPathConfig(Path.Combine(ApplicationData.Current.LocalFolder.Path, "logs")), Reuse.Singleton);
            container.Register<IGuiCommunicationClient, GuiCommunicationClient>(Reuse.Singleton);
            container.Register<IFrontCommunicationServer, FrontCommunicationServer>(Reuse.Singleton);
            container.Register<IFrontCommunicationServerCaller, FrontCommunicationServerCaller>(Reuse.Singleton);
            container.Register<ICredentialsService, CredentialsService>(Reuse.Singleton);
            container.Register<IGuiProcessLauncher, GuiProcessLauncher>(Reuse.Transient);
            container.Register<IContentDialogService, ContentDialogService>(Reuse.Singleton);
            container.Register<ISavedCredentialsService, SavedCredentialsService>(Reuse.Transient);
            container.Register<IGuiCredentialsService, GuiCredentialsService>(Reuse.Transient);
            container.Register<IConnectionProgressContentDialogService, ConnectionProgressContentDialogService>(Reuse.Singleton);
            container.Register<IApplicationActivationService, ApplicationActivationService>(Reuse.Singleton);
            container.Register<IDeepLinkParser, DeepLinkParser>(Reuse.Transient);
            container.Register<IDeepLinkService, DeepLinkService>(Reuse.Transient);
            // The transient registration lets DryIoc supply Func<ProfileViewModel,
            // ProfileEditViewModel> to DeepLinkService automatically, building a new editor for
            // each profile passed in.
            container.Register<ProfileEditViewModel>(Reuse.Transient);

            // ProfileViewModel has no type registration here, so its factories are supplied as
            // explicit delegates. This one creates an empty profile, and the next wraps the
            // single-argument constructor used for cloning.
            container.RegisterDelegate(resolverContext => new Func<ProfileViewModel>(() =>
            {
                return new ProfileViewModel();
            }), Reuse.Transient);
            container.RegisterDelegate(resolverContext => new Func<ProfileViewModel, ProfileViewModel>(source =>
            {
                return new ProfileViewModel(source);
            }), Reuse.Transient);
            container.Register<IBadgesService, BadgesService>(Reuse.Singleton);
            container.Register<ITaskbarListWrapper, TaskbarListWrapper>(Reuse.Singleton);
            container.Register<IEnvironmentConfiguration, EnvironmentConfiguration>(Reuse.Singleton);
            container.Register<IRasPhonePbkReader, RasPhonePbkReader>(Reuse.Singleton);
            container.Register<INotificationService, NotificationService>(Reuse.Singleton);
            // The phonebook path is derived from the resolved environment configuration as
            // LocalStateDirectory joined with rasphone.pbk. Because the registration is a
            // singleton, the path is computed once.
            container.RegisterDelegate<IEnvironmentConfiguration, RasPhonePbkReaderConfiguration>(environmentConfiguration => new RasPhonePbkReaderConfiguration()
            {
                RasPhonePbkFilePath = Path.Combine(environmentConfiguration.LocalStateDirectory, "rasphone.pbk")
            }, Reuse.Singleton);

            container.Register<ISettingsService, SettingsService>(Reuse.Transient);
        }

        /// <summary>
        /// Lists what has been registered, for inspecting the container's contents.
        /// </summary>
        public IEnumerable<ServiceRegistrationInfo> GetServiceRegistrations() => container.GetServiceRegistrations();

        /// <summary>
        /// Returns each service whose resolution fails, paired with its ContainerException. An
        /// empty result means every registration could be resolved.
        /// </summary>
        public IEnumerable<KeyValuePair<ServiceInfo, ContainerException>> Validate() => container.Validate();
    }
}
