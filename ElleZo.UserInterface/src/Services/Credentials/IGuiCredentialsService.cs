namespace ElleZo.UserInterface.Services.Credentials
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Asks the user for credentials through the window process.
    /// </summary>
    public interface IGuiCredentialsService
    {
        Task<CredentialsServiceQueryResult> GetCredentialsFromGui(
            CredentialsServiceQueryParameters credentialsBackendQueryParameters,
            CancellationToken cancellationToken);
    }
}
