/*
 * Tests the three framing layers end to end over a real loopback TCP connection: stream framer,
 * call stream framer and calls manager. Each test builds two ends with ConnectedStreams and Join,
 * gives each end its own request handler, and calls Invoke on one end. It then checks what the
 * other end's handler returns or throws, and what that handler sees when the call is cancelled.
 * Two tests write raw frames themselves. One uses an operation code the receiver must skip. The
 * other sends a JSON request that names a type outside the call messages, which must be refused
 * with an error reply and never reach the handler.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.Shared.Framing.StreamFraming;
using Xunit;

namespace ElleZo.Tests.Framing;

/// <summary>
/// A call message type that Echo reads, and that the refusal test leaves out of its payload.
/// </summary>
public sealed class EchoRequest : CallBaseRequest
{
    public string Text { get; set; }
}

public sealed class EchoResponse : CallBaseResponse
{
    public string Text { get; set; }
}

public class CallFramingTests
{
    /// <summary>
    /// Two ends of a loopback TCP connection.
    /// </summary>
    public static async Task<(Stream, Stream)> ConnectedStreams()
    {
        // Port 0 lets the operating system pick a free port. Disposing the listener on return
        // closes only the listening socket, not the connection already accepted.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // The accept is started before connecting, so the incoming connection is already being
        // waited for when ConnectAsync completes.
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return (client.GetStream(), (await accept).GetStream());
    }

    /// <summary>
    /// Joins the three layers over one stream in the order the program does.
    /// </summary>
    public static async Task<(ICallsManager, IStreamFramer)> Join(Stream stream, Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> handler)
    {
        // These are the same three types that ProcessContainer registers as transients. Here they
        // are built directly, one fresh set per end.
        IStreamFramer streamFramer = new StreamFramer();
        ICallStreamFramer callStreamFramer = new CallStreamFramer();
        ICallsManager callsManager = new CallsManager();
        // The calls manager is wired to the call framer, then the call framer to the stream
        // framer, and the stream is handed in last. This is the same order InitializeFramers in
        // FrontGuiCommunicationTests uses, so both upper layers are in place before the stream
        // framer gets bytes to read.
        await callsManager.Initialize(callStreamFramer, handler);
        await callStreamFramer.InitializeWithStreamFramer(streamFramer);
        await streamFramer.Initialize(stream);
        return (callsManager, streamFramer);
    }

    /// <summary>
    /// Echo adds "!" to the text, so "hi" comes back as "hi!". A request of any other type makes
    /// the cast throw.
    /// </summary>
    private static Task<CallBaseResponse> Echo((CallBaseRequest Request, CancellationToken CancellationToken) call)
        => Task.FromResult<CallBaseResponse>(new EchoResponse { Text = ((EchoRequest)call.Request).Text + "!" });

    /// <summary>
    /// This handler goes on ends that only make calls, so an unexpected incoming request turns into
    /// an error instead of passing unnoticed.
    /// </summary>
    private static Task<CallBaseResponse> Unused((CallBaseRequest Request, CancellationToken CancellationToken) call)
        => throw new InvalidOperationException("not expected");

    [Fact]
    public async Task CallReturnsTypedResponseFromOtherEnd()
    {
        var (a, b) = await ConnectedStreams();
        var (client, _) = await Join(a, Unused);
        await Join(b, Echo);

        var response = await client.Invoke<EchoRequest, EchoResponse>(new EchoRequest { Text = "hi" }, CancellationToken.None);

        Assert.Equal("hi!", response.Text);
    }

    [Fact]
    public async Task RemoteHandlerErrorReachesCaller()
    {
        var (a, b) = await ConnectedStreams();
        var (client, _) = await Join(a, Unused);
        // The remote handler throws synchronously. The caller must receive an
        // InvalidOperationException whose message carries the remote exception's text.
        await Join(b, _ => throw new ArgumentException("remote failure"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.Invoke<EchoRequest, EchoResponse>(new EchoRequest(), CancellationToken.None));

        Assert.Contains("remote failure", error.Message);
    }

    [Fact]
    public async Task CancellingCallCancelsRemoteHandler()
    {
        var (a, b) = await ConnectedStreams();
        // RunContinuationsAsynchronously keeps the test's awaiting code from running inline inside
        // the handler's SetResult or inside the cancellation callback.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var remoteCancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var (client, _) = await Join(a, Unused);
        await Join(b, async call =>
        {
            // This registration fires only if cancelling the local token is carried over the
            // connection and cancels the handler's token.
            using var _ = call.CancellationToken.Register(() => remoteCancelled.TrySetResult());
            started.SetResult();
            // An infinite delay can end only by cancellation, so the return after it is never
            // reached in this test.
            await Task.Delay(Timeout.Infinite, call.CancellationToken);
            return null;
        });

        using var cts = new CancellationTokenSource();
        var invoke = client.Invoke<EchoRequest, EchoResponse>(new EchoRequest(), cts.Token);
        // The test waits until the remote handler is running, so cancelling exercises cancellation
        // of a call in flight. The 10-second limit keeps a broken link from hanging the test.
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();

        // Two things must happen: the local Invoke must end with an OperationCanceledException,
        // and the remote handler's token must also fire.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => invoke);
        await remoteCancelled.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task FrameWithUnknownCodeIsSkipped()
    {
        var (a, b) = await ConnectedStreams();
        var (client, clientFramer) = await Join(a, Unused);
        await Join(b, Echo);

        await clientFramer.WriteOperation(async x =>
        {
            // The header declares a 3-byte payload with an operation code the receiver does not
            // handle. Exactly 3 bytes follow, so a receiver that skips the declared length stays
            // aligned with the next frame.
            await FramingHelpers.WriteFramingHeaderAsync(x.stream, 3, (FramingOperationCode)0xEE, x.cancellationToken);
            await x.stream.WriteAsync(new byte[] { 1, 2, 3 }, x.cancellationToken);
        }, CancellationToken.None);
        // This call succeeds only if the receiver skipped the unknown frame and kept reading
        // frames in step.
        var response = await client.Invoke<EchoRequest, EchoResponse>(new EchoRequest { Text = "next" }, CancellationToken.None);

        Assert.Equal("next!", response.Text);
    }

    [Fact]
    public async Task CallNamingForeignTypeIsRefused()
    {
        var (a, b) = await ConnectedStreams();
        var handled = false;
        // The handled flag records whether the refusal happens before the handler is ever called.
        await Join(b, call => { handled = true; return Echo(call); });
        var reply = new TaskCompletionSource<(Guid, CallOperationTypeCode, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        IStreamFramer streamFramer = new StreamFramer();
        ICallStreamFramer raw = new CallStreamFramer();
        // A bare call stream framer with a callback, and no calls manager, lets the test see the
        // reply's raw id, operation code and text.
        await raw.InitializeWithCallback(x => reply.TrySetResult(x));
        await raw.InitializeWithStreamFramer(streamFramer);
        await streamFramer.Initialize(a);

        // The request's $type names a framework file type rather than a call message type, so the
        // receiving end must refuse to deserialize it.
        var json = "{ \"Request\": { \"$type\": \"System.IO.FileInfo, System.Private.CoreLib\", \"OriginalPath\": \"x\" } }";
        var id = Guid.NewGuid();
        await raw.WriteCallOperation(id, CallOperationTypeCode.RequestNew, json, CancellationToken.None);
        var (replyId, code, text) = await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The error reply must carry the request's id and the ResponseError code. The handler must
        // never have run.
        Assert.Equal(id, replyId);
        Assert.Equal(CallOperationTypeCode.ResponseError, code);
        Assert.Contains("is not allowed in a call message", text);
        Assert.False(handled);
    }
}
