/*
 * Two background loops of the tunnel context move data-channel traffic. The decapsulate loop
 * drains encapsulated packets from packetsToDecapsulateChannel. Channel 1 packets go into the
 * current DTLS session and channel 0 packets go into a TCP byte stream. It then pulls whole
 * packets back out, first from DTLS and then by parsing the TCP framing, and dispatches each one
 * by payload type. Data packets are batched and flushed in the background with two alternating
 * lists, and DPD requests are echoed through packetsToEncapsulateChannel. The write loop drains
 * udpPacketsToSend in batches, sends them on the data-channel UDP socket, and returns every buffer
 * to its pool.
 */
using ElleZo.Common;
using ElleZo.Common.Enums;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.UserInterface.Dtls;
using ElleZo.UserInterface.Resources;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable IDE0060 // Remove unused parameter

namespace ElleZo.UserInterface.TunnelCommunication;
public sealed partial class TunnelContainerContext : IDisposable
{
    // Decapsulate thread; takes data from receivedEncapsulatedPackets and decapsulates; puts into receivedTunnelPackets
    internal async void RunDecapsulateLoop()
    {
      // Holds the previous batch's flush so the next batch can be filled while it runs; it starts
      // completed so the first await returns at once.
      var flushTask = Task.CompletedTask;

      try
      {
        // Two lists alternate: one is filled during a pass while the other may still be read by
        // the running flush.
        var packetsToFlush = new List<(ByteArrayPool, WrappedVpnPacketBufferHeader, Memory<byte>)>();
        var packetsToFlushNext = new List<(ByteArrayPool, WrappedVpnPacketBufferHeader, Memory<byte>)>();

        // Ends normally when the channel is completed, and cancellation surfaces as the
        // OperationCanceledException caught below.
        while (await packetsToDecapsulateChannel.Reader.WaitToReadAsync(cancellationToken))
        {
          DtlsSession? dtlsSession = null;
          // The session is read once under the lock and used for the whole pass, so a session swap
          // on another thread takes effect only on the next pass.
          lock (lockObject)
          {
            dtlsSession = this.dtlsSession;
          }

          {
            var hadNoDtlsSession = false;
            var packetsDrained = 0;
            // The increment runs before TryRead, so at most 512 packets are moved per pass before
            // parsing starts, keeping one burst from delaying processing indefinitely.
            while (packetsDrained++ < 512 && packetsToDecapsulateChannel.Reader.TryRead(out var decapsulatePacket))
            {
              var (dataChannel, byteArrayPool) = decapsulatePacket;

              try
              {
                switch (dataChannel)
                {
                  case 1: // DTLS
                    if (dtlsSession == null)
                    {
                      // Only the first DTLS packet without a session in a pass is thrown and
                      // logged; later ones in the same pass are skipped silently by continue.
                      if (!hadNoDtlsSession)
                      {
                        hadNoDtlsSession = true;
                        throw new InvalidOperationException("No DTLS session found");
                      }
                      else
                        continue;
                    }
                    dtlsSession.EnqueueRawReceivedPacket(byteArrayPool);
                    break;

                  case 0: // TCP
                    receivedEncapsulatedTcpPackets.Write(byteArrayPool);
                    break;
                }
              }
              catch (Exception ex)
              {
                AnotarLogger.Error(ex, $"Failed to decapsulate packet from channel; {byteArrayPool.ActualLength} bytes");
              }
            }

            // Signals the event after each drain pass, whether or not any packet was read.
            packetsToDecapsulateChannelEvent.Set();
          }

          // UDP is skipped when it is not connected or no session exists; once a DTLS read comes
          // back empty, the rest of the pass reads only from TCP.
          var shouldUseTcp = !udpConnected || dtlsSession == null;
          while (true)
          {
            ByteArrayPool? receivedPooledPacket = null;
            PayloadType? payloadType = null;
            Memory<byte> receivedPacket = default;

            if (!shouldUseTcp)
            {
              // The read buffer is at least 1600 bytes, e.g. frameSize 1400 gives 1600 and
              // frameSize 2000 gives 2000.
              receivedPooledPacket = dtlsSession!.Read(Math.Max(frameSize, 1600));
              if (receivedPooledPacket != null)
              {
                // Byte 0 of a decrypted DTLS record is the payload type, and the remaining
                // ActualLength-1 bytes are the payload.
                payloadType = (PayloadType)receivedPooledPacket.Value.ByteArray[0];
                receivedPacket = receivedPooledPacket.Value.ByteArray.AsMemory(1, receivedPooledPacket.Value.ActualLength-1);
              }
              else
              {
                shouldUseTcp = true;
              }
            }

            // The header is peeked rather than read, so a packet whose body has not fully arrived
            // stays in the stream and is retried on a later pass.
            if (shouldUseTcp && receivedEncapsulatedTcpPackets.CanReadAtLeast(CstpHeaderLength))
            {
              var headerByteArrayPool = new ByteArrayPool(CstpHeaderLength);
              try
              {
                var headerResult = receivedEncapsulatedTcpPackets.Peek
                (
                  headerByteArrayPool.ByteArray, 0,
                  headerByteArrayPool.ActualLength
                );
                if (headerResult != headerByteArrayPool.ActualLength)
                {
                  AnotarLogger.Trace($"Not enough data yet (got {headerResult} bytes, need {headerByteArrayPool.ActualLength} bytes)");
                }
                else
                {
                  // Parse the header
                  if (headerByteArrayPool.ByteArray[0] != (byte)'S'
                      || headerByteArrayPool.ByteArray[1] != (byte)'T'
                      || headerByteArrayPool.ByteArray[2] != (byte)'F'
                      || headerByteArrayPool.ByteArray[3] != 1)
                  {
                    // This throw and the two below are not caught by the per-packet handler
                    // further down; they reach the outer catch, which ends the loop and restarts
                    // the tunnel.
                    throw new InvalidOperationException("Error in OpenConnect header prefix.");
                  }

                  // The payload length is big-endian in bytes 4 and 5, e.g. 0x05, 0xDC gives 1500.
                  var payloadLength =
                    (UInt16)(
                        headerByteArrayPool.ByteArray[5]
                      | headerByteArrayPool.ByteArray[4] << 8
                    );

                  payloadType = (PayloadType)headerByteArrayPool.ByteArray[6];

                  if (headerByteArrayPool.ByteArray[7] != 0)
                  {
                    // Error in last byte of OpenConnect header.
                    throw new InvalidOperationException("Error in last byte of OpenConnect header.");
                  }

                  // For a 1500-byte payload the whole header plus payload must be buffered before
                  // it is consumed, otherwise nothing is read this round.
                  var neededEntirePacketSize = payloadLength + CstpHeaderLength;
                  if (!receivedEncapsulatedTcpPackets.CanReadAtLeast(neededEntirePacketSize))
                  {
                    AnotarLogger.Trace($"Not enough data yet (need {neededEntirePacketSize} bytes)");
                  }
                  else
                  {
                    receivedPooledPacket = new ByteArrayPool(neededEntirePacketSize);
                    var readResult = receivedEncapsulatedTcpPackets.Read(receivedPooledPacket.Value.ByteArray, 0, receivedPooledPacket.Value.ActualLength);
                    if (readResult != receivedPooledPacket.Value.ActualLength)
                    {
                      throw new InvalidOperationException($"Expected to read {receivedPooledPacket.Value.ActualLength} bytes, but read {readResult} bytes");
                    }
                    // The payload view skips the header but shares the pooled array, so the array
                    // must stay out of the pool while the view is in use.
                    receivedPacket = receivedPooledPacket.Value.ByteArray
                      .AsMemory(CstpHeaderLength, receivedPooledPacket.Value.ActualLength-CstpHeaderLength);
                  }
                }
              }
              finally
              {
                headerByteArrayPool.ReturnToPool();
              }
            }

            // Ownership moves elsewhere for data packets, which go to the flush list, and DPD
            // requests, which go to the encapsulate channel. Every other case, including each
            // continue, returns the buffer in the finally block.
            var returnToPool = true;
            try
            {
              if (!payloadType.HasValue || !receivedPooledPacket.HasValue)
              {
                // Reached when neither DTLS nor the TCP stream produced a complete packet, which
                // ends this pass.
                break; // Out of loop
              }

              // Replies and DPD bookkeeping use the transport the packet arrived on: 0 for TCP, 1
              // for DTLS.
              var dataChannel = shouldUseTcp ? (byte)0 : (byte)1;
              switch (payloadType.Value)
              {
                case PayloadType.AC_PKT_DATA:
                  {
                    if (isDisconnecting || !isConnected)
                      continue;

                    var header = PacketHeaderHelpers.BorrowWrappedVpnPacketBufferHeader();
                    // A payload larger than frameSize is marked Fragmented with Length 0, e.g.
                    // 1500 bytes against a frameSize of 1400.
                    var status = receivedPacket.Length <= frameSize ? WrappedVpnPacketBufferStatus.Ok : WrappedVpnPacketBufferStatus.Fragmented;
                    header.Capacity = int.MaxValue;
                    header.Length = status == WrappedVpnPacketBufferStatus.Ok ? receivedPacket.Length : 0;
                    header.Status = status;
                    header.TransportAffinity = dataChannel;
                    header.VpnAppId = null;
                    header.VpnAppIdType = WrappedVpnAppIdType.None;

                    packetsToFlush.Add((receivedPooledPacket.Value, header, receivedPacket));
                    returnToPool = false; // Prevent return to pool!
                  }
                  break;

                case PayloadType.AC_PKT_DPD_OUT:
                  {
                    var header = PacketHeaderHelpers.BorrowWrappedVpnPacketBufferHeader();
                    var status = receivedPacket.Length <= frameSize ? WrappedVpnPacketBufferStatus.Ok : WrappedVpnPacketBufferStatus.Fragmented;
                    header.Capacity = int.MaxValue;
                    header.Length = status == WrappedVpnPacketBufferStatus.Ok ? receivedPacket.Length : 0;
                    header.Status = status;
                    header.TransportAffinity = dataChannel;
                    header.VpnAppId = null;
                    header.VpnAppIdType = WrappedVpnAppIdType.None;
                    // A DPD request is answered by echoing its own payload back with the type
                    // changed to a response, on the same transport.
                    header.PayloadType = PayloadType.AC_PKT_DPD_RESP;

                    await packetsToEncapsulateChannel.Writer.WriteAsync((header, receivedPooledPacket.Value, receivedPacket), cancellationToken);
                    returnToPool = false;
                  }
                  break;

                case PayloadType.AC_PKT_DPD_RESP:
                  if (isDisconnecting)
                    continue;

                  // Restarts the liveness timer of the transport that delivered the response;
                  // dpdContexts is indexed by 0 or 1.
                  dpdContexts[dataChannel].RestartStopwatch();
                  break;

                case PayloadType.AC_PKT_DISCONNECT:
                  // when the server intends to terminate such a session it can set the packet type to 0x5,
                  // and send the disconnect packet. The one octet payload will contain a reason code.

                  var reason = 0;
                  // The reason is the first payload byte; an empty payload leaves it at 0, which
                  // falls through to the default message.
                  if (!receivedPacket.IsEmpty)
                  {
                    reason = Convert.ToInt32(receivedPacket.ToArray()[0]);
                  }

                  var disconnectMessage = string.Empty;
                  switch (reason)
                  {
                    case 4: // 0x4: The server terminated the client connection due to being idle.
                      disconnectMessage = StringResources.DisconnectMessager_Server_Idle();
                      break;
                    case 5: // 0x5: he server terminated the client connection due to exceeding the maximum configured session length.
                      disconnectMessage = StringResources.DisconnectMessager_Server_MaxSessionLenght();
                      break;
                    case 6: // 0x6: The server terminated the client connection due to other reasons.
                    case 7: // 0x7: The server terminated the client connection due to a user forcing a log out.
                      disconnectMessage = StringResources.DisconnectMessager_Server_ForceLogout();
                      break;
                    default:
                      disconnectMessage = StringResources.DisconnectMessager_Server_Unkown();
                      break;
                  }

                  AnotarLogger.Warn($"Got disconnect message with reason: {reason} ({disconnectMessage})");
                  await TryDisconnectTunnel(disconnectMessage);
                  break;

                case PayloadType.AC_PKT_COMPRESSED:
                  AnotarLogger.Warn("Unsupported compressed data");
                  break;

                case PayloadType.AC_PKT_TERM:
                  AnotarLogger.Warn("Got terminate message");
                  break;

                case PayloadType.AC_PKT_KEEPALIVE:
                  break;

                default:
                  AnotarLogger.Info($"Unknown payload type: {payloadType.Value}");
                  break;
              }
            }
            catch (Exception ex)
            {
              AnotarLogger.Error(ex, $"Failed to process decapsulated packet; Payload type: {payloadType!.Value}");
            }
            finally
            {
              if (returnToPool)
                receivedPooledPacket?.ReturnToPool();
            }
          }

          // The previous flush must finish before the swap, otherwise the list it is reading would
          // be refilled on the next pass.
          await flushTask;
          (packetsToFlush, packetsToFlushNext) = (packetsToFlushNext, packetsToFlush);
          flushTask = FlushDecapsulatedPackets(packetsToFlushNext);
          // Clears the local copy; the session is read again under the lock at the start of the
          // next pass.
          dtlsSession = null;
        }
      }
      catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
      {
        AnotarLogger.Debug(ex, $"Operation cancelled");
      }
      catch (Exception ex)
      {
        AnotarLogger.Error(ex, $"Unhandled exception");
        // Any failure other than cancellation ends this loop and asks for a tunnel restart.
        await TryRestartTunnel();
      }
      finally
      {
        try
        {
          // Waits for the last outstanding flush even on cancellation or error, so its failure is
          // logged rather than lost.
          await flushTask;
        }
        catch (Exception ex)
        {
          AnotarLogger.Error(ex, $"Unhandled exception while doing final flush");
        }
      }
    }

    // Write data channel UDP thread; grabs buffer packets from udpPacketsToSend channel and sends them on socket, then returns buffer to pool
    private protected async void RunDataChannelWriteLoop()
    {
      try
      {
        // One args object is reused for every batch, so only one asynchronous send may be
        // outstanding at a time.
        var socketAsyncEventArgs = new SocketAsyncEventArgs
        {
          SendPacketsSendSize = 0xfffffff,
        };

        // Signalled by the Completed handler when a batched send finishes asynchronously.
        using var manualResetEvent = new ManualResetEventSlim(false, 1);

        socketAsyncEventArgs.Completed += (sender, e) =>
        {
          manualResetEvent.Set();
        };

        var poolsToSend = new List<ByteArrayPool>();

        while (await udpPacketsToSend.Reader.WaitToReadAsync(cancellationToken))
        {
          // Reset before each batch so a signal left from the previous batch does not end the next
          // wait early.
          manualResetEvent.Reset();
          poolsToSend.Clear();

          // At most 1024 buffers are taken per batch; the rest stay queued for the next round.
          while (udpPacketsToSend.Reader.TryRead(out var pool))
          {
            poolsToSend.Add(pool);
            if (poolsToSend.Count >= 1024)
              break;
          }
          udpPacketsToSendEvent.Set();

          if (poolsToSend.Count > 0)
          {
            try
            {
              UdpClient? socket = dataChannelUdpClient;
              if (socket == null)
              {
                // With no socket, the batch is dropped; the finally block still returns its
                // buffers to the pool.
                continue;
              }

              // Batches of more than 16 buffers use one SendPacketsAsync call, and smaller ones
              // are sent with blocking Send calls.
              if (poolsToSend.Count > 16)
              {
                // For larger amounts, send async with completion event
                SendPacketsElement[] items;
                socketAsyncEventArgs.SendPacketsElements = items = new SendPacketsElement[poolsToSend.Count];

                for (int i = 0; i < items.Length; i++)
                {
                  var pool = poolsToSend[i];
                  // endOfPacket keeps each buffer from being merged with the next one, so each
                  // pooled buffer goes out as its own send.
                  items[i] = new SendPacketsElement(pool.ByteArray, 0, pool.ActualLength, endOfPacket: true);
                }

                // A false return means the send completed synchronously and Completed will not be
                // raised, so the wait happens only on true.
                if (socket.Client.SendPacketsAsync(socketAsyncEventArgs))
                {
                  manualResetEvent.Wait(cancellationToken);
                }

                // The error is checked for both synchronous and asynchronous completion.
                if (socketAsyncEventArgs.SocketError != SocketError.Success)
                {
                  throw new SocketException((int)socketAsyncEventArgs.SocketError);
                }
              }
              else
              {
                // Directly invoke Send for small numbers
                var rawSocket = socket.Client;
                foreach (var pool in poolsToSend)
                {
                  rawSocket.Send(pool.ByteArray, 0, pool.ActualLength, SocketFlags.None);
                }
              }
            }
            catch (Exception ex)
            {
              AnotarLogger.Error(ex, "Failed to send data channel UDP packet");
              // The pause keeps a persistent socket failure from spinning this loop; cancellation
              // during the delay leaves the loop through the outer catch.
              await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken); // Prevent thrashing
            }
            finally
            {
              foreach (var pool in poolsToSend)
              {
                // Buffers are returned whether the batch was sent, skipped or failed.
                pool.ReturnToPool();
              }
            }
          }
        }
      }
      catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
      {
        AnotarLogger.Debug(ex, $"Operation cancelled");
      }
      catch (Exception ex)
      {
        // Unlike the decapsulate loop, an unexpected failure here ends the write loop without
        // requesting a restart.
        AnotarLogger.Fatal(ex, $"Unhandled exception");
      }
    }
}
