/*
 * Exposes connection details for a bound view. These are tunnel addresses, DNS servers and status
 * text copied from an IConnectionStatusService, plus a running connected-time counter. A private
 * BindingTracking subscribes to the service's PropertyChanged and pushes ConnectionStatus changes
 * into this view model through BindingManager, doing one update at construction. A background
 * loop, started by the constructor on the supplied TaskScheduler, polls ConnectedForDuration once
 * a second while the view model has PropertyChanged subscribers and clears the time when it has
 * none. The custom event accessors set or reset an AsyncManualResetEvent so the loop follows the
 * subscriber count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Services;

namespace ElleZo.UserInterface.ViewModel
{
    public class ConnectionStatusViewModel : INotifyPropertyChanged
    {
        private const string TimeFormat = @"hh\:mm\:ss";
        /// <summary>
        /// The literal "d" after the day count marks days; for example, 1 day 2:03:04 formats as
        /// "1d:02:03:04".
        /// </summary>
        private const string TimeFormatDays = @"d\d\:hh\:mm\:ss";
        private readonly TaskScheduler taskScheduler;
        private static NLog.Logger AnotarLogger = NLog.LogManager.GetLogger(typeof(ConnectionStatusViewModel).FullName);
        
        /// <summary>
        /// This is the backing delegate for the custom PropertyChanged event and is only touched
        /// under lockObject.
        /// </summary>
        private PropertyChangedEventHandler propertyChangedEventSubscribers;

        private readonly BindingManager bindingManager;
        private TimeSpan? totalTimeConnected;
        private string ipAddress;
        private string dnsAddress;
        private string statusText;
        private readonly object lockObject = new();
        /// <summary>
        /// The event is set while there is at least one subscriber and reset when there is none;
        /// RunLoop waits on it.
        /// </summary>
        private readonly AsyncManualResetEvent runLoopEvent = new();

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                lock (lockObject)
                {
                    propertyChangedEventSubscribers += value;
                    // Recomputed on every add and remove, so the first subscriber wakes the loop
                    // and the last removal makes it stop polling.
                    EnsureCorrectLoopStatus();
                }
            }
            remove
            {
                lock (lockObject)
                {
                    propertyChangedEventSubscribers -= value;
                    EnsureCorrectLoopStatus();
                }
            }
        }

        private void EnsureCorrectLoopStatus()
        {
            var localHandler = propertyChangedEventSubscribers;
            var needsToRun = localHandler != null && localHandler.GetInvocationList().Any();
            if (needsToRun)
                runLoopEvent.Set();
            else
                runLoopEvent.Reset();
        }

        public TimeSpan? TotalTimeConnected
        {
            get => totalTimeConnected;
            private set
            {
                // Nullable.Equals treats two nulls as equal and compares durations otherwise, so
                // repeated identical ticks raise nothing.
                if (Nullable.Equals(totalTimeConnected,  value))
                    return;
                totalTimeConnected = value;
                // The string form depends on this value, so it is announced as well.
                OnPropertyChanged(nameof(TotalTimeConnectedString));
                OnPropertyChanged();
            }
        }

        public string TotalTimeConnectedString
        {
            get
            {
                // With no duration, for example while nobody listens, the view receives null
                // rather than a zero time.
                if (TotalTimeConnected is not { } duration)
                    return null;

                // Durations under one day use hh:mm:ss; for example, 2 hours 3 minutes 4 seconds
                // gives "02:03:04".
                var format = duration.Days >= 1 ? TimeFormatDays : TimeFormat;
                return duration.ToString(format);
            }
        }

        public string IpAddress
        {
            get => ipAddress;
            private set
            {
                if (string.Equals(ipAddress, value, StringComparison.Ordinal))
                    return;
                ipAddress = value;
                OnPropertyChanged();
            }
        }

        public string DnsAddress
        {
            get => dnsAddress;
            private set
            {
                if (string.Equals(dnsAddress, value, StringComparison.Ordinal))
                    return;
                dnsAddress = value;
                OnPropertyChanged();
            }
        }

        public string StatusText
        {
            get => statusText;
            set
            {
                if (string.Equals(statusText, value, StringComparison.Ordinal))
                    return;
                statusText = value;
                OnPropertyChanged();
            }
        }

        public IConnectionStatusService ConnectionStatusService { get; }

        public ConnectionStatusViewModel(IConnectionStatusService connectionStatusService, TaskScheduler taskScheduler)
        {
            ConnectionStatusService = connectionStatusService ?? throw new ArgumentNullException(nameof(connectionStatusService));
            this.taskScheduler = taskScheduler ?? throw new ArgumentNullException(nameof(taskScheduler));

            // Constructing the manager subscribes to the service and fills IpAddress, DnsAddress
            // and StatusText immediately.
            bindingManager = new(this, ConnectionStatusService);

            // RunLoop is async void, so StartNew completes at the loop's first await; the loop
            // itself keeps running and resumes through the awaits.
            Task.Factory.StartNew(RunLoop, CancellationToken.None, TaskCreationOptions.DenyChildAttach, this.taskScheduler);
        }

        private async void RunLoop()
        {
            TimeSpan? oldConnectedForDuration = null;
            try
            {
                // The loop starts from the service's current duration, so the first UpdateProp
                // call compares against that value rather than against the property.
                oldConnectedForDuration = ConnectionStatusService.ConnectedForDuration;
                while (true)
                {
                    if (!runLoopEvent.IsSet)
                    {
                        // Clears the shown time while unsubscribed. For example, if the duration
                        // was 00:05:00, passing null sets TotalTimeConnected to null, and the next
                        // tick after resubscribing starts from null again.
                        UpdateProp(null);
                        await runLoopEvent.WaitAsync(CancellationToken.None);
                        continue;
                    }

                    // Polls once per second; the one-second delay precedes the first read after
                    // waking.
                    await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                    UpdateProp(ConnectionStatusService.ConnectedForDuration);
                }
            }
            catch (Exception e)
            {
               AnotarLogger.FatalException("Method: 'Void RunLoop()'. Line: ~174. " +
                                          "Unhandled exception" , e);
            }
            void UpdateProp(TimeSpan? timeSpan)
            {
                // Comparing against the last polled value avoids touching the property when the
                // service reports the same duration twice.
                if (oldConnectedForDuration != timeSpan)
                    TotalTimeConnected = timeSpan;
                oldConnectedForDuration = timeSpan;
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Don't lock during raising the event. Copy the event first since we will acquire the lock
            // during the execution of PropertyChanged. This could lead to a deadlock.
            PropertyChangedEventHandler handler;
            lock (lockObject)
                handler = propertyChangedEventSubscribers;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Holds the strong reference to BindingTracking. The service's event keeps only the
        /// tracker alive, and the tracker points back here weakly, so the service subscription
        /// alone does not keep this view model alive.
        /// </summary>
        private sealed class BindingManager
        {
            private readonly BindingTracking bindingTracking;

            public ConnectionStatusViewModel ConnectionStatusViewModel { get; }

            public BindingManager(ConnectionStatusViewModel connectionStatusViewModel, [AllowNull] IConnectionStatusService connectionStatusService)
            {
                ConnectionStatusViewModel = connectionStatusViewModel ?? throw new ArgumentNullException(nameof(connectionStatusViewModel));
                // The tracker receives this manager directly and uses it before the field is
                // assigned, so nothing reads bindingTracking during construction.
                bindingTracking = new(this, connectionStatusService);
            }
        }

        private sealed class BindingTracking
        {
            private readonly WeakReference<BindingManager> weakBindingManager;
            private readonly IConnectionStatusService connectionStatusService;

            /// <summary>
            /// Initialize binding tracking
            /// </summary>
            /// <param name="bindingManager"></param>
            /// <param name="connectionStatusService"></param>
            /// <exception cref="ArgumentNullException">If bindingManager or connectionStatusService is null</exception>
            public BindingTracking([NotNull] BindingManager bindingManager, [NotNull] IConnectionStatusService connectionStatusService)
            {
                if (bindingManager is null)
                    throw new ArgumentNullException(nameof(bindingManager));
                this.connectionStatusService = connectionStatusService ?? throw new ArgumentNullException(nameof(connectionStatusService));

                weakBindingManager = new(bindingManager);
                // The handler is attached before the initial update, so the view model receives
                // ConnectionStatus changes raised from then on.
                this.connectionStatusService.PropertyChanged += HandleConnectionStatusServicePropertyChanged;
                UpdateConnectionStatus(bindingManager);
            }

            private void Unregister()
            {
                if (connectionStatusService != null)
                {
                    connectionStatusService.PropertyChanged -= HandleConnectionStatusServicePropertyChanged;
                }
            }

            private void HandleConnectionStatusServicePropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Once the manager has been collected, the tracker detaches itself on the next
                // service event instead of updating a dead view model.
                if (!weakBindingManager.TryGetTarget(out var bindingManager))
                {
                    Unregister();
                    return;
                }

                switch (e.PropertyName)
                {
                    // Only ConnectionStatus changes trigger an update; the duration is polled by
                    // RunLoop instead.
                    case nameof(IConnectionStatusService.ConnectionStatus):
                        UpdateConnectionStatus(bindingManager);
                        break;
                    default:
                        // Don't need to update
                        break;
                }
            }

            private void UpdateConnectionStatus(BindingManager bindingManager)
            {
                var connectionStatus = connectionStatusService.ConnectionStatus;

                bindingManager.ConnectionStatusViewModel.IpAddress = connectionStatus.TunnelAddresses is {} ? string.Join(", ", connectionStatus.TunnelAddresses) : null;
                bindingManager.ConnectionStatusViewModel.DnsAddress = connectionStatus.TunnelDnsServers is {} ? string.Join(", ", connectionStatus.TunnelDnsServers) : null;
                bindingManager.ConnectionStatusViewModel.StatusText = connectionStatus.GetStatusText();
            }
        }
    }
}
