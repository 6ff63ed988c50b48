/*
 * Runs one tunnel container and exits the application when it stops. BeginRunTunnel initializes
 * wolfSSL with its log routed to NLog and creates the container from the factory. It forwards the
 * container's status-change events, runs it to completion, disposes it, and then cleans up
 * wolfSSL. Whatever the outcome, the stop is logged, logs are flushed, and an exit is posted to
 * the given synchronization context. While no container is running, the reported status is an
 * empty one.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using wolfSSL.CSharp;
using Microsoft.UI.Xaml;
using ElleZo.UserInterface.Extensions;
using ElleZo.UserInterface.Models.ConnectionProgress;
using NLog;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <inheritdoc cref="ITunnelContainerManager"/>
public sealed class TunnelContainerManager : ITunnelContainerManager
{
    private static Logger AnotarLogger = LogManager.GetLogger(typeof(TunnelContainerManager).FullName);

    private readonly Func<ITunnelContainer> funcTunnelContainer;
    /// <summary>
    /// Holds the delegate handed to WolfSsl.SetLogging, so it stays referenced while the manager
    /// exists.
    /// </summary>
    private WolfSsl.loggingCb? wolfSslLoggingCallback;
    private ITunnelContainer? tunnelContainer;

    public TunnelContainerManager(Func<ITunnelContainer> funcTunnelContainer)
    {
        this.funcTunnelContainer = funcTunnelContainer ?? throw new ArgumentNullException(nameof(funcTunnelContainer));
    }

    public ConnectionStatus GetConnectionStatus()
    {
        // Falls back to an empty status when no container is running, before the run starts or
        // after it ends.
        return tunnelContainer?.GetConnectionStatus() ?? new ConnectionStatus();
    }

    public event EventHandler<EventArgs>? ConnectionStatusChanged;

    public async void BeginRunTunnel(SynchronizationContext synchronizationContext, Application application)
    {
        try
        {
            AnotarLogger.Info("Method: 'Void BeginRunTunnel(SynchronizationContext, Application)'. Line: ~48. " + "Starting tunnel container");
            // If initialization throws, the inner try is never entered, so no cleanup runs and the
            // outer catch logs the failure.
            SetupWolfSsl();

            try
            {
                tunnelContainer = funcTunnelContainer();
                // Subscribed before Run, so status changes during the run are re-raised as this
                // manager's ConnectionStatusChanged.
                tunnelContainer.ConnectionStatusChanged += (sender, e) => OnConnectionStatusChanged();
                // The container is disposed asynchronously once Run finishes or throws.
                await using (tunnelContainer.ConfigureAwait(false))
                {
                    await tunnelContainer.Run().ConfigureAwait(false);
                }
            }
            finally
            {
                // Cleared before wolfSSL cleanup, so status queries fall back to the empty status;
                // a cleanup failure reaches the outer catch.
                tunnelContainer = null;
                CleanupWolfSsl();
            }
        }
        catch (Exception e)
        {
            AnotarLogger.FatalException("Method: 'Void BeginRunTunnel(SynchronizationContext, Application)'. Line: ~73. " + "Unhandled exception", e);
        }
        finally
        {
            AnotarLogger.Info("Method: 'Void BeginRunTunnel(SynchronizationContext, Application)'. Line: ~79. " + "Stopped tunnel container");
            LogManager.Flush();
            // Posted to the synchronization context, so the exit runs there after a normal stop
            // and after any failure alike.
            synchronizationContext.Post(_ => application.ExitProperly(), null);
        }
    }

    private void SetupWolfSsl()
    {
        WolfSsl.SetLogging(wolfSslLoggingCallback = WolfSslLoggingCallback);
        int initResult = WolfSsl.Init();
        if (initResult != WolfSsl.SUCCESS)
        {
            throw new InvalidOperationException("Failed to initialize WolfSSL, return value: " + initResult);
        }
    }

    private void WolfSslLoggingCallback(int lvl, StringBuilder msg)
    {
        // Level 0 is logged as an error, level 1 as info, and any other level as trace.
        switch (lvl)
        {
            case 0:
                {
                    AnotarLogger.Error("Method: 'Void WolfSslLoggingCallback(Int32, StringBuilder)'. Line: ~110. " + msg.ToString());
                    break;
                }
            case 1:
                {
                    AnotarLogger.Info("Method: 'Void WolfSslLoggingCallback(Int32, StringBuilder)'. Line: ~116. " + msg.ToString());
                    break;
                }
            default:
                {
                    AnotarLogger.Trace("Method: 'Void WolfSslLoggingCallback(Int32, StringBuilder)'. Line: ~122. " + msg.ToString());
                    break;
                }
        }
    }

    private void CleanupWolfSsl()
    {
        int cleanupResult = WolfSsl.Cleanup();
        if (cleanupResult != WolfSsl.SUCCESS)
        {
            throw new InvalidOperationException("Failed to cleanup WolfSSL, return value: " + cleanupResult);
        }
    }

    private void OnConnectionStatusChanged()
    {
        ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
