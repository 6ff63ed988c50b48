/*
 * Holds host name data. The string constructor sets only RawName, and the other properties keep
 * their defaults until set.
 */
namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class WrappedHostName
{
    public WrappedHostName()
    {
    }

    public WrappedHostName(string hostName)
    {
        RawName = hostName;
    }

    public WrappedIPInformation IPInformation { get; set; }
    public string RawName { get; set; }
    public string DisplayName { get; set; }
    public string CanonicalName { get; set; }
    public WrappedHostNameType Type { get; set; }
}
