/*
 * Backs the profile list page. It exposes the profile service for binding and provides two
 * commands that open the edit page. Add opens it with no profile, and Update opens it with the
 * profile given as the command parameter. Both commands go through the same navigation helper.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Input;
using ElleZo.UserInterface.Services;

namespace ElleZo.UserInterface.ViewModel;

public class ProfileListViewModel : INotifyPropertyChanged
{
    public ProfileListViewModel(
        INavigationService navigationService,
        IProfileService profileService,
        Func<ProfileViewModel, ProfileEditViewModel> funcProfileEditViewModel)
    {
        if (navigationService is null)
            throw new ArgumentNullException(nameof(navigationService));

        if (funcProfileEditViewModel is null)
            throw new ArgumentNullException(nameof(funcProfileEditViewModel));

        ProfileService = profileService ?? throw new ArgumentNullException(nameof(profileService));

        // With the edit view model shown here, a null profile produces a new profile whose Delete
        // command is disabled.
        void ProfileAction(ProfileViewModel profile)
        {
            var viewModel = funcProfileEditViewModel(profile);
            navigationService.NavigateOrReplace(viewModel, typeof(ProfileListViewModel));
        }

        // Unlike RelayCommand, this command receives its parameter through
        // ExecuteRequestedEventArgs. Kind None gives it no predefined label or icon.
        var update = new StandardUICommand(StandardUICommandKind.None);
        update.ExecuteRequested += delegate (XamlUICommand sender, ExecuteRequestedEventArgs args)
        {
            // Any parameter that is not a ProfileViewModel, including null, is ignored, so Update
            // never opens a blank form.
            if (args.Parameter is ProfileViewModel profile)
            {
                ProfileAction(profile);
            }
        };
        Update = update;

        Add = new RelayCommand(() => ProfileAction(null));
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public ICommand Add { get; }
    public ICommand Update { get; }
    public IProfileService ProfileService { get; }
}
