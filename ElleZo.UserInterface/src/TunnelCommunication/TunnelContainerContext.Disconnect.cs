/*
 * Tears down a tunnel connection and provides helpers for packet framing, sizing and queuing.
 * Disconnect combines the instance token with the caller's token, cancels any in-flight connect
 * attempts, and takes the writer lock. It then disconnects the transports and, whatever their
 * outcome, resets state, drains the three packet channels back to their pools and marks the
 * connection Disconnected. FlushDecapsulatedPackets writes queued packets through
 * writeDataOperation, and QueueDisconnectPacket enqueues an empty Disconnect payload. The
 * remaining helpers write the CSTP header, compute control and data channel size limits, push UDP
 * buffers into the send channel and close the DTLS session, sharing lockObject with Disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using NLog;
using ElleZo.Common;
using ElleZo.UserInterface.Services.Credentials;
using ElleZo.UserInterface.Services.Dialogs;
using Windows.Security.Credentials;
using System.Net.Security;
using System.Net.Http.Headers;
using IdentityModel.OidcClient;
using ElleZo.Shared.Framing.WrappedTypes;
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
using ElleZo.UserInterface.Dtls;
using System.Security.Authentication;
using ElleZo.Common.Streams;
using ElleZo.UserInterface.Models.ConnectionProgress;
using Windows.Security.ExchangeActiveSyncProvisioning;
using ElleZo.UserInterface.Services.Notification;
using Windows.System;

namespace ElleZo.UserInterface.TunnelCommunication
{
    public sealed partial class TunnelContainerContext : IDisposable
    {
        /// <summary>
        /// Elapsed-time tracker whose stopwatch starts on construction; the lock keeps a restart on
        /// one thread from racing a read on another.
        /// </summary>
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
        /// Each entry is written as a TunnelUserDataResponse packet header, then a HandleUserData
        /// framing header carrying Item2.Length, then the payload when that length is non-zero.
        /// Per-packet writes ignore cancellation, but the final flush uses the instance-wide
        /// cancellationToken field.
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

                    // Both pooled objects go back only after their bytes are written; clearing the
                    // list afterwards keeps a later flush from returning them twice.
                    packet.Item1.ReturnToPool();
                    PacketHeaderHelpers.ReturnPacketHeader(packet.Item2);
                }
                toWriteFlushing.Clear();

                await stream.FlushAsync(cancellationToken);
            }, cancellationToken).AsTask();
        }

        public async Task Disconnect(CancellationToken cancellationToken)
        {
            // Linking lets either the instance-wide token or the caller's token abort the lock
            // wait and the transport teardown.
            using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken);
            cancellationToken = combinedCancellationTokenSource.Token;

            // The writer-lock request is queued before the attempts are cancelled and awaited only
            // afterwards. A connect attempt still holding the lock can therefore finish and
            // release it.
            var disconnectRequestMutexTask = mutex.WriterLockAsync(cancellationToken);

            // ToList snapshots the keys so cancelling cannot clash with attempts adding or
            // removing their sources at the same time.
            foreach (var currentCancellationToken in currentConnectCancellationTokenSources.Keys.ToList())
            {
                // An attempt that ended after the snapshot has disposed its source already.
                try
                {
                    currentCancellationToken.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            using (await disconnectRequestMutexTask.ConfigureAwait(false))
            {
                // Set only while transports are torn down; the finally block clears it even when
                // teardown fails.
                isDisconnecting = true;
                try
                {
                    await DisconnectTransports(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Runs in finally, so state is reset even if DisconnectTransports throws or is
                    // cancelled.
                    ResetSockets();
                    HasDoneHandshake = false;
                    IsConnected = false;
                    isDisconnecting = false;

                    // TryRead drains only what is queued right now without waiting; every drained
                    // item still holds pooled buffers that must be returned.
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
                        // Swapped under lockObject so bytes left over from the old session are
                        // never read by the next one.
                        receivedEncapsulatedTcpPackets = new MemoryQueueBufferStream();
                    }

                    // Reported last, after all state has been reset, so observers see Disconnected
                    // only once cleanup is done.
                    await UpdateConnectionStatus(connectionStatus =>
                    {
                        connectionStatus.ConnectionProgress = ConnectionProgressSteps.Disconnected;
                    }).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds a zero-length frame, so the PayloadType alone carries the meaning. The cast keeps
        /// only the low byte of transportAffinity: 256 becomes 0. WriteAsync waits while the
        /// channel is full and throws if the token is cancelled.
        /// </summary>
        private async Task QueueDisconnectPacket(int transportAffinity, CancellationToken cancellationToken)
        {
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


        #region Internal workings

        /// <summary>
        /// Throws unless the span is exactly CstpHeaderLength long, then fills offsets 0 to 7. For
        /// dataLength 1300 (0x0514), buffer[4] is 0x05 and buffer[5] is 0x14.
        /// </summary>
        internal static void WriteCstpHeader(Span<byte> buffer, PayloadType type, ushort dataLength)
        {
            // Head is:
            // @offset 4 - 2b (BE) payload length
            // @offset 6 - 1b payload type
            // @offset 7 - 1b = 0

            if (buffer.Length != CstpHeaderLength)
            {
                throw new InvalidOperationException($"Invalid CSTP header length ({buffer.Length} bytes), should be {CstpHeaderLength} bytes");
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
        /// <summary>
        /// The MTU is capped at 1400 and the output limit is ten times that. A CstpMtuSize of 1500
        /// gives (1400, 14000); 1200 gives (1200, 12000).
        /// </summary>
        internal (uint minimumConstraintsMtuSize, uint outputMaxSizeFromMtu) GetMaxOutputSizeForControlChannel()
        {
            var minimumConstraintsMtu = Math.Min(1400u, TunnelConfiguration.CstpMtuSize);
            var outputMaxSizeFromMtu = 10 * minimumConstraintsMtu;
            return (minimumConstraintsMtu, outputMaxSizeFromMtu);
        }

        /// <summary>
        /// Escalates from cheap to blocking. It tries up to eight TryWrites, yielding in between,
        /// and stops early if Yield finds no other thread to run. It then retries once, waits up to
        /// 100 ms on udpPacketsToSendEvent, and finally blocks the calling thread on WriteAsync.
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
                    // Reset after the first failure, so the following Wait responds to a signal
                    // raised after this point.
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
                // Throws OperationCanceledException if the instance token is cancelled during the
                // wait.
                udpPacketsToSendEvent.Wait(TimeSpan.FromMilliseconds(100), cancellationToken);
                didWrite = udpPacketsToSend.Writer.TryWrite(buffer);
            }

            // Sometimes things should just wait
            if (!didWrite)
            {
                udpPacketsToSend.Writer.WriteAsync(buffer, cancellationToken).AsTask().Wait(cancellationToken);
            }
        }

        /// <summary>
        /// The session is detached under the lock and disposed outside it, so dispose work never
        /// holds lockObject; udpConnected drops together with the reference.
        /// </summary>
        private void CloseDtlsSession()
        {
            DtlsSession? closingDtlsSession;
            lock (lockObject)
            {
                closingDtlsSession = dtlsSession;
                dtlsSession = null;
                udpConnected = false;
            }

            closingDtlsSession?.Dispose();
        }

        /// <summary>
        /// The tuple is (max payload, MTU), the reverse order of GetMaxOutputSizeForControlChannel.
        /// </summary>
        internal (uint outputMaxSizeFromMtu, uint minimumConstraintsMtuSize) GetMaxOutputSizeForDataChannel()
        {
            DtlsSession? currentDtlsSession;
            lock (lockObject)
            {
                currentDtlsSession = dtlsSession;
            }

            // Hit when no DTLS session exists, for example after CloseDtlsSession.
            if (currentDtlsSession == null)
            {
                throw new InvalidOperationException("Can not calculate sizes without DTLS session");
            }

            var mtu = currentDtlsSession.GetMaxMtu();
            // The configuration overrides apply only when positive; zero or less leaves the DTLS
            // value untouched.
            if (TunnelConfiguration.CstpMtuBaseSize > 0)
            {
                mtu = Math.Min(mtu, TunnelConfiguration.CstpMtuBaseSize);
            }

            int headerBytes = CstpHeaderLength + 20 + 1;
            // With a DTLS MTU of 1400 and no overrides, the result is 1400 − (CstpHeaderLength +
            // 21) − 1.
            var maxSize = mtu - headerBytes - 1;

            if (TunnelConfiguration.DtlsMtuSize > 0)
            {
                maxSize = Math.Min(maxSize, TunnelConfiguration.DtlsMtuSize);
            }

            return ((uint)maxSize, mtu);
        }
        #endregion
    }
}
