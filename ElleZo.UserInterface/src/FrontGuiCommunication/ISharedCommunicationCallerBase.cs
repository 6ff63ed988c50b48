/*
 * Outgoing side of the pipe link: Call sends a typed request and awaits its typed response, and
 * IsConnectedChanged is raised when IsConnected changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public interface ISharedCommunicationCallerBase
    {
        Task<TResponse> Call<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
            where TRequest : CallBaseRequest
            where TResponse : CallBaseResponse;

        bool IsConnected { get; }

        event EventHandler<EventArgs> IsConnectedChanged;
    }
}
