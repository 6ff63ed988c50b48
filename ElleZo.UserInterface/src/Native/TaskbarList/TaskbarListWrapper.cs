/*
 * Stores the last requested progress and overlay icon in fields and pushes them to the taskbar
 * whenever the window handle, the progress or the icon changes. Each apply step is skipped while
 * the handle is zero. As a result, state set before a window exists is shown once SetWindowHandle
 * receives a real handle. The COM taskbar object is created and initialised on the first apply and
 * reused after that.
 */
using System;
using System.Runtime.InteropServices;

namespace ElleZo.Shared.Native.TaskbarList
{
    /// <summary>
    /// Keeps the wanted progress and overlay and applies them through the shell's ITaskbarList3 whenever
    /// there is a window. Called on the UI thread.
    /// </summary>
    public sealed class TaskbarListWrapper : ITaskbarListWrapper
    {
        /// <summary>
        /// Created on first use by GetTaskbarList; it stays null until something is actually
        /// applied to a window.
        /// </summary>
        private ITaskbarList3? taskbarList;
        private IntPtr windowHandle;
        private TaskbarProgressStatus status;
        private (int chunk, int chunks) workDone;
        private string? iconPath;

        public void SetWindowHandle(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
            ApplyProgress();
            ApplyOverlayIcon();
        }

        public void SetProgress(TaskbarProgressStatus status, (int chunk, int chunks) workDone)
        {
            this.status = status;
            this.workDone = workDone;
            ApplyProgress();
        }

        public void SetCurrentOverlayIcon(string? iconPath)
        {
            this.iconPath = iconPath;
            ApplyOverlayIcon();
        }

        /// <summary>
        /// HrInit runs once, right after creation, before any other method is called on the object.
        /// </summary>
        private ITaskbarList3 GetTaskbarList()
        {
            if (taskbarList == null)
            {
                taskbarList = (ITaskbarList3)new CTaskbarList();
                taskbarList.HrInit();
            }

            return taskbarList;
        }

        private void ApplyProgress()
        {
            if (windowHandle == IntPtr.Zero)
                return;

            GetTaskbarList().SetProgressState(windowHandle, status);
            // A value is sent only for the states that draw a bar with a length. For example, (3,
            // 10) shows the bar three tenths full, while Indeterminate and NoProgress get no
            // value.
            if (status == TaskbarProgressStatus.Normal || status == TaskbarProgressStatus.Paused)
            {
                GetTaskbarList().SetProgressValue(windowHandle, (ulong)workDone.chunk, (ulong)workDone.chunks);
            }
        }

        private void ApplyOverlayIcon()
        {
            if (windowHandle == IntPtr.Zero)
                return;

            // The icon is loaded again from its file at default size on every apply; a null path
            // passes a zero handle, which removes the overlay.
            var icon = iconPath == null ? IntPtr.Zero : LoadImage(IntPtr.Zero, iconPath, ImageIcon, 0, 0, LoadFromFile | DefaultSize);
            try
            {
                GetTaskbarList().SetOverlayIcon(windowHandle, icon, null);
            }
            finally
            {
                // The taskbar keeps its own copy of the icon, so the loaded handle is destroyed
                // right after the call, even when the call throws.
                if (icon != IntPtr.Zero)
                    DestroyIcon(icon);
            }
        }

        /// <summary>
        /// LoadImage arguments: IMAGE_ICON, LR_LOADFROMFILE and LR_DEFAULTSIZE.
        /// </summary>
        private const uint ImageIcon = 1;
        private const uint LoadFromFile = 0x10;
        private const uint DefaultSize = 0x40;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int width, int height, uint load);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
        private class CTaskbarList
        {
        }

        /// <summary>
        /// The vtable up to SetOverlayIcon, in order; the methods not called keep placeholder signatures.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            /// <summary>
            /// The methods are declared void, so a failing HRESULT is raised as a COMException.
            /// Removing or reordering a line would shift every later vtable slot.
            /// </summary>
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, TaskbarProgressStatus state);
            void RegisterTab(IntPtr hwndTab, IntPtr hwndMdi);
            void UnregisterTab(IntPtr hwndTab);
            void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
            void SetTabActive(IntPtr hwndTab, IntPtr hwndMdi, uint reserved);
            void ThumbBarAddButtons(IntPtr hwnd, uint buttons, IntPtr button);
            void ThumbBarUpdateButtons(IntPtr hwnd, uint buttons, IntPtr button);
            void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
            void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
        }
    }
}
