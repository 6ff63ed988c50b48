/*
 * Extends the shared call surface with EnsureGuiConnected, which takes a showGui flag and a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public interface IFrontCommunicationServerCaller : ISharedCommunicationCallerBase
    {
        ValueTask EnsureGuiConnected(bool showGui, CancellationToken cancellationToken);
    }
}
