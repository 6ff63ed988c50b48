/*
 * Wraps one wolfSSL DTLS 1.2 client session and its context, created in the constructor, over a
 * datagram transport that the caller supplies. Outgoing datagrams leave through the callback given
 * to SetUdpPacketsToSendChannelWriter. Incoming raw datagrams are queued by
 * EnqueueRawReceivedPacket into the queue handed to wolfSSL alongside that callback. The setters
 * configure the session, ConnectAsync drives the handshake, and Encrypt and Read then move
 * application data. Every call that takes the session pointer runs under one lock and first checks
 * the session's cancellation token, which Dispose cancels to run the native cleanup.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Nito.AsyncEx;
using ElleZo.Common;
using ElleZo.Common.Enums;
using wolfSSL.CSharp;

namespace ElleZo.UserInterface.Dtls
{
    public sealed partial class DtlsSession : IDisposable
    {
        private static readonly Logger AnotarLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serializes every native call that uses the session pointer, including cleanup, so a free
        /// never overlaps a Connect, Write or Read.
        /// </summary>
        private readonly object lockObject = new();
        /// <summary>
        /// Filled without the lock by EnqueueRawReceivedPacket and given to SetDtlsConnectIo, so
        /// packets reach wolfSSL only after that setter has run.
        /// </summary>
        private readonly ConcurrentQueue<ByteArrayPool> receiveBuffers = new();
        /// <summary>
        /// Set once per enqueued packet; as an auto-reset event, several packets queued before a
        /// wait wake only one waiter.
        /// </summary>
        private readonly AsyncAutoResetEvent rawPacketReceived = new();
        private readonly IntPtr wolfSslContext;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Cached so that, after Dispose, every locked member throws OperationCanceledException
        /// instead of touching freed pointers.
        /// </summary>
        private readonly CancellationToken cancellationToken;
        private readonly IntPtr wolfSslSession;

        public DtlsSession()
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            // Cancel runs this callback synchronously on the cancelling thread, and only the first
            // Cancel runs it, so native cleanup happens once however often Dispose is called.
            _ = cancellationToken.Register(DisposeInternal);

            // Stays false if any step below throws; pointers not yet assigned are still
            // IntPtr.Zero, which DisposeInternal checks before freeing.
            bool success = false;
            try
            {
                // Initialize wolfSSL for DTLS
                lock (lockObject)
                {
                    IntPtr method = WolfSsl.UseDtlsV12Client();
                    if (method == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to get DTLS 1.2 method from WolfSSL");
                    }

                    wolfSslContext = WolfSsl.CtxDtlsNew(method);
                    if (wolfSslContext == IntPtr.Zero)
                    {
                        throw new OutOfMemoryException("WolfSSL context could not be created");
                    }

                    // Server Diffie-Hellman parameters smaller than 2048 bits are set as the floor
                    // on the context, before the session that copies it is made.
                    short minDhKeySize = 2048;
                    WolfSsl.CtxSetMinDhKeySize(wolfSslContext, minDhKeySize);

                    // The session is created from the configured context, so the context settings
                    // above must precede this call.
                    wolfSslSession = WolfSsl.NewSSl(wolfSslContext);
                    if (wolfSslSession == IntPtr.Zero)
                    {
                        throw new OutOfMemoryException("WolfSSL session could not be created");
                    }
                }

                success = true;
            }
            finally
            {
                if (!success)
                {
                    // Disposes before the exception propagates, so a half-built object frees
                    // whatever native handles it already holds.
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Also ends any ConnectAsync in progress, because its waits use a token linked to this
        /// source.
        /// </summary>
        public void Dispose()
        {
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Runs once, on cancellation: tells the peer the session ends, then frees the session and
        /// the context, whichever of them was created.
        /// </summary>
        private void DisposeInternal()
        {
            // Waits for any native call that is in progress on another thread to finish before the
            // handles are shut down and freed.
            lock (lockObject)
            {
                if (wolfSslSession != IntPtr.Zero)
                {
                    WolfSsl.Shutdown(wolfSslSession);
                    WolfSsl.Free(wolfSslSession);
                }

                if (wolfSslContext != IntPtr.Zero)
                {
                    WolfSsl.CtxFree(wolfSslContext);
                }
            }
        }

        public void SetCipherList(string cipherSuites)
        {
            ArgumentNullException.ThrowIfNull(cipherSuites);

            lock (lockObject)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WolfSsl.SetCipherList(wolfSslSession, cipherSuites);
            }
        }

        public void SetUdpPacketsToSendChannelWriter(Action<ByteArrayPool> tryQueueSendPacket)
        {
            ArgumentNullException.ThrowIfNull(tryQueueSendPacket);

            lock (lockObject)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WolfSsl.SetDtlsConnectIo(wolfSslSession, tryQueueSendPacket, receiveBuffers);
            }
        }

        /// <summary>
        /// Both arrays must be non-null and non-empty before they are passed to wolfSSL.
        /// </summary>
        public void SetSessionDetails(byte[] sessionId, byte[] preMasterSecret)
        {
            ArgumentNullException.ThrowIfNull(sessionId);
            ArgumentNullException.ThrowIfNull(preMasterSecret);
            if (sessionId.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(sessionId));
            }

            if (preMasterSecret.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(preMasterSecret));
            }

            lock (lockObject)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WolfSsl.SetSessionId(wolfSslSession, sessionId);
                WolfSsl.SetPreMasterSecret(wolfSslSession, preMasterSecret);
            }
        }

        /// <summary>
        /// Takes no lock and does no cancellation check, so a receive thread can call it while a
        /// handshake pass is waiting.
        /// </summary>
        public void EnqueueRawReceivedPacket(ByteArrayPool buffer)
        {
            receiveBuffers.Enqueue(buffer);
            rawPacketReceived.Set();
        }

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            using (CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken))
            {
                // Reassigns the parameter, so every later check fails on either Dispose or the
                // caller's token.
                cancellationToken = linkedTokenSource.Token;

                int connectResult;
                int connectError;
                // Each pass either completes, fails with a non-WANT_READ error and throws, or
                // waits for a packet or the retransmit timeout before retrying Connect.
                do
                {
                    // First, create a new scope to ensure mutex is released before awaiting.
                    // WolfSsl seems to have a racing condition internally creating DTLS channel on two threads manipulating wolfSSL simultaneously.
                    lock (lockObject)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        connectResult = WolfSsl.Connect(wolfSslSession);
                    }

                    AnotarLogger.Info($"wolfssl connect returned {connectResult}");

                    if (connectResult == WolfSsl.SUCCESS)
                    {
                        AnotarLogger.Info("wolfssl connected");
                        break;
                    }

                    lock (lockObject)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        connectError = WolfSsl.GetErrorCode(wolfSslSession);
                    }

                    // Any error other than WANT_READ ends the handshake with an exception (below), so
                    // a return means the channel is up.
                    if (connectError == WolfSsl.WOLFSSL_ERROR_WANT_READ)
                    {
                        // Read afresh from wolfSSL on every pass rather than computed here.
                        TimeSpan wolfSslTimeout;
                        lock (lockObject)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            wolfSslTimeout = WolfSsl.GetWolfSslTimeout(wolfSslSession);
                        }

                        // Waits for whichever comes first: wolfSSL's current retransmit timeout or
                        // a newly queued raw packet; the loser is ended with the pass.
                        using var passTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        Task wolfSslTimeoutTask = Task.Delay(wolfSslTimeout, passTokenSource.Token);

                        // If a token fires, the cancelled task ends WhenAny; a cancelled delay
                        // throws at the check below, and a cancelled packet wait throws on the
                        // next pass before Connect.
                        Task stopWaitingTask = await Task.WhenAny(wolfSslTimeoutTask, rawPacketReceived.WaitAsync(passTokenSource.Token)).ConfigureAwait(false);
                        // Cancels the losing wait, so an abandoned WaitAsync does not stay queued
                        // to absorb a later packet signal.
                        passTokenSource.Cancel();
                        if (wolfSslTimeoutTask == stopWaitingTask)
                        {
                            lock (lockObject)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // A timeout that wolfSSL still reports as valid loops back so
                                // Connect runs again; an invalid one ends the handshake.
                                if (!WolfSsl.IsWolfSslTimeoutValid(wolfSslSession))
                                {
                                    throw new TimeoutException("DTLS channel creation timeout");
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException($"DTLS handshake failed with wolfSSL error {connectError}");
                    }
                } while (connectError == WolfSsl.WOLFSSL_ERROR_WANT_READ);
            }
        }

        /// <summary>
        /// Needs no session or lock and has no cancellation check, so it still answers after
        /// Dispose.
        /// </summary>
        public uint GetMaxMtu()
        {
            return WolfSsl.GetMaxMtu();
        }

        public int GetDtlsOverheadSize()
        {
            lock (lockObject)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return WolfSsl.GetDtlsOverheadSize(wolfSslSession);
            }
        }

        /// <summary>
        /// The payload type is narrowed to one byte and passed to Write with the data; a result of
        /// zero or less is only logged, and the method returns normally.
        /// </summary>
        public void Encrypt(PayloadType payloadTypeHeader, byte[] data, int offset, int length)
        {
            lock (lockObject)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int writeResult = WolfSsl.Write(wolfSslSession, (byte)payloadTypeHeader, data, offset, length);

                if (writeResult <= 0)
                {
                    string error = WolfSsl.GetError(wolfSslSession);
                    string errorMessage = $"WolfSSL write failed with error: {error}";
                    AnotarLogger.Error(errorMessage);
                }
            }
        }

        /// <summary>
        /// Returns null when wolfSSL produces no decrypted data; the error text is fetched only
        /// when debug logging is on.
        /// </summary>
        public ByteArrayPool? Read(int maxBytes)
        {
            lock (lockObject)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ByteArrayPool? decrypted = WolfSsl.Read(wolfSslSession, maxBytes);
                if (decrypted == null && AnotarLogger.IsDebugEnabled)
                {
                    string error = "WolfSSL read failed with error: " + WolfSsl.GetError(wolfSslSession);
                    AnotarLogger.Debug(error);
                }

                return decrypted;
            }
        }
    }
}
