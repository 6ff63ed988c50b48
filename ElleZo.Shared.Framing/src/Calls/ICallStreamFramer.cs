/*
 * Contract for sending and receiving call operations (operation id, type code, optional text) over
 * a stream framer; each initializer runs once, and the stream framer one before
 * WriteCallOperation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.StreamFraming;

namespace ElleZo.Shared.Framing.Calls;

public interface ICallStreamFramer : IAsyncDisposable
{
    ValueTask InitializeWithCallback(Action<(Guid OperationId, CallOperationTypeCode OperationCode, string? Data)> callback);

    ValueTask InitializeWithStreamFramer(IStreamFramer streamFramer);

    ValueTask WriteCallOperation(Guid operationId, CallOperationTypeCode operationCode, string? data, CancellationToken cancellationToken);
}
