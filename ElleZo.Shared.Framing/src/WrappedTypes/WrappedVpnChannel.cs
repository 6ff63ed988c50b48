/*
 * Holds a channel's configuration, its numeric id and the reference used to identify its caller.
 */
namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedVpnChannel
{
    public WrappedVpnChannelConfiguration Configuration { get; set; }

    public uint Id { get; set; }

    public VpnChannelReference CallerReference { get; set; }
}
