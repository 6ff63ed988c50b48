/*
 * Implements the OIDC client's browser hook by opening the sign-in URL in the default system
 * browser and showing a "Waiting" dialog until the user cancels or the redirect data arrives. The
 * static ProcessResponse delivers that data through a shared static TaskCompletionSource.
 * InvokeAsync creates and stores it, and ProcessResponse completes it and clears it. Starting a
 * new request cancels the previous pending one.
 */
using IdentityModel.OidcClient.Browser;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using ElleZo.UserInterface.Services.Dialogs;

namespace ElleZo.UserInterface.View
{
    internal sealed class EmbeddedBrowser : IBrowser
    {
        private readonly IContentDialogService contentDialogService;

        internal EmbeddedBrowser(IContentDialogService contentDialogService)
        {
            this.contentDialogService = contentDialogService ?? throw new ArgumentNullException(nameof(contentDialogService));
        }

        /// <summary>
        /// Static so that the static ProcessResponse can reach the request without an instance.
        /// Only the most recent InvokeAsync call's request is held.
        /// </summary>
        private static TaskCompletionSource<BrowserResult>? inFlightRequest;

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            // This prevents a hanging signin request from blocking new signin requests
            inFlightRequest?.TrySetCanceled();

            var taskCompletionSource = new TaskCompletionSource<BrowserResult>();
            inFlightRequest = taskCompletionSource;

            var signinWindow = new ContentDialog
            {
                Title = "Waiting",
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0)
            };
            signinWindow.CloseButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(signinWindow.Hide);
            signinWindow.CloseButtonText = "Cancel";
            signinWindow.Content = new TextBlock
            {
                Text = "Waiting on browser authentication",
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
            };

            _ = await Launcher.LaunchUriAsync(new Uri(options.StartUrl));

            // The default outcome is UserCancel, which is returned when the dialog task finishes
            // first, for example after Cancel hides it.
            BrowserResult result = new()
            {
                ResultType = BrowserResultType.UserCancel
            };

            Task signinResult = await Task.WhenAny(contentDialogService.ShowAsync(signinWindow, ContentDialogPlacement.Popup, cancellationToken), taskCompletionSource.Task);

            // WhenAny does not stop the losing task, so the dialog must be hidden explicitly when
            // the response wins. Result does not block here because the task has already
            // completed.
            if (signinResult == taskCompletionSource.Task)
            {
                signinWindow.Hide();
                result = taskCompletionSource.Task.Result;
            }

            return result;
        }

        public static void ProcessResponse(string responseData)
        {
            if (!string.IsNullOrWhiteSpace(responseData))
            {
                var browserResult = new BrowserResult
                {
                    Response = responseData,
                    ResultType = BrowserResultType.Success
                };

                // Blank or whitespace data is ignored and leaves the request pending. Clearing the
                // field after completion makes later responses no-ops until InvokeAsync stores a
                // new request.
                inFlightRequest?.TrySetResult(browserResult);
                inFlightRequest                       = null;
            }
        }
    }
}
