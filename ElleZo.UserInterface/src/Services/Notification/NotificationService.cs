/*
 * Shows a Windows toast with a disconnect message under a fixed tag, so that
 * ClearDisconnectMessage can later remove that toast from the notification history.
 */
using System;
using NLog;
using Microsoft.Toolkit.Uwp.Notifications;

namespace ElleZo.UserInterface.Services.Notification;

public class NotificationService : INotificationService
{
    const string disconnectTagId = "disconnectOC";

    private static Logger AnotarLogger = LogManager.GetCurrentClassLogger();

    public void NotifyUserAboutDisconnectMessage(string message)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(message)
                .Show(toast =>
                {
                    // The tag is the key that ClearDisconnectMessage passes to History.Remove, so
                    // both must use the same constant.
                    toast.Tag = disconnectTagId;
                });
        }
        catch (Exception ex)
        {
            // A failure to show the toast is logged and swallowed, so the caller carries on.
            AnotarLogger.Error(ex, "Method: 'Void NotifyUserAboutDisconnectMessage(String)'. Line: ~32. " + "Failed to show toast");
        }
    }

    public void ClearDisconnectMessage()
    {
        ToastNotificationManagerCompat.History.Remove(disconnectTagId);
    }
}
