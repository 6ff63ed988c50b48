namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// Texts the tunnel shows while the user signs in elsewhere.
/// </summary>
internal static class ElleZoText
{
    public const string SingleSignOn = "Complete the single sign-on in your web browser";
}
