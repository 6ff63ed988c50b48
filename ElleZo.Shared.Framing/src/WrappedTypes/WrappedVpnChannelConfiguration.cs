/*
 * Holds the server settings for a channel. Both lists start empty, so they are non-null unless a
 * setter replaces them.
 */
using System;
using System.Collections.Generic;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnChannelConfiguration
{
    public List<WrappedHostName> ServerHostNameList { get; set; } = [];

    public string ServerServiceName { get; set; }

    public List<Uri> ServerUris { get; set; } = [];

    public string CustomField { get; set; }
}
