using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ElleZo.Common.Enums;
using ElleZo.UserInterface.Dtls;
using Xunit;

namespace ElleZo.Tests.Tunnel;

[Collection("wolfSSL")]
public class TunnelSizesAndDpdTests
{
    /// <summary>
    /// The control channel caps the MTU at 1400 and allows ten of them per frame.
    /// </summary>
    [Theory]
    [InlineData("1500", 1400u, 14000u)]
    [InlineData("1300", 1300u, 13000u)]
    public void ControlChannelSizes(string cstpMtu, uint expectedMtu, uint expectedFrameSize)
    {
        using var context = TunnelTestContext.Create(("X-CSTP-MTU", cstpMtu));

        Assert.Equal((expectedMtu, expectedFrameSize), context.GetMaxOutputSizeForControlChannel());
    }

    /// <summary>
    /// The data channel takes the DTLS MTU (lowered by X-CSTP-Base-MTU), less 30 bytes of headers,
    /// and at most X-DTLS-MTU; without a DTLS session there is nothing to size.
    /// </summary>
    [Theory]
    [InlineData(null, null, 1370u, 1400u)]
    [InlineData("1300", null, 1270u, 1300u)]
    [InlineData(null, "1200", 1200u, 1400u)]
    public void DataChannelSizes(string baseMtu, string dtlsMtu, uint expectedPayloadSize, uint expectedMtu)
    {
        var headers = new System.Collections.Generic.List<(string, string)>();
        if (baseMtu != null) headers.Add(("X-CSTP-Base-MTU", baseMtu));
        if (dtlsMtu != null) headers.Add(("X-DTLS-MTU", dtlsMtu));
        using var context = TunnelTestContext.Create(headers.ToArray());
        Assert.Throws<InvalidOperationException>(() => context.GetMaxOutputSizeForDataChannel());

        context.dtlsSession = new DtlsSession();

        Assert.Equal((expectedPayloadSize, expectedMtu), context.GetMaxOutputSizeForDataChannel());
    }

    /// <summary>
    /// Once connected, the first pass only starts the clocks; a DPD request goes out on the control
    /// channel when X-CSTP-DPD has passed without a DPD response, and none on UDP while it is down.
    /// </summary>
    [Fact]
    public async Task DeadPeerDetection_ProbesAfterTheDpdInterval()
    {
        using var context = TunnelTestContext.Create(("X-CSTP-DPD", "1"), ("X-DTLS-DPD", "1"));
        context.IsConnected = true;
        var stopwatch = Stopwatch.StartNew();
        context.RunDpdLoop();

        var (header, _, payload) = await context.packetsToEncapsulateChannel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        Assert.InRange(stopwatch.Elapsed, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));
        Assert.Equal(PayloadType.AC_PKT_DPD_OUT, header.PayloadType);
        Assert.Equal(0, header.TransportAffinity);
        Assert.Equal(0, payload.Length);
        Assert.False(context.packetsToEncapsulateChannel.Reader.TryRead(out _));
    }
}
