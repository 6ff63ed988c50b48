using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common;
using ElleZo.Common.Enums;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.LowLevel;
using ElleZo.UserInterface.TunnelCommunication;
using Xunit;

namespace ElleZo.Tests.Tunnel;

public class CstpFramingTests
{
    [Fact]
    public void WriteCstpHeader_WritesMagicBigEndianLengthAndType()
    {
        var header = new byte[8];
        TunnelContainerContext.WriteCstpHeader(header, PayloadType.AC_PKT_DPD_RESP, 300);

        Assert.Equal(new byte[] { (byte)'S', (byte)'T', (byte)'F', 1, 0x01, 0x2C, 4, 0 }, header);
        Assert.Throws<InvalidOperationException>(() => TunnelContainerContext.WriteCstpHeader(new byte[7], PayloadType.Data, 0));
    }

    private static ByteArrayPool Frame(PayloadType type, byte[] payload)
    {
        var buffer = new ByteArrayPool(8 + payload.Length);
        TunnelContainerContext.WriteCstpHeader(buffer.ByteArray.AsSpan(0, 8), type, (ushort)payload.Length);
        payload.CopyTo(buffer.ByteArray, 8);
        return buffer;
    }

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
        context.SetWriteDataOperation(async (write, cancellationToken) =>
        {
            await write((pipe, cancellationToken));
            flushed.Release();
        });
        context.RunDecapsulateLoop();

        var payload = Enumerable.Range(1, 20).Select(x => (byte)x).ToArray();
        var data = Frame(PayloadType.Data, payload);
        await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Part(data, 0, 5)));
        await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Part(data, 5, 23)));
        await context.packetsToDecapsulateChannel.Writer.WriteAsync((0, Frame(PayloadType.AC_PKT_DPD_OUT, [])));

        var (dpdResponse, _, dpdPayload) = await context.packetsToEncapsulateChannel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(PayloadType.AC_PKT_DPD_RESP, dpdResponse.PayloadType);
        Assert.Equal(0, dpdResponse.TransportAffinity);
        Assert.Equal(0, dpdPayload.Length);

        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (pipe.Length == 0 && DateTime.UtcNow < deadline)
        {
            await flushed.WaitAsync(TimeSpan.FromMilliseconds(100));
        }
        pipe.Position = 0;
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
}
