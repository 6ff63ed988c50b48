/*
 * Tests the named-pipe link between the tunnel process, which holds the server, and the window
 * process, which holds the client. The first test joins two framer stacks over a real pipe. It
 * checks that a status push and a credentials request go from the tunnel side to the window side,
 * that their answers come back, and that the tunnel side refuses calls in the other direction. The
 * other tests resolve the real server and caller from ProcessContainer with no window process
 * connected. There a call fails at once, and EnsureGuiConnected asks the launcher for a window,
 * then keeps waiting until its token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DryIoc;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress;
using ElleZo.UserInterface.FrontGuiCommunication.Credentials;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Models.Credentials;
using Xunit;

namespace ElleZo.Tests.Process;

public sealed class FrontGuiCommunicationTests
{
    /// <summary>
    /// FrontCommunicationServer and GuiCommunicationClient meet on the pipe here, but their loop then
    /// checks both ends' executables through kernel32 (GetNamedPipeServerProcessId), which only Windows
    /// has. So past the pipe this takes their next steps itself: the same pipe options, the framers
    /// from the Funcs the container hands them, joined in the same order, and the window process
    /// answering as App.HandleGuiAndFrontProcessCommunicationRequest does.
    /// </summary>
    [Fact]
    public async Task StatusPushAndCredentialsRequestCrossFromTheTunnelProcessAndTheirAnswersComeBack()
    {
        var container = ProcessContainer.Create();
        // A fresh pipe name per run keeps concurrent or repeated runs from meeting each other's
        // pipes.
        var pipeName = "ElleZo-test-" + Guid.NewGuid().ToString("N");
        // The server allows one instance, uses byte mode and 32 KB buffers, and CurrentUserOnly
        // limits connections to the same user. The client uses matching options.
        await using var serverPipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 32768, 32768);
        await using var clientPipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
        // Both are awaited together, because the server's wait and the client's connect each
        // complete only once the other side arrives.
        await Task.WhenAll(serverPipe.WaitForConnectionAsync(), clientPipe.ConnectAsync());

        var pushedStatuses = new List<ConnectionStatus>();
        async Task<CallBaseResponse> HandleGuiRequest((CallBaseRequest Request, CancellationToken CancellationToken) parameters)
        {
            // Yielding first makes the handler finish asynchronously, as a handler doing real work
            // would.
            await Task.Yield();
            switch (parameters.Request)
            {
                case PushConnectionProgressRequest push:
                    pushedStatuses.Add(push.ConnectionStatus);
                    return new PushConnectionProgressResponse();
                case GetCredentialsRequest:
                    return new GetCredentialsResponse { Credentials = new CredentialsSet { Credentials = new List<Credential> { new Credential { Value = "secret" } } } };
                default:
                    // A request type this handler does not know becomes an exception, which the
                    // calling side receives as an error.
                    throw new InvalidOperationException($"Unknown request type: {parameters.Request?.GetType().FullName}");
            }
        }

        // Any request arriving at the tunnel side throws NotSupportedException. The
        // window-to-tunnel call below relies on that.
        var tunnelSide = await InitializeFramers(container, serverPipe, _ => throw new NotSupportedException());
        var windowSide = await InitializeFramers(container, clientPipe, HandleGuiRequest);

        await tunnelSide.CallsManager.Invoke<PushConnectionProgressRequest, PushConnectionProgressResponse>(new PushConnectionProgressRequest
        {
            ConnectionStatus = new ConnectionStatus { ConnectionProgress = ConnectionProgressSteps.Connected, TunnelMtu = 1300 },
        }, CancellationToken.None);
        var credentials = await tunnelSide.CallsManager.Invoke<GetCredentialsRequest, GetCredentialsResponse>(
            new GetCredentialsRequest { Query = new CredentialsQuery { CredentialKeys = new() } }, CancellationToken.None);

        // Exactly one status must arrive. IsConnected was never set by the sender, so its true
        // value follows from the status carrying the Connected progress step.
        var pushed = Assert.Single(pushedStatuses);
        Assert.True(pushed.IsConnected);
        Assert.Equal(1300, pushed.TunnelMtu);
        Assert.Equal("secret", Assert.Single(credentials.Credentials!.Credentials!).Value);

        // The window process takes requests, it makes none: the tunnel side refuses them.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            windowSide.CallsManager.Invoke<PushConnectionProgressRequest, PushConnectionProgressResponse>(new PushConnectionProgressRequest(), CancellationToken.None));

        // The window side is torn down first. Within each side the calls manager goes first, then
        // the call framer, then the stream framer.
        foreach (var side in new[] { windowSide, tunnelSide })
        {
            await side.CallsManager.DisposeAsync();
            await side.CallStreamFramer.DisposeAsync();
            await side.StreamFramer.DisposeAsync();
        }
    }

    [Fact]
    public async Task CallWhileNoWindowProcessIsConnectedFails()
    {
        var container = ProcessContainer.Create();
        var server = container.Resolve<IFrontCommunicationServer>();
        // No pipe connection is ever made here, so the caller below sees IsConnected as false.
        server.Initialize(_ => throw new NotSupportedException());
        try
        {
            var caller = container.Resolve<IFrontCommunicationServerCaller>();

            Assert.False(caller.IsConnected);
            var exception = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                caller.Call<PushConnectionProgressRequest, PushConnectionProgressResponse>(new PushConnectionProgressRequest(), CancellationToken.None));
            // The call fails at once with this exact message instead of waiting for a window
            // process.
            Assert.Equal("Not connected to remote process", exception.Message);
        }
        finally
        {
            // The resolved singleton server is disposed through IAsyncDisposable to stop it.
            await ((IAsyncDisposable)server).DisposeAsync();
        }
    }

    /// <summary>
    /// With no window process connected, EnsureGuiConnected launches one (hidden or shown as asked) and
    /// waits for it to connect.
    /// </summary>
    [Theory]
    [InlineData(false, "silently")]
    [InlineData(true, "shown")]
    public async Task EnsureGuiConnectedLaunchesTheWindowProcessAndWaitsForIt(bool showGui, string expectedLaunch)
    {
        var container = ProcessContainer.Create();
        var launcher = new FakeGuiProcessLauncher();
        // Use replaces the registered launcher with this instance, so the server records launches
        // instead of starting a process.
        container.Use<IGuiProcessLauncher>(launcher);
        var server = container.Resolve<IFrontCommunicationServer>();
        try
        {
            var caller = container.Resolve<IFrontCommunicationServerCaller>();
            // No window process ever connects, so the wait can end only when this 300 ms timeout
            // cancels it.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

            // The cancellation must surface as an OperationCanceledException. Exactly one launch
            // of the requested kind must have happened before it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await caller.EnsureGuiConnected(showGui, cancellationTokenSource.Token));
            Assert.Equal(new[] { expectedLaunch }, launcher.Launches);
        }
        finally
        {
            await ((IAsyncDisposable)server).DisposeAsync();
        }
    }

    private static async Task<(IStreamFramer StreamFramer, ICallsManager CallsManager, ICallStreamFramer CallStreamFramer)> InitializeFramers(
        Container container, Stream stream, Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback)
    {
        // Resolving a Func and calling it yields a new transient instance each time, so each side
        // gets its own three framers.
        var streamFramer = container.Resolve<Func<IStreamFramer>>()();
        var callsManager = container.Resolve<Func<ICallsManager>>()();
        var callStreamFramer = container.Resolve<Func<ICallStreamFramer>>()();

        // The wiring order matches Join in CallFramingTests: the calls manager first, then the
        // call framer to the stream framer, and the stream last.
        await callsManager.Initialize(callStreamFramer, callback);
        await callStreamFramer.InitializeWithStreamFramer(streamFramer);
        await streamFramer.Initialize(stream);
        return (streamFramer, callsManager, callStreamFramer);
    }

    /// <summary>
    /// Stands in for GuiProcessLauncher, which starts ElleZo.exe.
    /// </summary>
    private sealed class FakeGuiProcessLauncher : IGuiProcessLauncher
    {
        /// <summary>
        /// Records the kind of each launch in order, so a test can check both which launch happened
        /// and how many.
        /// </summary>
        public List<string> Launches { get; } = new();

        public Task LaunchGuiProcessSilently(CancellationToken cancellationToken)
        {
            Launches.Add("silently");
            return Task.CompletedTask;
        }

        public Task LaunchGuiProcess(CancellationToken cancellationToken)
        {
            Launches.Add("shown");
            return Task.CompletedTask;
        }
    }
}
