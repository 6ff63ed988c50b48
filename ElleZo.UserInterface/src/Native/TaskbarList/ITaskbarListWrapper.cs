using System;

namespace ElleZo.Shared.Native.TaskbarList
{
    /// <summary>
    /// Shows progress and an overlay icon on the main window's taskbar button.
    /// </summary>
    public interface ITaskbarListWrapper
    {
        /// <summary>
        /// The window whose button is updated; IntPtr.Zero while there is no visible window. The current
        /// progress and overlay are applied to a new window at once.
        /// </summary>
        void SetWindowHandle(IntPtr windowHandle);

        void SetProgress(TaskbarProgressStatus status, (int chunk, int chunks) workDone);

        /// <summary>
        /// Null removes the overlay.
        /// </summary>
        void SetCurrentOverlayIcon(string? iconPath);
    }
}
