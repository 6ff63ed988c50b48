/*
 * Asks the connected front GUI for the credentials named in a query and returns the values the GUI
 * sends back. The GUI connection is ensured and application activation is attempted before the
 * request is sent, and all three awaited calls share the caller's cancellation token. Each
 * requested parameter becomes one credential key in the request. Each returned entry becomes one
 * result entry marked as not coming from saved credentials.
 */
namespace ElleZo.UserInterface.Services.Credentials
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using NLog;
    using ElleZo.UserInterface.FrontGuiCommunication;
    using ElleZo.UserInterface.FrontGuiCommunication.Credentials;
    using ElleZo.UserInterface.Models.Credentials;
    using ElleZo.UserInterface.Services.Activation;

    /// <summary>
    /// Service for getting credentials from the GUI
    /// </summary>
    public sealed class GuiCredentialsService : IGuiCredentialsService
    {
        private readonly IApplicationActivationService applicationActivationService;
        private readonly IFrontCommunicationServerCaller frontCommunicationServerCaller;

        /// <summary>
        /// Initializes a new instance of the <see cref="GuiCredentialsService"/> class.
        /// </summary>
        /// <param name="applicationActivationService">The application activation service.</param>
        /// <param name="frontCommunicationServerCaller">The front communication server caller.</param>
        public GuiCredentialsService(
            IApplicationActivationService applicationActivationService,
            IFrontCommunicationServerCaller frontCommunicationServerCaller)
        {
            this.applicationActivationService = applicationActivationService ?? throw new ArgumentNullException(nameof(applicationActivationService));
            this.frontCommunicationServerCaller = frontCommunicationServerCaller ?? throw new ArgumentNullException(nameof(frontCommunicationServerCaller));
        }

        /// <summary>
        /// Gets credentials, usually username and password, from a GUI
        /// </summary>
        /// <returns>The credentials, if specified, username and password</returns>
        public async Task<CredentialsServiceQueryResult> GetCredentialsFromGui(
            CredentialsServiceQueryParameters credentialsBackendQueryParameters,
            CancellationToken cancellationToken)
        {
            // Connection and activation are awaited in turn and must both finish before the
            // credentials request below is sent; an exception from either stops the method before
            // any request is made.
            await this.frontCommunicationServerCaller.EnsureGuiConnected(false, cancellationToken).ConfigureAwait(false);
            await this.applicationActivationService.AttemptActivation(cancellationToken).ConfigureAwait(false);

            // Each parameter maps to one key carrying its name, label and type. ServerMessage is
            // filled only for a key named "otp" (any casing) and only when MessageFromServer has
            // non-whitespace text. For example, keys "username" and "OTP" with the message "Enter
            // code" give only the "OTP" key that message. A null Parameters makes Select throw.
            var credentialsResponse = await this.frontCommunicationServerCaller.Call<GetCredentialsRequest, GetCredentialsResponse>(
                new GetCredentialsRequest()
                {
                    Query = new CredentialsQuery()
                    {
                        CredentialKeys = credentialsBackendQueryParameters.Parameters.Select(x => new CredentialKey()
                        {
                            Name = x.Name,
                            Label = x.Label,
                            Type = x.Type,
                            ServerMessage = x.Name.Equals("otp", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(credentialsBackendQueryParameters.MessageFromServer) ? credentialsBackendQueryParameters.MessageFromServer : null,
                        }).ToList(),
                    },
                },
                cancellationToken).ConfigureAwait(false);

            // Entries are copied in response order, with the name taken from each returned key
            // rather than from the query. The list is built once here, so the result does not
            // re-read the response later.
            return new CredentialsServiceQueryResult()
            {
                Credentials = credentialsResponse.Credentials.Credentials.Select(x => new CredentialsServiceQueryEntryResult()
                {
                    FromSavedCredentials = false,
                    Name = x.Key.Name,
                    Value = x.Value,
                }).ToList(),
            };
        }
    }
}
