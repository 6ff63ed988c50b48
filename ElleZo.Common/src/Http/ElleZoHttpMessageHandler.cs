/*
 * Implements HttpMessageHandler over one existing stream, so HttpClient calls become raw HTTP/1.1
 * exchanges on it. SendAsync holds a one-slot semaphore for the whole write-then-read, so
 * concurrent requests are serialized and their responses cannot interleave. It builds the request
 * head itself, adding stored cookies and a Content-Length taken from the buffered body.
 * ReadResponse then parses the status line, the headers and a chunked or length-delimited body
 * through ReadLine and ReadBytes, and stores Set-Cookie values in the shared container for later
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.Common.Http;

/// <summary>
/// Sends HTTP/1.1 requests one at a time over an already open (TLS) stream, keeping cookies the
/// server sets. A response is read byte by byte up to its end, so after a CONNECT the stream is
/// left exactly at the start of the tunnel data.
/// </summary>
public sealed class ElleZoHttpMessageHandler : HttpMessageHandler
{
    private readonly Stream stream;
    /// <summary>
    /// Held from the first byte written until the response is fully read, since the stream carries
    /// one exchange at a time.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new(1, 1);
    /// <summary>
    /// Filled from Set-Cookie headers of responses and read back for every later request to a
    /// matching URI.
    /// </summary>
    private readonly CookieContainer cookieContainer = new();

    public ElleZoHttpMessageHandler(Stream stream)
    {
        this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var uri = request.RequestUri ?? throw new InvalidOperationException("No request URI");
            // The body is buffered in full so its length can be written in the head before it; no
            // content gives an empty array.
            var body = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

            var head = new StringBuilder();
            head.Append($"{request.Method.Method} {uri.PathAndQuery} HTTP/1.1\r\n");
            head.Append($"Host: {uri.Authority}\r\n");
            // Stored cookies are added only when the caller set no Cookie header; otherwise the
            // caller's header is sent alone by the loop below.
            var cookies = cookieContainer.GetCookieHeader(uri);
            if (!string.IsNullOrEmpty(cookies) && !request.Headers.Contains("Cookie"))
            {
                head.Append($"Cookie: {cookies}\r\n");
            }
            foreach (var header in request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
            {
                // A Content-Length from the headers is skipped because it is written once below
                // from the buffered body length.
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                // Multiple values are joined with ", ", except User-Agent, whose product tokens
                // are space separated, e.g. ["A/1", "B/2"] gives "A/1 B/2".
                var separator = header.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase) ? " " : ", ";
                head.Append($"{header.Key}: {string.Join(separator, header.Value)}\r\n");
            }
            // A POST without content still sends "Content-Length: 0"; other methods without
            // content send no length.
            if (request.Content != null || request.Method == HttpMethod.Post)
            {
                head.Append($"Content-Length: {body.Length}\r\n");
            }
            head.Append("\r\n");

            // Head, body and flush run in this order under the semaphore; the response is read
            // only after the flush, once the server has the whole request.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

            return await ReadResponse(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Splitting into at most three parts keeps the spaces of the reason phrase, e.g. "HTTP/1.1 200
    /// OK" gives code 200 and "OK"; a line without "HTTP/" or a numeric code throws
    /// HttpRequestException.
    /// </summary>
    private async Task<HttpResponseMessage> ReadResponse(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var statusLine = await ReadLine(cancellationToken).ConfigureAwait(false);
        var statusParts = statusLine.Split(' ', 3);
        if (statusParts.Length < 2 || !statusParts[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(statusParts[1], out var statusCode))
        {
            throw new HttpRequestException($"Invalid HTTP status line: {statusLine}");
        }

        var headers = new List<(string Name, string Value)>();
        // Headers are read up to the empty line that ends the head; a line without a colon, or one
        // starting with a colon, is ignored.
        for (var line = await ReadLine(cancellationToken).ConfigureAwait(false); line.Length > 0; line = await ReadLine(cancellationToken).ConfigureAwait(false))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }

        // Returns the value of the first header with that name, ignoring case, or null when it is
        // absent, from the default tuple.
        string header(string name) => headers.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        // Stays empty for a successful CONNECT, so nothing past the head is read and the stream is
        // left at the tunnel data.
        byte[] body = [];
        // A successful CONNECT has no body: the tunnel data follows the headers.
        if (!(request.Method.Method == "CONNECT" && statusCode / 100 == 2))
        {
            // Each size line is hexadecimal with any extension after ';' dropped, e.g. "1a;x=y"
            // gives 26 bytes; the line break after each chunk's data is read and discarded, and a
            // size of 0 ends the loop.
            if (string.Equals(header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                using var chunks = new MemoryStream();
                for (var size = int.Parse((await ReadLine(cancellationToken).ConfigureAwait(false)).Split(';')[0], NumberStyles.HexNumber); size > 0;
                     size = int.Parse((await ReadLine(cancellationToken).ConfigureAwait(false)).Split(';')[0], NumberStyles.HexNumber))
                {
                    chunks.Write(await ReadBytes(size, cancellationToken).ConfigureAwait(false));
                    await ReadLine(cancellationToken).ConfigureAwait(false);
                }
                // Consumes one line after the zero-size chunk, the empty line that closes the
                // chunked body.
                await ReadLine(cancellationToken).ConfigureAwait(false);
                body = chunks.ToArray();
            }
            else if (int.TryParse(header("Content-Length"), out var contentLength))
            {
                // Without chunked encoding or a parsable Content-Length the body stays empty and
                // no more bytes are read.
                body = await ReadBytes(contentLength, cancellationToken).ConfigureAwait(false);
            }
        }

        var response = new HttpResponseMessage((HttpStatusCode)statusCode)
        {
            RequestMessage = request,
            ReasonPhrase = statusParts.Length > 2 ? statusParts[2] : null,
            Content = new ByteArrayContent(body),
        };
        // Each header goes to the response headers when accepted there, else to the content
        // headers (e.g. Content-Type); Set-Cookie values are also stored, and a CookieException is
        // swallowed so a bad cookie does not fail the response.
        foreach (var (name, value) in headers)
        {
            if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                try { cookieContainer.SetCookies(request.RequestUri!, value); } catch (CookieException) { }
            }
            if (!response.Headers.TryAddWithoutValidation(name, value))
            {
                response.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }
        return response;
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the line is consumed; each byte maps to the char of
    /// the same code, a trailing CR is trimmed, and an early end of stream throws
    /// EndOfStreamException.
    /// </summary>
    private async Task<string> ReadLine(CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        var oneByte = new byte[1];
        while (true)
        {
            await stream.ReadExactlyAsync(oneByte, cancellationToken).ConfigureAwait(false);
            if (oneByte[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)oneByte[0]);
        }
    }

    /// <summary>
    /// Allocates exactly count bytes and throws EndOfStreamException if fewer arrive; a count of 0
    /// gives an empty array.
    /// </summary>
    private async Task<byte[]> ReadBytes(int count, CancellationToken cancellationToken)
    {
        var bytes = new byte[count];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>
    /// Only the semaphore is disposed; the stream passed to the constructor is left open.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) semaphore.Dispose();
        base.Dispose(disposing);
    }
}
