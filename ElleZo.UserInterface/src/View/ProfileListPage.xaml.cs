/*
 * Lists saved profiles and lets app-created ones be edited, either by the row's edit button or by
 * a double-tap that runs the same Update command on the view model stored in the root grid's data
 * context.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Newtonsoft.Json;
using ElleZo.UserInterface.ViewModel;

namespace ElleZo.UserInterface.View
{
    public sealed partial class ProfileListPage : Page 
	{
        public ProfileListPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Other parameters leave the data context unchanged.
            if (e.Parameter is ProfileListViewModel oViewModel)
            {
                RootGrid.DataContext = oViewModel;
            }

            base.OnNavigatedTo(e);
        }

        private void UIElement_OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            // The sender is the item template's grid, whose data context is that row's profile.
            if (sender is Panel panel)
            {
                if (panel.DataContext is ProfileViewModel item)
                {
                    if (item.AppCreated)
                    {
                        if (RootGrid.DataContext is ProfileListViewModel oViewModel)
                        {
                            // Respects the command's enablement, as the bound button does.
                            if (oViewModel.Update.CanExecute(null))
                                oViewModel.Update.Execute(item);
                        }
                    }
                }
            }
        }
    }
}
