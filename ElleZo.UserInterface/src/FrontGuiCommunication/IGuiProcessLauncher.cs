/*
 * Two ways to start the window process, LaunchGuiProcessSilently and LaunchGuiProcess, each
 * awaitable and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public interface IGuiProcessLauncher
    {
        Task LaunchGuiProcessSilently(CancellationToken cancellationToken);

        Task LaunchGuiProcess(CancellationToken cancellationToken);
    }
}
