using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace ElleZo.Common.Logging;

/// <summary>
/// NLog file logging: one file per process role, named "{name}.{extension}" in the log folder.
/// </summary>
public static class LoggerSetup
{
    private static readonly object LockObject = new();
    private static string configuredFileName;

    /// <summary>
    /// Configures file logging into the folder under the given name, replacing any earlier setup.
    /// </summary>
    public static void ForceConfigureLogger(string logFolder, string name, string extension)
    {
        lock (LockObject)
        {
            var fileName = Path.Combine(logFolder, $"{name}.{extension}");
            var configuration = new LoggingConfiguration();
            var fileTarget = new FileTarget("file")
            {
                FileName = fileName,
                Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger}|${message}${onexception:${newline}${exception:format=tostring}}",
                ArchiveAboveSize = 10 * 1024 * 1024,
                MaxArchiveFiles = 5,
            };
            configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
            LogManager.Configuration = configuration;
            configuredFileName = fileName;
        }
    }

    /// <summary>
    /// Configures file logging unless it already writes to that very file.
    /// </summary>
    public static void EnsureLoggerConfigured(string logFolder, string name, string extension)
    {
        lock (LockObject)
        {
            if (configuredFileName == Path.Combine(logFolder, $"{name}.{extension}")) return;
            ForceConfigureLogger(logFolder, name, extension);
        }
    }
}
