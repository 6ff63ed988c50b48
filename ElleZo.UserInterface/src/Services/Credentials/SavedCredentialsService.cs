/*
 * Answers a credentials query from the password vault, or saves a password for a profile and
 * username. A query is served from storage only when every requested parameter is "username" or
 * "password" (any casing); anything else, such as an "otp" key, gives null so that the GUI is used
 * instead. The username comes from the first vault entry for the profile and the password from the
 * entry for that profile and username, which is stored as JSON. Any step that finds nothing or
 * fails to parse clears one flag, and a cleared flag makes the method return null.
 */
namespace ElleZo.UserInterface.Services.Credentials
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using NLog;
    using ElleZo.Common.Config;

    /// <summary>
    /// Service which can save, query, and delete username and password from the password vault
    /// </summary>
    public sealed class SavedCredentialsService : ISavedCredentialsService
    {
        /// <summary>
        /// A static logger shared by all instances; it is used only for info-level notes when a
        /// stored password cannot be used.
        /// </summary>
        private static NLog.Logger logger = LogManager.GetLogger("ElleZo.UserInterface.Services.Credentials.SavedCredentialsService");

        private readonly IPasswordService passwordService;

        /// <summary>
        /// Initializes a new instance of the <see cref="SavedCredentialsService"/> class.
        /// </summary>
        /// <param name="passwordService">The password service.</param>
        public SavedCredentialsService(
            IPasswordService passwordService)
        {
            this.passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));
        }

        /// <summary>
        /// Attempts to get saved credentials
        /// </summary>
        public async ValueTask<CredentialsServiceQueryResult> AttemptGetSavedCredentials(
            CredentialsServiceQueryParameters credentialsBackendQueryParameters,
            CancellationToken cancellationToken)
        {
            // Parameters is enumerated twice, once here and once in the count below. For example,
            // username, password and otp give 2 matches against 3 parameters, so the method skips
            // to the null return. An empty Parameters gives 0 == 0 and enters the block, but the
            // final check then returns null.
            var usernameAndPasswordParameters = credentialsBackendQueryParameters.Parameters.Where(x => string.Equals(x.Name, "username", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, "password", StringComparison.OrdinalIgnoreCase)).ToList();

            // Only if the profile has saved credentials -> only applies to username and password
            if (usernameAndPasswordParameters.Count == credentialsBackendQueryParameters.Parameters.Count())
            {
                // When a name appears more than once, the first matching parameter is used, but
                // every duplicate still counts toward the equality check above.
                var usernameParameter = usernameAndPasswordParameters.FirstOrDefault(x => string.Equals(x.Name, "username", StringComparison.OrdinalIgnoreCase));
                var passwordKeyParameter = usernameAndPasswordParameters.FirstOrDefault(x => string.Equals(x.Name, "password", StringComparison.OrdinalIgnoreCase));

                // Starts true and is set false by any failed step; once false, the password lookup
                // is skipped and null is returned.
                bool isSavedCredentialsUsed = true;

                // Set username
                var username = credentialsBackendQueryParameters.UsernameForStoredCredentials;

                // Stays null when no password parameter is requested.
                string password = null;

                // If a username is asked for, take the saved username belonging to that profile
                if (usernameParameter != null)
                {
                    // Get vault entries for given profile name -> can be none or many - not going to log this
                    var credentialsSaved = await this.passwordService.FindAllByProfileNameSafe(credentialsBackendQueryParameters.ProfileName, cancellationToken).ConfigureAwait(false);

                    // The first vault entry for the profile wins and replaces
                    // UsernameForStoredCredentials. If only a password is requested, the username
                    // from the query parameters is used as is.
                    var savedFirstUsernameForProfile = credentialsSaved.FirstOrDefault();
                    if (savedFirstUsernameForProfile != null)
                    {
                        username = savedFirstUsernameForProfile.UserName;
                    }
                    else
                    {
                        isSavedCredentialsUsed = false;
                    }
                }

                // If a password is asked for, look up the saved password for the username
                if (passwordKeyParameter != null && isSavedCredentialsUsed)
                {
                    // Check for username null or empty
                    if (!string.IsNullOrEmpty(username))
                    {
                        // Looks up the entry for the profile and username together; a null result
                        // falls back to the GUI.
                        var credentials = await this.passwordService.RetrieveSafe(credentialsBackendQueryParameters.ProfileName, username, cancellationToken).ConfigureAwait(false);

                        if (credentials != null)
                        {
                            try
                            {
                                // Both a parse exception and a missing or whitespace password,
                                // such as "  ", clear the flag and are logged, so the query falls
                                // back instead of returning an empty password.
                                var passwordData = PasswordData.ConvertFromJson(credentials.Password);

                                if (!string.IsNullOrWhiteSpace(passwordData?.Password))
                                {
                                    password = passwordData.Password;
                                }
                                else
                                {
                                    isSavedCredentialsUsed = false;
                                    logger.Info($"Method: 'ValueTask<CredentialsServiceQueryResult> AttemptGetSavedCredentials(CredentialsServiceQueryParameters, CancellationToken)'. Line: ~94. No password data was parsed");
                                }
                            }
                            catch (Exception exception)
                            {
                                isSavedCredentialsUsed = false;
                                logger.InfoException($"Method: 'ValueTask<CredentialsServiceQueryResult> AttemptGetSavedCredentials(CredentialsServiceQueryParameters, CancellationToken)'. Line: ~99. Failed to parse password data", exception);
                            }
                        }
                        else
                        {
                            isSavedCredentialsUsed = false;
                        }
                    }
                    else
                    {
                        isSavedCredentialsUsed = false;
                    }
                }

                // The parameter check only matters for an empty parameter list, where neither
                // parameter was found.
                if (isSavedCredentialsUsed && (usernameParameter != null || passwordKeyParameter != null))
                {
                    // Prefills using the stored login data
                    var preFilledCredentials = new List<CredentialsServiceQueryEntryResult>();

                    // Username is added before password, and each entry keeps the parameter's own
                    // casing, such as "UserName".
                    if (usernameParameter != null)
                    {
                        preFilledCredentials.Add(new CredentialsServiceQueryEntryResult()
                        {
                            FromSavedCredentials = true,
                            Name = usernameParameter.Name,
                            Value = username,
                        });
                    }

                    if (passwordKeyParameter != null)
                    {
                        preFilledCredentials.Add(new CredentialsServiceQueryEntryResult()
                        {
                            FromSavedCredentials = true,
                            Name = passwordKeyParameter.Name,
                            Value = password,
                        });
                    }

                    return new CredentialsServiceQueryResult()
                    {
                        Credentials = preFilledCredentials,
                    };
                }
            }

            // Null tells the caller that storage could not answer the whole query.
            return null;
        }

        /// <summary>
        /// Saves the credentials for the given profile
        /// </summary>
        public async ValueTask SaveCredentials(string profileName, string username, string password, CancellationToken cancellationToken)
        {
            // The password is wrapped in the same PasswordData type that the lookup reads back
            // through ConvertFromJson.
            await this.passwordService.AddOrUpdatePasswordData(
                profileName,
                username,
                new PasswordData()
                {
                    Password = password,
                },
                cancellationToken).ConfigureAwait(false);
        }
    }
}
