using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.Common.Polyfills;

public static class Polyfills
{
    /// <summary>
    /// On .NET the span itself serves where older frameworks needed an array.
    /// </summary>
    public static ReadOnlySpan<byte> ToArrayOrSpanPolyfill(this Span<byte> span) => span;

    /// <summary>
    /// Reads exactly <paramref name="length"/> bytes into the start of <paramref name="buffer"/>;
    /// throws EndOfStreamException when the stream ends first.
    /// </summary>
    public static ValueTask ReadExactlyAsync(this Stream stream, Memory<byte> buffer, int length, CancellationToken cancellationToken)
    {
        return stream.ReadExactlyAsync(buffer[..length], cancellationToken);
    }
}
