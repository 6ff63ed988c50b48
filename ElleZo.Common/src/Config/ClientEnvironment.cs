namespace ElleZo.Common.Config;

/// <summary>
/// What the client tells the server about itself in the first config-auth request.
/// </summary>
public sealed class ClientEnvironment
{
    public string ClientVersion { get; set; }

    public string WolfSSLVersion { get; set; }

    public string OperatingSystemInformation { get; set; }

    public string OperatingSystemArchitecture { get; set; }

    public bool IsAVEnable { get; set; }

    public bool IsAVUpdated { get; set; }

    public string UID { get; set; }
}
