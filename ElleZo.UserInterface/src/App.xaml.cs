/*
 * Starts the application in one of two roles chosen from the command line: a tunnel process that
 * runs the tunnel and pushes connection status to the GUI, or a GUI process that shows the main
 * window. A named mutex per role tells the first instance apart from later ones. A later GUI
 * instance connects over a current-user named pipe to the first one, sends its arguments in a
 * singleton activation call, brings the returned window to the foreground and exits. The first GUI
 * instance keeps a pipe listener open for such calls and also serves requests from the tunnel
 * side: connection progress, credentials and the window handle. Work that touches the window is
 * sent to the UI synchronization context captured in the constructor.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NLog;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.Calls;
using ElleZo.UserInterface.Dependencies;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DryIoc;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Nito.AsyncEx;
using ElleZo.Common.Logging;
using ElleZo.Shared.Framing.StreamFraming;
using ElleZo.Shared.Native;
using ElleZo.Shared.Native.TaskbarList;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress;
using ElleZo.UserInterface.FrontGuiCommunication.Credentials;
using ElleZo.UserInterface.FrontGuiCommunication.WindowManagement;
using ElleZo.UserInterface.Gui.Rpc;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Pipes;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Dialogs;
using ElleZo.UserInterface.View;
using WinRT.Interop;
using Windows.ApplicationModel;
using Windows.Storage;
using ElleZo.UserInterface.Extensions;
using ElleZo.UserInterface.TunnelCommunication;

namespace ElleZo.UserInterface
{
    public partial class App : Application
    {
        // ReSharper disable once InconsistentNaming
        private static Logger AnotarLogger = LogManager.GetLogger("ElleZo.UserInterface.App");

        /// <summary>
        /// Only its writer lock is taken, so it acts as an async mutex: concurrent status changes
        /// are sent one at a time and never interleave on the front communication server.
        /// </summary>
        private readonly AsyncReaderWriterLock sendConnectionStatusLock = new();

        /// <summary>
        /// Tracks each listening or connected GUI-to-GUI server pipe with its framing parts;
        /// listeners run on different threads, so every add and remove goes through the lock object
        /// below.
        /// </summary>
        private readonly Dictionary<NamedPipeServerStream, NamedPipeServerStreamFramers> namedPipeServerStreams = new();
        private readonly object namedPipeServerStreamsLockObject = new object();

        /// <summary>
        /// Framing of the outgoing singleton activation connection in a later GUI instance; it is
        /// set while that connection is alive and reset to default when BeginSingletonActivation
        /// finishes.
        /// </summary>
        private (Stream stream, IStreamFramer streamFramer, ICallsManager callsManager, ICallStreamFramer callStreamFramer) clientFraming;

        private readonly string[] commandLineArguments;

        private MainWindow? mainWindow;
        /// <summary>
        /// Created owning the named mutex in OnLaunched and kept in a field so its handle stays
        /// open for the life of the process, which is what makes later instances see themselves as
        /// not first.
        /// </summary>
        private Mutex? singleInstanceMutex;
        /// <summary>
        /// Captured UI context; posting to it is how background threads reach UI-bound services and
        /// the window.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        private Application? application;
        /// <summary>
        /// Scheduler over the UI context; request handlers that touch the main window start their
        /// work on it.
        /// </summary>
        private TaskScheduler taskScheduler;

        /// <summary>
        /// Per-connection holder for a server pipe's framing parts; every property stays null until
        /// InitializeFramers succeeds, which lets cleanup dispose only what was created.
        /// </summary>
        private class NamedPipeServerStreamFramers
        {
            public IStreamFramer? StreamFramer { get; set; }
            public ICallStreamFramer? CallStreamFramer { get; set; }
            public ICallsManager? CallsManager { get; set; }
        }

        private readonly DependenciesContainer dependenciesContainer = new DependenciesContainer();

        /// <summary>
        /// Each role has its own mutex name, so a GUI instance and a tunnel instance can both be
        /// first at the same time.
        /// </summary>
        private const string MutexNameFrontCommunicationProcess = "ALBETRO_ELLEZO_FRONTCOMMUNICATIONPROCESS";
        private const string MutexNameGuiProcess = "ALBETRO_ELLEZO_GUIPROCESS";
        /// <summary>
        /// Shared by the server listener in the first GUI instance and by the client in later GUI
        /// instances.
        /// </summary>
        private const string PipeNameGuiProcess = "ALBETRO_ELLEZO_FRONTCOMMUNICATIONPROCESS-pipe";

        public App(string[] commandLineArguments)
        {
            this.commandLineArguments = commandLineArguments;

            this.InitializeComponent();

            // The constructor must run on a thread that has a synchronization context (the UI
            // thread); otherwise startup fails here, before anything is registered.
            synchronizationContext = SynchronizationContext.Current ?? throw new InvalidOperationException("Could not get synchronization context");
            dependenciesContainer.ResolverContext.Use<SynchronizationContext>(synchronizationContext);

            // Built from the same context, so tasks started on it run on the UI thread; both the
            // context and the scheduler are registered as instances in the container for resolved
            // services.
            taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            dependenciesContainer.ResolverContext.Use<TaskScheduler>(taskScheduler);

            // Posting defers the style merge until after construction returns; it then runs on the
            // UI thread.
            synchronizationContext.Post(_ =>
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("ms-appx:///Resources/Styles/MainDictionary.xaml"),
                });
            }, null);
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            application = Current;

            try
            {
                // The role comes from the process's own command line; isGuiProcess selects both
                // the mutex name and the start path.
                var isGuiProcess = ApplicationArguments.IsGuiProcess(Environment.GetCommandLineArgs());

                var mutexName = isGuiProcess ? MutexNameGuiProcess : MutexNameFrontCommunicationProcess;

                // initiallyOwned is true; isFirstInstance is true only when this call created the
                // mutex, and false when a process of the same role already holds the name.
                singleInstanceMutex = new Mutex(true, mutexName, out var isFirstInstance);

                if (isGuiProcess)
                {
                    HandleGuiProcessStart(isFirstInstance, args);
                }
                else
                {
                    HandleTunnelProcessStart(isFirstInstance);
                }
            }
            catch (Exception ex)
            {
                // Any startup failure in either role is logged as fatal, and the application exits
                // rather than keep running half started.
                AnotarLogger.FatalException("Method: 'Void OnLaunched(LaunchActivatedEventArgs)'. Line: ~138. " + "Unhandled exception, failed to start", ex);

                Current.ExitProperly();
            }
        }

        private void HandleTunnelProcessStart(bool isFirstInstance)
        {
            // Logging for this role is set up with the Front-Tunnel label in the configured log
            // folder before anything else logs.
            LoggerSetup.EnsureLoggerConfigured(dependenciesContainer.ResolverContext.Resolve<LogPathConfig>().LogPathFolder, "Front-Tunnel", "txt");

            if (isFirstInstance)
            {
                // All tunnel setup runs on a thread-pool thread, so OnLaunched returns without
                // waiting for the tunnel to start.
                ThreadPool.QueueUserWorkItem(
                    _ =>
                    {
                        var tunnelContainerManager = dependenciesContainer.ResolverContext.Resolve<ITunnelContainerManager>();
                        var frontCommunicationServer = dependenciesContainer.ResolverContext.Resolve<IFrontCommunicationServer>();

                        async Task SendConnectionStatus(ConnectionStatus connectionStatus)
                        {
                            // Held for the whole send, so a second status waits until the first
                            // call has completed; the connected check sits inside the lock, so it
                            // is read at the moment of sending.
                            using var _ = await sendConnectionStatusLock!.WriterLockAsync().ConfigureAwait(false);

                            // When no GUI is connected the status is dropped;
                            // FrontCommunicationServerOnIsConnectedChanged sends the current
                            // status again once a connection appears.
                            if (frontCommunicationServer!.IsConnected)
                            {
                                await frontCommunicationServer!.Call<PushConnectionProgressRequest, PushConnectionProgressResponse>(
                                        new PushConnectionProgressRequest
                                        {
                                            ConnectionStatus = connectionStatus,
                                        },
                                        CancellationToken.None).ConfigureAwait(false);
                            }
                        }

                        // async void event handler, so exceptions must be caught here because
                        // nothing awaits it; it ignores the event arguments and always reads the
                        // latest status from the manager.
                        async void TunnelContainerManagerOnConnectionStatusChanged(object? sender, EventArgs e)
                        {
                            try
                            {
                                var connectionStatus = tunnelContainerManager.GetConnectionStatus();

                                await SendConnectionStatus(connectionStatus).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                AnotarLogger.WarnException("Method: 'Void HandleTunnelProcessStart(Boolean)'. Line: ~64. " + "Failed to send connection status, might be legitimate", ex);
                            }
                        }
        
                        // Runs on both connect and disconnect: on disconnect the IsConnected check
                        // in SendConnectionStatus drops the send, and on connect the new client
                        // gets the current status at once.
                        async void FrontCommunicationServerOnIsConnectedChanged(object? sender, EventArgs e)
                        {
                            try
                            {
                                var connectionStatus = tunnelContainerManager.GetConnectionStatus();

                                await SendConnectionStatus(connectionStatus).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                AnotarLogger.WarnException("Method: 'Void HandleTunnelProcessStart(Boolean)'. Line: ~79. " + "Failed to act on front and GUI connection status change, might be legitimate", ex);
                            }
                        }

                        // Handlers are attached before the tunnel starts and before the server is
                        // initialized, so status changes or connections raised during startup
                        // reach them.
                        frontCommunicationServer.IsConnectedChanged += FrontCommunicationServerOnIsConnectedChanged;
                        tunnelContainerManager.ConnectionStatusChanged += TunnelContainerManagerOnConnectionStatusChanged;

                        tunnelContainerManager.BeginRunTunnel(this.synchronizationContext, this.application);

                        // The tunnel side accepts no incoming calls: every request passed to
                        // HandleTunnelProcessCommunicationRequest ends in NotSupportedException.
                        frontCommunicationServer.Initialize(HandleTunnelProcessCommunicationRequest);
                    },
                    null);
            }
            else
            {
                // A second tunnel process only logs and exits.
                AnotarLogger.Fatal("Method: 'Void HandleTunnelProcessStart(Boolean)'. Line: ~98. " + "Tunnel process started, but was not the first process - this should not happen");

                application!.ExitProperly();
            }
        }

        private Task<CallBaseResponse> HandleTunnelProcessCommunicationRequest((CallBaseRequest Item1, CancellationToken Item2) arg)
        {
            throw new NotSupportedException();
        }

        private void HandleGuiProcessStart(bool isFirstInstance, LaunchActivatedEventArgs args)
        {
            // Logging for this role is set up with the Front-Gui label in the configured log
            // folder.
            LoggerSetup.EnsureLoggerConfigured(dependenciesContainer.ResolverContext.Resolve<LogPathConfig>().LogPathFolder, "Front-Gui", "txt");

            if (isFirstInstance)
            {
                // Window creation is posted to the UI context; a failure inside is caught there
                // and ends the process.
                synchronizationContext.Post(_ =>
                {
                    try
                    {
                        mainWindow = dependenciesContainer.ResolverContext.Resolve<MainWindow>();

                        // Queued at low priority, so it runs only after this posted callback,
                        // including the Activate call below, has returned and pending
                        // higher-priority dispatcher work is done.
                        mainWindow.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                        {
                            if (mainWindow != null)
                            {
                                this.mainWindow.MainViewModel.ProcessArguments(args.Arguments, this.commandLineArguments);
                                dependenciesContainer.ResolverContext.Resolve<IConnectionProgressContentDialogService>().Initialize();
                            }
                            
                            UpdateMainWindowHandleForTaskbarList();
                        });

                        // PreProcessArguments only decides whether the window is shown now; the
                        // full ProcessArguments runs later in the queued callback above.
                        var preProcessArgumentsResult = this.mainWindow.MainViewModel.PreProcessArguments(args.Arguments, this.commandLineArguments);

                        if (preProcessArgumentsResult.ShouldActivateWindow)
                        {
                            this.mainWindow.Activate();
                        }

                        // The listener for later GUI instances starts only after mainWindow is
                        // set, so a singleton activation request does not hit the no-window
                        // exception in HandleSingletonActivationRequest.
                        SetupNewGuiServerPipe();

                        var client = dependenciesContainer.ResolverContext.Resolve<IGuiCommunicationClient>();

                        // Requests from the tunnel side arrive through this client and are
                        // dispatched by HandleGuiAndFrontProcessCommunicationRequest.
                        client.Initialize(HandleGuiAndFrontProcessCommunicationRequest);
                    }
                    catch (Exception ex)
                    {
                        AnotarLogger.FatalException("Method: 'Void HandleGuiProcessStart(Boolean, LaunchActivatedEventArgs)'. Line: ~80. " + "Failed to start Gui", ex);

                        application!.ExitProperly();
                    }
                }, null);
            }
            else
            {
                // A later GUI instance copies the launch arguments and hands them to the first
                // instance on a thread-pool thread; BeginSingletonActivation exits this process
                // when done.
                var arguments = args.Arguments;

                _ = Task.Run(() => BeginSingletonActivation(arguments));
            }
        }

        private async Task<CallBaseResponse> HandleGuiAndFrontProcessCommunicationRequest((CallBaseRequest request, CancellationToken cancellationToken) parameters)
        {
            // A null request matches none of the type patterns and falls into the default branch,
            // where the message ends with an empty type name.
            switch (parameters.request)
            {
                case PushConnectionProgressRequest pushConnectionProgressRequest:
                    return await HandlePushConnectionProgress(pushConnectionProgressRequest).ConfigureAwait(false);
                case GetCredentialsRequest getCredentialsRequest:
                    return await HandleGetCredentialsRequest(getCredentialsRequest, parameters.cancellationToken).ConfigureAwait(false);
                case GetWindowHandleRequest getWindowHandleRequest:
                    return await HandleGetWindowHandleRequest(getWindowHandleRequest, parameters.cancellationToken).ConfigureAwait(false);
                default:
                    throw new InvalidOperationException($"Unknown request type: {parameters.Item1?.GetType().FullName}");
            }
        }

        private async Task<GetWindowHandleResponse> HandleGetWindowHandleRequest(GetWindowHandleRequest request,
            CancellationToken cancellationToken)
        {
            // StartNew on the UI scheduler runs the lambda on the UI thread and returns a Task of
            // a Task, so Unwrap yields the inner response task. A token cancelled before the
            // lambda starts cancels the outer task without running it.
            return await Task.Factory.StartNew(async () => {
                GetWindowHandleResponse result = new GetWindowHandleResponse();

                if (mainWindow != null)
                {
                    if (request.ActivateWindow)
                    {
                        this.mainWindow.Activate();

                        AsyncManualResetEvent activateDoneEvent = new AsyncManualResetEvent();

                        // A low-priority dispatcher item is queued and awaited so that activation
                        // work already queued at higher priority runs first, and only then is the
                        // taskbar handle updated. If TryEnqueue returns false, both the wait and
                        // the update are skipped; cancellation during the wait throws out of the
                        // handler.
                        if (this.mainWindow.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { activateDoneEvent.Set(); }))
                        {
                            await activateDoneEvent.WaitAsync(cancellationToken);

                            UpdateMainWindowHandleForTaskbarList();
                        }
                    }

                    if (this.mainWindow != null)
                    {
                        // A hidden window yields no handle, which leaves WindowHandle at its
                        // default value in the response.
                        if (this.mainWindow.Visible)
                        {
                            result.WindowHandle = WindowNative.GetWindowHandle(this.mainWindow);
                        }
                    }
                }

                return result;
            }, cancellationToken, TaskCreationOptions.DenyChildAttach, taskScheduler).Unwrap().ConfigureAwait(false);
        }

        /// <summary>
        /// Pushes the current window handle to the taskbar list wrapper: the real handle only when
        /// the window exists and is visible, and IntPtr.Zero otherwise, so a hidden window clears
        /// it.
        /// </summary>
        private void UpdateMainWindowHandleForTaskbarList()
        {
            IntPtr windowHandle = IntPtr.Zero;

            if (mainWindow != null)
            {
                if (mainWindow.Visible)
                {
                    windowHandle = WindowNative.GetWindowHandle(mainWindow);
                }
            }

            this.dependenciesContainer.ResolverContext.Resolve<ITaskbarListWrapper>().SetWindowHandle(windowHandle);
        }

        private async Task<GetCredentialsResponse> HandleGetCredentialsRequest(GetCredentialsRequest request,
            CancellationToken cancellationToken)
        {
            // The dialog service runs the credentials prompt; the request's token is passed
            // through to it unchanged.
            var credentialsResult =
                await this.dependenciesContainer.ResolverContext.Resolve<IConnectionProgressContentDialogService>().RequestCredentials(request.Query, cancellationToken).ConfigureAwait(false);

            return new GetCredentialsResponse {Credentials = credentialsResult};
        }

        private async Task<PushConnectionProgressResponse> HandlePushConnectionProgress(
            PushConnectionProgressRequest request)
        {
            // The status service update is posted to the UI thread and not awaited, so the
            // response may go out before it has run; only the queueing on the dialog service is
            // awaited.
            synchronizationContext.Post(_ =>
            {
                this.dependenciesContainer.ResolverContext.Resolve<IConnectionStatusService>().HandlePushConnectionProgress(request);
            }, null);

            await this.dependenciesContainer.ResolverContext.Resolve<IConnectionProgressContentDialogService>().QueueConnectionStatus(request.ConnectionStatus,  CancellationToken.None).ConfigureAwait(false);

            return new PushConnectionProgressResponse();
        }

        /// <summary>
        /// Handles calls arriving over GUI-to-GUI pipes on both ends, since InitializeFramers wires
        /// it into every calls manager; singleton activation is the only known request.
        /// </summary>
        private async Task<CallBaseResponse> HandleGuiToGuiRequest((CallBaseRequest, CancellationToken) parameters)
        {
            switch (parameters.Item1)
            {
                case SingletonActivationRequest singletonActivationRequest:
                    return await HandleSingletonActivationRequest(singletonActivationRequest, parameters.Item2);
                default:
                    throw new InvalidOperationException($"Unknown request type: {parameters.Item1?.GetType().FullName}");
            }
        }

        private async Task<(Stream stream, IStreamFramer streamFramer, ICallsManager callsManager, ICallStreamFramer callStreamFramer)> SetupGuiClientPipe()
        {
            // Connects to the first instance on the local machine; CurrentUserOnly restricts the
            // pipe to the same user, and Identification lets the server identify this client but
            // not impersonate it.
            var namedPipeStream = new NamedPipeClientStream(".", PipeNameGuiProcess, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                TokenImpersonationLevel.Identification);

            // Stays true on any exception, including a timeout or a failed executable check, so
            // the finally disposes the stream; on success, ownership passes to the caller.
            var failed = true;
            try
            {
                // Waits up to 20 seconds (20 × 1000 = 20000 ms); if the first instance has no
                // listener by then, ConnectAsync throws TimeoutException.
                await namedPipeStream.ConnectAsync((int) TimeSpan.FromSeconds(20).TotalMilliseconds).ConfigureAwait(false);

                namedPipeStream.EnsureSameExecutableInBothEndsOfNamedPipe();

                var (streamFramer, callsManager, callStreamFramer) = await InitializeFramers(namedPipeStream);

                failed = false;

                return (namedPipeStream, streamFramer, callsManager, callStreamFramer);
            }
            finally
            {
                if (failed)
                {
                    await namedPipeStream.DisposeAsync();
                }
            }
        }

        private async void SetupNewGuiServerPipe()
        {
            try
            {
                // Up to 16 server instances of this pipe name can exist at once, in byte mode with
                // 32 KiB (32 × 1024 = 32768 bytes) in and out buffers; creating one more throws,
                // and the outer catch logs it.
                var namedPipeStream = new NamedPipeServerStream(PipeNameGuiProcess,
                    PipeDirection.InOut,
                    16,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                    32 * 1024,
                    32 * 1024);
            
                try
                {
                    var namedPipeServerStreamFramers = new NamedPipeServerStreamFramers();

                    lock (namedPipeServerStreamsLockObject)
                    {
                        // Registered before waiting, so the entry covers the whole listening and
                        // connected lifetime; the outer finally removes it.
                        namedPipeServerStreams.Add(namedPipeStream, namedPipeServerStreamFramers);
                    }

                    try
                    {
                        await namedPipeStream.WaitForConnectionAsync().ConfigureAwait(false);

                        // After a client connects, one new listener is started, so another client
                        // can connect while this one is being served.
                        _ = Task.Run(SetupNewGuiServerPipe); // To be able to handle more that 1 pending GUI/GUI connection

                        // Runs after the next listener has started; if it throws, no framers are
                        // created, and the finally blocks remove the entry and dispose the stream
                        // before the outer catch logs the failure.
                        namedPipeStream.EnsureSameExecutableInBothEndsOfNamedPipe();

                        try
                        {
                            var (streamFramer, callsManager, callStreamFramer) = await InitializeFramers(namedPipeStream);

                            namedPipeServerStreamFramers.StreamFramer = streamFramer;
                            namedPipeServerStreamFramers.CallStreamFramer = callStreamFramer;
                            namedPipeServerStreamFramers.CallsManager = callsManager;

                            // Holds the connection open until the stream framer's DisposedTask
                            // completes; only then does the cleanup below run.
                            await streamFramer.DisposedTask.ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            AnotarLogger.WarnException("Method: 'Void SetupNewGuiServerPipe()'. Line: ~93. " + "Unhandled exception, might be legitimate", ex);
                        }
                        finally
                        {
                            // Each part is disposed only if InitializeFramers got far enough to
                            // return it; all three are assigned together, so they are either all
                            // null or all set.
                            if (namedPipeServerStreamFramers.StreamFramer != null)
                            {
                                await namedPipeServerStreamFramers.StreamFramer.DisposeAsync().ConfigureAwait(false);
                            }

                            if (namedPipeServerStreamFramers.CallStreamFramer != null)
                            {
                                await namedPipeServerStreamFramers.CallStreamFramer.DisposeAsync().ConfigureAwait(false);
                            }

                            if (namedPipeServerStreamFramers.CallsManager != null)
                            {
                                await namedPipeServerStreamFramers.CallsManager.DisposeAsync().ConfigureAwait(false);
                            }
                        }
                    }
                    finally
                    {
                        lock (namedPipeServerStreamsLockObject)
                        {
                            namedPipeServerStreams.Remove(namedPipeStream);
                        }
                    }
                }
                finally
                {
                    // The stream itself is disposed last, after the framers on top of it.
                    await namedPipeStream.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                // async void: anything not handled inside is logged here, since no caller awaits
                // this method.
                AnotarLogger.FatalException("Method: 'Void SetupNewGuiServerPipe()'. Line: ~126. " + "Unhandled exception", ex);
            }
        }

        /// <summary>
        /// Builds a three-layer stack: the calls manager above the call framer, above the stream
        /// framer, above the stream. Each layer is linked to the one below in top-down order, and
        /// the raw stream is attached last; both pipe ends route incoming calls to
        /// HandleGuiToGuiRequest.
        /// </summary>
        private async Task<(IStreamFramer streamFramer, ICallsManager callsManager, ICallStreamFramer callStreamFramer)> InitializeFramers(
            Stream stream)
        {
            var streamFramer = dependenciesContainer.ResolverContext.Resolve<IStreamFramer>();
            var callsManager = dependenciesContainer.ResolverContext.Resolve<ICallsManager>();
            var callStreamFramer = dependenciesContainer.ResolverContext.Resolve<ICallStreamFramer>();

            await callsManager.Initialize(callStreamFramer, HandleGuiToGuiRequest)
                .ConfigureAwait(false);
            await callStreamFramer.InitializeWithStreamFramer(streamFramer).ConfigureAwait(false);
            await streamFramer.Initialize(stream).ConfigureAwait(false);
            return (streamFramer, callsManager, callStreamFramer);
        }

        private async void BeginSingletonActivation(string arguments)
        {
            try
            {
                var framing = await SetupGuiClientPipe();

                // await using disposes in reverse order: calls manager, call framer, stream
                // framer, then the stream.
                await using var stream = framing.stream;
                await using var streamFramer = framing.streamFramer;
                await using var callStreamFramer = framing.callStreamFramer;
                await using var callsManager = framing.callsManager;

                clientFraming = framing;

                // Not awaited; it disposes the stream framer when the call finishes or fails, and
                // the wait below is on that same framer's DisposedTask.
                BeginSingleActivationInternal(arguments, callsManager, streamFramer);

                await streamFramer.DisposedTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AnotarLogger.FatalException("Method: 'Void BeginSingletonActivation(String)'. Line: ~43. " + "Unhandled exception", ex);
            }
            finally
            {
                clientFraming = default;
                // This second instance always exits, whether activation succeeded or not.
                application!.ExitProperly();
            }
        }

        private async void BeginSingleActivationInternal(string arguments, ICallsManager callsManager, IStreamFramer streamFramer)
        {
            // This is NOT the UI thread

            try
            {
                var singletonActivationResponse = await callsManager.Invoke<SingletonActivationRequest, SingletonActivationResponse>(new SingletonActivationRequest
                {
                    Arguments = arguments,
                    CommandLineArguments = commandLineArguments,
                }, CancellationToken.None).ConfigureAwait(false);

                // A handle is returned only when the first instance activated its window; this
                // process then calls SetForegroundWindow on it.
                if (singletonActivationResponse.WindowHandleToActivate.HasValue == true)
                {
                    NativeMethods.SetForegroundWindow(singletonActivationResponse.WindowHandleToActivate.Value);
                }
            }
            catch (Exception ex)
            {
                AnotarLogger.FatalException("Method: 'Void BeginSingleActivationInternal(String, ICallsManager, IStreamFramer)'. Line: ~82. " + "Failed to invoke singleton activation", ex);
            }
            finally
            {
                // Disposed whatever the outcome, which ends the wait in BeginSingletonActivation
                // on this framer's DisposedTask.
                await streamFramer.DisposeAsync().ConfigureAwait(false);
            }
        }

        private async Task<SingletonActivationResponse> HandleSingletonActivationRequest(
            SingletonActivationRequest request,
            CancellationToken cancellationToken)
        {
            // Runs on the UI scheduler in the same way as HandleGetWindowHandleRequest; Unwrap
            // turns the returned Task of a Task into the response task.
            return await Task.Factory.StartNew(async () => {

                // With no window set, the call fails with this exception instead of processing
                // arguments.
                if (this.mainWindow == null)
                {
                    throw new InvalidOperationException("No main window");
                }

                var preProcessArgumentsResult = this.mainWindow.MainViewModel.PreProcessArguments(request.Arguments, request.CommandLineArguments);

                if (preProcessArgumentsResult.ShouldActivateWindow == true)
                {
                    this.mainWindow.Activate();

                    AsyncManualResetEvent activateDoneEvent = new AsyncManualResetEvent();

                    // The same low-priority wait as in HandleGetWindowHandleRequest: activation
                    // work queued at higher priority runs before the taskbar handle is updated,
                    // and a false TryEnqueue skips both.
                    if (this.mainWindow.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { activateDoneEvent.Set(); }))
                    {
                        await activateDoneEvent.WaitAsync(cancellationToken);

                        UpdateMainWindowHandleForTaskbarList();
                    }
                }

                // Unlike at first launch, ProcessArguments runs directly here, after the optional
                // activation.
                this.mainWindow.MainViewModel.ProcessArguments(request.Arguments, request.CommandLineArguments);
                // Passes the first command-line argument to the embedded browser, or null when
                // there are none.
                EmbeddedBrowser.ProcessResponse(request.CommandLineArguments.FirstOrDefault());

                // For example, if ShouldActivateWindow is false, the response carries null and the
                // calling instance skips SetForegroundWindow.
                nint? windowHandle = preProcessArgumentsResult.ShouldActivateWindow ? WindowNative.GetWindowHandle(this.mainWindow) : null;

                return new SingletonActivationResponse() {WindowHandleToActivate = windowHandle};

            }, cancellationToken, TaskCreationOptions.DenyChildAttach, taskScheduler).Unwrap().ConfigureAwait(false);
        }
    }
}
