using ElleZo.Common.Enums;

namespace ElleZo.Common.Config;

/// <summary>
/// The settings of a VPN profile that the profile keeps in its custom configuration (as XML), read
/// by the window process and by the tunnel.
/// </summary>
public sealed class ElleZoConfig
{
    public TransportTypes TransportType { get; set; }

    public CrlCheckingMode CrlCheckingMode { get; set; }

    public string AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal { get; set; }

    /// <summary>
    /// Whether the profile was created by this app (and so may be edited by it).
    /// </summary>
    public bool AppCreated { get; set; }
}
