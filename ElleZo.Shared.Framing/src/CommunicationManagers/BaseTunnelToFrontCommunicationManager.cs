/*
 * Owns the framing stack built on two pipe streams that a subclass connects: a control pipe and a
 * data pipe. The control pipe feeds a StreamFramer, then a CallStreamFramer, then a CallsManager,
 * which Invoke uses for calls and which passes incoming requests to the handler given to
 * InitializeAndConnect. The data pipe gets a StreamFramer that registered callbacks configure
 * before it is initialized, so registration must come before InitializeAndConnect. A shared token
 * and a reader/writer lock order initialization against DisposeAsync, and the end of either framer
 * disposes the whole manager.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Nito.AsyncEx;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;

namespace ElleZo.Shared.Framing.CommunicationManagers
{
    public abstract class BaseTunnelToFrontCommunicationManager : IAsyncDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly CancellationToken cancellationToken;

        private readonly CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The constructor's registration completes this as soon as the token is cancelled, that is
        /// when DisposeAsync starts, not when teardown finishes.
        /// </summary>
        private readonly TaskCompletionSource<object?> disposedTaskCompletionSource =
            new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly AsyncReaderWriterLock mutex = new AsyncReaderWriterLock();

        /// <summary>
        /// Limits only the pipe creation and connection step, not the wait for the lock.
        /// </summary>
        private static readonly TimeSpan ConnectNamedPipeTimeout = TimeSpan.FromMinutes(2);

        private Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>>?
            handleCallsManagerCallback;

        /// <summary>
        /// Assigned under the writer lock in InitializeAndConnect and read without a lock by
        /// Invoke. Each stays null until that step is reached.
        /// </summary>
        private volatile ICallsManager controlCallsManager;
        private volatile ICallStreamFramer controlCallStreamFramer;
        private volatile PipeStream controlNamedPipeStream;
        private volatile IStreamFramer controlStreamFramer;

        private readonly System.Collections.Generic.List<Func<IStreamFramer, ValueTask>> dataRegistrations =
            new System.Collections.Generic.List<Func<IStreamFramer, ValueTask>>();

        private volatile PipeStream dataNamedPipeStream;
        private volatile IStreamFramer dataStreamFramer;

        protected BaseTunnelToFrontCommunicationManager()
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            cancellationToken.Register(() => { disposedTaskCompletionSource.TrySetResult(null); });
        }

        protected abstract Task<(PipeStream, PipeStream)> CreateAndConnectNamedPipeStreams(
            CancellationToken cancellationToken);

        public async Task<TResponse> Invoke<TRequest, TResponse>(TRequest request,
            CancellationToken cancellationToken)
            where TRequest : CallBaseRequest
            where TResponse : CallBaseResponse
        {
            using var linkedTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken);

            cancellationToken = linkedTokenSource.Token;

            // controlCallsManager is null until InitializeAndConnect has set it, so Invoke relies
            // on that call having run. The linked token also ends the call when the manager is
            // disposed.
            var response = await controlCallsManager
                .Invoke<TRequest, TResponse>(request, cancellationToken)
                .ConfigureAwait(false);

            return response;
        }

        public async ValueTask RegisterDataStreamFramerPreInitializeCallbacks(
            Func<IStreamFramer, ValueTask> callback)
        {
            // The writer lock keeps this from interleaving with the loop over dataRegistrations.
            // Callbacks added after InitializeAndConnect has run are kept but not invoked.
            using var _ = await mutex.WriterLockAsync(cancellationToken).ConfigureAwait(false);

            dataRegistrations.Add(callback);
        }

        public async Task InitializeAndConnect(
            Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>>
                handleCallsManagerCallback)
        {
            this.handleCallsManagerCallback = handleCallsManagerCallback ?? throw new ArgumentNullException(nameof(handleCallsManagerCallback));

            // Stays true unless every step completes, so any failure or cancellation disposes the
            // manager before the exception propagates.
            var failed = true;
            try
            {
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linkedTokenSource.CancelAfter(ConnectNamedPipeTimeout);
                var token = linkedTokenSource.Token;

                // This lock is scoped to the try block and is released before the finally runs, so
                // the DisposeAsync there can take it.
                using var _ = await mutex.WriterLockAsync(cancellationToken).ConfigureAwait(false);

                (controlNamedPipeStream, dataNamedPipeStream) = await CreateAndConnectNamedPipeStreams(token)
                    .ConfigureAwait(false);

                // Byte mode reads each pipe as a plain byte stream.
                controlNamedPipeStream.ReadMode = PipeTransmissionMode.Byte;
                dataNamedPipeStream.ReadMode = PipeTransmissionMode.Byte;

                controlStreamFramer = new StreamFramer();
                controlCallStreamFramer = new CallStreamFramer();
                controlCallsManager = new CallsManager();

                // Layers are joined top-down: the CallsManager is hooked to the call framer, the
                // call framer to the stream framer, and only then is the stream framer given the
                // pipe.
                await controlCallsManager.Initialize(controlCallStreamFramer, this.handleCallsManagerCallback)
                    .ConfigureAwait(false);
                await controlCallStreamFramer.InitializeWithStreamFramer(controlStreamFramer)
                    .ConfigureAwait(false);
                await controlStreamFramer.Initialize(controlNamedPipeStream).ConfigureAwait(false);

                dataStreamFramer = new StreamFramer();
                // Callbacks run in registration order, each one awaited, before the data framer is
                // attached to its pipe.
                foreach (var func in dataRegistrations)
                {
                    await func.Invoke(dataStreamFramer).ConfigureAwait(false);
                }

                await dataStreamFramer.Initialize(dataNamedPipeStream).ConfigureAwait(false);

                // ReSharper disable once MethodSupportsCancellation
                Task.WhenAny(controlStreamFramer.DisposedTask, dataStreamFramer.DisposedTask)
                    .ContinueWith(async disposedTask =>
                    {
                        // Runs when either framer's DisposedTask completes. The continuation is
                        // not awaited and is not started once this manager's token is cancelled,
                        // so a manager that is already disposing is not disposed again from here.
                        Logger.Warn("Disposing since a stream framer was disposed");
                        await DisposeAsync().ConfigureAwait(false);
                    }, this.cancellationToken);

                failed = false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Initialization error");
                throw;
            }
            finally
            {
                if (failed)
                    await DisposeAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes the field values as arguments, so it works on a snapshot, and any of them may be
        /// null after a failed initialization. The six teardowns run concurrently on the thread
        /// pool with no order among them. Each failure is logged rather than thrown, so WhenAll
        /// finishes only after every part has been tried.
        /// </summary>
        private static async Task DisposeFraming(ICallsManager controlCallsManager,
            ICallStreamFramer controlCallStreamFramer,
            IStreamFramer controlStreamFramer,
            Stream controlNamedPipeStream,
            IStreamFramer dataStreamFramer, Stream dataNamedPipeStream)
        {
            Func<ValueTask>[] funcs =
            {
                async () =>
                {
                    if (controlCallsManager != null)
                        await controlCallsManager.DisposeAsync().ConfigureAwait(false);
                },
                async () =>
                {
                    if (controlCallStreamFramer != null)
                        await controlCallStreamFramer.DisposeAsync().ConfigureAwait(false);
                },
                async () =>
                {
                    if (controlStreamFramer != null)
                        await controlStreamFramer.DisposeAsync().ConfigureAwait(false);
                },
                async () =>
                {
                    if (dataStreamFramer != null)
                        await dataStreamFramer.DisposeAsync().ConfigureAwait(false);
                },
                async () =>
                {
                    if (controlNamedPipeStream != null)
                    {
                        try
                        {
                            // Dispose sits in finally so the pipe is closed even when the flush
                            // throws; the wrapper below then logs that exception.
                            await controlNamedPipeStream.FlushAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            controlNamedPipeStream.Dispose();
                        }
                    }
                },
                async () =>
                {
                    if (dataNamedPipeStream != null)
                    {
                        try
                        {
                            await dataNamedPipeStream.FlushAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            dataNamedPipeStream.Dispose();
                        }
                    }
                }
            };

            // AsParallel only spreads the starting of the tasks, and ToList forces all of them to
            // start before WhenAll.
            var tasks = funcs.AsParallel().Select(async func =>
            {
                try
                {
                    await Task.Run(func, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Failed dispose task");
                }
            }).ToList();

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling first completes DisposedTask, ends pending Invoke calls and stops lock
            // waits that use this token. The writer lock, taken without a token, then waits for a
            // running InitializeAndConnect or registration to leave before teardown.
            cancellationTokenSource.Cancel();

            using var _ = await mutex.WriterLockAsync(CancellationToken.None).ConfigureAwait(false);

            await DisposeFraming(controlCallsManager, controlCallStreamFramer, controlStreamFramer, controlNamedPipeStream,
                dataStreamFramer, dataNamedPipeStream).ConfigureAwait(false);
        }

        public Task DisposedTask => disposedTaskCompletionSource.Task;
    }
}
