namespace ElleZo.UserInterface.Services.Credentials
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Saves and looks up a profile's username and password.
    /// </summary>
    public interface ISavedCredentialsService
    {
        /// <summary>
        /// Returns null when the query cannot be answered from saved credentials alone.
        /// </summary>
        ValueTask<CredentialsServiceQueryResult> AttemptGetSavedCredentials(
            CredentialsServiceQueryParameters credentialsBackendQueryParameters,
            CancellationToken cancellationToken);

        ValueTask SaveCredentials(string profileName, string username, string password, CancellationToken cancellationToken);
    }
}
