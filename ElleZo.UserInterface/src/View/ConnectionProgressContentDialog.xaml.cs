using Microsoft.UI.Xaml.Controls;

namespace ElleZo.UserInterface.View
{
    /// <summary>
    /// Shows a connection attempt's credential prompts and failure; its data context is the
    /// <see cref="ViewModel.ConnectionProgressViewModel"/> that ContentDialogService sets.
    /// </summary>
    public sealed partial class ConnectionProgressContentDialog : ContentDialog
    {
        public ConnectionProgressContentDialog()
        {
            this.InitializeComponent();
        }
    }
}
