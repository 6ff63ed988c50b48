using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Vpn;

namespace ElleZo.UserInterface.VpnManagementAgentWrapper
{
    /// <summary>
    /// The system's VPN profile management, limited to the profiles of this app's VPN plug-in.
    /// </summary>
    public interface IVpnManagementAgentWrapper
    {
        Task<IReadOnlyList<VpnPlugInProfile>> GetProductProfiles(CancellationToken cancellationToken);

        Task CreateProfile(VpnPlugInProfile profile, CancellationToken cancellationToken);

        Task UpdateProfile(VpnPlugInProfile profile, CancellationToken cancellationToken);

        Task DeleteProfile(VpnPlugInProfile profile);

        Task Connect(VpnPlugInProfile profile, CancellationToken cancellationToken);

        /// <summary>
        /// Disconnects the profile.
        /// </summary>
        Task CloseTunnelOnProfile(VpnPlugInProfile profile, CancellationToken cancellationToken = default);
    }
}
