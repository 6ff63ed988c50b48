namespace ElleZo.UserInterface.Services.Notification;

/// <summary>
/// Tells the user about a disconnect with a toast.
/// </summary>
public interface INotificationService
{
    void NotifyUserAboutDisconnectMessage(string message);

    void ClearDisconnectMessage();
}
