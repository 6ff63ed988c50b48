using System;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.UserInterface.WrappedTypes.Extensions;
using Xunit;

namespace ElleZo.Tests.Tunnel;

public class ServerAddressTests
{
    /// <summary>
    /// A channel without server URIs is connected to its first host name; a port followed by a
    /// slash is still read as that port.
    /// </summary>
    [Theory]
    [InlineData("vpn.example.test:8443/", "https://vpn.example.test:8443/")]
    [InlineData("[::1]:8443/", "https://[::1]:8443/")]
    public void HostNameWithPortAndSlashGivesTheGatewayUri(string hostName, string expected)
    {
        var configuration = new WrappedVpnChannelConfiguration { ServerHostNameList = { new WrappedHostName(hostName) } };

        Assert.Equal(new Uri(expected), configuration.GetServerUriFromConfig());
    }
}
