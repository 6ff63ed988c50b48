namespace ElleZo.UserInterface.Services.Credentials
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class with methods for fetching credentials from saved credentials or the GUI, according to specified parameters
    /// </summary>
    public sealed class CredentialsService : ICredentialsService
    {
        private readonly ISavedCredentialsService savedCredentialsService;
        private readonly IGuiCredentialsService guiCredentialsService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialsService"/> class.
        /// </summary>
        /// <param name="savedCredentialsService">The saved credentials service.</param>
        /// <param name="guiCredentialsService">The GUI credentials service.</param>
        public CredentialsService(
            ISavedCredentialsService savedCredentialsService,
            IGuiCredentialsService guiCredentialsService)
        {
            this.savedCredentialsService = savedCredentialsService ?? throw new ArgumentNullException(nameof(savedCredentialsService));
            this.guiCredentialsService = guiCredentialsService ?? throw new ArgumentNullException(nameof(guiCredentialsService));
        }

        /// <summary>
        /// Gets credentials asynchronously from the saved credentials service or the GUI, according to the provided query <paramref name="credentialsBackendQueryParameters"/>
        /// </summary>
        /// <returns>The credentials of the provided query</returns>
        public async Task<CredentialsServiceQueryResult> GetCredentials(
            CredentialsServiceQueryParameters credentialsBackendQueryParameters,
            CancellationToken cancellationToken)
        {
            CredentialsServiceQueryResult credentialsList;
            // When the saved lookup is skipped or returns null, the user is always asked through
            // the GUI. A non-null saved result is returned as it is, with no GUI prompt.
            if (credentialsBackendQueryParameters.TryGetSavedCredentials)
            {
                // A null result means "no usable saved credentials" and is the only signal that
                // makes the GUI fallback run. It is not treated as an error.
                credentialsList = await this.savedCredentialsService.AttemptGetSavedCredentials(credentialsBackendQueryParameters, cancellationToken).ConfigureAwait(false);
                if (credentialsList != null)
                {
                    return credentialsList;
                }
            }

            // Exceptions from the GUI call, including cancellation, propagate to the caller
            // unchanged.
            return await this.guiCredentialsService.GetCredentialsFromGui(credentialsBackendQueryParameters, cancellationToken).ConfigureAwait(false);
        }
    }
}
