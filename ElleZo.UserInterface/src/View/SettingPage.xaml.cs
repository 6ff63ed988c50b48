/*
 * Lets the settings page bind to a settings view model that is handed over when the page is
 * navigated to. OnNavigatedTo takes the navigation parameter, stores it in ViewModel and raises
 * PropertyChanged, so the x:Bind bindings for the toggle, log folder command, version and licences
 * re-read their values.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

using ElleZo.UserInterface.ViewModel;

using PropertyChanged;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElleZo.UserInterface.View;


[AddINotifyPropertyChangedInterface]
public sealed partial class SettingPage : Page, INotifyPropertyChanged {
    private SettingsViewModel viewModel;

    public SettingsViewModel ViewModel {
        get => viewModel;
        private set {
            // Assigning the same instance again is skipped, so bindings are not refreshed for
            // nothing.
            if (Equals(viewModel, value)) return;
            viewModel = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;


    public SettingPage() {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) {
        // Any other parameter, including null, keeps the current view model unchanged.
        if (e.Parameter is SettingsViewModel viewModel) {
            ViewModel = viewModel;
        }

        base.OnNavigatedTo(e);
    }

    void OnPropertyChanged([CallerMemberName] string propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
