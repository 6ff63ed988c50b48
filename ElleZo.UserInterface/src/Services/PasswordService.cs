/*
 * Saves and looks up profile credentials in the Windows PasswordVault. Each entry's resource name
 * is built from the profile name by PasswordData.CreateResourceName, its user is the account
 * username, and its password is the PasswordData serialized as JSON. Every operation takes the
 * same async reader-writer lock in writer mode, so vault calls through this instance run one at a
 * time, and each call opens a fresh PasswordVault. Lookups go through two private helpers that log
 * vault exceptions instead of throwing. They return an empty list or null, so callers must handle
 * both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


using Windows.Security.Credentials;

using Nito.AsyncEx;

using NLog;

using ElleZo.Common.Config;

namespace ElleZo.UserInterface.Services
{
    [System.ComponentModel.Localizable(false)]
    public class PasswordService : IPasswordService
    {

        private static NLog.Logger AnotarLogger = NLog.LogManager.GetLogger("ElleZo.UserInterface.Services.PasswordService");

        /// <summary>
        /// Only writer locks are ever taken on this lock, so even pure lookups exclude each other;
        /// a cancelled token ends the wait before the vault is touched.
        /// </summary>
        private readonly AsyncReaderWriterLock asyncReaderWriterLock = new AsyncReaderWriterLock();

        async ValueTask IPasswordService.ChangeProfileName(string oldName, string newName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(oldName))
            {
                throw new ArgumentException($@"Value cannot be null or whitespace.", nameof(oldName));
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentException($@"Value cannot be null or whitespace.", nameof(newName));
            }

            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();

                // Only the first credential found is moved; if several usernames are saved under
                // the old profile, the rest stay under the old resource name.
                var oldPasswordCredentialList = FindAllByResourceSafeInternal(PasswordData.CreateResourceName(oldName), vault);
                if (oldPasswordCredentialList.Any())
                {
                    // The credential is fetched again by resource and username so the object
                    // passed to Remove and Add is the one the vault returns for that exact pair.
                    var oldPasswordCredential = RetrieveSafeInternal(oldPasswordCredentialList[0].Resource, oldPasswordCredentialList[0].UserName, vault);

                    // The entry is removed before its resource is changed, because the vault keys
                    // entries by resource and username; the same object is then added back under
                    // the new resource name.
                    vault.Remove(oldPasswordCredential);

                    oldPasswordCredential.Resource = PasswordData.CreateResourceName(newName);

                    vault.Add(oldPasswordCredential);
                }
            }
        }

        async ValueTask<IReadOnlyList<PasswordCredential>> IPasswordService.FindAllByProfileNameSafe(string profileName, CancellationToken cancellationToken)
        {
            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();

                // Returns an empty list when the profile has no saved credentials or the vault
                // throws.
                return FindAllByResourceSafeInternal(PasswordData.CreateResourceName(profileName), vault);
            }
        }

        async ValueTask<PasswordCredential> IPasswordService.RetrieveSafe(string profileName, string username, CancellationToken cancellationToken)
        {
            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();

                // Returns null when no credential matches the profile and username.
                return RetrieveSafeInternal(PasswordData.CreateResourceName(profileName), username, vault);
            }
        }

        public async ValueTask AddOrUpdatePasswordData(string profileName, string username, PasswordData passwordData, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(profileName));
            }

            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(username));
            }

            if (passwordData == null)
            {
                throw new ArgumentNullException(nameof(passwordData));
            }

            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();
                // The password field holds the JSON form of passwordData, so readers must parse it
                // back into PasswordData.
                vault.Add(new PasswordCredential(PasswordData.CreateResourceName(profileName), username,
                    passwordData.ConvertToJson()));
            }
        }

        public async ValueTask RemoveSavedCredentialsForProfile(string profileName, CancellationToken cancellationToken)
        {
            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();
                // ToList copies the matches first, so the loop does not walk a result that the
                // removals below could affect.
                List<PasswordCredential> credentialsToRemove =
                    FindAllByResourceSafeInternal(PasswordData.CreateResourceName(profileName), vault).ToList();

                foreach (var passwordCredential in credentialsToRemove)
                {
                    // Each removal is wrapped on its own, so one failure is logged and the
                    // remaining credentials are still removed.
                    try
                    {
                        vault.Remove(passwordCredential);
                    }
                    catch (Exception exception)
                    {
                        AnotarLogger.ErrorException("Method: 'ValueTask RemoveSavedCredentialsForProfile(String, CancellationToken)'. Line: ~132. " + "Failed to remove saved credential", exception);
                    }
                }
            }
        }

        public async ValueTask<IEnumerable<(string profileName, string username)>> GetAllSavedCredentials(CancellationToken cancellationToken)
        {
            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();
                // RetrieveAll returns every credential the vault holds for the app, not only the
                // ones written by this class.
                var passwordCredentialList = vault.RetrieveAll();

                var passwordCredentialListAsEnumerable = passwordCredentialList.Select(x =>
                {
                    return (PasswordData.ResourceNameToProfileName(x.Resource), x.UserName);
                });

                // Entries whose mapped profile name or username is null or whitespace are dropped,
                // for example resources that ResourceNameToProfileName does not turn into a
                // profile name.
                return passwordCredentialListAsEnumerable.Where(x =>
                        !(string.IsNullOrWhiteSpace(x.Item1) || string.IsNullOrWhiteSpace(x.Item2)))
                    .ToList();
            }
        }

        public async ValueTask RemoveAllCredentialsExceptUsernameForProfile(string profileName, string username, CancellationToken cancellationToken)
        {
            using (await asyncReaderWriterLock.WriterLockAsync(cancellationToken).ConfigureAwait(false))
            {
                var vault = new PasswordVault();
                List<PasswordCredential> savedCredentials = FindAllByResourceSafeInternal(PasswordData.CreateResourceName(profileName), vault).ToList();

                foreach (PasswordCredential passwordCredential in savedCredentials)
                {
                    // The comparison ignores case, so keeping "Alice" also keeps an entry saved as
                    // "alice". Unlike RemoveSavedCredentialsForProfile, a failing Remove here is
                    // not caught and stops the loop.
                    if (!string.Equals(passwordCredential.UserName, username, StringComparison.OrdinalIgnoreCase))
                    {
                        vault.Remove(passwordCredential);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the vault, including the one raised when no credential matches the
        /// resource, is logged as an error and turned into an empty list.
        /// </summary>
        private static IReadOnlyList<PasswordCredential> FindAllByResourceSafeInternal(string resource, PasswordVault vault)
        {
            try
            {
                return vault.FindAllByResource(resource);
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorException("Method: 'IReadOnlyList<PasswordCredential> FindAllByResourceSafeInternal(String, PasswordVault)'. Line: ~189. " + $"Did not find credentials belong to resource key: {resource}", ex);
            }

            return new List<PasswordCredential>();
        }

        /// <summary>
        /// A failed lookup is logged only at info level and yields null, so callers must check for
        /// null before using the credential.
        /// </summary>
        private static PasswordCredential RetrieveSafeInternal(string resource, string username, PasswordVault vault)
        {
            try
            {
                return vault.Retrieve(resource, username);
            }
            catch (Exception ex)
            {
                AnotarLogger.InfoException("Method: 'PasswordCredential RetrieveSafeInternal(String, String, PasswordVault)'. Line: ~207. " + $"Did not find credential belong to resource key: {resource} and username {username}", ex);
            }

            return null;
        }
    }
}
