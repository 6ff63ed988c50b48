using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.Services.Activation
{
    /// <summary>
    /// Represents a service that attempts to make the app visible to the user.
    /// </summary>
    public interface IApplicationActivationService
    {
        /// <summary>
        /// Brings the window process's window to the front, launching the window process when that fails.
        /// </summary>
        Task AttemptActivation(CancellationToken cancellationToken);
    }
}
