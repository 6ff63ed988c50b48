/*
 * The start page: picks the active profile, connects, cancels or disconnects it and shows the
 * overview state, binding the page to the view model that arrives as the navigation parameter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using ElleZo.UserInterface.ViewModel;

namespace ElleZo.UserInterface.View
{
    public sealed partial class ConnectPage : Page
    {
        public ConnectPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (e.Parameter is ConnectViewModel oViewModel)
            {
                RootGrid.DataContext = oViewModel;
            }

            base.OnNavigatedTo(e);
        }
    }
}
