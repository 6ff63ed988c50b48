namespace ElleZo.UserInterface.Services.Credentials
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Fetches credentials from saved credentials or the GUI.
    /// </summary>
    public interface ICredentialsService
    {
        Task<CredentialsServiceQueryResult> GetCredentials(
            CredentialsServiceQueryParameters credentialsBackendQueryParameters,
            CancellationToken cancellationToken);
    }
}
