/*
 * Multiplexes one duplex stream into frames of header plus payload, each dispatched by operation
 * code. Handlers must be registered before Initialize. Initialize stores the stream and creates
 * two pipes: one background pump copies the stream into readPipe, and another drains writePipe
 * into the stream. A read loop then takes frame headers from readStream and hands each one to its
 * handler. WriteOperation lets callers write whole frames to writeStream one at a time. Disposal,
 * any pump error and the end of the read loop all cancel the shared token. Its callback disposes
 * both pipe streams and completes DisposedTask.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Nito.AsyncEx;
using Nito.AsyncEx.Synchronous;
using ElleZo.Shared.Framing.LowLevel;

namespace ElleZo.Shared.Framing.StreamFraming;

public sealed class StreamFramer : IStreamFramer, IAsyncDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly CancellationToken cancellationToken;
    private readonly CancellationTokenSource cancellationTokenSource;
    private Stream stream;
    private Stream readStream;
    private Stream writeStream;
    private Pipe writePipe;
    private Pipe readPipe;
    /// <summary>
    /// Maps each operation code to its handler. The map is filled only before initialization and is
    /// then read without a lock by the read loop.
    /// </summary>
    private readonly Dictionary<FramingOperationCode, Func<(int payloadLength, FramingOperationCode framingOperationCode, Stream stream, CancellationToken cancellationToken), ValueTask>> framingOperationCodeCallbacks = [];
    /// <summary>
    /// The writer lock is held by Initialize, by registration and by disposal. Reader locks are
    /// held by the read loop for its whole life and by each WriteOperation, so taking the writer
    /// lock in DisposeAsync waits for all of them.
    /// </summary>
    private readonly AsyncReaderWriterLock mutex = new();
    private readonly AsyncReaderWriterLock registerCallbacksMutex = new();
    /// <summary>
    /// Serialises WriteOperation callbacks so that the header and payload of different frames never
    /// interleave on writeStream.
    /// </summary>
    private readonly AsyncReaderWriterLock writeMutex = new();
    /// <summary>
    /// Continuations run asynchronously so that awaiters of DisposedTask do not run inline inside
    /// the cancellation callback.
    /// </summary>
    private readonly TaskCompletionSource<object> disposedTaskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);


    public StreamFramer()
    {
        cancellationTokenSource = new CancellationTokenSource();
        cancellationToken = cancellationTokenSource.Token;
        // On cancellation the pipe streams are disposed and the fields nulled. A later
        // WriteOperation then finds no stream and throws instead of writing into a dead pipe.
        cancellationToken.Register(() =>
        {
            try
            {
                var streamCopy = readStream;
                readStream = null;
                streamCopy?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to dispose buffered read stream");
            }

            try
            {
                var streamCopy = writeStream;
                writeStream = null;
                streamCopy?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to dispose buffered write stream");
            }

            disposedTaskCompletionSource.TrySetResult(null);
        } );
    }

    Task IStreamFramer.DisposedTask => disposedTaskCompletionSource.Task;

    async ValueTask IStreamFramer.Initialize(Stream stream)
    {
        if (stream == null) { throw new ArgumentNullException(nameof(stream)); }

        using (await mutex.WriterLockAsync(cancellationToken).ConfigureAwait(false))
        {
            EnsureNotInitialized();

            this.stream = stream;

            // Back-pressure: the writer pauses once 256 KiB is buffered unread and resumes when
            // that drops to 128 KiB.
            readPipe = new Pipe(new PipeOptions(pauseWriterThreshold: 256 * 1024, resumeWriterThreshold: 128 * 1024));
            readStream = readPipe.Reader.AsStream(false);
            BeginRunCopyStreamToReadPipe();

            writePipe = new Pipe(new PipeOptions(pauseWriterThreshold: 256 * 1024, resumeWriterThreshold: 128 * 1024));
            writeStream = writePipe.Writer.AsStream(false);
            BeginRunCopyWritePipeToStream();
        }

        // The read loop starts only after the writer lock is released, because it takes a reader
        // lock on the same mutex.
        RunStreamReadLoop();
    }

    /// <summary>
    /// This is async void, so no exception escapes it. Failures other than cancellation cancel the
    /// whole framer instead.
    /// </summary>
    private async void BeginRunCopyStreamToReadPipe()
    {
        try
        {
            await stream.CopyToAsync(readPipe.Writer.AsStream(false), 128 * 1024, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            Logger.Debug(ex, "Operation cancelled");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unhandled exception");
            cancellationTokenSource.Cancel();
        }
        finally
        {
            // Completing the pipe writer with an exception makes readStream rethrow it to the read
            // loop. When the source stream simply ends, the token is not cancelled, so the loop
            // logs the error and cancels the framer.
            await readPipe.Writer.CompleteAsync(new OperationCanceledException());
        }
    }

    private async void BeginRunCopyWritePipeToStream()
    {
        try
        {
            await writePipe.Reader.AsStream(false).CopyToAsync(stream, 128 * 1024, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            Logger.Debug(ex, "Operation cancelled");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unhandled exception");
            cancellationTokenSource.Cancel();
        }
        finally
        {
            // Completes the write pipe's writer side, so later writes through writeStream fail
            // rather than fill a pipe that nothing drains.
            await writePipe.Writer.CompleteAsync(new OperationCanceledException());
        }
    }

    async ValueTask IStreamFramer.RegisterOperationCodeHandler(FramingOperationCode framingOperationCode, Func<(int payloadLength, FramingOperationCode framingOperationCode, Stream stream, CancellationToken cancellationToken), ValueTask> callback)
    {
        if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
        // Rejects codes that are not named members of FramingOperationCode. A duplicate code makes
        // Dictionary.Add throw ArgumentException.
        if (!Enum.IsDefined(typeof(FramingOperationCode), framingOperationCode)) { throw new InvalidEnumArgumentException(nameof(framingOperationCode), (byte)framingOperationCode, typeof(FramingOperationCode)); }

        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken);
        try
        {
            var cancellationToken = cancellationTokenSource.Token;

            // Registrations are serialised, so the immediate writer-lock check below is not upset
            // by another registration holding the lock.
            using var _ = await registerCallbacksMutex.WriterLockAsync(cancellationToken);

            var writeMutexTask = mutex.WriterLockAsync(cancellationToken).AsTask();
            // After Initialize, the read loop holds a reader lock, so the writer lock cannot be
            // granted at once and registration is refused.
            if (!writeMutexTask.IsCompleted) { throw new InvalidOperationException("Has already been initialized"); }

            using (await writeMutexTask.ConfigureAwait(false))
            {
                EnsureNotInitialized();
                framingOperationCodeCallbacks.Add(framingOperationCode, callback);
            }
        }
        finally
        {
            // Cancelling the linked source abandons a writer-lock request that is still queued, so
            // it is never granted and left held.
            cancellationTokenSource.Cancel();
        }
    }

    async ValueTask IStreamFramer.WriteOperation(Func<(Stream stream, CancellationToken cancellationToken), ValueTask> callback, CancellationToken cancellationToken)
    {
        if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken);

        try
        {
            cancellationToken = cancellationTokenSource.Token;

            // The reader lock waits only on the framer's own token. This lets many writers run
            // alongside the read loop while disposal still waits for them.
            using var _ = await mutex.ReaderLockAsync(this.cancellationToken);

            using (await writeMutex.WriterLockAsync(cancellationToken))
            {
                var streamCopy = writeStream;
                if (streamCopy == null)
                {
                    // After disposal, the caller gets a cancellation rather than the generic
                    // error.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new InvalidOperationException($"No stream found");
                }

                // The callback must write a complete frame, for example by calling
                // CallOperationHelpers.WriteCallOperation with the stream and token it is given.
                await callback((streamCopy, cancellationToken));
            }
        }
        finally
        {
            // Cancels the token handed to the callback once the operation is over.
            cancellationTokenSource.Cancel();
        }
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        cancellationTokenSource.Cancel();

        // The writer lock is taken and released at once, only to wait until the read loop and any
        // in-flight writes have dropped their reader locks. CancellationToken.None is used because
        // the framer's own token is already cancelled.
        using (await mutex.WriterLockAsync(CancellationToken.None).ConfigureAwait(false)) { }
    }

    private async void RunStreamReadLoop()
    {
        try
        {
            using (await mutex.ReaderLockAsync(cancellationToken))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Each handler must consume exactly payloadLength bytes from readStream, or
                    // this next header read starts in the middle of a payload.
                    var (payloadLength, framingOperationCode) = await FramingHelpers.ReadFramingHeaderAsync(readStream, cancellationToken);
                    if (!framingOperationCodeCallbacks.TryGetValue(framingOperationCode, out var cb))
                    {
                        Logger.Info($"Unknown framingOperationCode: {framingOperationCode}");
#pragma warning disable IDISP013, IDISP003, IDISP004 // Await in using.
                        // Discards the payload of an unknown code in chunks. With a 131072-byte
                        // buffer, a 300000-byte payload drains as 131072, 131072 and 37856. A
                        // zero-length payload skips the loop.
                        var remaining = payloadLength;
                        using var buffer = MemoryPool<byte>.Shared.Rent(Math.Min(remaining, 128 * 1024));
                        while (remaining > 0)
                        {
                            var chunkLength = Math.Min(remaining, buffer.Memory.Length);
                            await readStream.ReadExactlyAsync(buffer.Memory[..chunkLength], chunkLength, cancellationToken);
                            remaining -= chunkLength;
                        }
                        continue;
#pragma warning restore IDISP013, IDISP003, IDISP004 // Await in using.
                    }

                    // Handlers run one after another on this loop, so a slow handler holds up
                    // every later frame.
                    await cb((payloadLength, framingOperationCode, readStream, cancellationToken));
                }
            }
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            Logger.Debug(ex, "Operation cancelled");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unhandled exception");
        }
        finally
        {
            // However the loop ends, the whole framer is cancelled, which also stops both pumps
            // and completes DisposedTask.
            cancellationTokenSource.Cancel();
        }
    }

    private void EnsureNotInitialized()
    {
        // A non-null stream is the only sign that Initialize has run.
        if (stream != null) { throw new InvalidOperationException($"This object has already been initialized"); }
    }
}
