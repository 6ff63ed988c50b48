/*
 * Reads the tunnel settings from the CONNECT response headers and turns them into addresses,
 * routes, DNS assignments, MTUs and DTLS parameters. The lists and the route and domain objects
 * are created once, and Parse only adds to them, so a second Parse on one instance adds entries
 * again while scalar properties are overwritten. After Parse, ValidateCipherSuite refuses a cipher
 * that was not offered, IsValidForConnection checks for an address and an MTU, and
 * IsDataChannelEnabled decides whether DTLS can be tried. The offered cipher lists and the random
 * secret are fixed when the object is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using ElleZo.Shared.Framing.WrappedTypes;

namespace ElleZo.Shared.Framing.Configuration;

/// <summary>
/// The tunnel settings the server returns in the X-CSTP-* and X-DTLS-* headers of its CONNECT
/// response, and the DTLS values the client offers in its request.
/// </summary>
public sealed class TunnelConfiguration
{
    /// <summary>
    /// ValidateCipherSuite accepts only these names, the DTLS 1.2 list below, or PSK-NEGOTIATE.
    /// </summary>
    public IReadOnlyList<string> DtlsAllowedCipherSuites { get; } = new[] { "AES256-SHA", "AES128-SHA" };

    public IReadOnlyList<string> Dtls12AllowedCipherSuites { get; } = new[] { "ECDHE-RSA-AES256-GCM-SHA384", "ECDHE-RSA-AES128-GCM-SHA256", "AES256-GCM-SHA384", "AES128-GCM-SHA256" };

    /// <summary>
    /// 48 random bytes, sent as X-DTLS-Master-Secret; the DTLS session resumes with it.
    /// </summary>
    public byte[] DtlsPreMasterSecret { get; } = RandomNumberGenerator.GetBytes(48);

    /// <summary>
    /// Parse adds at most one address, from X-CSTP-Address.
    /// </summary>
    public List<WrappedHostName> AssignedClientIPv4List { get; } = [];

    public List<WrappedHostName> AssignedClientIPv6List { get; } = [];

    public List<WrappedHostName> DnsServers { get; } = [];

    public WrappedVpnRouteAssignment AssignedRoutes { get; } = new();

    public WrappedVpnDomainNameAssignment AssignedDomainName { get; } = new();

    public Uri ProxyUrl { get; private set; }

    /// <summary>
    /// Settable from outside and kept when the response has no X-CSTP-MyApps-Url.
    /// </summary>
    public string MyAppsAddress { get; set; }

    /// <summary>
    /// 0 when the header is missing or not an unsigned integer, which makes IsValidForConnection
    /// false.
    /// </summary>
    public uint CstpMtuSize { get; private set; }

    public uint CstpMtuBaseSize { get; private set; }

    /// <summary>
    /// Seconds from X-CSTP-DPD, e.g. "30" gives 30 seconds; null when the header is missing or
    /// unparsable.
    /// </summary>
    public TimeSpan? CstpDpd { get; private set; }

    public uint? DtlsPort { get; private set; }

    public byte[] DtlsSessionId { get; private set; }

    public string DtlsCipherSuite { get; private set; }

    /// <summary>
    /// The cipher chosen by the server in the name wolfSSL takes (the same OpenSSL-style name).
    /// </summary>
    public string DtlsCipherSuiteWolfSsl => DtlsCipherSuite;

    public uint DtlsMtuSize { get; private set; }

    public TimeSpan? DtlsDpd { get; private set; }

    public void Parse(HttpResponseHeaders headers)
    {
        // values gives every value of a header or an empty array, value the first or null, and
        // number a uint or null, e.g. "1400" gives 1400 while "-1" or "abc" give null.
        string[] values(string name) => headers.TryGetValues(name, out var v) ? v.ToArray() : [];
        string value(string name) => values(name).FirstOrDefault();
        uint? number(string name) => uint.TryParse(value(name), out var n) ? n : null;

        if (value("X-CSTP-Address") is { } address)
        {
            AssignedClientIPv4List.Add(new WrappedHostName(address));
        }
        if (value("X-CSTP-Address-IP6") is { } addressIp6)
        {
            // Only the part before '/' is kept, e.g. "fd00::5/64" becomes "fd00::5".
            AssignedClientIPv6List.Add(new WrappedHostName(addressIp6.Split('/')[0]));
        }
        // IPv4 and IPv6 DNS servers share one list, IPv4 headers first.
        DnsServers.AddRange(values("X-CSTP-DNS").Concat(values("X-CSTP-DNS-IP6")).Select(x => new WrappedHostName(x)));

        // Each route is filed by its parsed address family, not by the header it came from.
        foreach (var route in values("X-CSTP-Split-Include").Concat(values("X-CSTP-Split-Include-IP6")).Select(ParseRoute))
        {
            (route.Address.Type == WrappedHostNameType.Ipv6 ? AssignedRoutes.Ipv6InclusionRoutes : AssignedRoutes.Ipv4InclusionRoutes).Add(route);
        }
        foreach (var route in values("X-CSTP-Split-Exclude").Concat(values("X-CSTP-Split-Exclude-IP6")).Select(ParseRoute))
        {
            (route.Address.Type == WrappedHostNameType.Ipv6 ? AssignedRoutes.Ipv6ExclusionRoutes : AssignedRoutes.Ipv4ExclusionRoutes).Add(route);
        }
        // Without split-include routes every address goes through the tunnel.
        if (AssignedRoutes.Ipv4InclusionRoutes.Count == 0 && AssignedClientIPv4List.Count > 0)
        {
            // Added only when an IPv4 address was assigned, so a client without one gets no IPv4
            // route.
            AssignedRoutes.Ipv4InclusionRoutes.Add(new WrappedVpnRoute(new WrappedHostName("0.0.0.0") { Type = WrappedHostNameType.Ipv4 }, 0));
        }
        if (AssignedRoutes.Ipv6InclusionRoutes.Count == 0 && AssignedClientIPv6List.Count > 0)
        {
            AssignedRoutes.Ipv6InclusionRoutes.Add(new WrappedVpnRoute(new WrappedHostName("::") { Type = WrappedHostNameType.Ipv6 }, 0));
        }

        // The DNS servers answer for every name; the default domain is added as a suffix.
        if (DnsServers.Count > 0)
        {
            AssignedDomainName.DomainNameList.Add(new WrappedVpnDomainNameInfo(".", WrappedVpnDomainNameType.FullyQualified, DnsServers, null));
        }
        if (value("X-CSTP-Default-Domain") is { } defaultDomain)
        {
            AssignedDomainName.DomainNameList.Add(new WrappedVpnDomainNameInfo(defaultDomain, WrappedVpnDomainNameType.Suffix, null, null));
        }
        // Only an absolute URI is taken; a missing or relative value leaves ProxyUrl unchanged.
        if (Uri.TryCreate(value("X-CSTP-MSIE-Proxy-Pac-URL"), UriKind.Absolute, out var proxyUrl))
        {
            ProxyUrl = proxyUrl;
            AssignedDomainName.ProxyAutoConfigurationUri = proxyUrl;
        }
        MyAppsAddress = value("X-CSTP-MyApps-Url") ?? MyAppsAddress;

        CstpMtuSize = number("X-CSTP-MTU") ?? 0;
        CstpMtuBaseSize = number("X-CSTP-Base-MTU") ?? 0;
        CstpDpd = number("X-CSTP-DPD") is { } cstpDpd ? TimeSpan.FromSeconds(cstpDpd) : null;

        DtlsPort = number("X-DTLS-Port");
        // The value is hex text, e.g. "0a1b" gives two bytes; Convert.FromHexString throws
        // FormatException on odd length or non-hex characters.
        DtlsSessionId = value("X-DTLS-Session-ID") is { } sessionId ? Convert.FromHexString(sessionId) : null;
        // The DTLS 1.2 cipher header wins when both are present.
        DtlsCipherSuite = value("X-DTLS12-CipherSuite") ?? value("X-DTLS-CipherSuite");
        DtlsMtuSize = number("X-DTLS-MTU") ?? 0;
        DtlsDpd = number("X-DTLS-DPD") is { } dtlsDpd ? TimeSpan.FromSeconds(dtlsDpd) : null;
    }

    /// <summary>
    /// A DTLS cipher the client did not offer is refused.
    /// </summary>
    public void ValidateCipherSuite()
    {
        // Compared ignoring case; a null cipher passes, and IsDataChannelEnabled is then false.
        if (DtlsCipherSuite != null && !new[] { "PSK-NEGOTIATE" }.Concat(DtlsAllowedCipherSuites).Concat(Dtls12AllowedCipherSuites).Contains(DtlsCipherSuite, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The server selected a DTLS cipher suite that was not offered: {DtlsCipherSuite}");
        }
    }

    /// <summary>
    /// Needs at least one assigned address of either family and a nonzero CSTP MTU.
    /// </summary>
    public bool IsValidForConnection() => (AssignedClientIPv4List.Count > 0 || AssignedClientIPv6List.Count > 0) && CstpMtuSize > 0;

    /// <summary>
    /// DTLS needs all three: a port, a non-empty session id and a cipher.
    /// </summary>
    public bool IsDataChannelEnabled() => DtlsPort != null && DtlsSessionId is { Length: > 0 } && DtlsCipherSuite != null;

    /// <summary>
    /// "address/netmask" (IPv4) or "address/prefix" (IPv6).
    /// </summary>
    private static WrappedVpnRoute ParseRoute(string route)
    {
        var parts = route.Split('/');
        // IPAddress.Parse throws FormatException for an invalid address, which ends Parse.
        var address = IPAddress.Parse(parts[0]);
        var isIpv6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        byte prefix;
        // Without '/' the route is a single host, 32 bits for IPv4 or 128 for IPv6.
        if (parts.Length < 2)
        {
            prefix = (byte)(isIpv6 ? 128 : 32);
        }
        else if (!byte.TryParse(parts[1], out prefix))
        {
            prefix = (byte)IPAddress.Parse(parts[1]).GetAddressBytes().Sum(b => System.Numerics.BitOperations.PopCount(b));
        }
        // The address is rewritten by IPAddress.ToString, so an IPv6 form with leading zeros comes
        // out compressed.
        return new WrappedVpnRoute(new WrappedHostName(address.ToString()) { Type = isIpv6 ? WrappedHostNameType.Ipv6 : WrappedHostNameType.Ipv4 }, prefix);
    }
}
