using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using NLog;
using ElleZo.Common;
using ElleZo.UserInterface.CustomProtocolServer;
using ElleZo.UserInterface.Services.Credentials;
using ElleZo.UserInterface.Services.Dialogs;
using Windows.Security.Credentials;
using System.Net.Security;
using System.Net.Http.Headers;
using ElleZo.UserInterface.SharedDialogs;
using IdentityModel.OidcClient;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.UserInterface.NativeLibrary.WolfSSL;
using System.Net.Sockets;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading.Channels;
using Nito.AsyncEx;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using ElleZo.Common.Config;
using ElleZo.Common.Enums;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.UserInterface.Assets.ServerSelection;
using ElleZo.UserInterface.Dtls;
using ElleZo.UserInterface.Models.ConnectionProgress.Settings;
using System.Security.Authentication;
using ElleZo.Common.Transport;
using ElleZo.Common.Streams;
using ElleZo.UserInterface.NativeLibrary;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Models.ConnectionProgress.Config;
using ElleZo.UserInterface.Models.TunnelCommunicationData.Config;
using ElleZo.UserInterface.Models.TunnelCommunicationData.Authentication;
using ElleZo.UserInterface.Models.ConnectionProgress.Config.BrowserAuth;
using ElleZo.UserInterface.Models.ConnectionProgress.Tunnel;
using ElleZo.UserInterface.TunnelCommunication.ConfigRequesters;
using Windows.Security.ExchangeActiveSyncProvisioning;
using CommunityToolkit.WinUI.Notifications;
using ElleZo.UserInterface.Services.Notification;
using ElleZo.UserInterface.HelperProcessCommunication;
using Windows.System;

namespace ElleZo.UserInterface.TunnelCommunication
{
    public sealed partial class TunnelContainerContext : IDisposable
    {
        private class DpdContext
        {
            private readonly object lockObject = new();
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            public void RestartStopwatch()
            {
                lock (lockObject)
                {
                    stopwatch.Restart();
                }
            }

            public TimeSpan GetElapsed()
            {
                lock (lockObject)
                {
                    return stopwatch.Elapsed;
                }
            }
        }

        /// <summary>
        /// Writes each batched frame as a packet header, then a framing header, then the payload
        /// when the length is nonzero. Each frame's pool and header are returned after it is
        /// written, the list is emptied, and the stream is flushed once per batch. The per-frame
        /// writes ignore cancellation so that a batch is never cut off between a header and its
        /// payload.
        /// </summary>
        private Task FlushDecapsulatedPackets(List<(ByteArrayPool, WrappedVpnPacketBufferHeader, Memory<byte>)> toWriteFlushing)
        {
            return writeDataOperation!.Invoke(async writeParameters =>
            {
                var (stream, _) = writeParameters;
                foreach (var packet in toWriteFlushing)
                {
                    await PacketHeaderHelpers.WritePacketHeader(stream, FramingOperationCode.TunnelUserDataResponse, packet.Item2, CancellationToken.None);

                    await FramingHelpers.WriteFramingHeaderAsync(stream, packet.Item2.Length, FramingOperationCode.HandleUserData, CancellationToken.None);
                    if (packet.Item2.Length > 0)
                    {
                        await stream!.WriteAsync(packet.Item3, CancellationToken.None);
                    }

                    packet.Item1.ReturnToPool();
                    PacketHeaderHelpers.ReturnPacketHeader(packet.Item2);
                }
                toWriteFlushing.Clear();

                await stream.FlushAsync(cancellationToken);
            }, cancellationToken).AsTask();
        }

        public async Task Disconnect(CancellationToken cancellationToken)
        {
            using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken);
            cancellationToken = combinedCancellationTokenSource.Token;

            // The writer lock is requested before the pending connect attempts are cancelled. A
            // connect that holds the lock can then let go of it, and this request is already
            // waiting for it.
            var disconnectRequestMutexTask = mutex.WriterLockAsync(cancellationToken);

            foreach (var currentCancellationToken in currentConnectCancellationTokenSources.Keys.ToList())
            {
                currentCancellationToken.Cancel();
            }

            using (await disconnectRequestMutexTask.ConfigureAwait(false))
            {
                isDisconnecting = true;
                try
                {
                    var oldUdpConnectionProgress = UdpConnectionProgressSteps.Disconnected;
                    // The previous datagram state is captured while it is reset, so disconnect
                    // packets are queued only if a datagram session was connected or handshaking.
                    await UpdateConnectionStatus(connectionStatus =>
                    {
                        oldUdpConnectionProgress = connectionStatus.UdpConnectionProgress;
                        connectionStatus.UdpConnectionProgress = UdpConnectionProgressSteps.Disconnected;
                    })
                        .ConfigureAwait(false);

                    async Task QueueDisconnectPackets()
                    {
                        if (oldUdpConnectionProgress is UdpConnectionProgressSteps.Connected or UdpConnectionProgressSteps.Handshaking)
                        {
                            // A disconnect packet is queued for each transport affinity, 0 and 1.
                            await QueueDisconnectPacket(0, cancellationToken).ConfigureAwait(false);
                            await QueueDisconnectPacket(1, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    Task DisconnectTransports() =>
                        Task.WhenAll(TryCancelReadControlChannel(), RouteClientTransport?.DisconnectAsync(cancellationToken) ?? Task.CompletedTask);

                    // The disconnect packets are queued at the same time as the transports are
                    // torn down, so one does not wait for the other.
                    await Task.WhenAll(QueueDisconnectPackets(), DisconnectTransports())
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Cleanup runs even if the disconnect steps throw. Every buffer still in the
                    // three channels goes back to its pool, and the decapsulation queue is swapped
                    // under the lock so that no half-read data carries over into a later
                    // connection.
                    ResetSockets();
                    HasDoneHandshake = false;
                    IsConnected = false;
                    isDisconnecting = false;

                    while (packetsToDecapsulateChannel.Reader.TryRead(out var wrappedReceivedPacket))
                    {
                        wrappedReceivedPacket.Item2.ReturnToPool();
                    }

                    while (packetsToEncapsulateChannel.Reader.TryRead(out var wrappedVpnPacketBuffer))
                    {
                        wrappedVpnPacketBuffer.Item2.ReturnToPool();
                        PacketHeaderHelpers.ReturnPacketHeader(wrappedVpnPacketBuffer.Item1);
                    }

                    while (udpPacketsToSend.Reader.TryRead(out var packetWithTransportAffinity))
                    {
                        packetWithTransportAffinity.ReturnToPool();
                    }

                    lock (lockObject)
                    {
                        receivedEncapsulatedTcpPackets = new MemoryQueueBufferStream();
                    }

                    // Disconnected is reported only after all state has been reset, so anything
                    // that reacts to it sees a tunnel that is fully torn down.
                    await UpdateConnectionStatus(connectionStatus =>
                    {
                        connectionStatus.ConnectionProgress = ConnectionProgressSteps.Disconnected;
                    }).ConfigureAwait(false);
                }
            }
        }

        private async Task QueueDisconnectPacket(int transportAffinity, CancellationToken cancellationToken)
        {
            // An empty frame carries the disconnect: the payload length is 0 and only the header's
            // PayloadType has meaning.
            var buffer = new ByteArrayPool(0);
            var memoryFrame = buffer.ByteArray.AsMemory()[..0];

            var wrappedVpnPacketBufferHeader = PacketHeaderHelpers.BorrowWrappedVpnPacketBufferHeader();
            wrappedVpnPacketBufferHeader.Capacity = int.MaxValue;
            wrappedVpnPacketBufferHeader.Length = memoryFrame.Length;
            wrappedVpnPacketBufferHeader.Status = 0;
            wrappedVpnPacketBufferHeader.TransportAffinity = (byte)transportAffinity;
            wrappedVpnPacketBufferHeader.VpnAppId = null;
            wrappedVpnPacketBufferHeader.VpnAppIdType = 0;

            wrappedVpnPacketBufferHeader.PayloadType = PayloadType.Disconnect;

            await packetsToEncapsulateChannel.Writer
                .WriteAsync((wrappedVpnPacketBufferHeader, buffer, memoryFrame), cancellationToken)
                .ConfigureAwait(false);
        }


        #region Tunnel restart
        private async Task TryRestartTunnel()
        {
            TaskCompletionSource<object?> taskCompletionSource = new();
            // Finishing the task from a pool work item makes the caller resume on a thread-pool
            // thread, not on the thread that called it.
            ThreadPool.QueueUserWorkItem(state =>
                ((TaskCompletionSource<object?>)state!).TrySetResult(null), taskCompletionSource);
            await taskCompletionSource.Task.ConfigureAwait(false);
        }
        #endregion

        #region Tunnel disconnect
        private async Task TryDisconnectTunnel(string? message)
        {
            try
            {
                // Disconnect with failed error message
                await UpdateConnectionStatus(connectionStatus =>
                {
                    // A null message is recorded as "Unknown", so the status always carries a
                    // failure text.
                    connectionStatus.FailedErrorMessage = message ?? "Unknown";
                }).ConfigureAwait(false);

                await Disconnect(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Ignore all errors here
            }
        }
        #endregion

        #region Dead peer detection (DPD)
        /// <summary>
        /// The method is async void, so every exception has to be caught here or it would end the
        /// process. The same holds for the other Run loops. A cancelled delay is hidden so that the
        /// next loop check ends the loop.
        /// </summary>
        private async void RunDpdLoop()
        {
            // One DpdContext lasts for the whole loop, so the elapsed time it tracks carries from
            // one iteration to the next.
            DpdContext dpdContext = new();

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(DpdLoopInterval, cancellationToken).HideException();

                    await RunDpdLoopInternal(dpdContext, cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Encapsulation/Decapsulation

        public async ValueTask HandleEncapsulateRequest((int transportAffinity, FramingOperationCode framingCode, Stream stream, CancellationToken cancellationToken) parameters, CancellationToken cancellationToken)
        {
            await (RouteClientTransport?.HandleEncapsulateRequest(parameters, parameters.cancellationToken) ?? ValueTask.CompletedTask).ConfigureAwait(false);
        }

        private async void RunEncapsulateLoop()
        {
            try
            {
                var framePool = ArrayPool<byte>.Shared;

                var toWrite = new List<(ByteArrayPool buffer, WrappedVpnPacketBufferHeader bufferHeader, Memory<byte> data)>();

                var lastFlushTime = Stopwatch.GetTimestamp();
                void RunFlushLoop()
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        Thread.Sleep(50);

                        // A flush runs only when frames are pending and at least 50 ms have passed
                        // since the last flush or enqueue. The elapsed ticks are turned into
                        // milliseconds through Stopwatch.Frequency.
                        if (toWrite.Count <= 0 || (Stopwatch.GetTimestamp() - lastFlushTime) * 1000.0 / Stopwatch.Frequency < 50)
                        {
                            continue;
                        }
                        lastFlushTime = Stopwatch.GetTimestamp();

                        try
                        {
                            FlushDecapsulatedPackets(toWrite).Wait(cancellationToken);
                            toWrite.Clear();

                            lastFlushTime = Stopwatch.GetTimestamp();
                        }
                        catch (Exception e)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            AnotarLogger.Error(e, "Exception in RunFlushLoop");
                        }
                    }
                }

                // The flush loop sleeps on its own thread, so it runs as a long-running task and
                // does not hold a pool thread. It shares toWrite with this loop without a lock.
                var flushTask = Task.Factory.StartNew(RunFlushLoop, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);

                while (!cancellationToken.IsCancellationRequested)
                {
                    var (decryptedData, bufferPool) = await packetsToDecapsulateChannel.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);

                    receivedEncapsulatedTcpPackets.Enqueue(decryptedData, cancellationToken);
                    bufferPool.ReturnToPool();

                    do
                    {
                        var toSend = framePool.Rent(frameSize);
                        var sentBytes = 0;
                        // TryTake pulls at most 8 packets, and fewer when frameSize / mtu is
                        // smaller. For example, a frameSize of 14000 with an mtu of 1400 allows 8,
                        // and one of 4200 allows 3. The frame is used only when both the take and
                        // the payload extraction succeed.
                        var gotBytesSuccessfully = receivedEncapsulatedTcpPackets.TryTake(toSend, Math.Min(8, frameSize / mtu), out var dataPartLength, false) &&
                                                   TryTakePayloadFromStream(toSend, out sentBytes, out dataPartLength);

                        if (!gotBytesSuccessfully)
                        {
                            framePool.Return(toSend);
                            // In a do-while, continue jumps to the TryPeek condition, so the loop
                            // keeps going while queued bytes remain and ends when the queue is
                            // empty.
                            continue;
                        }

                        ByteArrayPool? backingArrayPool = null;
                        try
                        {
                            (ByteArrayPool?, WrappedVpnPacketBufferHeader, Memory<byte>) packet;

                            var vpnPacketBufferHeader = PacketHeaderHelpers.BorrowWrappedVpnPacketBufferHeader();
                            vpnPacketBufferHeader.PayloadType = PayloadType.Data;
                            vpnPacketBufferHeader.Capacity = (int)GetMaxOutputSizeForDataChannel().Item1;
                            vpnPacketBufferHeader.Length = sentBytes;

                            // Only an established datagram session carries the frame's real bytes;
                            // in any other state a one-byte placeholder is queued instead, with no
                            // backing pool to return.
                            if (GetStatus() == DtlsSession.DtlsSocketState.Established)
                            {
                                // The backing pool here is always null, so the finally block
                                // returns only the rented frame; the queued Memory still points
                                // into that returned array, so its bytes may be reused before the
                                // flush writes them.
                                packet = (backingArrayPool, vpnPacketBufferHeader, toSend.AsMemory()[..sentBytes]); //data portion of packet
                            }
                            else
                            {
                                packet = (null, vpnPacketBufferHeader, new byte[] { 1 });
                            }

                            // Frames whose data part is at most 1024 bytes are batched for the
                            // flush loop; a larger one first flushes everything pending and then
                            // starts a new batch holding only itself.
                            const int maxValueForLittleEndianTransport = 1024;
                            if (dataPartLength is <= maxValueForLittleEndianTransport)
                            {
                                toWrite.Add(packet);
                            }
                            else
                            {
                                await FlushDecapsulatedPackets(toWrite).ConfigureAwait(false);

                                toWrite.Clear();
                                toWrite.Add(packet);
                            }
                        }
                        finally
                        {
                            backingArrayPool?.ReturnToPool();
                            framePool.Return(toSend);
                        }

                        // Each frame added pushes the timed flush back, so a steady stream is sent
                        // by the size-triggered flush above rather than by the timer.
                        lastFlushTime = Stopwatch.GetTimestamp();
                    } while (receivedEncapsulatedTcpPackets.TryPeek(out _));
                }

                // Wait for the flush task to respond to the cancellation
                await flushTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        #endregion

        #region Internal workings

        private async void RunControlChannelReadLoop(Stream stream)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var (opCode, innerOpCode, buffer) = await GetPacketHeaderAsync(stream, FramingOperationCode.TunnelUserDataResponse, cancellationToken).ConfigureAwait(false);

                    if (opCode == FramingOperationCode.HandleUserData)
                    {
                        await ReceivedEncapsulatedResponseFromControlChannel(
                            ByteArrayPool.Clone(buffer,
                                memory =>
                                    FramingHelpers.ReadExactlyAtOffsetAsync(stream, memory, buffer.Capacity,
                                        cancellationToken)), innerOpCode, cancellationToken);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the fixed 8-byte CSTP header. Any other buffer length throws, so callers must
        /// slice exactly 8 bytes.
        /// </summary>
        private static void WriteCstpHeader(Span<byte> buffer, PayloadType type, ushort dataLength)
        {
            // Head is:
            // @offset 4 - 2b (BE) payload length
            // @offset 6 - 1b payload type
            // @offset 7 - 1b = 0

            const int n = 8;
            if (buffer.Length != n)
            {
                throw new InvalidOperationException($"Invalid CSTP header length ({buffer.Length} bytes), should be {n} bytes");
            }

            buffer[0] = 0x53/*S*/;
            buffer[1] = 0x54/*T*/;
            buffer[2] = 0x46/*F*/;
            buffer[3] = 0x01;

            BinaryPrimitives.WriteUInt16BigEndian(buffer.Slice(4, 2), dataLength); // DataLength

            buffer[6] = (byte)type;
            buffer[7] = 0;
        }
        #endregion

        #region Helpers
        private (uint minimumConstraintsMtuSize, uint outputMaxSizeFromMtu) GetMaxOutputSizeForControlChannel()
        {
            // The control-channel unit is capped at 1400, and the output limit is ten units. For
            // example, a configured MTU of 1500 gives (1400, 14000).
            var minimumConstraintsMtu = Math.Min(1400u, TunnelConfiguration.CstpMtuSize);
            var outputMaxSizeFromMtu = 10 * minimumConstraintsMtu;
            return (minimumConstraintsMtu, outputMaxSizeFromMtu);
        }

        /// <summary>
        /// Spins up to 8 times with Thread.Yield, then waits on the event for up to 100 ms, and
        /// finally blocks on WriteAsync. The packet is always queued unless cancellation throws.
        /// The event is reset on the first failed try so that the later wait sees only signals that
        /// arrive after that try.
        /// </summary>
        private void QueueUdpPacketToSend(ByteArrayPool buffer)
        {
            var didWrite = false;

            for (var i = 0; i < 8; i++)
            {
                didWrite |= udpPacketsToSend.Writer.TryWrite(buffer);

                if (didWrite)
                {
                    break;
                }
                if (i == 0)
                {
                    udpPacketsToSendEvent.Reset();
                }
                if (!Thread.Yield())
                {
                    break;
                }
            }

            // Try once again
            didWrite = didWrite || udpPacketsToSend.Writer.TryWrite(buffer);

            if (!didWrite)
            {
                udpPacketsToSendEvent.Wait(TimeSpan.FromMilliseconds(100), cancellationToken);
                didWrite = udpPacketsToSend.Writer.TryWrite(buffer);
            }

            // Sometimes things should just wait
            if (!didWrite)
            {
                udpPacketsToSend.Writer.WriteAsync(buffer, cancellationToken).AsTask().Wait(cancellationToken);
            }
        }

        private async void RunDataChannelReadLoop(UdpClient udpClient)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // A new completion source per datagram lets either a transport cancel or the
                    // token interrupt a pending receive. The handler is always removed in finally
                    // so that handlers do not pile up.
                    TaskCompletionSource cts = new();
                    void Cancelling(object? sender, ConnectionCancelingEventArgs args)
                    {
                        cts.TrySetCanceled(args.CancellationToken);
                    }

                    RouteClientTransport!.Canceling += Cancelling;
                    try
                    {
                        using var cancellationTokenRegistration = cancellationToken.Register(s => cts.TrySetCanceled((CancellationToken)s!), cancellationToken);

                        // The buffer is sized 10 bytes above the largest tunnel MTU so that it can
                        // hold a full datagram with its header.
                        var buffer = ByteArrayPool.Rent(Constants.MaximumTunnelMtu + 10, out _);
                        var buffer2 = buffer.ByteArray.AsMemory();

                        var receiveTask = udpClient.ReceiveAsync(cancellationToken).AsTask();
                        if (await Task.WhenAny(receiveTask, cts.Task).ConfigureAwait(false) != receiveTask)
                        {
                            await cts.Task.ConfigureAwait(false);
                        }

                        var received = await receiveTask.ConfigureAwait(false);
                        var receivedSize = received.Buffer.Length;
                        received.Buffer.CopyTo(buffer2);
                        // Byte 6 of the datagram is the payload type field of the CSTP header.
                        var packetType = Framing.FramingOperationCodeFromOperationCode(buffer2.Span[6]);

                        buffer = buffer[..receivedSize];

                        // Only get the status from the TLS parent connection when the datagram is handled
                        await ReceivedEncapsulatedResponseFromDataChannel(buffer, packetType, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        RouteClientTransport!.Canceling -= Cancelling;
                    }
                }
            }
            catch
            {
            }
        }

        private async void RunDataChannelWriteLoop()
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var packet = await udpPacketsToSend.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        var currentTcpDecapsulatedTask = receivedEncapsulatedTcpPackets.CanReadAsync(cancellationToken);
                        var receivedSize = packet.ByteArray.Length;
                        // Writing repeats until the whole packet has been sent. Setting
                        // receivedSize to -1 ends the loop early on a timeout.
                        while (receivedSize > 0)
                        {
                            var status = GetStatus();
                            switch (status)
                            {
                                case DtlsSession.DtlsSocketState.Established:
                                {
                                    var header1 = new byte[8];
                                    WriteCstpHeader(header1, PayloadType.Data, (ushort)packet.Capacity);

                                    var usedMemoryPool = packet.BackingArrayPool.Memory[..(receivedSize > int.MaxValue ? int.MaxValue : receivedSize)];

                                    var (status1, bytesWritten) =
                                        await dtlsSession!.WritePacketquest(UdpConnectionAttemptTimeout, header1, usedMemoryPool, cancellationToken).ConfigureAwait(false);

                                    // A successful write while the tunnel is still connecting
                                    // moves progress to Connected. Disconnected is excluded so
                                    // that a late write cannot bring a torn-down tunnel back.
                                    if ((bytesWritten > 0 || status1 == DtlsSession.DtlsSocketState.Established)
                                        && connectionStatus.ConnectionProgress is not ConnectionProgressSteps.Connected and not ConnectionProgressSteps.Disconnected)
                                    {
                                        await UpdateConnectionStatus(status => status.ConnectionProgress = ConnectionProgressSteps.Connected).ConfigureAwait(false);
                                    }

                                    receivedSize -= bytesWritten;

                                    break;
                                }
                                case DtlsSession.DtlsSocketState.Timeout:
                                    {
                                        receivedSize = -1;

                                        await TryDisconnectTunnel("UDP Period Timeout").ConfigureAwait(false);

                                        break;
                                    }
                                default:
                                    {
                                        // When the session is not established, a downgrade is
                                        // tried only after stream data becomes readable. Otherwise
                                        // it waits 50 ms and checks again.
                                        if ((await Task.WhenAny(Task.Delay(50), currentTcpDecapsulatedTask).ConfigureAwait(false)) == currentTcpDecapsulatedTask)
                                        {
                                            currentTcpDecapsulatedTask = receivedEncapsulatedTcpPackets.CanReadAsync(cancellationToken);

                                            var (status1, bytesWritten) = await dtlsSession!.TryDowngradeConnection(cancellationToken).ConfigureAwait(false);

                                            receivedSize = status1 == DtlsSession.DtlsSocketState.Timeout ? -1 : receivedSize - bytesWritten;
                                        }

                                        // DTLS connection is closed, queue DPD to establish connection
                                        if (dtlsSession!.IsInDowngradedState)
                                        {
                                            var dpdPacket = await CreateDpdRequestPacket(dtlsSession!, cancellationToken).ConfigureAwait(false);

                                            QueueUdpPacketToSend(dpdPacket);
                                        }

                                        break;
                                    }
                            }
                        }

                        packet.ReturnToPool();
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the packet is queued again instead of being dropped. The
                        // one-second delay keeps this from turning into a tight retry loop.
                        QueueUdpPacketToSend(packet);

                        await Task.Delay(1000, cancellationToken);
                    }
                }
            }
            catch (Exception e)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                AnotarLogger.Error(e, "Exception in RunDataChannelWriteLoop");
            }
        }

        /// <summary>
        /// The session is cleared under the lock and disposed outside it, so other threads never
        /// see a session that is being disposed.
        /// </summary>
        private void CloseDtlsSession()
        {
            DtlsSession? closingDtlsSession;
            lock (lockObject)
            {
                closingDtlsSession = dtlsSession;
                dtlsSession = null;
            }

            closingDtlsSession?.Dispose();
        }

        private (uint outputMaxSizeFromMtu, uint minimumConstraintsMtuSize) GetMaxOutputSizeForDataChannel()
        {
            DtlsSession? closingDtlsSession;
            lock (lockObject)
            {
                closingDtlsSession = dtlsSession;
            }

            if (closingDtlsSession == null)
            {
                // A size cannot be worked out without a session, so callers must hold an active
                // DTLS session.
                throw new InvalidOperationException("Can not calculate sizes without DTLS session");
            }

            var mtu = closingDtlsSession.GetMaxMtu();
            if (TunnelConfiguration.CstpMtuBaseSize > 0)
            {
                mtu = Math.Min(mtu, TunnelConfiguration.CstpMtuBaseSize);
            }

            // The overhead is 8 bytes of CSTP header plus 20 plus 1, and one more byte is taken
            // off. For example, an MTU of 1400 gives 1400 - 29 - 1 = 1370 before the DTLS cap is
            // applied.
            int headerBytes = 8/* CSTP header */ + 20 + 1;
            var maxSizeV = mtu - headerBytes - 1;

            if (TunnelConfiguration.DtlsMtuSize > 0)
            {
                maxSizeV = Math.Min(maxSizeV, TunnelConfiguration.DtlsMtuSize);
            }

            return ((uint)maxSizeV, mtu);
        }
        #endregion
    }
}
