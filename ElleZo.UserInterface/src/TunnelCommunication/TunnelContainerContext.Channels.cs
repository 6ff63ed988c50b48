/*
 * Moves packets between the tunnel's streams and its two packet channels, and opens the TLS
 * control connection. Framed encapsulate requests arrive in pairs: a header frame is parsed and
 * held in nextEncapsulateRequestPacketHeader, and the following immediate frame is matched with
 * that header and queued on packetsToEncapsulateChannel. Two async void read loops push buffers
 * from the TCP control stream and the UDP data socket onto packetsToDecapsulateChannel, tagged 0
 * and 1 so the consumer can tell the sources apart. Socket fields are created and swapped under
 * lockObject, and the UDP loop checks that lock to learn when its client has been replaced.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.UserInterface.Extensions;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Net;

namespace ElleZo.UserInterface.TunnelCommunication;

public sealed partial class TunnelContainerContext : IDisposable
{
    /// <summary>
    /// Reads exactly dataLength bytes of frame body into a pooled buffer, then acts on the
    /// operation code. The method's own cancellationToken and the token in the tuple are not used.
    /// The class-wide token cancels the queue waits.
    /// </summary>
    public async ValueTask HandleEncapsulateRequest(
        (int dataLength, FramingOperationCode operationCode, Stream stream, CancellationToken cancellationToken) parameters,
        CancellationToken cancellationToken)
    {
        int dataLength = parameters.dataLength;
        FramingOperationCode operationCode = parameters.operationCode;
        Stream stream = parameters.stream;

        // The rented array may be longer than requested, so later slices use ActualLength rather
        // than the array's length.
        var dataBufferPooled = new ByteArrayPool(dataLength);
        // Stays true unless the buffer is handed to the channel, so the finally block returns it
        // to the pool only when this method still owns it.
        var returnToPool = true;

        try
        {
            // CancellationToken.None means no token stops this read partway through a frame body.
            await stream.ReadExactlyAsync(dataBufferPooled.ByteArray.AsMemory(), dataLength, CancellationToken.None);

            switch (operationCode)
            {
                case FramingOperationCode.EncapsulatePacket:
                {
                    // Only the parsed header is kept. Its buffer goes back to the pool in the
                    // finally block.
                    Volatile.Write(ref nextEncapsulateRequestPacketHeader, PacketHeaderHelpers.ReadPacketHeader(dataBufferPooled.ByteArray.AsMemory(0, dataLength)));
                    break;
                }

                case FramingOperationCode.EncapsulatePacketImmediate:
                {
                    // Reading and then clearing the header pairs each header with at most one
                    // packet. An immediate frame with no header before it is dropped, and its
                    // buffer is returned in the finally block.
                    var currentPacketHeader = Volatile.Read(ref nextEncapsulateRequestPacketHeader);
                    nextEncapsulateRequestPacketHeader = null;
                    if (currentPacketHeader is null)
                        break; // Drop packet

                    returnToPool = false; // Return to pool on receiving / disposal of model
                    // The memory is sliced to ActualLength, so the consumer sees only the frame
                    // body and not the spare tail of the rented array.
                    var packetToEncapsulate =
                        (currentPacketHeader, dataBufferPooled, dataBufferPooled.ByteArray.AsMemory()[..dataBufferPooled.ActualLength]);

                    // Use 8 attempts (spin wait) to insert an item into the packets queue
                    var didWrite = false;
                    // Resetting the event on the first miss makes the timed wait below block until
                    // the event is set again. When Thread.Yield returns false, no other thread was
                    // ready to run, so further spinning would not free space.
                    for (var i = 0; i < 8; i++)
                    {
                        didWrite = packetsToEncapsulateChannel.Writer.TryWrite(packetToEncapsulate);
                        if (didWrite)
                            break;

                        if (i == 0)
                            packetsToEncapsulateChannelEvent.Reset();

                        if (!Thread.Yield())
                            break;
                    }

                    // One more try after spinning, in case room appeared on the last yield.
                    didWrite = didWrite || packetsToEncapsulateChannel.Writer.TryWrite(packetToEncapsulate);
                    if (!didWrite)
                    {
                        // Waits at most 100 ms, then tries again. If the class-wide token is
                        // cancelled, the wait throws instead.
                        packetsToEncapsulateChannelEvent.Wait(TimeSpan.FromMilliseconds(100), this.cancellationToken);
                        didWrite = packetsToEncapsulateChannel.Writer.TryWrite(packetToEncapsulate);
                    }

                    if (!didWrite)
                    {
                        // Last resort: waits asynchronously until the channel accepts the item or
                        // the class-wide token is cancelled.
                        await packetsToEncapsulateChannel.Writer.WriteAsync(packetToEncapsulate, this.cancellationToken);
                    }

                    break;
                }

                default:
                {
                    // The body was already read, so an unknown frame is logged and skipped while
                    // the stream stays at the next frame.
                    var errorDescription = $"Unknown framing operation code: {operationCode} ({dataLength} bytes)";
                    AnotarLogger.Warn(errorDescription);
                    break;
                }
            }
        }
        finally
        {
            // Return ArrayPool<> backed buffer back to the shared pool
            // This will release it to be reused for future sends / receives

            if (returnToPool)
                dataBufferPooled.ReturnToPool();
        }
    }

    #region ElleZo Control Channel

    /// <summary>
    /// Runs until cancellation or end of stream, and logs any exception instead of throwing it,
    /// because async void has no caller to observe failures. The writer side of
    /// controlChannelReaderLoopLock is held for the whole loop, so a second call waits until the
    /// first loop ends.
    /// </summary>
    public async void RunControlChannelReadLoop(Stream stream)
    {
        try
        {
            using var _ = await controlChannelReaderLoopLock.WriterLockAsync(cancellationToken).ConfigureAwait(false);

            while (!cancellationToken.IsCancellationRequested)
            {
                // A fresh 8192-byte buffer is rented on each pass because each filled buffer is
                // handed to the decapsulate channel.
                var dataBufferPooled = new ByteArrayPool(8192);
                var dataBufferMemory = new Memory<byte>(dataBufferPooled.ByteArray, 0, dataBufferPooled.ActualLength);

                var bytesRead = await stream.ReadAsync(dataBufferMemory, cancellationToken);

                // A read of zero bytes means the peer closed the stream.
                if (bytesRead == 0)
                    return; // Disconnected

                // The buffer is trimmed to the bytes actually read. For example, a 300-byte read
                // becomes a 300-byte buffer.
                dataBufferPooled = dataBufferPooled.ShrinkTo(bytesRead);
                // Tag 0 marks control-channel data. The UDP loop uses tag 1.
                await packetsToDecapsulateChannel.Writer.WriteAsync(((byte)0, dataBufferPooled), cancellationToken);
            }
        }
        catch (Exception ex)
        {
            const string strMessage = "Failed to read from data channel";
            AnotarLogger.ErrorException($"{nameof(this.RunControlChannelReadLoop)}: {strMessage}", ex);
        }
    }

    #endregion

    #region ElleZo Data Channel

    /// <summary>
    /// Reads UDP datagrams from the connected client and queues them for decapsulation. Errors in
    /// one pass are logged, and the loop continues unless its client has been swapped out.
    /// </summary>
    public async void RunDataChannelReadLoop(UdpClient udpClient)
    {
        try
        {
            using var udpEventArgs = new UdpAwaitableSocketAsyncEventArgs();
            // The remote endpoint is captured once and reused for every asynchronous receive.
            var remoteEp = udpClient.Client.RemoteEndPoint;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The buffer holds at least 1600 bytes, or frameSize bytes if that is larger.
                    // For example, a frameSize of 1500 gives 1600.
                    var dataBuffer = new ByteArrayPool(Math.Max(frameSize, 1600));
                    var dataMemory = new Memory<byte>(dataBuffer.ByteArray);

                    // Poll takes microseconds, so the 100 ms timeout below is passed as 100000.
                    var shouldPoll = udpClient.Client.Available > 0;
                    if (!shouldPoll)
                    {
                        // Wait up to 100 milliseconds for incoming data
                        shouldPoll = udpClient.Client.Poll((int)TimeSpan.FromMilliseconds(100).TotalMilliseconds * 1000, SelectMode.SelectRead);
                    }

                    // When nothing arrived within the poll window, an asynchronous receive waits
                    // without blocking a thread. Otherwise data is ready and a synchronous Receive
                    // returns at once.
                    if (!shouldPoll)
                    {
                        udpEventArgs.RemoteEndPoint = remoteEp;

                        #pragma warning disable CA1416
                        
                        udpEventArgs.SetBuffer(dataMemory);
                        var numRead = await udpEventArgs.DoReceiveFromAsync(udpClient.Client);
                        dataBuffer = dataBuffer.ShrinkTo(numRead);
                        
                        #pragma warning restore CA1416
                    }
                    else
                    {
                        // A zero-length receive yields no packet. The buffer is returned and the
                        // loop pauses for 100 ms before polling again.
                        var numReceived = udpClient.Client.Receive(dataMemory.Span);
                        if (numReceived == 0)
                        {
                            dataBuffer.ReturnToPool();

                            // No packet
                            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);

                            continue;
                        }
                        else
                        {
                            dataBuffer = dataBuffer.ShrinkTo(numReceived);
                        }
                    }

                    // Tag 1 marks data-channel datagrams.
                    var hotPathWriteParam = (packetType: (byte)1, packetBuffer: dataBuffer);
                    var attemptWriteSuccess = false;

                    // Use 8 attempts (spin wait) to insert an item into the packets queue
                    for (var i = 0; i < 8; i++)
                    {
                        attemptWriteSuccess = packetsToDecapsulateChannel.Writer.TryWrite(hotPathWriteParam);
                        if (attemptWriteSuccess)
                            break;

                        // Reset on the first miss, so the wait below lasts until the decapsulate
                        // loop makes room.
                        if (i == 0)
                            packetsToDecapsulateChannelEvent.Reset();

                        if (!Thread.Yield())
                            break;
                    }

                    attemptWriteSuccess = attemptWriteSuccess || packetsToDecapsulateChannel.Writer.TryWrite(hotPathWriteParam);
                    if (!attemptWriteSuccess)
                    {
                        // Waits at most 100 ms for the event, then tries once more. If cancelled,
                        // the wait throws into this catch block.
                        packetsToDecapsulateChannelEvent.Wait(TimeSpan.FromMilliseconds(100), cancellationToken);

                        attemptWriteSuccess = packetsToDecapsulateChannel.Writer.TryWrite(hotPathWriteParam);
                    }

                    // Try to write the packet to the decapsulation packets queue
                    if (!attemptWriteSuccess)
                        await packetsToDecapsulateChannel.Writer.WriteAsync(hotPathWriteParam, cancellationToken);
                }
                catch (Exception ex)
                {
                    const string reason = "Failed to read from UDP data channel";
                    AnotarLogger.ErrorException($"{nameof(this.RunDataChannelReadLoop)}: {reason}", ex);

                    lock (lockObject)
                    {
                        // Stop once a new UDP client has been swapped in
                        if (dataChannelUdpClient != udpClient)
                            return;
                    }

                    // This pause keeps a repeating failure from spinning. If cancellation is
                    // already requested, the delay throws to the outer handler, which ends the
                    // loop.
                    await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            const string strMessage = "Failed to read from UDP data channel";
            AnotarLogger.ErrorException($"{nameof(this.RunDataChannelReadLoop)}: {strMessage}", ex);
        }
    }

    #endregion

    /// <summary>
    /// Replaces any existing sockets with a new TCP connection, wraps it in an SslStream, and
    /// authenticates as a TLS client. Connection progress is reported before the TCP connect and
    /// before the handshake.
    /// </summary>
    private async Task ConnectControlChannelWithTls(Uri serverUri, CancellationToken cancellationToken)
    {
        await UpdateConnectionStatus(connectionStatus => connectionStatus.ConnectionProgress = ConnectionProgressSteps.TcpConnecting);

        TcpClient tcpClient;
        lock (lockObject)
        {
            // The old sockets are reset and the new client is stored in one locked step, so other
            // code under lockObject never sees a mix of old and new.
            ResetSockets();

            controlChannelTcpClient = tcpClient = new();
        }

        // The connect runs outside the lock because it awaits.
        await tcpClient.ConnectAsync(serverUri.Host, serverUri.Port, cancellationToken).ConfigureAwait(false);

        const string msg = $"Will perform TLS handshake with server";
        AnotarLogger.Info($"{nameof(this.ConnectControlChannelWithTls)}({nameof(Uri)}, {nameof(CancellationToken)}). {msg}");

        await UpdateConnectionStatus(connectionStatus => connectionStatus.ConnectionProgress = ConnectionProgressSteps.TcpTlsAuthenticationStarted);

        SslStream tlsStream;
        lock (lockObject)
        {
            controlChannelTcpClientStream = tcpClient.GetStream();
            // With leaveInnerStreamOpen set to false, disposing the TLS stream also closes the
            // network stream.
            controlChannelTlsStream = tlsStream = new(controlChannelTcpClientStream, leaveInnerStreamOpen: false);
        }

        // Only TLS 1.2 or 1.3 is allowed, and encryption is required. TargetHost is the URI host,
        // which the handshake uses to match the server certificate. ValidateServerCertificate
        // decides whether that certificate is accepted, and revocation checking follows the
        // configured mode. A failed handshake throws to the caller.
        await tlsStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = serverUri.Host,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            EncryptionPolicy = EncryptionPolicy.RequireEncryption,
            CertificateRevocationCheckMode = elleZoConfiguration.CrlCheckingMode.ToX509RevocationMode(),
            RemoteCertificateValidationCallback = ValidateServerCertificate
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
