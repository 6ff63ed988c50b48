namespace ElleZo.Shared.Framing.WrappedTypes;

// Host and domain name types carry the values of the Windows.Networking(.Vpn) enums of the same names.

public enum WrappedHostNameType
{
    DomainName = 0,
    Ipv4 = 1,
    Ipv6 = 2,
}

public enum WrappedVpnDomainNameType
{
    Suffix = 0,
    FullyQualified = 1,
}

public enum WrappedVpnPacketBufferStatus
{
    Ok = 0,
    Fragmented = 1,
}

public enum WrappedVpnAppIdType
{
    None = 0,
}
