/*
 * Holds the domain name entries to assign, plus an optional URI for proxy auto-configuration.
 */
using System;
using System.Collections.Generic;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnDomainNameAssignment
{
    public List<WrappedVpnDomainNameInfo> DomainNameList { get; set; } = [];

    public Uri ProxyAutoConfigurationUri { set; get; }
}
