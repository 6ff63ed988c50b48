/*
 * Shows a connection progress dialog that collects credentials and reports failures while a VPN
 * profile connects. Producers call QueueConnectionStatus and RequestCredentials, which only write
 * to unbounded channels, and the loop started by Initialize drains them into the latest status and
 * a list of pending credential requests. After each change, EnsureCorrectViewModelState decides
 * whether to open, update or close the dialog. Each dialog is tied to a fresh cancellation token
 * source, and cancelling it closes the dialog, cancels pending requests and polls until the
 * profile reports disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using ElleZo.Common;
using ElleZo.Common.Enums;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Models.Credentials;
using ElleZo.UserInterface.ViewModel;

#nullable enable

namespace ElleZo.UserInterface.Services.Dialogs
{
    public sealed class ConnectionProgressContentDialogService : IConnectionProgressContentDialogService
    {
        private readonly IContentDialogService contentDialogService;
        private readonly Channel<ConnectionStatus> connectionStatusToUserChannel = Channel.CreateUnbounded<ConnectionStatus>();

        private readonly Channel<(CredentialsQuery, TaskCompletionSource<CredentialsSet>, CancellationToken)> credentialsRequestsToUserChannel =
            Channel.CreateUnbounded<(CredentialsQuery, TaskCompletionSource<CredentialsSet>, CancellationToken)>();

        /// <summary>
        /// Requests read from the channel but not yet answered or cancelled. It has no lock, so the
        /// cancellation paths reach it only through synchronizationContext.Post.
        /// </summary>
        private readonly List<(CredentialsQuery, TaskCompletionSource<CredentialsSet>, CancellationToken)> currentCredentialRequests = new();
        private readonly SynchronizationContext synchronizationContext;
        private readonly Func<ConnectionProgressViewModel> funcConnectionProgressViewModel;
        private readonly IPasswordService passwordService;
        private readonly IProfileService profileService;
        private static NLog.Logger AnotarLogger = NLog.LogManager.GetLogger("ElleZo.UserInterface.Services.Dialogs.ConnectionProgressContentDialogService");
        private CancellationToken dialogCancellationToken;
        /// <summary>
        /// Assigned in the constructor through SetupCancellationTokenSource, so it is never null
        /// when used, and replaced each time a dialog is created.
        /// </summary>
        private CancellationTokenSource dialogCancellationTokenSource = null!;
        private ConnectionStatus currentConnectionStatus = new();
        /// <summary>
        /// Stays completed until a dialog is shown; the clear-and-retry handler awaits it so
        /// credentials are removed only after the dialog has closed.
        /// </summary>
        private Task dialogClosedTask = Task.CompletedTask;
        /// <summary>
        /// Latched by UpdateFailureViewModel when a status reports failure. It keeps the dialog
        /// open after later statuses stop reporting it, and is cleared when connecting resumes or
        /// the dialog closes.
        /// </summary>
        private bool hasFailed;
        /// <summary>
        /// Set when the dialog is cancelled before a Disconnected status arrives. It stops a
        /// failure from reopening the dialog until Disconnected is seen.
        /// </summary>
        private bool waitForDisconnectedBeforeActingOnFailed;
        private ConnectionProgressViewModel? viewModel;

        public ConnectionProgressContentDialogService(IContentDialogService contentDialogService,
                                                      SynchronizationContext synchronizationContext, IProfileService profileService,
                                                      Func<ConnectionProgressViewModel> funcConnectionProgressViewModel,
                                                      IPasswordService passwordService)
        {
            this.contentDialogService = contentDialogService ?? throw new ArgumentNullException(nameof(contentDialogService));
            this.synchronizationContext = synchronizationContext ?? throw new ArgumentNullException(nameof(synchronizationContext));
            this.profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            this.funcConnectionProgressViewModel = funcConnectionProgressViewModel ?? throw new ArgumentNullException(nameof(funcConnectionProgressViewModel));
            this.passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));

            SetupCancellationTokenSource();
        }

        public async void Initialize()
        {
            try
            {
                // Both start completed, so the first idle pass swaps them for real WaitToReadAsync
                // waits.
                var credentialRequestReadyTask = Task.CompletedTask;
                var connectionStatusReadyTask = Task.CompletedTask;
                while (true)
                {
                    (CredentialsQuery CredentialsQuery, TaskCompletionSource<CredentialsSet> taskCompletionSource, CancellationToken cancellationToken) credentialRequest = default;
                    ConnectionStatus? connectionStatus;
                    // Status updates take priority: a credential request is read only when no
                    // status is waiting, and each pass handles at most one item.
                    if (!connectionStatusToUserChannel.Reader.TryRead(out connectionStatus))
                    {
                        connectionStatus = null;
                        if (!credentialsRequestsToUserChannel.Reader.TryRead(out credentialRequest))
                        {
                            credentialRequest = default;
                        }
                    }

                    var (credentialsQuery, taskCompletionSource, cancellationToken) = credentialRequest;

                    // An all-default tuple and no status means both channels were empty, so the
                    // loop waits instead of spinning.
                    if (credentialsQuery is null && taskCompletionSource is null && cancellationToken == default && connectionStatus is null)
                    {
                        // credentialRequestReadyTask waits on the credential channel, and
                        // connectionStatusReadyTask waits on the status channel.
                        var completedTask = await Task.WhenAny(credentialRequestReadyTask, connectionStatusReadyTask);

                        // Only the wait that finished is replaced, and the other keeps waiting.
                        // WaitToReadAsync completes once an item is available, and the next pass
                        // reads it with TryRead.
                        if (completedTask == credentialRequestReadyTask)
                        {
                            credentialRequestReadyTask = credentialsRequestsToUserChannel.Reader.WaitToReadAsync().AsTask();
                        }

                        if (completedTask == connectionStatusReadyTask)
                        {
                            connectionStatusReadyTask = connectionStatusToUserChannel.Reader.WaitToReadAsync().AsTask();
                        }
                    }
                    else
                    {
                        (credentialsQuery, taskCompletionSource, cancellationToken) = credentialRequest;
                        // Any non-default part means a request was actually read in this pass.
                        if (credentialsQuery is not null || taskCompletionSource is not null || cancellationToken != default)
                        {
                            currentCredentialRequests.Add(credentialRequest);
                            // The token callback can run on another thread, or inside Register if
                            // the token is already cancelled, so the work is posted to the
                            // context. Removing a request already cleared by
                            // CancelAllPendingRequests is a no-op, as is TrySetCanceled on a
                            // finished task.
                            _ = credentialRequest.cancellationToken.Register(() =>
                            {
                                synchronizationContext.Post(_ =>
                                {
                                    _ = credentialRequest.taskCompletionSource.TrySetCanceled(credentialRequest.cancellationToken);

                                    _ = currentCredentialRequests.Remove(credentialRequest);
                                    EnsureCorrectViewModelState();
                                }, CancellationToken.None);
                            });
                            EnsureCorrectViewModelState();
                        }

                        if (connectionStatus is not null)
                        {
                            currentConnectionStatus = connectionStatus;
                            EnsureCorrectViewModelState();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and ends the loop, after which queued items are no longer
                // read.
                AnotarLogger.ErrorException("Method: 'Void Initialize()'. Line: ~149. " + ("Unhandled exception"), ex);
            }
        }

        public async ValueTask<CredentialsSet> RequestCredentials(CredentialsQuery credentialsQuery, CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps TrySetResult in the Continue handler from
            // running the caller's continuation inline inside that handler.
            TaskCompletionSource<CredentialsSet> tcs = new TaskCompletionSource<CredentialsSet>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The channel is unbounded, so the write finishes at once unless the token is already
            // cancelled. After that, cancellation is handled by the registration made in
            // Initialize.
            await credentialsRequestsToUserChannel.Writer.WriteAsync((credentialsQuery, tcs, cancellationToken), cancellationToken).ConfigureAwait(false);
            return await tcs.Task.ConfigureAwait(false);
        }

        public async ValueTask QueueConnectionStatus(ConnectionStatus connectionStatus, CancellationToken cancellationToken)
        {
            await connectionStatusToUserChannel.Writer.WriteAsync(connectionStatus, cancellationToken).ConfigureAwait(false);
        }

        private void EnsureCorrectViewModelState()
        {
            try
            {
                if (viewModel == null)
                {
                    // A dialog opens when connecting with at least one pending request, or on a
                    // current or latched failure, unless a user cancel is still waiting for
                    // Disconnected.
                    if ((currentConnectionStatus.IsConnecting && currentCredentialRequests.Any()) ||
                        ((currentConnectionStatus.IsFailed || hasFailed) && !waitForDisconnectedBeforeActingOnFailed))
                    {
                        CreateViewModel();
                    }
                }

                if (currentConnectionStatus.ConnectionProgress is ConnectionProgressSteps.Disconnected)
                {
                    waitForDisconnectedBeforeActingOnFailed = false;
                }

                // Any non-connecting state ends the session: the dialog is marked done and no
                // pending request can be answered any more.
                if (!currentConnectionStatus.IsConnecting)
                {
                    if (viewModel is not null)
                    {
                        viewModel.IsDone = true;
                    }

                    CancelAllPendingRequests();
                }

                if (currentConnectionStatus.IsConnecting)
                {
                    hasFailed = false;
                }

                // UpdateFailureViewModel must run before the close check below, because it latches
                // hasFailed from the current status.
                UpdateOneTouchViewModel();
                UpdateFailureViewModel();

                // For example, a Connected status with the dialog open gives IsConnecting false
                // and no failure, so the token is cancelled and the dialog closes. A Failed status
                // sets hasFailed first, so the dialog stays open to show the error.
                if (viewModel is not null && !hasFailed && !currentConnectionStatus.IsConnecting)
                {
                    dialogCancellationTokenSource.Cancel();
                }

                UpdateCredentialRequestViewModels();
            }

            catch (Exception ex)
            {
                AnotarLogger.ErrorException("Method: 'Void EnsureCorrectViewModelState()'. Line: ~221. " + ("Unhandled exception"), ex);
            }
        }

        private void CreateViewModel()
        {
            viewModel = funcConnectionProgressViewModel();
            // Each dialog gets its own token source; the constructor's source is disposed here.
            SetupCancellationTokenSource();
            viewModel.CancelTriggered += (_, _) => dialogCancellationTokenSource.Cancel();
            viewModel.CloseTriggered += (_, _) => dialogCancellationTokenSource.Cancel();
            viewModel.ContinueTriggered += (_, _) =>
            {
                // Fake response of CredentialsSet by getting values set on parameters in viewmodel
                foreach (var request in currentCredentialRequests)
                {
                    // Every pending request is answered from the dialog's fields, matched to each
                    // key by name ignoring case. A key with no matching field gets an empty
                    // string.
                    request.Item2.TrySetResult(new CredentialsSet
                    {
                        Credentials = request.Item1.CredentialKeys.Select(x => new Credential
                        {
                            Key = x,
                            Value = viewModel.CredentialParameterRequestViewModels
                                .FirstOrDefault(y => string.Equals(y.Name, x.Name, StringComparison.OrdinalIgnoreCase))?.Value ?? ""
                        }).ToList()
                    });
                }

                // Clearing the list before re-evaluating keeps CancelAllPendingRequests from
                // touching requests that were just answered.
                currentCredentialRequests.Clear();
                EnsureCorrectViewModelState();
            };

            viewModel.ClearCredentialsAndTryAgainTriggered += async (_, _) =>
            {
                try
                {
                    // The dialog is closed and its close awaited before saved credentials are
                    // removed and the active profile reconnects. With no active profile, only the
                    // close happens.
                    dialogCancellationTokenSource.Cancel();
                    await dialogClosedTask;

                    var profile = profileService.ActiveProfile;
                    if (profile is not null)
                    {
                        await passwordService.RemoveSavedCredentialsForProfile(profile.Name, CancellationToken.None);
                        await profileService.ConnectProfile();
                    }
                }
                catch (Exception ex)
                {
                    AnotarLogger.ErrorException("Method: 'Void CreateViewModel()'. Line: ~283. " + ("Failed to clear credentials and try connect again"), ex);
                }
            };

            // ShowViewModelAsync receives the dialog token, which is how the cancel calls above
            // close the dialog.
            dialogClosedTask = contentDialogService.ShowViewModelAsync(viewModel, ContentDialogPlacement.Popup, dialogCancellationToken);

            SetupDialogClosedTask();

            async void SetupDialogClosedTask()
            {
                // However the dialog closed, cancelling the token runs the disconnect handling,
                // and clearing viewModel lets the next state change open a new dialog.
                await dialogClosedTask;
                dialogCancellationTokenSource.Cancel();
                hasFailed = false;
                viewModel = null;
            }
        }

        private void UpdateFailureViewModel()
        {
            if (currentConnectionStatus.IsFailed)
            {
                hasFailed = true;
            }

            if (hasFailed && viewModel is not null)
            {
                // A later status with no message keeps the earlier error text; "Unknown error" is
                // used only when neither has text.
                if (string.IsNullOrEmpty(viewModel.ErrorText) || !string.IsNullOrEmpty(currentConnectionStatus.FailedErrorMessage))
                {
                    viewModel.ErrorText = string.IsNullOrEmpty(currentConnectionStatus.FailedErrorMessage) ? "Unknown error" : currentConnectionStatus.FailedErrorMessage;
                }

                // Errors holds flag values, so each one is tested for this flag.
                if (currentConnectionStatus.Errors.Any(x => x.HasFlag(ConnectionStatusError.InvalidCredentialsWasSaved)))
                {
                    viewModel.FailedDueToInvalidCredentialsWasSaved = true;
                }
            }
        }

        private void UpdateOneTouchViewModel()
        {
            if (viewModel is not null)
            {
                // The OneTouch prompt is a message row under a reserved name, created once and
                // then toggled rather than removed.
                var oneTouchViewModel = viewModel.CredentialParameterRequestViewModels.FirstOrDefault(x => string.Equals(x.Name, "__ONETOUCH__", StringComparison.Ordinal));
                if (currentConnectionStatus.ConnectionProgress is ConnectionProgressSteps.AuthenticatingWaitingForOneTouch)
                {
                    if (oneTouchViewModel is null)
                    {
                        oneTouchViewModel = new ConnectProgressCredentialParameterRequestViewModel
                        {
                            Name = "__ONETOUCH__",
                            IsMessage = true,
                            Label = "OneTouch"
                        };
                        viewModel.CredentialParameterRequestViewModels.Add(oneTouchViewModel);
                    }

                    // The status's own OneTouch message wins, and the fixed text is used only when
                    // it is null.
                    oneTouchViewModel.Value = currentConnectionStatus.OneTouchMessage is not null
                        ? currentConnectionStatus.OneTouchMessage
                        : "You need to confirm your identity using your OneTouch mobile application";
                    oneTouchViewModel.IsEnabled = true;
                }
                else
                {
                    if (oneTouchViewModel is not null)
                    {
                        oneTouchViewModel.IsEnabled = false;
                    }
                }
            }
        }

        private void UpdateCredentialRequestViewModels()
        {
            if (viewModel is not null)
            {
                // Flattens the keys of every pending request, for example two requests asking for
                // Username and Password plus OTP into three keys.
                var allCurrentCredentialRequests = currentCredentialRequests.SelectMany(x => x.Item1.CredentialKeys).ToList();
                // Only names with no existing field, ignoring case, are created, and duplicates
                // across requests collapse to the first key.
                var newParameterRequestsToCreate = allCurrentCredentialRequests.Where(x => viewModel.CredentialParameterRequestViewModels
                    .All(y => !string.Equals(y.Name, x.Name, StringComparison.OrdinalIgnoreCase)))
                    .DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var newCredentialKey in newParameterRequestsToCreate)
                {
                    viewModel.CredentialParameterRequestViewModels.Add(new ConnectProgressCredentialParameterRequestViewModel
                    {
                        Name = newCredentialKey.Name,
                        Label = newCredentialKey.LocalizedLabel,
                        IsEnabled = true,
                        IsMessage = false,
                        IsPassword = newCredentialKey.Type == ConfigAuthAuthenticationParameterType.Password,
                        RequestShowPassword = false,
                        Value = "",
                        ServerMessage = newCredentialKey.ServerMessage
                    });
                }

                // Newly created fields are also visited here, but they are already enabled, so
                // their values are kept.
                foreach (var requestToUpdate in allCurrentCredentialRequests)
                {
                    var viewModelParameterRequest = viewModel.CredentialParameterRequestViewModels.FirstOrDefault(x => string.Equals(x.Name, requestToUpdate.Name, StringComparison.OrdinalIgnoreCase));
                    if (viewModelParameterRequest is not null)
                    {
                        // Update old ViewModels
                        viewModelParameterRequest.Name = requestToUpdate.Name;
                        viewModelParameterRequest.Label = requestToUpdate.LocalizedLabel;
                        // A field that was disabled and is asked for again starts empty and
                        // hidden. A field that stayed enabled keeps what the user typed.
                        var wasInactive = viewModelParameterRequest.IsEnabled == false;
                        viewModelParameterRequest.IsEnabled = true;
                        viewModelParameterRequest.IsMessage = false;
                        viewModelParameterRequest.IsPassword = requestToUpdate.Type == ConfigAuthAuthenticationParameterType.Password;
                        if (wasInactive)
                        {
                            viewModelParameterRequest.RequestShowPassword = false;
                            viewModelParameterRequest.Value = "";
                        }
                    }
                }

                // Fields no longer asked for are disabled and hidden rather than removed, so they
                // can be reused if a later request needs the same name.
                var notActiveModelViewRequests = viewModel.CredentialParameterRequestViewModels.Where(x => allCurrentCredentialRequests.All(y => !string.Equals(y.Name, x.Name, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                foreach (var notActiveModelViewRequest in notActiveModelViewRequests)
                {
                    notActiveModelViewRequest.IsEnabled = false;
                    notActiveModelViewRequest.RequestShowPassword = false;
                }
            }
        }

        private void SetupCancellationTokenSource()
        {
            // The null check covers the first call from the constructor, when no source exists
            // yet.
            dialogCancellationTokenSource?.Dispose();
            dialogCancellationTokenSource = new CancellationTokenSource();
            dialogCancellationToken = dialogCancellationTokenSource.Token;

            // Cancellation can run on the thread that calls Cancel, so the follow-up work is
            // posted to the context that owns the shared state.
            _ = dialogCancellationToken.Register(() =>
            {
                synchronizationContext.Post(async void (_) =>
                {
                    try
                    {
                        // Cancelling mid-connection means a failure status may follow as the
                        // connection is torn down; the flag stops that from reopening the dialog.
                        if (currentConnectionStatus.ConnectionProgress is not ConnectionProgressSteps.Disconnected)
                        {
                            waitForDisconnectedBeforeActingOnFailed = true;
                        }

                        CancelAllPendingRequests();

                        // Polls at most ten times, each a forced status refresh plus half a
                        // second, so the wait is a little over five seconds at most before giving
                        // up.
                        for (int i = 0; i < 10 && (profileService.ActiveProfileConnectionStatus != Windows.Networking.Vpn.VpnManagementConnectionStatus.Disconnected); i++)
                        {
                            await profileService.ForceUpdateAsync().ConfigureAwait(false);
                            await Task.Delay(TimeSpan.FromSeconds(0.5)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        AnotarLogger.ErrorException("Method: 'Void SetupCancellationTokenSource()'. Line: ~462. " + ("Unhandled exception"), ex);
                    }
                }, CancellationToken.None);
            });
        }

        private void CancelAllPendingRequests()
        {
            foreach (var request in currentCredentialRequests)
            {
                // Each cancelled task carries the token that caused it: the request's own, then
                // the dialog's, and otherwise an already-cancelled token.
                request.Item2.TrySetCanceled(request.Item3.IsCancellationRequested ? request.Item3 :
                                             dialogCancellationToken.IsCancellationRequested ? dialogCancellationToken :
                                             new CancellationToken(true));
            }

            currentCredentialRequests.Clear();
        }
    }
}
