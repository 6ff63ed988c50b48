using ElleZo.Shared.Native;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.FrontGuiCommunication.WindowManagement;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.Services.Activation
{
    /// <summary>
    /// Represents a service that attempts to make the app visible to the user.
    /// </summary>
    public sealed class ApplicationActivationService : IApplicationActivationService
    {
        private readonly IGuiProcessLauncher guiProcessLauncher;
        private readonly IFrontCommunicationServerCaller frontCommunicationServerCaller;

        public ApplicationActivationService(IGuiProcessLauncher guiProcessLauncher, IFrontCommunicationServerCaller frontCommunicationServerCaller)
        {
            this.guiProcessLauncher = guiProcessLauncher ?? throw new ArgumentNullException(nameof(guiProcessLauncher));
            this.frontCommunicationServerCaller = frontCommunicationServerCaller ?? throw new ArgumentNullException(nameof(frontCommunicationServerCaller));
        }

        /// <inheritdoc />
        public async Task AttemptActivation(CancellationToken cancellationToken)
        {
            // Launches the window process without showing it when none is connected; the call
            // below then asks it to show its window.
            await this.frontCommunicationServerCaller.EnsureGuiConnected(showGui: false, cancellationToken).ConfigureAwait(false);

            // Asks the window side to bring its window forward and report its handle.
            var windowHandleResponse = await this.frontCommunicationServerCaller.Call<GetWindowHandleRequest, GetWindowHandleResponse>(new GetWindowHandleRequest
            {
                ActivateWindow = true,
            }, cancellationToken).ConfigureAwait(false);

            // True means the process still needs launching: the launcher runs unless the window
            // is confirmed in front.
            var needsLaunch = true;
            if (windowHandleResponse.WindowHandle != null)
            {
                var foregroundWindow = NativeMethods.GetForegroundWindow();
                // Only a returned handle that matches the current foreground window counts as
                // success; a missing handle or another window in front leads to a launch.
                if (windowHandleResponse.WindowHandle == foregroundWindow)
                {
                    needsLaunch = false;
                }
            }

            if (needsLaunch)
            {
                await this.guiProcessLauncher.LaunchGuiProcess(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
