/*
 * Carries asynchronous request/response calls in both directions over one ICallStreamFramer,
 * pairing each request with its reply by a Guid operation id. Invoke serializes a request, records
 * an OutgoingCall, writes RequestNew and awaits a task that the framer callback later completes
 * from a ResponseSuccess, ResponseError or ResponseCancelled. An incoming RequestNew becomes an
 * IncomingCall whose handler runs on the thread pool and whose result is written back under the
 * same id; a RequestCancel cancels it. Initialize must run once before Invoke, and the
 * reader/writer lock lets many Invoke calls run together while Initialize and DisposeAsync wait
 * for exclusive access.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Nito.AsyncEx;
using ElleZo.Shared.Framing.LowLevel;

namespace ElleZo.Shared.Framing.Calls
{
    public sealed class CallsManager : ICallsManager, IAsyncDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly CancellationToken cancellationToken;

        /// <summary>
        /// Cancelled by DisposeAsync, and every Invoke links its caller's token to this one.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly ConcurrentDictionary<Guid, IncomingCall> incomingCalls = new ConcurrentDictionary<Guid, IncomingCall>();

        private readonly AsyncReaderWriterLock mutex = new AsyncReaderWriterLock();

        /// <summary>
        /// Calls sent to the peer that still await a response. An entry leaves only when the call's
        /// token is cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OutgoingCall> outgoingCalls = new ConcurrentDictionary<Guid, OutgoingCall>();

        private Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback;

        private ICallStreamFramer callStreamFramer;

        public CallsManager()
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }

        async ValueTask ICallsManager.Initialize(ICallStreamFramer callStreamFramer, Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback)
        {
            if (callStreamFramer == null) throw new ArgumentNullException(nameof(callStreamFramer));
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            // The writer lock waits for any Invoke holding a reader lock. A second Initialize
            // throws instead of replacing the framer.
            using var _ = await mutex.WriterLockAsync(cancellationToken).ConfigureAwait(false);
            if (this.callStreamFramer != null)
                throw new InvalidOperationException("Already initialized");
            this.callStreamFramer = callStreamFramer;
            this.callback = callback;

            // Registers HandleCallStreamFramerCallback only after both fields are set, so the
            // handlers find the callback and the framer in place.
            await this.callStreamFramer.InitializeWithCallback(HandleCallStreamFramerCallback).ConfigureAwait(false);
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            // Cancelling first ends pending Invoke calls, whose reader-lock waits use a token
            // linked to this one. Taking the writer lock then waits until they have all left, and
            // the lock is released at once.
            cancellationTokenSource.Cancel();
            // ReSharper disable once UnusedVariable
            using var _ = await mutex.WriterLockAsync(CancellationToken.None).ConfigureAwait(false);
        }
        
        async Task<TResponse> ICallsManager.Invoke<TRequest, TResponse>(TRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken);

            // The parameter is replaced by the linked token, so the lock wait, the write and the
            // response wait below all stop on either the caller's cancellation or DisposeAsync.
            cancellationToken = linkedTokenSource.Token;
            using var _ = await mutex.ReaderLockAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                var requestText = CallHelpers.SerializeCallMessage(new CallMessage { Request = request });
                var guid = Guid.NewGuid();
                // The OutgoingCall token is linked to the one above and is also cancelled by
                // OutgoingCall.Dispose, which runs here and in the response handler. The
                // registration below fires on any of these: it removes the entry from
                // outgoingCalls and writes a RequestCancel, which
                // HandleCallStreamFramerCallbackForRequest ignores for an id it does not hold.
                // Register takes a synchronous delegate, so the async lambda catches and logs its
                // own errors.
                using var outgoingCall = new OutgoingCall(guid, cancellationToken);
                // ReSharper disable once MethodSupportsCancellation
                using var cr = outgoingCall.CancellationToken.Register(async () =>
                {
                    try
                    {
                        outgoingCalls.TryRemove(guid, out var _);
                        await callStreamFramer
                            .WriteCallOperation(guid, CallOperationTypeCode.RequestCancel, null, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error when cancelling call");
                    }
                });
                try
                {
                    // The entry must exist before RequestNew is written. Otherwise a fast reply
                    // would find no call and be dropped.
                    if (!outgoingCalls.TryAdd(guid, outgoingCall))
                        throw new InvalidOperationException("Failed to add outgoing call to dictionary");

                    await callStreamFramer.WriteCallOperation(guid, CallOperationTypeCode.RequestNew, requestText,
                        outgoingCall.CancellationToken).ConfigureAwait(false);

                    // Completes with the response, with an InvalidOperationException carrying the
                    // peer's error text, or as cancelled. A response of another type makes the
                    // cast throw InvalidCastException.
                    var result = (TResponse)await outgoingCall.ResponseTask.ConfigureAwait(false);

                    return result;
                }
                finally
                {
                    outgoingCall.Dispose();
                }
            }
            finally
            {
                linkedTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Codes other than the five listed are ignored.
        /// </summary>
        private void HandleCallStreamFramerCallback(
            (Guid OperationId, CallOperationTypeCode OperationCode, string? Data) parameters)
        {
            switch (parameters.OperationCode)
            {
                case CallOperationTypeCode.RequestNew:
                case CallOperationTypeCode.RequestCancel:
                    HandleCallStreamFramerCallbackForRequest(parameters);
                    break;
                case CallOperationTypeCode.ResponseCancelled:
                case CallOperationTypeCode.ResponseError:
                case CallOperationTypeCode.ResponseSuccess:
                    HandleCallStreamFramerCallbackForResponse(parameters);
                    break;
            }
        }

        private void HandleCallStreamFramerCallbackForRequest(
            (Guid OperationId, CallOperationTypeCode OperationCode, string? Data) parameters)
        {
            switch (parameters.OperationCode)
            {
                case CallOperationTypeCode.RequestNew:
                {
                    // A repeated RequestNew for a running id cancels the running call, and the new
                    // request is not executed.
                    if (incomingCalls.TryGetValue(parameters.OperationId, out var existingOperation))
                    {
                        Logger.Fatal($"Got an additional request for already existing operation id: {parameters.OperationId}");
                        // This should never happen...
                        existingOperation.Dispose();
                        break;
                    }

                    // Data is passed unchecked; a null or malformed request fails later inside
                    // Execute and is answered as an error.
                    var incomingCall = new IncomingCall(parameters.OperationId, parameters.Data, callback);
                    BeginExecuteIncomingCall(incomingCall);
                    break;
                }
                case CallOperationTypeCode.RequestCancel:
                {
                    // Disposing cancels the token the handler received. An id that is unknown or
                    // already finished is ignored.
                    if (incomingCalls.TryGetValue(parameters.OperationId, out var canceledOperation))
                    {
                        canceledOperation.Dispose();
                    }

                    break;
                }
            }
        }

        private void HandleCallStreamFramerCallbackForResponse(
            (Guid OperationId, CallOperationTypeCode OperationCode, string? Data) parameters)
        {
            // A response for an id no longer held, for example after the local side cancelled, is
            // dropped.
            if (!outgoingCalls.TryGetValue(parameters.OperationId, out var outgoingCall)) return;

            try
            {
                // ResponseCancelled has no case here: the Dispose in finally cancels the call
                // token, and OutgoingCall's registration then completes ResponseTask as cancelled.
                switch (parameters.OperationCode)
                {
                    case CallOperationTypeCode.ResponseSuccess:
                    {
                        // A payload that fails the type check or carries no Response throws here,
                        // and the catch turns it into a failure.
                        var callMessage = CallHelpers.DeserializeCallMessage(parameters.Data);
                        outgoingCall.SetResponse(callMessage.Response);
                        break;
                    }
                    case CallOperationTypeCode.ResponseError:
                        outgoingCall.SetFailed(parameters.Data);
                        break;
                }
            }
            catch (Exception e)
            {
                outgoingCall.SetFailed(e.ToString());
            }
            finally
            {
                // After success or error the task is already complete, so this cancel only
                // triggers Invoke's cleanup registration.
                outgoingCall.Dispose();
            }
        }

        // ReSharper disable once AsyncVoidMethod
        private async void BeginExecuteIncomingCall(IncomingCall incomingCall)
        {
            // Runs as async void from the framer callback, so every exception is caught here. A
            // failed insert or a failed response write is reported to the peer as ResponseError,
            // and a failure to send that error is only logged.
            try
            {
                if (!incomingCalls.TryAdd(incomingCall.OperationId, incomingCall))
                {
                    throw new InvalidOperationException("Could not add incoming call");
                }

                var (responseCode, result) = await incomingCall.Execute().ConfigureAwait(false);

                // Execute catches its own exceptions. The write receives the call's token, which a
                // RequestCancel from the peer cancels.
                await callStreamFramer.WriteCallOperation(incomingCall.OperationId, responseCode, result, incomingCall.CancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                try
                {
                    await callStreamFramer.WriteCallOperation(incomingCall.OperationId,
                        CallOperationTypeCode.ResponseError, e.ToString(),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception e1)
                {
                    Logger.Error(e1, "Failed to send error");
                }
            }
            finally
            {
                // The entry is removed and its token cancelled whatever the outcome, so a later
                // RequestCancel for this id is ignored.
                incomingCalls.TryRemove(incomingCall.OperationId, out _);
                incomingCall.Dispose();
            }
        }

        /// <summary>
        /// Pending side of an outgoing call. The first of SetResponse, SetFailed or cancellation
        /// completes the task, and later attempts do nothing because all of them use Try methods.
        /// RunContinuationsAsynchronously keeps Invoke's continuation from running inline on the
        /// completing thread, such as the framer callback.
        /// </summary>
        private sealed class OutgoingCall : IDisposable
        {
            private readonly CancellationTokenSource cancellationTokenSource;

            public Guid Guid { get; }
            public CancellationToken CancellationToken => cancellationTokenSource.Token;

            private readonly TaskCompletionSource<CallBaseResponse> taskCompletionSource =
                new TaskCompletionSource<CallBaseResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Task<CallBaseResponse> ResponseTask => taskCompletionSource.Task;

            public OutgoingCall(Guid guid, CancellationToken cancellationToken)
            {
                Guid = guid;
                cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // ReSharper disable once MethodSupportsCancellation
                CancellationToken.Register(() => { taskCompletionSource.TrySetCanceled(CancellationToken); });
            }

            public void Dispose()
            {
                cancellationTokenSource.Cancel();
            }

            /// <summary>
            /// A null message becomes "Unknown error".
            /// </summary>
            public void SetFailed(string errorMessage)
            {
                taskCompletionSource.TrySetException(
                    new InvalidOperationException(errorMessage ?? "Unknown error"));
            }

            public void SetResponse(CallBaseResponse response)
            {
                if (response == null) throw new ArgumentNullException(nameof(response));
                taskCompletionSource.TrySetResult(response);
            }
        }

        /// <summary>
        /// Peer-requested call. Its token source is not linked to the manager's, so only Dispose
        /// cancels it.
        /// </summary>
        private sealed class IncomingCall : IDisposable
        {
            private readonly Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback;

            private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            public CancellationToken CancellationToken => cancellationTokenSource.Token;
            private readonly string requestText;

            public Guid OperationId { get; }

            public IncomingCall(
                Guid operationId,
                string requestText,
                Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback)
            {
                OperationId = operationId;
                this.requestText = requestText;
                this.callback = callback;
            }

            public void Dispose()
            {
                cancellationTokenSource.Cancel();
            }

            /// <summary>
            /// Example: a handler that throws ArgumentException yields ResponseError with the
            /// exception text followed by a line naming System.ArgumentException. An
            /// OperationCanceledException, including the one raised when Task.Run starts with an
            /// already cancelled token, yields ResponseCancelled with the same kind of text.
            /// Deserializing inside Task.Run sends a bad request into the catch as well.
            /// </summary>
            public async Task<(CallOperationTypeCode Code, string? Data)> Execute()
            {
                try
                {
                    var result = await Task.Run(async () =>
                    {
                        var request = CallHelpers.DeserializeCallMessage(requestText);
                        var response = await callback.Invoke((request.Request, CancellationToken)).ConfigureAwait(false);

                        var responseText = CallHelpers.SerializeCallMessage(new CallMessage
                        {
                            Response = response
                        });

                        return (CallOperationTypeCode.ResponseSuccess, responseText);
                    }, CancellationToken).ConfigureAwait(false);

                    return result;
                }
                catch (Exception e)
                {
                    return (e is OperationCanceledException
                        ? CallOperationTypeCode.ResponseCancelled
                        : CallOperationTypeCode.ResponseError, $"{e}\r\nRemote Exception Type Was: {e.GetType().FullName}");
                }
            }
        }
    }
}
