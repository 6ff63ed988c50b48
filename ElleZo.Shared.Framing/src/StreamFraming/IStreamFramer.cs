/*
 * Contract for a framer over a stream. After Initialize, each operation code's handler receives a
 * frame's payload length, its code, the stream and a token. WriteOperation passes writers the
 * stream.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.Shared.Framing.StreamFraming;

public interface IStreamFramer : IAsyncDisposable
{
    Task DisposedTask { get; }

    ValueTask Initialize(Stream stream);

    ValueTask RegisterOperationCodeHandler(FramingOperationCode framingOperationCode, Func<(int payloadLength, FramingOperationCode framingOperationCode, Stream stream, CancellationToken cancellationToken), ValueTask> callback);

    ValueTask WriteOperation(Func<(Stream stream, CancellationToken cancellationToken), ValueTask> callback, CancellationToken cancellationToken);
}
