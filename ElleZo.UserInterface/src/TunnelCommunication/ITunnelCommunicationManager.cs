using System;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// The control (calls) and data (packets) pipes between the tunnel process and the VPN plug-in.
/// </summary>
public interface ITunnelCommunicationManager : IAsyncDisposable
{
    Task DisposedTask { get; }

    Task<TResponse> Invoke<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
        where TRequest : CallBaseRequest
        where TResponse : CallBaseResponse;

    Task InitializeAndConnect(Func<(CallBaseRequest, CancellationToken), Task<CallBaseResponse>> handleCallsManagerCallback);

    ValueTask RegisterDataStreamFramerPreInitializeCallbacks(Func<IStreamFramer, ValueTask> callback);
}
