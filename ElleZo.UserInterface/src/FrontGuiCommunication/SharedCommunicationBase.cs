/*
 * Keeps a reconnecting named-pipe link to another process and exposes it as a request/response
 * call channel. The constructor starts a background loop that waits until Initialize supplies the
 * handler for incoming requests. The loop then repeatedly asks the subclass for a connected pipe,
 * checks the other end, and stacks a stream framer, a call stream framer and a calls manager on
 * it. While that stack lives, the calls manager is published under a lock so Call and IsConnected
 * can use it; when the pipe ends it is cleared and the loop reconnects. DisposeAsync cancels the
 * loop and waits until it has finished.
 */
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;
using ElleZo.UserInterface.Pipes;
using Microsoft.Win32.SafeHandles;
using Nito.AsyncEx;
using NLog;
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public abstract class SharedCommunicationBase : ISharedCommunicationBase, IAsyncDisposable, ISharedCommunicationCallerBase
    {
        /// <summary>
        /// Constant pipe name available to derived classes when they create or connect the pipe.
        /// </summary>
        protected const string PipeNameFrontGuiProcess = "ALBETRO_ELLEZO_FRONT_GUI_COMMUNICATIONPROCESS-pipe";
        /// <summary>
        /// Token of the private source, which only DisposeAsync cancels; derived classes can pass
        /// it to their own pipe operations.
        /// </summary>
        protected readonly CancellationToken cancellationToken;

        private static readonly Logger Logger = LogManager.GetLogger(typeof(SharedCommunicationBase).FullName);

        /// <summary>
        /// Set by Initialize; the loop waits on it, so no connection is made before a request
        /// handler exists.
        /// </summary>
        private readonly AsyncManualResetEvent initializedEvent = new();
        private readonly Func<ICallStreamFramer> funcCallStreamFramer;
        private readonly Func<ICallsManager> funcCallsManager;
        private readonly Func<IStreamFramer> funcStreamFramer;
        private readonly object lockObject = new();
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set in the loop's finally block, so DisposeAsync returns only after the loop has exited,
        /// however it ended.
        /// </summary>
        private readonly AsyncManualResetEvent stoppedLoopEvent = new();

        /// <summary>
        /// Handler for requests from the remote side; assigned under lockObject and never cleared.
        /// </summary>
        private Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>>? callback;
        /// <summary>
        /// Non-null only while a connection is active; read and written under lockObject.
        /// </summary>
        private ICallsManager? callsManager;

        protected SharedCommunicationBase(
            Func<IStreamFramer> funcStreamFramer,
            Func<ICallsManager> funcCallsManager,
            Func<ICallStreamFramer> funcCallStreamFramer)
        {
            this.funcStreamFramer = funcStreamFramer ?? throw new ArgumentNullException(nameof(funcStreamFramer));
            this.funcCallsManager = funcCallsManager ?? throw new ArgumentNullException(nameof(funcCallsManager));
            this.funcCallStreamFramer = funcCallStreamFramer ?? throw new ArgumentNullException(nameof(funcCallStreamFramer));
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            // Started without awaiting; the loop first suspends on initializedEvent, so nothing
            // connects until Initialize is called.
            RunCommunicationLoop();
        }

        public event EventHandler<EventArgs>? IsConnectedChanged;

        public async ValueTask DisposeAsync()
        {
            // Cancelling also runs the callback registered in the loop, which disposes the current
            // pipe.
            cancellationTokenSource.Cancel();

            // CancellationToken.None is used because the own token is already cancelled; if
            // Initialize was never called, the loop still ends because its first wait observes the
            // cancellation.
            await stoppedLoopEvent.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// True between the moment a connection's framers are set up and the moment that connection
        /// ends.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (lockObject)
                {
                    return callsManager is not null;
                }
            }
        }

        protected abstract Task<PipeStream> CreateAndConnectNamedPipeStream();

        public async Task<TResponse> Call<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
            where TRequest : CallBaseRequest
            where TResponse : CallBaseResponse
        {
            // A snapshot is taken under the lock so a concurrent disconnect cannot null the field
            // between the check and the call; the call itself runs outside the lock.
            ICallsManager? callsManager;
            lock (lockObject)
            {
                callsManager = this.callsManager;
            }

            // Fails immediately instead of waiting for a connection to appear.
            if (callsManager is null)
            {
                throw new InvalidOperationException("Not connected to remote process");
            }

            return await callsManager.Invoke<TRequest, TResponse>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// May be called once; a second call with a handler already stored throws. The event is set
        /// outside the lock, after the handler is stored.
        /// </summary>
        public void Initialize(Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback)
        {
            lock (lockObject)
            {
                if (this.callback is not null)
                {
                    throw new InvalidOperationException("Can not initialize twice");
                }

                this.callback = callback;
            }

            // Releases the communication loop, which has waited since construction.
            initializedEvent.Set();
        }

        /// <summary>
        /// Being async void, it has no caller to report to: every exception is caught and logged,
        /// and stoppedLoopEvent is set at the end in all cases.
        /// </summary>
        private async void RunCommunicationLoop()
        {
            try
            {
                // Throws OperationCanceledException if disposed before Initialize, which the outer
                // handler treats as a normal stop.
                await initializedEvent.WaitAsync(cancellationToken).ConfigureAwait(false);

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // One iteration per connection; the stream is disposed when that
                        // connection ends.
                        await using (var namedPipeStream = await CreateAndConnectNamedPipeStream())
                        {
                            // On cancellation the pipe is disposed to break a waiting session; the
                            // registration is disposed at the end of each iteration, so a later
                            // cancellation does not touch an old pipe.
                            await using var _ = cancellationToken.Register(async () =>
                            {
                                try
                                {
                                    await namedPipeStream.DisposeAsync().ConfigureAwait(false);
                                }
                                catch (Exception exception)
                                {
                                    Logger.Error(exception, "Unhandled exception");
                                }
                            });

                            // A throw here is handled like any other failure: logged as a warning
                            // and retried after three seconds.
                            namedPipeStream.EnsureSameExecutableInBothEndsOfNamedPipe();

                            // HandleRequest is passed instead of the field, so incoming calls
                            // reach the handler that Initialize stored.
                            var (streamFramer, callsManager, callStreamFramer) = await InitializeFramers(namedPipeStream, HandleRequest);
                            // Nested await using disposes in reverse: calls manager first, then
                            // call stream framer, then stream framer, the same order as the
                            // cleanup in InitializeFramers.
                            await using (streamFramer)
                            await using (callStreamFramer)
                            await using (callsManager)
                            {
                                // Published before the event is raised, so handlers that read
                                // IsConnected see true; the event itself is raised outside the
                                // lock.
                                lock (lockObject)
                                {
                                    this.callsManager = callsManager;
                                }
                                OnIsConnectedChanged();
                                try
                                {
                                    await streamFramer.DisposedTask.ConfigureAwait(false); // wait till either canceled or pipe shutdown
                                }
                                finally
                                {
                                    // Cleared before the framers are disposed, so any Call that
                                    // starts from here on throws "Not connected" instead of
                                    // reaching the manager being disposed.
                                    lock (lockObject)
                                    {
                                        this.callsManager = null;
                                    }
                                    OnIsConnectedChanged();
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation is the normal way out; break skips the retry delay.
                        Logger.Debug(exception, "Operation cancelled");
                        break;
                    }
                    catch (Exception exception)
                    {
                        Logger.Warn(exception, "Unhandled exception");
                        // Any other failure, a failed connect included, waits three seconds and
                        // reconnects; cancellation during the delay throws and is caught by the
                        // outer handler.
                        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
            {
                Logger.Debug(exception, "Operation cancelled");
            }
            catch (Exception exception)
            {
                Logger.Fatal(exception, "Unhandled exception");
            }
            finally
            {
                // Lets DisposeAsync complete.
                stoppedLoopEvent.Set();
            }
        }

        private async Task<CallBaseResponse> HandleRequest((CallBaseRequest request, CancellationToken cancellationToken) parameters)
        {
            // The loop starts connecting only after Initialize has run, so the callback is set by
            // the time requests arrive.
            return await callback!(parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates fresh instances for each connection and wires them top-down: calls manager onto
        /// call stream framer, that onto stream framer, and the stream framer onto the pipe last.
        /// </summary>
        private async Task<(IStreamFramer StreamFramer, ICallsManager CallsManager, ICallStreamFramer CallStreamFramer)> InitializeFramers(Stream stream, Func<(CallBaseRequest request, CancellationToken cancellationToken), Task<CallBaseResponse>> callback)
        {
            var streamFramer = funcStreamFramer();
            var callsManager = funcCallsManager();
            var callStreamFramer = funcCallStreamFramer();

            try
            {
                await callsManager.Initialize(callStreamFramer, callback).ConfigureAwait(false);
                await callStreamFramer.InitializeWithStreamFramer(streamFramer).ConfigureAwait(false);
                await streamFramer.Initialize(stream).ConfigureAwait(false);
            }
            catch
            {
                // On any failure all three are disposed, in the same order as the await using
                // block, and the exception is rethrown to the loop.
                await callsManager.DisposeAsync().ConfigureAwait(false);
                await callStreamFramer.DisposeAsync().ConfigureAwait(false);
                await streamFramer.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            return (streamFramer, callsManager, callStreamFramer);
        }

        /// <summary>
        /// Invoked synchronously from the communication loop, once when a connection is published
        /// and once when it is cleared.
        /// </summary>
        private void OnIsConnectedChanged()
        {
            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
