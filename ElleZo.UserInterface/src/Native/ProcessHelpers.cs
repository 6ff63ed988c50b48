using System.Text;
using Vanara.PInvoke;

namespace ElleZo.Shared.Native
{
    public static class ProcessHelpers
    {
        /// <summary>
        /// Returns the full path of the process's executable, or null when the process cannot be opened or queried.
        /// </summary>
        public static string? GetExecutablePathForProcessId(int processId)
        {
            using var processHandle = Kernel32.OpenProcess((uint)Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)processId);
            if (processHandle.IsInvalid)
            {
                return null;
            }

            var path = new StringBuilder(32 * 1024);
            var size = (uint)path.Capacity;
            return Kernel32.QueryFullProcessImageName(processHandle, Kernel32.PROCESS_NAME.PROCESS_NAME_WIN32, path, ref size) ? path.ToString() : null;
        }
    }
}
