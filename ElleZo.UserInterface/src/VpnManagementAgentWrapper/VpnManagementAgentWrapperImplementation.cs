/*
 * Wraps the system VPN agent for this app's plug-in profiles. Listing fetches every system profile
 * and keeps only those whose plug-in package family matches the running package. Each create,
 * update, delete, connect and disconnect call starts the agent's operation and hands it to Run,
 * which awaits it and turns any status other than Ok into an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Networking.Vpn;

namespace ElleZo.UserInterface.VpnManagementAgentWrapper
{
    /// <summary>
    /// <see cref="IVpnManagementAgentWrapper"/> over the system's <see cref="VpnManagementAgent"/>.
    /// </summary>
    public sealed class VpnManagementAgentWrapperImplementation : IVpnManagementAgentWrapper
    {
        private readonly VpnManagementAgent vpnManagementAgent;

        public VpnManagementAgentWrapperImplementation(VpnManagementAgent vpnManagementAgent)
        {
            // Failing here, at construction, keeps every later call from having to check the
            // agent.
            this.vpnManagementAgent = vpnManagementAgent ?? throw new ArgumentNullException(nameof(vpnManagementAgent));
        }

        public async Task<IReadOnlyList<VpnPlugInProfile>> GetProductProfiles(CancellationToken cancellationToken)
        {
            // Package.Current throws when the process has no package identity, so listing profiles
            // needs a packaged app.
            var familyName = Package.Current.Id.FamilyName;
            var profiles = await vpnManagementAgent.GetProfilesAsync().AsTask(cancellationToken).ConfigureAwait(false);
            // OfType drops profiles that are not plug-in profiles, and the family name is compared
            // ignoring case.
            return profiles.OfType<VpnPlugInProfile>()
                           .Where(x => string.Equals(x.VpnPluginPackageFamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                           .ToList();
        }

        public Task CreateProfile(VpnPlugInProfile profile, CancellationToken cancellationToken) =>
            Run(vpnManagementAgent.AddProfileFromObjectAsync(profile), nameof(CreateProfile), cancellationToken);

        public Task UpdateProfile(VpnPlugInProfile profile, CancellationToken cancellationToken) =>
            Run(vpnManagementAgent.UpdateProfileFromObjectAsync(profile), nameof(UpdateProfile), cancellationToken);

        /// <summary>
        /// Deletion takes no token, so once started it is always awaited to the end.
        /// </summary>
        public Task DeleteProfile(VpnPlugInProfile profile) =>
            Run(vpnManagementAgent.DeleteProfileAsync(profile), nameof(DeleteProfile), CancellationToken.None);

        public Task Connect(VpnPlugInProfile profile, CancellationToken cancellationToken) =>
            Run(vpnManagementAgent.ConnectProfileAsync(profile), nameof(Connect), cancellationToken);

        public Task CloseTunnelOnProfile(VpnPlugInProfile profile, CancellationToken cancellationToken = default) =>
            Run(vpnManagementAgent.DisconnectProfileAsync(profile), nameof(CloseTunnelOnProfile), cancellationToken);

        /// <summary>
        /// Awaits the agent's call and throws when it reports anything but Ok.
        /// </summary>
        private static async Task Run(IAsyncOperation<VpnManagementErrorStatus> operation, string name, CancellationToken cancellationToken)
        {
            // The agent's operation is already running when Run is entered; cancelling the token
            // ends this wait and asks that operation to cancel.
            var status = await operation.AsTask(cancellationToken).ConfigureAwait(false);
            if (status != VpnManagementErrorStatus.Ok)
            {
                throw new InvalidOperationException($"{name} failed: {status}");
            }
        }
    }
}
