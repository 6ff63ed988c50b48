/*
 * Hosts the single-profile editor, binding the page to whatever view model arrives as the
 * navigation parameter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using ElleZo.UserInterface.ViewModel;

namespace ElleZo.UserInterface.View
{
    public sealed partial class ProfileEditPage : Page
    {
        public ProfileEditPage()
        {
            this.InitializeComponent();
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Other parameter types, including null, leave the grid's data context unchanged.
            if (e.Parameter is ProfileEditViewModel oViewModel)
            {
                RootGrid.DataContext = oViewModel;
            }

            base.OnNavigatedTo(e);
        }
    }
}
