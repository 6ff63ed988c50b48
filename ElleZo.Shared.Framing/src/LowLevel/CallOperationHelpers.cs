/*
 * Encodes and decodes a function-call record that travels inside one frame. The payload is a
 * 16-byte GUID, then one type-code byte, then UTF-8 text, so HeaderLength is 17.
 * WriteCallOperation first writes a framing header through FramingHelpers, then the payload.
 * ReadCallOperation expects only the payload bytes, without the framing header. For example, text
 * "abc" gives a 20-byte payload behind a FunctionCall header that carries length 20.
 */
using System;
using System.Buffers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common.Polyfills;

namespace ElleZo.Shared.Framing.LowLevel;

public static class CallOperationHelpers
{
    private const int HeaderLength = 1 + GuidLength;
    private const int GuidLength = 16;

    public static async ValueTask WriteCallOperation(System.IO.Stream stream, Guid guid, CallOperationTypeCode typeCode, string text, CancellationToken cancellationToken)
    {
        // A null text is sent the same way as empty text, and the reader gets "" back in both
        // cases.
        if (text == null) { text = ""; }
        var textLength = string.IsNullOrEmpty(text) ? 0 : Encoding.UTF8.GetByteCount(text);
        var bufferLength = HeaderLength + textLength;
#pragma warning disable IDISP013, IDISP004, IDISP003 // Await in using.
        using var buffer = MemoryPool<byte>.Shared.Rent(bufferLength);
        if (!guid.TryWriteBytes(buffer.Memory.Span.Slice(0, GuidLength))) { throw new InvalidOperationException("Failed to write GUID"); }
        buffer.Memory.Span[GuidLength] = (byte)typeCode;
        var bytesWritten = textLength <= 0 ? 0 : Encoding.UTF8.GetBytes(text, buffer.Memory.Span.Slice(HeaderLength, textLength));
        var payloadLength = HeaderLength + bytesWritten;

        await FramingHelpers.WriteFramingHeaderAsync(stream, payloadLength, FramingOperationCode.FunctionCall, cancellationToken).ConfigureAwait(false);
        // The rented memory can be longer than requested, so only the first payloadLength bytes
        // are written.
        await stream.WriteAsync(buffer.Memory[..payloadLength], cancellationToken).ConfigureAwait(false);
#pragma warning restore IDISP013, IDISP004, IDISP003 // Await in using.
    }

    public static (Guid operationId, CallOperationTypeCode typeCode, string text) ReadCallOperation(Memory<byte> memory)
    {
        // Exactly 17 bytes is valid and decodes to empty text.
        if (memory.Length < HeaderLength) { throw new ArgumentOutOfRangeException(nameof(memory), $"Too short, must be at least {HeaderLength}"); }
        var operationId = new Guid(memory[..GuidLength].Span.ToArrayOrSpanPolyfill());
        var typeCode = (CallOperationTypeCode)memory.Span[GuidLength];
        var text = Encoding.UTF8.GetString(memory.Slice(HeaderLength, memory.Length - HeaderLength).Span.ToArrayOrSpanPolyfill());
        return (operationId, typeCode, text);
    }
}
