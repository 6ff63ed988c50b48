/*
 * Connects call operations to the stream framer. Two one-time initializers store the callback for
 * incoming operations and the stream framer, and the second registers ReadCallOperation as the
 * framer's handler for FunctionCall frames. Incoming frames are read into a pooled buffer, decoded
 * by CallOperationHelpers and handed to the callback; outgoing operations are written with the
 * same helpers inside the framer's WriteOperation. Writing needs the stream framer to be
 * initialized, while frames that arrive before the callback is set, or after disposal, are read
 * and dropped.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.Shared.Framing.StreamFraming;

namespace ElleZo.Shared.Framing.Calls;

/// <summary>
/// Carries call operations as FunctionCall frames of the stream framer, in the layout of
/// CallOperationHelpers, and hands each one read to the callback.
/// </summary>
public sealed class CallStreamFramer : ICallStreamFramer
{
    private Action<(Guid OperationId, CallOperationTypeCode OperationCode, string? Data)> callback;
    private IStreamFramer streamFramer;

    ValueTask ICallStreamFramer.InitializeWithCallback(Action<(Guid OperationId, CallOperationTypeCode OperationCode, string? Data)> callback)
    {
        if (this.callback != null) throw new InvalidOperationException("Already initialized");
        this.callback = callback ?? throw new ArgumentNullException(nameof(callback));
        return default;
    }

    async ValueTask ICallStreamFramer.InitializeWithStreamFramer(IStreamFramer streamFramer)
    {
        if (streamFramer == null) throw new ArgumentNullException(nameof(streamFramer));
        if (this.streamFramer != null) throw new InvalidOperationException("Already initialized");
        this.streamFramer = streamFramer;
        await streamFramer.RegisterOperationCodeHandler(FramingOperationCode.FunctionCall, ReadCallOperation).ConfigureAwait(false);
    }

    /// <summary>
    /// The payload is read in full even without a callback, which keeps the stream at the start of
    /// the next frame; the rented array can be longer than the payload, so read and decode both use
    /// payloadLength.
    /// </summary>
    private async ValueTask ReadCallOperation((int payloadLength, FramingOperationCode framingOperationCode, System.IO.Stream stream, CancellationToken cancellationToken) frame)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(frame.payloadLength);
        try
        {
            await frame.stream.ReadExactlyAsync(buffer.AsMemory(), frame.payloadLength, frame.cancellationToken).ConfigureAwait(false);
            var operation = CallOperationHelpers.ReadCallOperation(buffer.AsMemory(0, frame.payloadLength));
            callback?.Invoke(operation);
        }
        finally
        {
            // Returned in finally, so also when reading, decoding or the callback throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Throws at once when InitializeWithStreamFramer has not run; the helper writes with the
    /// stream and token that the framer passes in.
    /// </summary>
    ValueTask ICallStreamFramer.WriteCallOperation(Guid operationId, CallOperationTypeCode operationCode, string? data, CancellationToken cancellationToken)
    {
        var framer = streamFramer ?? throw new InvalidOperationException("Not initialized");
        return framer.WriteOperation(
            x => CallOperationHelpers.WriteCallOperation(x.stream, operationId, operationCode, data, x.cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Clearing the callback makes later frames be read and discarded; the stream framer is kept
    /// and not disposed here.
    /// </summary>
    ValueTask IAsyncDisposable.DisposeAsync()
    {
        callback = null;
        return default;
    }
}
