namespace ElleZo.UserInterface.Services.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.UI.Xaml.Controls;
    using Nito.AsyncEx;
    using ElleZo.UserInterface.View;
    using ElleZo.UserInterface.ViewModel;

    /// <summary>
    /// Dialog service allowing for creation and showing of content dialogs
    /// </summary>
    public sealed class ContentDialogService : IContentDialogService
    {
        /// <summary>
        /// The lock lets only one dialog be open at a time, since WinUI allows a single open
        /// ContentDialog per XamlRoot. A second caller waits here until the first dialog has
        /// closed, or its own token is cancelled.
        /// </summary>
        private readonly AsyncLock asyncLock = new AsyncLock();

        /// <summary>
        /// The window is resolved lazily so the service can be built before the main window exists.
        /// The window is only touched when a dialog is actually shown or created.
        /// </summary>
        private readonly Lazy<MainWindow> lazyMainWindow;

        /// <summary>
        /// Maps a view model type to a function that creates an instance of the <see cref="ContentDialog" />
        /// </summary>
        private readonly Dictionary<Type, Func<ContentDialog>> contentDialogTypesConstructorsForViewModelTypes = new Dictionary<Type, Func<ContentDialog>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentDialogService" /> class.
        /// </summary>
        /// <param name="lazyMainWindow">The lazy main window.</param>
        /// <param name="funcConnectionProgressContentDialog">The func connection progress content dialog.</param>
        /// <exception cref="System.ArgumentNullException">lazyMainWindow</exception>
        public ContentDialogService(
            Lazy<MainWindow> lazyMainWindow,
            Func<ConnectionProgressContentDialog> funcConnectionProgressContentDialog)
        {
            this.lazyMainWindow = lazyMainWindow ?? throw new ArgumentNullException(nameof(lazyMainWindow));
            // Only ConnectionProgressViewModel is registered, so any other view model type makes
            // CreateContentDialogForViewModel throw. Lookup is by exact runtime type, so a
            // subclass of a registered type is not found.
            this.contentDialogTypesConstructorsForViewModelTypes.Add(typeof(ConnectionProgressViewModel), funcConnectionProgressContentDialog);
        }

        /// <summary>
        /// Shows the <paramref name="contentDialog" />. This method takes care of locking and keeps track of xaml root.
        /// </summary>
        public async Task ShowAsync<TContentDialog>(
            TContentDialog contentDialog,
            ContentDialogPlacement contentDialogPlacement,
            CancellationToken cancellationToken)
            where TContentDialog : ContentDialog
        {
            // Cancelling while waiting for the lock throws before the dialog is shown. Cancelling
            // after the lock is taken hides the dialog through the registration below.
            using (await this.asyncLock.LockAsync(cancellationToken))
            {
                // A root that is already set is kept, so a dialog created by
                // CreateContentDialogForViewModel keeps the root assigned there.
                if (contentDialog.XamlRoot == null)
                {
                    // Sets a xaml root on the content dialog so it is displayed within the correct window
                    contentDialog.XamlRoot = this.lazyMainWindow.Value.Content.XamlRoot;
                }

                // Only place where ShowAsync should be called
                var showOperation = contentDialog.ShowAsync(contentDialogPlacement);

                // Hide the dialog when the operation is cancelled, on this (the UI) thread whatever
                // thread cancels
                await using (cancellationToken.Register(() => contentDialog.Hide(), useSynchronizationContext: true))
                {
                    // The lock is held until the dialog closes, whether the user closed it or
                    // cancellation hid it. Releasing it earlier would let a second dialog open
                    // over the first.
                    await showOperation.AsTask();
                }
            }
        }

        /// <summary>
        /// Shows a content dialog built for the <paramref name="viewModel" /> in another <see cref="ContentDialog"/>
        /// </summary>
        /// <remarks>The method <see cref="CreateContentDialogForViewModel{TViewModel}"/> creates the correct <see cref="ContentDialog"/> for the <paramref name="viewModel"/></remarks>
        public async Task ShowViewModelAsync<TViewModel>(
            TViewModel viewModel,
            ContentDialogPlacement contentDialogPlacement,
            CancellationToken cancellationToken)
            where TViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            // This throws for a null or unregistered view model before any lock is taken.
            ContentDialog contentDialog = this.CreateContentDialogForViewModel(viewModel);
            contentDialog.DataContext = viewModel;

            await this.ShowAsync(contentDialog, contentDialogPlacement, cancellationToken);
        }

        /// <inheritdoc/>
        public ContentDialog CreateContentDialogForViewModel<TViewModel>(TViewModel viewModel) where TViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            // The key is the runtime type of the instance, not TViewModel, so a view model passed
            // as a base or interface type still resolves.
            if (!this.contentDialogTypesConstructorsForViewModelTypes.TryGetValue(viewModel.GetType(), out var contentDialogConstructor))
            {
                throw new InvalidOperationException("Unknown view model");
            }

            ContentDialog contentDialog = contentDialogConstructor();

            if (contentDialog == null)
            {
                throw new InvalidOperationException("No content dialog found for view model, was null");
            }

            // Set the target for dialogs, least according to documentation
            contentDialog.XamlRoot = this.lazyMainWindow.Value.Content.XamlRoot;

            return contentDialog;
        }
    }
}
