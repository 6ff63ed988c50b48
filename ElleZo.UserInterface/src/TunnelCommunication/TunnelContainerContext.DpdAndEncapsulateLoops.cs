/*
 * Runs the two background loops that keep a connected tunnel alive and push outgoing packets onto
 * its transports. The dead-peer-detection loop compares each transport's elapsed time against its
 * configured interval. It queues empty keepalive packets onto packetsToEncapsulateChannel once a
 * transport reaches its interval, and restarts the tunnel when the transport stays quiet too long.
 * The encapsulate loop drains that same channel and sends each packet one of two ways: through the
 * DTLS session, or with a CSTP header through the buffered TLS control-channel stream, which it
 * flushes periodically and whenever the channel runs dry. Both loops stop when cancellationToken
 * is cancelled, and packets' pooled buffers and headers are returned after handling.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using NLog;

using ElleZo.Common;
using ElleZo.Common.Enums;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.UserInterface.Dtls;

namespace ElleZo.UserInterface.TunnelCommunication
{
    public sealed partial class TunnelContainerContext : IDisposable
    {
        /// <summary>
        /// Runs until cancellation or an unexpected exception; being async void, it reports
        /// problems only through the log, never to a caller.
        /// </summary>
        internal async void RunDpdLoop()
        {
            try
            {
                // False until the first pass after (re)connecting, which restarts every context's
                // stopwatch so elapsed time counts from the connection rather than from before it.
                bool stopwatchesRestarted = false;
                // Slot 0 holds the TCP (CSTP) interval and slot 1 the UDP (DTLS) interval,
                // matching the index of each entry in dpdContexts.
                var dpdTimers = new TimeSpan[dpdContexts.Length];
                // Sleep between passes; it switches to DpdSendInterval once any transport reaches
                // its interval and keeps that value afterwards.
                var dpdTimer = DpdLoopInterval;
                while (true)
                {
                    if (IsConnected)
                    {
                        if (stopwatchesRestarted)
                        {
                            // A zero interval turns checking off for that slot; it comes from
                            // missing configuration or, for UDP, from a transport that is not
                            // connected.
                            dpdTimers[0] = TunnelConfiguration?.CstpDpd ?? TimeSpan.Zero;
                            dpdTimers[1] = udpConnected
                                ? TunnelConfiguration?.DtlsDpd ?? TimeSpan.Zero
                                : TimeSpan.Zero;
                            for (int i = 0; i < dpdContexts.Length; ++i)
                            {
                                var context = dpdContexts[i];
                                var timer = dpdTimers[i];
                                if (timer > TimeSpan.Zero)
                                {
                                    var elapsed = context.GetElapsed();
                                    if (elapsed >= timer)
                                    {
                                        // Worked example with, say, a 30 s interval, 1 s loop
                                        // interval and 10 s dead timeout: keepalives are queued
                                        // from 30 s of elapsed time on, and at 41 s the transport
                                        // is declared dead.
                                        var timeout = DpdLoopInterval + DpdConsiderDeadTimeout + timer;
                                        if (timeout <= elapsed)
                                        {
                                            var description =
                                                $"No traffic has been received for transport {i} ({(i == 0 ? "TCP" : "UDP")}) for {elapsed} time, transport is considered dead";
                                            AnotarLogger.Error("Method: 'Void RunDpdLoop()'. Line: ~68. " + description);
                                            await TryRestartTunnel();
                                        }
                                        else
                                        {
                                            // An empty buffer with a zero-length slice; header
                                            // Length is set to 0 to match it, since the
                                            // encapsulate loop throws when header length and
                                            // payload length differ.
                                            var byteArray = new ByteArrayPool(0);
                                            var memory = byteArray.ByteArray.AsMemory();
                                            var payload = memory.Slice(0, 0);
                                            var wrappedHeader = PacketHeaderHelpers.BorrowWrappedVpnPacketBufferHeader();
                                            wrappedHeader.Capacity = int.MaxValue;
                                            wrappedHeader.Length = payload.Length;
                                            wrappedHeader.Status = 0;
                                            // Affinity picks the route in the encapsulate loop: 1
                                            // goes over DTLS while UDP is connected, 0 over the
                                            // TLS control channel.
                                            wrappedHeader.TransportAffinity = (byte)i;
                                            wrappedHeader.VpnAppId = null;
                                            wrappedHeader.VpnAppIdType = 0;
                                            wrappedHeader.PayloadType = PayloadType.ControlKeepAlive;
                                            await packetsToEncapsulateChannel.Writer.WriteAsync((wrappedHeader, byteArray, payload), cancellationToken);
                                        }
                                        dpdTimer = DpdSendInterval;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The first connected pass only restarts the stopwatches; checks begin
                            // on the next pass, one delay later.
                            stopwatchesRestarted = true;
                            foreach (var context in dpdContexts)
                                context.RestartStopwatch();
                        }
                    }
                    else
                    {
                        stopwatchesRestarted = false;
                        // Waits until connected; ConfigureAwait(false) lets the loop resume on any
                        // thread.
                        await isConnectedEvent.WaitAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                    }
                    await Task.Delay(dpdTimer, cancellationToken);
                }
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation ends the loop quietly; any other exception is logged as fatal and
                // also ends it, with no restart from here.
                AnotarLogger.DebugException("Method: 'Void RunDpdLoop()'. Line: ~119. " + "Operation cancelled", ex);
            }
            catch (Exception ex)
            {
                AnotarLogger.FatalException("Method: 'Void RunDpdLoop()'. Line: ~125. " + "Unhandled exception", ex);
            }
        }

        async void RunEncapsulateLoop()
        {
            try
            {
                // Measures time since the last flush made while packets keep arriving.
                var stopwatch = Stopwatch.StartNew();
                // Under steady traffic, the buffered control stream is flushed on the first read
                // after this delay passes instead of after every packet.
                var flushDelay = TimeSpan.FromMilliseconds(20d);
                while (cancellationToken.IsCancellationRequested == false)
                {
                    if (packetsToEncapsulateChannel.Reader.TryRead(out var packetAndPayload))
                    {
                        if (stopwatch.Elapsed > flushDelay)
                        {
                            if (controlChannelTlsStreamBufferedWrite is { } controlChannelStream)
                                try
                                {
                                    await controlChannelStream.FlushAsync(cancellationToken);
                                }
                                catch (Exception ex)
                                {
                                    AnotarLogger.ErrorException("Method: 'Void RunEncapsulateLoop()'. Line: ~177. " + "Control channel flush failed", ex);
                                    await TryRestartTunnel();
                                }
                            stopwatch.Restart();
                        }
                    }
                    else
                    {
                        // The channel is empty, so buffered data is flushed now rather than held
                        // while idle; this path does not restart the stopwatch.
                        if (controlChannelTlsStreamBufferedWrite is { } controlChannelStream)
                            try
                            {
                                await controlChannelStream.FlushAsync(cancellationToken);
                            }
                            catch (Exception ex)
                            {
                                AnotarLogger.ErrorException("Method: 'Void RunEncapsulateLoop()'. Line: ~199. " + "Control channel flush failed", ex);
                                await TryRestartTunnel();
                            }
                        // False means the channel has been completed and drained, which ends the
                        // loop.
                        if (!await packetsToEncapsulateChannel.Reader.WaitToReadAsync(cancellationToken: cancellationToken))
                            break;
                        packetAndPayload = await packetsToEncapsulateChannel.Reader.ReadAsync(cancellationToken: cancellationToken);
                    }
                    // Signalled after every item taken off the channel, whichever path read it.
                    packetsToEncapsulateChannelEvent.Set();
                    var (wrappedHeader, byteArrayPool, payloadMemory) = packetAndPayload;
                    // Read once into a local so the whole packet uses the same stream even if the
                    // field changes meanwhile.
                    var controlChannelBufferedWrite = controlChannelTlsStreamBufferedWrite;
                    if (controlChannelBufferedWrite == null)
                    {
                        if (AnotarLogger.IsDebugEnabled)
                        {
                            AnotarLogger.Debug("Method: 'Void RunEncapsulateLoop()'. Line: ~225. " + "No control channel TLS Stream Buffered Write found");
                        }
                        // Without a control channel the packet is dropped, and its buffers go back
                        // here, as the finally block below is not reached.
                        byteArrayPool.ReturnToPool();
                        PacketHeaderHelpers.ReturnPacketHeader(wrappedHeader);
                        continue;
                    }
                    // With no header only the byte array can be returned, and the finally block is
                    // not reached.
                    if (wrappedHeader is null)
                    {
                        AnotarLogger.Error("Method: 'Void RunEncapsulateLoop()'. Line: ~234. " + "No packet header found");
                        byteArrayPool.ReturnToPool();
                        continue;
                    }
                    try
                    {
                        // While disconnecting or disconnected, application data is dropped but
                        // control packets such as keepalives still go out; continue here still
                        // runs the finally block, returning the buffers.
                        if (isDisconnecting || !isConnected)
                            if (wrappedHeader.PayloadType == PayloadType.Application)
                                continue;
                        // Exceptions thrown in this block land in the catch below, which logs and
                        // restarts the tunnel.
                        if (wrappedHeader.Length != payloadMemory.Length)
                            throw new InvalidOperationException($"Invalid length, should be equal; packet header length: {wrappedHeader.Length}; payload's length: {payloadMemory.Length}");
                        // The condition reduces to application data, or any other payload with
                        // affinity 1. Without UDP, application data falls to the TCP branch, while
                        // affinity-1 control packets match neither branch and are dropped.
                        if (udpConnected
                            && (wrappedHeader.PayloadType == PayloadType.Application
                                || wrappedHeader.PayloadType != PayloadType.Application && wrappedHeader.TransportAffinity == 1))
                        {
                            DtlsSession? session;
                            // The session is read under lockObject; a missing session throws and
                            // leads to a tunnel restart.
                            lock (lockObject)
                                session = dtlsSession ?? throw new InvalidOperationException("No DTLS session found");
                            // An array-backed payload is encrypted straight from its segment;
                            // otherwise it is copied into a rented array, and only
                            // payloadMemory.Length bytes are passed because Rent may return a
                            // larger array.
                            if (MemoryMarshal.TryGetArray<byte>(payloadMemory, out var segment) && segment.Array is not null)
                                session.Encrypt(wrappedHeader.PayloadType, segment.Array, segment.Offset, segment.Count);
                            else
                            {
                                var tempBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(payloadMemory.Length);
                                try
                                {
                                    payloadMemory.CopyTo(tempBuffer);
                                    session.Encrypt(wrappedHeader.PayloadType, tempBuffer, 0, payloadMemory.Length);
                                }
                                finally { System.Buffers.ArrayPool<byte>.Shared.Return(tempBuffer); }
                            }
                        }
                        else if (wrappedHeader.PayloadType == PayloadType.Application
                                 || wrappedHeader.PayloadType != PayloadType.Application && wrappedHeader.TransportAffinity == 0)
                        {
                            // Example with, say, a 1500-byte frame and an 8-byte header: payloads
                            // up to 1492 bytes pass, and 1493 throws.
                            int frameSize = this.frameSize;
                            int headerSize = CstpHeaderLength;
                            int length = payloadMemory.Length;
                            int frameSizePlusLength = length + headerSize;
                            if (frameSizePlusLength > frameSize)
                                throw new InvalidOperationException($"Encapsulated packet is too big ({frameSizePlusLength} bytes) to fit in max frame size ({frameSize} bytes)");
                            // The header goes out as a separate write from its own pooled buffer,
                            // returned right after; both writes sit in the buffered stream until
                            // the loop flushes.
                            var byteArray = new ByteArrayPool(headerSize);
                            WriteCstpHeader(byteArray.ByteArray.AsSpan(0, byteArray.ActualLength), wrappedHeader.PayloadType, (ushort)length);
                            await controlChannelBufferedWrite.WriteAsync(byteArray.ByteArray.AsMemory(0, byteArray.ActualLength), cancellationToken);
                            byteArray.ReturnToPool();
                            await controlChannelBufferedWrite.WriteAsync(payloadMemory, cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        AnotarLogger.ErrorException($"Method: 'Void RunEncapsulateLoop()'. Line: ~341. " + $"Failed to encapsulate packet from channel; {payloadMemory.Length} bytes", ex);
                        await TryRestartTunnel();
                    }
                    finally
                    {
                        // Runs for every packet that reached the try, whether sent, skipped or
                        // failed.
                        byteArrayPool.ReturnToPool();
                        PacketHeaderHelpers.ReturnPacketHeader(wrappedHeader);
                    }
                }
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                AnotarLogger.DebugException("Method: 'Void RunEncapsulateLoop()'. Line: ~355. " + "Operation cancelled", ex);
            }
            catch (Exception ex)
            {
                // An unexpected error outside the per-packet handling ends the loop after a tunnel
                // restart is attempted.
                AnotarLogger.ErrorException("Method: 'Void RunEncapsulateLoop()'. Line: ~361. " + "Unhandled exception", ex);
                await TryRestartTunnel();
            }
        }
    }
}
