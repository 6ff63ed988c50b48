using System;
using NLog;

namespace ElleZo.Common.Logging;

/// <summary>
/// The "message, exception" logging forms the code calls on its NLog loggers.
/// </summary>
public static class LoggerExtensions
{
    public static void TraceException(this Logger logger, string message, Exception exception) => logger.Trace(exception, message);

    public static void DebugException(this Logger logger, string message, Exception exception) => logger.Debug(exception, message);

    public static void InfoException(this Logger logger, string message, Exception exception) => logger.Info(exception, message);

    public static void WarnException(this Logger logger, string message, Exception exception) => logger.Warn(exception, message);

    public static void ErrorException(this Logger logger, string message, Exception exception) => logger.Error(exception, message);

    public static void FatalException(this Logger logger, string message, Exception exception) => logger.Fatal(exception, message);
}
