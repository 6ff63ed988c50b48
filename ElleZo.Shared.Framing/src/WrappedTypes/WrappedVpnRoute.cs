/*
 * Holds one route as an address plus a prefix size.
 */
namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnRoute
{
    public WrappedVpnRoute()
    {
    }

    public WrappedVpnRoute(WrappedHostName address, byte prefixSize)
    {
        Address = address;
        PrefixSize = prefixSize;
    }

    public WrappedHostName Address { get; set; }
    public byte PrefixSize { get; set; }

    public override string ToString()
    {
        return $"{Address?.RawName}/{PrefixSize}";
    }
}
