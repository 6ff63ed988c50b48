/*
 * Holds one domain name entry with its DNS and web proxy servers. The parameterless constructor
 * starts both server lists empty. The other constructor wraps the name in a WrappedHostName that
 * has only RawName set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnDomainNameInfo
{
    public WrappedVpnDomainNameInfo()
    {
        DnsServers = [];
        WebProxyServers = [];
    }

    public WrappedVpnDomainNameInfo(
        string name,
        WrappedVpnDomainNameType nameType,
        IEnumerable<WrappedHostName> dnsServerList,
        IEnumerable<WrappedHostName> proxyServerList)
    {
        DomainName = new WrappedHostName(name);
        DomainNameType = nameType;
        // Each sequence is copied into a new list, so later changes to the caller's collection are
        // not seen. A null argument leaves the matching list null rather than empty.
        DnsServers = dnsServerList?.ToList();
        WebProxyServers = proxyServerList?.ToList();
    }

    public List<Uri> WebProxyUris { get; set; } = [];

    public WrappedHostName DomainName { get; set; }

    public WrappedVpnDomainNameType DomainNameType { get; set; }

    public List<WrappedHostName> DnsServers { get; set; }
    public List<WrappedHostName> WebProxyServers { get; set; }
}
