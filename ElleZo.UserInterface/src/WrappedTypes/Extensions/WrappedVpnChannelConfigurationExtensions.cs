using System;
using System.Linq;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.UserInterface.Helpers;

namespace ElleZo.UserInterface.WrappedTypes.Extensions;

public static class WrappedVpnChannelConfigurationExtensions
{
    /// <summary>
    /// The first server URI of the channel, else its first server host name; null when it has neither.
    /// </summary>
    public static Uri? GetServerUriFromConfig(this WrappedVpnChannelConfiguration configuration)
    {
        if (configuration.ServerUris?.FirstOrDefault() is { } serverUri)
        {
            return serverUri;
        }

        var hostName = configuration.ServerHostNameList?.FirstOrDefault()?.RawName;
        return string.IsNullOrWhiteSpace(hostName) ? null : UriHelpers.BuildUriFromString(hostName);
    }
}
