/*
 * Checks CSTP framing in TunnelContainerContext. WriteCstpHeader is checked byte for byte. The
 * decapsulate loop takes raw control-channel reads from packetsToDecapsulateChannel and writes
 * framed packets to a pipe supplied through SetWriteDataOperation. After a DTLS session is
 * disconnected, outgoing packets from packetsToEncapsulateChannel are written as CSTP frames to
 * the control stream. Frame, Part and WaitUntil build the input frames and wait for loop output
 * without a fixed sleep.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common;
using ElleZo.Common.Enums;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.UserInterface.Dtls;
using ElleZo.UserInterface.TunnelCommunication;
using Xunit;

namespace ElleZo.Tests.Tunnel;

/// <summary>
/// xUnit runs the classes in one collection one at a time, so this class never runs alongside the
/// other classes marked with the same collection.
/// </summary>
[Collection("wolfSSL")]
public class CstpFramingTests
{
    [Fact]
    public void WriteCstpHeader_WritesMagicBigEndianLengthAndType()
    {
        var header = new byte[8];
        TunnelContainerContext.WriteCstpHeader(header, PayloadType.AC_PKT_DPD_RESP, 300);

        // Bytes 4 and 5 hold 300 big-endian (0x01, 0x2C), byte 6 holds the payload type, 4 for a
        // DPD response, and byte 7 is zero.
        Assert.Equal(new byte[] { (byte)'S', (byte)'T', (byte)'F', 1, 0x01, 0x2C, 4, 0 }, header);
        // A header buffer shorter than 8 bytes is refused.
        Assert.Throws<InvalidOperationException>(() => TunnelContainerContext.WriteCstpHeader(new byte[7], PayloadType.Data, 0));
    }

    private static ByteArrayPool Frame(PayloadType type, byte[] payload)
    {
        // The first 8 bytes take the header and the payload follows, as a whole frame would arrive
        // on the wire.
        var buffer = new ByteArrayPool(8 + payload.Length);
        TunnelContainerContext.WriteCstpHeader(buffer.ByteArray.AsSpan(0, 8), type, (ushort)payload.Length);
        payload.CopyTo(buffer.ByteArray, 8);
        return buffer;
    }

    /// <summary>Returns once the condition holds, or after five seconds.</summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        // It returns silently on timeout, so the assertions after each wait are what report a
        // failure.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Copies a slice into its own buffer to stand for a read that returned only part of a frame.
    /// </summary>
    private static ByteArrayPool Part(ByteArrayPool whole, int offset, int length)
    {
        var part = new ByteArrayPool(length);
        Array.Copy(whole.ByteArray, offset, part.ByteArray, 0, length);
        return part;
    }

    /// <summary>
    /// Control-channel bytes go through the decapsulate loop as the read loop hands them on: a data
    /// frame split across two reads reaches the VPN plug-in's data pipe whole (packet header frame,
    /// then the payload frame), and a DPD request is answered with a DPD response on the same transport.
    /// </summary>
    [Fact]
    public async Task ReceivedControlChannelFrames_AreDecapsulated()
    {
        using var context = TunnelTestContext.Create();
        context.frameSize = 1400;
        context.IsConnected = true;
        var pipe = new MemoryStream();
        var flushed = new SemaphoreSlim(0);
        // The callback gets the loop's write delegate; the test supplies the pipe and signals
        // after each write, so the wait below wakes once per flush.
        context.SetWriteDataOperation(async (write, cancellationToken) =>
        {
            await write((pipe, cancellationToken));
            flushed.Release();
        });
        context.RunDecapsulateLoop();

        var payload = Enumerable.Range(1, 20).Select(x => (byte)x).ToArray();
        var data = Frame(PayloadType.Data, payload);
        // The 28-byte data frame (8 + 20) is split 5 and 23, so the first read does not even hold
        // a whole header and the loop must keep the partial bytes until the rest arrives.
        await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Part(data, 0, 5)));
        await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Part(data, 5, 23)));
        await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Frame(PayloadType.AC_PKT_DPD_OUT, [])));

        // The transport index queued with each frame was 0, and the DPD response must carry the
        // same affinity so it goes back on that transport.
        var (dpdResponse, _, dpdPayload) = await context.packetsToEncapsulateChannel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(PayloadType.AC_PKT_DPD_RESP, dpdResponse.PayloadType);
        Assert.Equal(0, dpdResponse.TransportAffinity);
        Assert.Equal(0, dpdPayload.Length);

        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (pipe.Length == 0 && DateTime.UtcNow < deadline)
        {
            // The short timeout lets the loop recheck the deadline even if no flush ever comes.
            await flushed.WaitAsync(TimeSpan.FromMilliseconds(100));
        }
        pipe.Position = 0;
        // The pipe must hold two framed messages: one carrying a packet header whose length is the
        // 20-byte payload, then one carrying the payload bytes themselves.
        var (headerLength, headerCode) = await FramingHelpers.ReadFramingHeaderAsync(pipe, CancellationToken.None);
        Assert.Equal(FramingOperationCode.TunnelUserDataResponse, headerCode);
        var headerBytes = new byte[headerLength];
        pipe.ReadExactly(headerBytes);
        var packetHeader = PacketHeaderHelpers.ReadPacketHeader(headerBytes);
        Assert.Equal(payload.Length, packetHeader.Length);
        var (payloadLength, payloadCode) = await FramingHelpers.ReadFramingHeaderAsync(pipe, CancellationToken.None);
        Assert.Equal(FramingOperationCode.HandleUserData, payloadCode);
        var received = new byte[payloadLength];
        pipe.ReadExactly(received);
        Assert.Equal(payload, received);
    }

    /// <summary>
    /// A round drains at most 512 queued packets, so 1000 waiting control-channel frames reach the
    /// plug-in's data pipe in two flushes.
    /// </summary>
    [Fact]
    public async Task DecapsulateLoop_DrainsAtMost512PacketsPerRound()
    {
        using var context = TunnelTestContext.Create();
        context.frameSize = 1400;
        context.IsConnected = true;
        // Each flush pushes its count here; only HandleUserData frames are counted because every
        // packet also brings a header frame.
        var packetsPerFlush = new ConcurrentQueue<int>();
        context.SetWriteDataOperation(async (write, cancellationToken) =>
        {
            var pipe = new MemoryStream();
            await write((pipe, cancellationToken));
            pipe.Position = 0;
            var packets = 0;
            while (pipe.Position < pipe.Length)
            {
                var (length, code) = await FramingHelpers.ReadFramingHeaderAsync(pipe, cancellationToken);
                // The frame body is skipped by its length, since only the operation codes matter
                // here.
                pipe.Position += length;
                packets += code == FramingOperationCode.HandleUserData ? 1 : 0;
            }
            packetsPerFlush.Enqueue(packets);
        });
        // All 1000 frames are queued before the loop starts, so the first round sees every one and
        // must stop at 512, leaving 488 for the second.
        for (var i = 0; i < 1000; i++)
        {
            await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Frame(PayloadType.Data, [1, 2, 3])));
        }

        context.RunDecapsulateLoop();

        await WaitUntil(() => packetsPerFlush.Sum() >= 1000);
        // ConcurrentQueue enumerates in enqueue order, so the counts must come as 512 then 488.
        Assert.Equal(new[] { 512, 488 }, packetsPerFlush);
    }

    /// <summary>
    /// Once a tunnel that had a DTLS session is disconnected, a connection without UDP sends the
    /// plug-in's packets as CSTP frames on the control channel.
    /// </summary>
    [Fact]
    public async Task AfterDisconnectingADtlsSession_PacketsGoOutOnTheControlChannel()
    {
        using var context = TunnelTestContext.Create();
        context.dtlsSession = new DtlsSession();
        // A session and a set UDP flag give Disconnect the state left behind by a finished DTLS
        // handshake.
        context.udpConnected = true; // as BeginConnectUdp leaves it after the DTLS handshake
        await context.Disconnect(CancellationToken.None);

        var controlChannel = new MemoryStream();
        // The BufferedStream holds bytes until it is flushed, so waiting on the MemoryStream's
        // length also proves that the write path flushed.
        context.controlChannelTlsStreamBufferedWrite = new BufferedStream(controlChannel);
        context.frameSize = 1400;
        context.IsConnected = true;
        context.RunProcessingLoops();
        var header = PacketHeaderHelpers.BorrowWrappedVpnPacketBufferHeader();
        header.PayloadType = PayloadType.Data;
        header.Length = 3;
        var payload = Frame(PayloadType.Data, [7, 8, 9]);
        // The packet memory starts after the buffer's first 8 bytes and is 3 bytes long, matching
        // the header's length of 3.
        await context.packetsToEncapsulateChannel.Writer.WriteAsync((header, payload, payload.ByteArray.AsMemory(8, 3)));

        await WaitUntil(() => controlChannel.Length >= 11);
        // Expected are 11 bytes: the magic, length 3 big-endian, type 0 for data, a zero byte,
        // then the payload 7, 8, 9.
        Assert.Equal(new byte[] { (byte)'S', (byte)'T', (byte)'F', 1, 0, 3, 0, 0, 7, 8, 9 }, controlChannel.ToArray());
    }
}
