namespace ElleZo.Common.Enums;

/// <summary>
/// Whether the tunnel tries the UDP (DTLS) data channel or stays on TCP.
/// </summary>
public enum TransportTypes
{
    PreferUdp = 0,
    TcpOnly = 1,
}
