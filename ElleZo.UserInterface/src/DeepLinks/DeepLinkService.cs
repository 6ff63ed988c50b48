/*
 * Applies a parsed deep link by finding or creating a profile, copying the link's values into a
 * separate profile instance and opening the profile editor on it. It waits for the profile
 * service's first load, matches the link's name against existing profiles, and navigates with
 * NavigateOrReplace. A profile the app did not create is not opened for editing, and an error is
 * logged instead.
 */
using Newtonsoft.Json;
using NLog;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.ViewModel;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.DeepLinks
{
    public sealed class DeepLinkService : IDeepLinkService
    {
        private static readonly Logger Logger = LogManager.GetLogger(typeof(DeepLinkService).FullName);

        private readonly IProfileService profileService;
        private readonly INavigationService navigationService;
        /// <summary>
        /// These factories are injected by the container. They create a fresh profile, a copy of an
        /// existing profile, and an editor view model bound to a given profile.
        /// </summary>
        private readonly Func<ProfileViewModel, ProfileEditViewModel> funcProfileEditViewModel;
        private readonly Func<ProfileViewModel> funcProfileViewModel;
        private readonly Func<ProfileViewModel, ProfileViewModel> funcProfileViewModelClone;

        public DeepLinkService(IProfileService profileService,
            INavigationService navigationService,
            Func<ProfileViewModel, ProfileEditViewModel> funcProfileEditViewModel,
            Func<ProfileViewModel> funcProfileViewModel,
            Func<ProfileViewModel, ProfileViewModel> funcProfileViewModelClone)
        {
            this.profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            this.navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            this.funcProfileEditViewModel = funcProfileEditViewModel ?? throw new ArgumentNullException(nameof(funcProfileEditViewModel));
            this.funcProfileViewModel = funcProfileViewModel ?? throw new ArgumentNullException(nameof(funcProfileViewModel));
            this.funcProfileViewModelClone = funcProfileViewModelClone ?? throw new ArgumentNullException(nameof(funcProfileViewModelClone));
        }

        public async ValueTask HandleDeepLink(DeepLinkResult deepLinkResult)
        {
            if (deepLinkResult is null) throw new ArgumentNullException(nameof(deepLinkResult));

            // Waiting here ensures Profiles has been filled before the name lookup. Otherwise an
            // existing profile could be missed and a new one created in its place.
            await profileService.InitialUpdateDone;

            ProfileViewModel profileViewModel = null;
            if (deepLinkResult.ProfileName != null)
            {
                // Names match case-insensitively, so a link with desc=test selects a profile named
                // Test. A null ProfileName skips the lookup and always leads to a new profile.
                profileViewModel = profileService.Profiles.FirstOrDefault(x => string.Equals(x.Name, deepLinkResult.ProfileName, StringComparison.OrdinalIgnoreCase));
            }

            if (profileViewModel is null)
            {
                profileViewModel = funcProfileViewModel();
                profileViewModel.Name = deepLinkResult.ProfileName ?? "";
                // A new profile is flagged AppCreated so the branch below accepts it for editing.
                profileViewModel.AppCreated = true;
            }

            if (profileViewModel.AppCreated)
            {
                // Edits go to the new instance built by the clone factory, so the editor never
                // changes the object held in Profiles.
                profileViewModel = funcProfileViewModelClone(profileViewModel); //Make a clone of ProfileViewModel for ProfileEditViewModel's use
                if (!string.IsNullOrWhiteSpace(deepLinkResult.Server))
                {
                    profileViewModel.Address = deepLinkResult.Server;
                    // Port is only taken together with a server, so a link carrying a port alone
                    // leaves address and port as they were. A null Port here clears any previous
                    // port.
                    profileViewModel.Port = deepLinkResult.Port;
                }
                if (!string.IsNullOrWhiteSpace(deepLinkResult.Username))
                {
                    // Supplying a username also turns on credential saving for the profile.
                    profileViewModel.SaveCredential = true;
                    profileViewModel.Username = deepLinkResult.Username;
                }
                if (!string.IsNullOrWhiteSpace(deepLinkResult.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal))
                {
                    profileViewModel.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = deepLinkResult.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal;
                }

                var profileEditViewModel = funcProfileEditViewModel(profileViewModel);

                navigationService.NavigateOrReplace(profileEditViewModel);
            }
            else
            {
                Logger.Error("Method: 'ValueTask HandleDeepLink(DeepLinkResult)'. Line: ~107. " + "Can not edit a VPN profile that's not created by the ElleZo application");
            }
        }
    }
}
