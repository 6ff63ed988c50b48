/*
 * Reads and writes the 5-byte frame header that comes before every payload. The first four bytes
 * hold the payload length as a little-endian Int32, and the fifth byte holds the operation code.
 * Both methods take a scratch buffer from ArrayPool. If the stream operation finishes
 * synchronously, they skip the async state machine. Otherwise a local async function awaits the
 * operation and then finishes the work, so the pooled buffer goes back to the pool only after the
 * stream is done with it.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.Shared.Framing.LowLevel;

public static class FramingHelpers
{
    public const int FramingHeaderLength = 4 + 1;

    public static ValueTask<(int payloadLength, FramingOperationCode framingOperationCode)> ReadFramingHeaderAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(FramingHeaderLength);
        var framingHeaderBuffer = buffer.AsMemory()[..FramingHeaderLength];
        var readTask = stream.ReadExactlyAsync(framingHeaderBuffer, FramingHeaderLength, cancellationToken);
        // The fast path builds the result directly when the read has already completed. Otherwise
        // the pending read is handed to the async local function.
        return readTask.IsCompletedSuccessfully
            ? new(GetFramingHeaderValues(framingHeaderBuffer, buffer))
            : ReadFramingHeaderAsyncInternal(readTask, framingHeaderBuffer, buffer);

#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods - false positive.
        static async ValueTask<(int payloadLength, FramingOperationCode framingOperationCode)> ReadFramingHeaderAsyncInternal(ValueTask readTaskInternal, Memory<byte> framingHeaderBufferInternal, byte[] bufferInternal)
#pragma warning restore VSTHRD200 // Use "Async" suffix for async methods
        {
            await readTaskInternal;
            return GetFramingHeaderValues(framingHeaderBufferInternal, bufferInternal);
        }
    }

    private static (int payloadLength, FramingOperationCode framingOperationCode) GetFramingHeaderValues(Memory<byte> framingHeaderBuffer, byte[] buffer)
    {
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(framingHeaderBuffer.Span[..4]);
        var framingOperationCode = (FramingOperationCode)framingHeaderBuffer.Span[4];

        // The buffer goes back to the pool before the length check, so it is returned even when
        // the header is rejected.
        ArrayPool<byte>.Shared.Return(buffer);

        // A length with the top bit set is rejected. For example, bytes FF FF FF FF read as -1 and
        // throw here, while 14 00 00 00 reads as 20.
        if (payloadLength < 0) { throw new InvalidDataException($"Invalid payload length: {payloadLength}"); }

        return (payloadLength, framingOperationCode);
    }

    public static ValueTask WriteFramingHeaderAsync(Stream stream, int payloadLength, FramingOperationCode operationCode, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(FramingHeaderLength);
        var framingHeaderBuffer = buffer.AsMemory()[..FramingHeaderLength];

        BinaryPrimitives.WriteInt32LittleEndian(framingHeaderBuffer.Span[..4], payloadLength);
        framingHeaderBuffer.Span[4] = (byte)operationCode;

        var writeTask = stream.WriteAsync(framingHeaderBuffer, cancellationToken);
        // On the synchronous path the write is finished, so the buffer can go back at once. On the
        // async path it must stay rented until the await completes.
        if (writeTask.IsCompletedSuccessfully)
        {
            ArrayPool<byte>.Shared.Return(buffer);
            return default;
        }

        return WriteAsyncInternal(writeTask, buffer);

#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods - false positive.
        static async ValueTask WriteAsyncInternal(ValueTask writeTaskInner, byte[] bufferInner)
#pragma warning restore VSTHRD200 // Use "Async" suffix for async methods
        {
            await writeTaskInner;
            ArrayPool<byte>.Shared.Return(bufferInner);
        }
    }
}
