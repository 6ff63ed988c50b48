namespace ElleZo.UserInterface.Services.Dialogs
{
    using System.ComponentModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.UI.Xaml.Controls;

    /// <summary>
    /// Shows content dialogs, one at a time, in the main window.
    /// </summary>
    public interface IContentDialogService
    {
        /// <summary>
        /// Shows the <paramref name="contentDialog"/> once no other dialog is open, and completes when it
        /// closes; cancelling hides it.
        /// </summary>
        Task ShowAsync<TContentDialog>(
            TContentDialog contentDialog,
            ContentDialogPlacement contentDialogPlacement,
            CancellationToken cancellationToken)
            where TContentDialog : ContentDialog;

        /// <summary>
        /// Shows the dialog registered for the view model's type with the view model as its data
        /// context, and completes when the dialog closes.
        /// </summary>
        Task ShowViewModelAsync<TViewModel>(
            TViewModel viewModel,
            ContentDialogPlacement contentDialogPlacement,
            CancellationToken cancellationToken)
            where TViewModel : INotifyPropertyChanged;
    }
}
