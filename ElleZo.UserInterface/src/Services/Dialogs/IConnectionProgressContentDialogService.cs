using System.Threading;
using System.Threading.Tasks;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Models.Credentials;

namespace ElleZo.UserInterface.Services.Dialogs
{
    /// <summary>
    /// Shows the connection progress dialog while a connect needs the user: credential prompts and
    /// failures.
    /// </summary>
    public interface IConnectionProgressContentDialogService
    {
        /// <summary>
        /// Starts handling queued statuses and credential requests; called once on the UI thread.
        /// </summary>
        void Initialize();

        ValueTask<CredentialsSet> RequestCredentials(CredentialsQuery credentialsQuery, CancellationToken cancellationToken);

        ValueTask QueueConnectionStatus(ConnectionStatus connectionStatus, CancellationToken cancellationToken);
    }
}
