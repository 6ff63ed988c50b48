namespace ElleZo.UserInterface.ViewModel
{
    /// <summary>
    /// The one state the connect page shows, drawn from the active profile's and the tunnel's status.
    /// </summary>
    public enum ConnectionStatusOverviewState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
    }
}
