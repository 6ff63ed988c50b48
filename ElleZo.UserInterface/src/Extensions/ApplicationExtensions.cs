/*
 * Flushes pending NLog output and then kills the current process, so buffered log entries are
 * written before the abrupt exit.
 */
using Microsoft.UI.Xaml;
using NLog;

namespace ElleZo.UserInterface.Extensions
{
    public static class ApplicationExtensions
    {
        public static void ExitProperly(this Application application)
        {
            LogManager.Flush();
            var process = System.Diagnostics.Process.GetCurrentProcess();
            process.Kill();
        }
    }
}
