/*
 * Drives the form that creates or edits a VPN profile. The form works on an object from the clone
 * factory (or a fresh one), not on the passed profile. Save validates, stores through the profile
 * service and navigates back; Delete removes the profile and navigates back. A local busy flag
 * captured by both actions disables both commands while either runs. Validation and save failures
 * are shown through Errors.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using ElleZo.Common;
using ElleZo.UserInterface.Resources;
using ElleZo.UserInterface.Services;
using Windows.Networking.Vpn;

namespace ElleZo.UserInterface.ViewModel;

public class ProfileEditViewModel : INotifyPropertyChanged
{
    private static readonly NLog.Logger AnotarLogger = NLog.LogManager.GetLogger("ElleZo.UserInterface.ViewModel.ProfileEditViewModel");

    private readonly Func<ProfileViewModel> funcProfileViewModel;
    private readonly Func<ProfileViewModel, ProfileViewModel> funcProfileViewModelClone;

    /// <summary>
    /// This is null for a new profile, so Validate's Equals check never matches and the uniqueness
    /// check runs for any name.
    /// </summary>
    private readonly string oldName;
    private string saveButtonText;

    public ProfileEditViewModel(
        INavigationService navigationService,
        IProfileService profileService,
        Func<ProfileViewModel> funcProfileViewModel,
        Func<ProfileViewModel, ProfileViewModel> funcProfileViewModelClone,
        ProfileViewModel profileViewModel = null)
    {
        if (navigationService == null)
            throw new ArgumentNullException(nameof(navigationService));

        if (profileService == null)
            throw new ArgumentNullException(nameof(profileService));

        this.funcProfileViewModel = funcProfileViewModel ?? throw new ArgumentNullException(nameof(funcProfileViewModel));
        this.funcProfileViewModelClone = funcProfileViewModelClone ?? throw new ArgumentNullException(nameof(funcProfileViewModelClone));

        // This local is captured by both actions and both CanExecute checks, so it acts as shared
        // busy state for the view model's lifetime.
        var working = false;

        ProfileViewModel = profileViewModel == null ? this.funcProfileViewModel() : this.funcProfileViewModelClone(profileViewModel);
        if (profileViewModel?.VpnPlugInProfile != null)
        {
            // Keeping the stored name lets Validate skip the duplicate check when the name is
            // unchanged.
            oldName = profileViewModel.Name;
        }
        else
        {
            // When the VpnPlugInProfile doesn't exist, we should assume that it's the first time we want to configure the VpnPlugInProfile
            ProfileViewModel.AppCreated = true;
        }

        // On success the action navigates back. A failure is only logged and is not added to
        // Errors. The finally block always clears the busy flag and re-enables the commands.
        async void RemoveAction()
        {
            try
            {
                working = true;
                UpdateExecutionChanged();

                await profileService.RemoveProfile(ProfileViewModel);

                navigationService.GoBack(this);
            }
            catch (Exception e)
            {
                AnotarLogger.ErrorException($"Method: 'Void MoveNext()'. Line: ~100. " + "Error removing profile", e);
            }
            finally
            {
                working = false;
                UpdateExecutionChanged();
            }
        }

        Delete = new RelayCommand(RemoveAction, CanDelete);

        bool CanDelete()
        {
            // This checks the constructor argument, not the copy, so deletion is offered only when
            // editing a profile that already has a VpnPlugInProfile.
            return working == false && profileViewModel?.VpnPlugInProfile != null;
        }

        // When validation fails, the early return still runs the finally block, which restores the
        // button text and busy flag. The validation errors stay visible.
        async void SaveAction()
        {
            try
            {
                SaveButtonText = StringResources.ProfileEditViewModel_Saving();

                working = true;
                UpdateExecutionChanged();

                if (!Validate(profileService))
                    return;

                await profileService.CreateOrUpdateAProfile(ProfileViewModel);

                navigationService.GoBack(this);
            }
            catch (Exception e)
            {
                var error = StringResources.ProfileEditViewModel_FailedToValidateDueToError(e.Message).ToString();
                AnotarLogger.ErrorException($"Method: 'Void MoveNext()'. Line: ~125. " + error, e);
                // Clearing first replaces any validation messages, so only the failure message is
                // shown.
                Errors.Clear();
                Errors.Add(error);
            }
            finally
            {
                SaveButtonText = StringResources.ProfileEditViewModel_Save();

                working = false;
                UpdateExecutionChanged();
            }
        }

        bool CanSave()
        {
            return working == false;
        }

        Save = new RelayCommand(SaveAction, CanSave);
        SaveButtonText = StringResources.ProfileEditViewModel_Save();
    }

    public ObservableCollection<string> Errors { get; } = new();

    public ProfileViewModel ProfileViewModel { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public RelayCommand Save { get; }

    public RelayCommand Delete { get; }

    public string SaveButtonText
    {
        get => saveButtonText;
        private set
        {
            // The ordinal comparison skips the assignment and the PropertyChanged event when the
            // text is unchanged.
            if (string.Equals(saveButtonText, value, StringComparison.Ordinal))
                return;

            saveButtonText = value;

            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the SaveButtonText setter raises
    /// "SaveButtonText".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void UpdateExecutionChanged()
    {
        // Asks both commands to re-query CanSave and CanDelete so that bound buttons follow the
        // current busy flag.
        Save?.NotifyCanExecuteChanged();
        Delete?.NotifyCanExecuteChanged();
    }

    private bool Validate(IProfileService service)
    {
        // Every check runs and adds its own message, so several errors can be shown at once.
        Errors.Clear();

        if (string.IsNullOrWhiteSpace(ProfileViewModel.Name))
            Errors.Add(StringResources.ProfileEditViewModel_ProfileNameCantBeEmpty());
        else
        {
            // Remain profile unique.
            // We are not checking old name. 
            if (!ProfileViewModel.Name.Equals(oldName))
            {
                var profileViewModels = service.Profiles;
                // The == comparison is ordinal and case-sensitive, so "Work" does not collide with
                // "work".
                if (profileViewModels.Any(x => x.Name == ProfileViewModel.Name))
                    Errors.Add(StringResources.ProfileEditViewModel_ProfileAlreadyExist());
            }
        }

        if (ProfileViewModel.Port != default && ProfileViewModel.Port == 0)
        {
            Errors.Add(StringResources.ProfileEditViewModel_InvalidPortMustNotBeZero());
        }

        var httpsAddress = $"{Uri.UriSchemeHttps}{Uri.SchemeDelimiter}{ProfileViewModel.Address}";
        if (string.IsNullOrWhiteSpace(ProfileViewModel.Address))
        {
            Errors.Add(StringResources.ProfileEditViewModel_AddressCantBeEmpty());
        }
        else if (!Uri.IsWellFormedUriString(ProfileViewModel.Port == default
                     ? httpsAddress
                     : $"{httpsAddress}:{ProfileViewModel.Port}", UriKind.Absolute))
        {
            Errors.Add(StringResources.ProfileEditViewModel_AddressFormatIsBad());
        }
        // Returns true only when no check added a message.
        return !Errors.Any();
    }
}
