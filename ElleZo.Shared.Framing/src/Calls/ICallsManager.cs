/*
 * Contract for request/response calls over an ICallStreamFramer: Initialize supplies the framer
 * and the handler for incoming requests, and Invoke sends a typed request and awaits its typed
 * response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.Shared.Framing.Calls;

public interface ICallsManager : IAsyncDisposable
{
    ValueTask Initialize(ICallStreamFramer callStreamFramer, Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback);

    Task<TResponse> Invoke<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
        where TRequest : CallBaseRequest
        where TResponse : CallBaseResponse;
}
