/*
 * Starts the WinUI application by hand. It sets up file logging under the app's local data folder
 * and hooks process-wide unhandled exceptions before anything else runs. It then starts the XAML
 * application with a dispatcher-backed synchronization context and hooks UI unhandled exceptions
 * once App exists. Both handlers log through one NLog logger and flush it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Newtonsoft.Json;
using NLog;
using WinRT;
using Logger = NLog.Logger;

namespace ElleZo.UserInterface;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        ElleZo.Common.Logging.LoggerSetup.ForceConfigureLogger(System.IO.Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "logs"), "Front-Unknown", "txt");

        //handling non-ui exception (throws from Tasks)
        AppDomain.CurrentDomain.UnhandledException += HandleAppDomainUnhandledException;

        // Done before Application.Start, which creates the WinRT objects that need these wrappers.
        ComWrappersSupport.InitializeComWrappers();
        
        Application.Start(applicationInitializationCallbackParams =>
        {
            DispatcherQueueSynchronizationContext context = new(DispatcherQueue.GetForCurrentThread());
            // Installed on the UI thread, so awaits in App code resume on the dispatcher queue.
            SynchronizationContext.SetSynchronizationContext(context);

            // Constructing App makes it Application.Current, which the next statement relies on;
            // the reference itself is not kept.
            _ = new App(args);

            //handling ui-exceptions
            Application.Current.UnhandledException += HandleApplicationUnhandledException;
        });
    }

    private static void HandleApplicationUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        AnotarLogger.ErrorException($"Unhandled exception: {e.Message}; Callstack: {e.Exception.StackTrace}", e.Exception);
        NLog.LogManager.Flush();
        // Exception data goes in a second entry, flushed too. An exception with no data logs only
        // the message and stack trace.
        if (e.Exception.Data.Count <= 0) return;
        // Marking errors handled makes Json.NET skip members that fail to serialize instead of
        // throwing from inside the crash handler.
        JsonSerializerSettings jsonSerializerSettings = new()
        {
            Error = (_, errorEventArgs) => { errorEventArgs.ErrorContext.Handled = true; }
        };
        List<string> extraData = new();
        foreach (object key in e.Exception.Data.Keys)
        {
            var value = e.Exception.Data[key];
            var valueString = value == null ? "[null]" : JsonConvert.SerializeObject(value, jsonSerializerSettings);
            extraData.Add($"Key: {key}; Value: {valueString}");
        }

        AnotarLogger.Error("For unhandled exception, this is the data:\r\n" + string.Join("\r\n", extraData));
        NLog.LogManager.Flush();
    }

    private static void HandleAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            AnotarLogger.ErrorException("Unhandled exception", ex);
        else
            AnotarLogger.Error("Unhandled exception, unknown exception object");

        // Flushes only when the process is ending; otherwise entries are written on NLog's normal
        // schedule.
        if (e.IsTerminating)
        {
            NLog.LogManager.Flush();
        }
    }

    /// <summary>
    /// nameof keeps only the last identifier, so the logger name is "UserInterface.Program".
    /// </summary>
    private static Logger AnotarLogger = NLog.LogManager.GetLogger(nameof(ElleZo.UserInterface) + "." + nameof(Program));
}
