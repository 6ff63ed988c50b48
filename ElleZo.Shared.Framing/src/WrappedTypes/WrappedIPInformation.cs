/*
 * Holds IP details for a host name. A null prefix length means none was given.
 */
namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedIPInformation
{
    public WrappedNetworkAdapter NetworkAdapter { get; set; }
    public byte? PrefixLength { get; set; }
}
