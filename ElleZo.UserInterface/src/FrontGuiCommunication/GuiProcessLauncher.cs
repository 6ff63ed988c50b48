/*
 * Starts another copy of the application's executable, either normally or with the /DoNotShow
 * argument. The executable is the file beside this assembly with its extension changed to exe, so
 * App.dll gives App.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public sealed class GuiProcessLauncher : IGuiProcessLauncher
    {
        public async Task LaunchGuiProcessSilently(CancellationToken cancellationToken)
        {
            await LaunchGuiProcessInternal("/DoNotShow", cancellationToken).ConfigureAwait(false);
        }
        public async Task LaunchGuiProcess(CancellationToken cancellationToken)
        {
            await LaunchGuiProcessInternal("", cancellationToken).ConfigureAwait(false);
        }

        private static async Task LaunchGuiProcessInternal(string commandLineArguments, CancellationToken cancellationToken)
        {
            // The blocking process start runs on a thread-pool thread. The token is checked just
            // before Start, so cancellation after that point does not stop the launch.
            await Task.Run(() =>
            {
                var thisAssemblyLocation = typeof(GuiProcessLauncher).Assembly.Location;
                var guiExe = Path.ChangeExtension(thisAssemblyLocation, "exe");

                // Disposing the Process object only releases its handle; the started process keeps
                // running.
                using (var process = new Process
                {
                    StartInfo = new ProcessStartInfo(guiExe, commandLineArguments) { UseShellExecute = true, ErrorDialog = false }
                })
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!process.Start())
                        throw new InvalidOperationException("Failed to start new ElleZo process");
                }
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
