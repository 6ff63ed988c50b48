/*
 * Converts VPN packet buffer headers to and from their wire bytes and recycles the header objects.
 * ReadPacketHeader fills a header taken from the pool, so the caller owns it until it is handed
 * back to ReturnPacketHeader. WritePacketHeader writes a framing header with the byte count and
 * operation code, then those bytes.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common.Enums;
using ElleZo.Shared.Framing.WrappedTypes;

namespace ElleZo.Shared.Framing.LowLevel;

/// <summary>
/// Packet header payload: Capacity and Length as little-endian Int32, then one byte each for Status,
/// TransportAffinity, VpnAppIdType and PayloadType, then VpnAppId as UTF-8 (none when null).
/// Headers are borrowed from and returned to a shared pool.
/// </summary>
public static class PacketHeaderHelpers
{
    /// <summary>
    /// Two four-byte Int32 fields plus four one-byte fields; the app id starts right after them.
    /// </summary>
    private const int FixedLength = 4 + 4 + 4;

    private static readonly ConcurrentBag<WrappedVpnPacketBufferHeader> Pool = new();

    public static WrappedVpnPacketBufferHeader BorrowWrappedVpnPacketBufferHeader()
    {
        // A new header is created only when the pool is empty; ConcurrentBag lets different
        // threads take and add headers at the same time.
        return Pool.TryTake(out var header) ? header : new WrappedVpnPacketBufferHeader();
    }

    public static void ReturnPacketHeader(WrappedVpnPacketBufferHeader header)
    {
        if (header == null) return;
        // Every field is reset so the next borrower never sees the previous packet's values.
        header.Capacity = 0;
        header.Length = 0;
        header.Status = WrappedVpnPacketBufferStatus.Ok;
        header.TransportAffinity = 0;
        header.VpnAppIdType = WrappedVpnAppIdType.None;
        header.VpnAppId = null;
        header.PayloadType = PayloadType.Data;
        Pool.Add(header);
    }

    public static WrappedVpnPacketBufferHeader ReadPacketHeader(Memory<byte> memory)
    {
        if (memory.Length < FixedLength) { throw new ArgumentOutOfRangeException(nameof(memory), $"Too short, must be at least {FixedLength}"); }
        var span = memory.Span;
        var header = BorrowWrappedVpnPacketBufferHeader();
        header.Capacity = BinaryPrimitives.ReadInt32LittleEndian(span[..4]);
        header.Length = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(4, 4));
        header.Status = (WrappedVpnPacketBufferStatus)span[8];
        header.TransportAffinity = span[9];
        header.VpnAppIdType = (WrappedVpnAppIdType)span[10];
        header.PayloadType = (PayloadType)span[11];
        // Bytes after the fixed part form the app id: a 15-byte input decodes bytes 12 to 14,
        // while an input of exactly 12 bytes gives null.
        header.VpnAppId = memory.Length == FixedLength ? null : Encoding.UTF8.GetString(span[FixedLength..]);
        return header;
    }

    /// <summary>
    /// Writes the header as one frame with the given operation code.
    /// </summary>
    public static async ValueTask WritePacketHeader(Stream stream, FramingOperationCode operationCode, WrappedVpnPacketBufferHeader header, CancellationToken cancellationToken)
    {
        // A null id and an empty id both write no trailing bytes, so an empty id reads back as
        // null.
        var appIdLength = string.IsNullOrEmpty(header.VpnAppId) ? 0 : Encoding.UTF8.GetByteCount(header.VpnAppId);
        var length = FixedLength + appIdLength;
        // Rent may return a larger array, so every slice and the payload write below are cut to
        // length.
        var buffer = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            var span = buffer.AsSpan(0, length);
            BinaryPrimitives.WriteInt32LittleEndian(span[..4], header.Capacity);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4, 4), header.Length);
            span[8] = (byte)header.Status;
            span[9] = header.TransportAffinity;
            span[10] = (byte)header.VpnAppIdType;
            span[11] = (byte)header.PayloadType;
            if (appIdLength > 0) { Encoding.UTF8.GetBytes(header.VpnAppId, span[FixedLength..]); }

            // The framing header goes out first, followed by exactly length payload bytes.
            await FramingHelpers.WriteFramingHeaderAsync(stream, length, operationCode, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
