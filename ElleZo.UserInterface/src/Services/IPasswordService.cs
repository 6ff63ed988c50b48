/*
 * Asynchronous, cancellable operations on saved credentials keyed by profile name and username:
 * moving them to a new profile name, finding, retrieving, adding or updating, listing and removing
 * them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Credentials;

namespace ElleZo.UserInterface.Services
{
    /// <summary>
    /// Saved sign-in data per profile, kept in the Windows password vault.
    /// </summary>
    public interface IPasswordService
    {
        ValueTask ChangeProfileName(string oldName, string newName, CancellationToken cancellationToken);

        /// <summary>
        /// Returns every PasswordCredential saved under one profile name, as a read-only list.
        /// </summary>
        ValueTask<IReadOnlyList<PasswordCredential>> FindAllByProfileNameSafe(string profileName, CancellationToken cancellationToken);

        ValueTask<PasswordCredential> RetrieveSafe(string profileName, string username, CancellationToken cancellationToken);

        ValueTask AddOrUpdatePasswordData(string profileName, string username, PasswordData passwordData, CancellationToken cancellationToken);

        ValueTask RemoveSavedCredentialsForProfile(string profileName, CancellationToken cancellationToken);

        /// <summary>
        /// Returns only profile name and username pairs, with no passwords, across all profiles.
        /// </summary>
        ValueTask<IEnumerable<(string profileName, string username)>> GetAllSavedCredentials(CancellationToken cancellationToken);

        ValueTask RemoveAllCredentialsExceptUsernameForProfile(string profileName, string username, CancellationToken cancellationToken);
    }
}
