/*
 * Keeps a bindable list of this app's VPN profiles in step with the system VPN profiles, and
 * creates, updates, renames, deletes, connects and disconnects them. The constructor starts a
 * background loop that fetches the profiles about every five seconds, or sooner when woken, and
 * reconciles the list, the active profile and the status flags. Each change first registers a
 * completion keyed by profile name and then runs under the writer lock. It then wakes the loop and
 * waits until a pass sees that name, or for fifteen seconds. Passes hold the reader lock, so a
 * change never runs in the middle of a pass. Saved credentials for profiles that no longer save
 * them are pruned after each create or update and once after the first pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using NLog;
using ElleZo.Common.Config;
using ElleZo.Common.Enums;
using ElleZo.Common.Extensions;
using ElleZo.Shared.Native.RasPhonePbk;
using ElleZo.UserInterface.Helpers;
using ElleZo.UserInterface.Services.Settings;
using ElleZo.UserInterface.ViewModel;
using ElleZo.UserInterface.VpnManagementAgentWrapper;
using Windows.ApplicationModel;
using Windows.Networking.Vpn;
using Windows.Security.Credentials;

namespace ElleZo.UserInterface.Services
{
    public sealed class ProfileService : IProfileService, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Settings key holding the name of the profile last connected through ConnectProfile; the
        /// first poll pass reads it to pick the active profile.
        /// </summary>
        public const string LastProfileAppDataKey = "lastProfile";
        private static readonly Logger AnotarLogger = LogManager.GetLogger("ElleZo.UserInterface.Services.ProfileService");
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly ObservableCollection<ProfileViewModel> profiles = new ObservableCollection<ProfileViewModel>();
        private readonly IPasswordService passwordService;
        private readonly Func<ProfileViewModel> funcProfileViewModel;
        private readonly IRasPhonePbkReader rasPhonePbkReader;
        private readonly ISettingsService settingsService;
        private readonly IVpnManagementAgentWrapper vpnManagementAgentWrapper;
        /// <summary>
        /// One completion per profile name with a change in flight; the poll loop completes it when
        /// a pass finds that name, or when it removes that name.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource> waitOnProfileToUpdate = new ConcurrentDictionary<string, TaskCompletionSource>();
        /// <summary>
        /// Wakes the poll loop early from its five-second wait; the loop resets it each time it
        /// wakes.
        /// </summary>
        private readonly AsyncManualResetEvent forceUpdateEvent = new AsyncManualResetEvent();
        /// <summary>
        /// Completion events from ForceUpdateAsync callers, waiting for the loop to pick them up
        /// after a pass.
        /// </summary>
        private readonly ConcurrentQueue<AsyncManualResetEvent> forceUpdateCompletionEvents = new ConcurrentQueue<AsyncManualResetEvent>();
        /// <summary>
        /// Continuations run asynchronously, so completing this from the poll loop never runs
        /// awaiting callers inline on the loop.
        /// </summary>
        private readonly TaskCompletionSource initialUpdateDoneTaskCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Poll passes take the reader lock, while profile operations and credential pruning take
        /// the writer lock.
        /// </summary>
        private readonly AsyncReaderWriterLock profilesSynchronization = new AsyncReaderWriterLock();
        private VpnManagementConnectionStatus activeProfileConnectionStatus;
        private bool allAreDisconnected;
        private bool hasAnyProfiles;
        private ProfileViewModel activeProfile;

        public ProfileService(IVpnManagementAgentWrapper vpnManagementAgentWrapper, IPasswordService passwordService, Func<ProfileViewModel> funcProfileViewModel,
                              IRasPhonePbkReader rasPhonePbkReader, ISettingsService settingsService)
        {
            // The read-only wrapper and the change handler are in place before the loop starts, so
            // HasAnyProfiles tracks the loop's first additions.
            Profiles = new ReadOnlyObservableCollection<ProfileViewModel>(profiles);
            this.vpnManagementAgentWrapper = vpnManagementAgentWrapper ?? throw new ArgumentNullException(nameof(vpnManagementAgentWrapper));
            this.passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));
            this.funcProfileViewModel = funcProfileViewModel ?? throw new ArgumentNullException(nameof(funcProfileViewModel));
            this.rasPhonePbkReader = rasPhonePbkReader ?? throw new ArgumentNullException(nameof(rasPhonePbkReader));
            this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            profiles.CollectionChanged += HandleProfilesCollectionChanged;
            // Fire-and-forget: the loop runs until Dispose cancels the token, and
            // InitialUpdateDone reports its first pass.
            RunProfilePollLoop();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public VpnManagementConnectionStatus ActiveProfileConnectionStatus
        {
            get => activeProfileConnectionStatus;
            private set
            {
                if (activeProfileConnectionStatus == value)
                {
                    return;
                }

                activeProfileConnectionStatus = value;
                OnPropertyChanged();
            }
        }

        public bool AllAreDisconnected
        {
            get => allAreDisconnected;
            private set
            {
                if (allAreDisconnected == value)
                {
                    return;
                }

                allAreDisconnected = value;
                OnPropertyChanged();
            }
        }

        public ReadOnlyObservableCollection<ProfileViewModel> Profiles { get; }

        public bool HasAnyProfiles
        {
            get => hasAnyProfiles;
            private set
            {
                if (hasAnyProfiles == value)
                {
                    return;
                }

                hasAnyProfiles = value;
                OnPropertyChanged();
            }
        }

        public ProfileViewModel ActiveProfile
        {
            get => activeProfile;
            set
            {
                // Uses the static object.Equals, so a null value compared with a null field raises
                // no notification.
                if (Equals(activeProfile, value))
                {
                    return;
                }

                activeProfile = value;
                OnPropertyChanged();
            }
        }

        public Task InitialUpdateDone => initialUpdateDoneTaskCompletionSource.Task;

        public async Task ConnectProfile()
        {
            // The property is read once, so a poll pass that changes ActiveProfile during the
            // await does not change which profile is used.
            var currentProfile = ActiveProfile;
            if (currentProfile != null)
            {
                await vpnManagementAgentWrapper.Connect(currentProfile.VpnPlugInProfile, cancellationTokenSource.Token);
                // The name is stored only when Connect returns without throwing, so a failed
                // connect leaves the earlier saved name in place.
                settingsService.SetValue(LastProfileAppDataKey, currentProfile.VpnPlugInProfile.ProfileName);
            }
        }

        public async Task DisconnectProfile()
        {
            var currentProfile = ActiveProfile;
            if (currentProfile != null)
            {
                // Does nothing when no profile is active.
                await vpnManagementAgentWrapper.CloseTunnelOnProfile(currentProfile.VpnPlugInProfile, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        public async Task RemoveProfile(ProfileViewModel profile)
        {
            // Returns once a poll pass drops the profile from the list, or after the
            // fifteen-second limit.
            await WaitUntilProfileUpdate(() => vpnManagementAgentWrapper.DeleteProfile(profile.VpnPlugInProfile), profile.VpnPlugInProfile.ProfileName).ConfigureAwait(false);
        }

        public async Task CreateOrUpdateAProfile(ProfileViewModel profileToSave)
        {
            if (profileToSave == null)
            {
                throw new ArgumentNullException(nameof(profileToSave));
            }

            // A view model without a backing system profile is new; otherwise it is an update, and
            // possibly a rename.
            var shouldCreate = profileToSave.VpnPlugInProfile == null;

            // A fresh profile object is built from the view model each time, rather than the
            // existing one being edited.
            var profileUpdateOrNew = new VpnPlugInProfile();
            profileUpdateOrNew.VpnPluginPackageFamilyName = Package.Current.Id.FamilyName;
            profileUpdateOrNew.ProfileName = profileToSave.Name;
            profileUpdateOrNew.RequireVpnClientAppUI = true;
            profileUpdateOrNew.RememberCredentials = profileToSave.SaveCredential;
            profileUpdateOrNew.ServerUris.Clear();
            profileUpdateOrNew.AlwaysOn = profileToSave.AlwaysOn;
            // The port is added only when set: for example, an address "host" with port 8443 gives
            // "host:8443", and without a port it gives "host".
            profileUpdateOrNew.ServerUris.Add(UriHelpers.BuildUriFromString(!profileToSave.Port.HasValue
                                                                                ? profileToSave.Address
                                                                                : $"{profileToSave.Address}:{profileToSave.Port}"));
            profileUpdateOrNew.CustomConfiguration = new ElleZoConfig
            {
                TransportType = profileToSave.TcpOnly ? TransportTypes.TcpOnly : TransportTypes.PreferUdp,
                CrlCheckingMode = profileToSave.EnableCrlChecking ? profileToSave.ForceRealtimeCrlChecking ? CrlCheckingMode.ForceDownload : CrlCheckingMode.CacheOnly : CrlCheckingMode.Disable,
                AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = profileToSave.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal,
                AppCreated = profileToSave.AppCreated
            }.ToXml();

            if (shouldCreate)
            {
                await WaitUntilProfileUpdate(() => vpnManagementAgentWrapper.CreateProfile(profileUpdateOrNew, cancellationTokenSource.Token), profileUpdateOrNew.ProfileName)
                    .ConfigureAwait(false);
            }
            else
            {
                var oldName = profileToSave.VpnPlugInProfile.ProfileName;
                var newName = profileToSave.Name;
                // Ordinal, case-sensitive compare, so changing only the letter case still counts
                // as a rename.
                var isNewName = !oldName.Equals(newName);

                // The update is keyed by the new name, so the wait ends when a pass sees the
                // profile under that name.
                await WaitUntilProfileUpdate(() => vpnManagementAgentWrapper.UpdateProfile(profileUpdateOrNew, cancellationTokenSource.Token), profileUpdateOrNew.ProfileName)
                    .ConfigureAwait(false);

                // The rename order is: write the profile under the new name, move stored passwords
                // to the new name, then delete the profile under the old name. The wait on the old
                // name ends when a pass no longer finds it.
                if (isNewName)
                {
                    await passwordService.ChangeProfileName(oldName, newName, CancellationToken.None).ConfigureAwait(false);
                    await WaitUntilProfileUpdate(() => vpnManagementAgentWrapper.DeleteProfile(profileToSave.VpnPlugInProfile), oldName).ConfigureAwait(false);
                }
            }

            if (profileToSave.SaveCredential && !string.IsNullOrEmpty(profileToSave.Username))
            {
                var passwordCredentials = await passwordService.FindAllByProfileNameSafe(profileToSave.Name, CancellationToken.None).ConfigureAwait(false);
                // A credential for the same user name, compared ordinally, leaves existing
                // password data untouched.
                var passwordCredential = passwordCredentials.FirstOrDefault(x => string.Equals(x.UserName, profileToSave.Username, StringComparison.Ordinal));

                if (passwordCredential == null)
                {
                    // Adds an entry with empty password data, so the user name exists in the store
                    // before any password is saved.
                    await passwordService.AddOrUpdatePasswordData(profileToSave.Name, profileToSave.Username, new PasswordData(), CancellationToken.None).ConfigureAwait(false);
                }
            }

            await RemoveCredentialsForInvalidProfiles(CancellationToken.None);
        }

        /// <summary>
        /// Deletes saved credentials whose profile name, compared case-insensitively, has no
        /// matching profile with SaveCredential set. It holds the writer lock so the profiles list
        /// is not being rewritten by a poll pass, a create, an update or a delete.
        /// </summary>
        private async Task RemoveCredentialsForInvalidProfiles(CancellationToken cancellationToken)
        {
            // The linked token ends the prune on either Dispose or the caller's token. The lock
            // wait below watches only the service token.
            using var combinedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, cancellationToken);
            cancellationToken = combinedCancellation.Token;
            using (await profilesSynchronization.WriterLockAsync(cancellationTokenSource.Token))
            {
                var savedCredentials = await passwordService.GetAllSavedCredentials(cancellationToken);
                // Item1 of each saved-credential tuple is the profile name. For example, entries
                // for "Work" and "work" give one distinct name; a profile named "WORK" with
                // SaveCredential set keeps them both.
                var profileNames = savedCredentials.Select((x) => x.Item1)
                                               .Distinct(StringComparer.OrdinalIgnoreCase)
                                               .ToList();
                foreach (var profileName in profileNames)
                {
                    var profile = this.profiles.FirstOrDefault(x => string.Equals(x.Name, profileName, StringComparison.OrdinalIgnoreCase));
                    if (profile is not null && profile.SaveCredential)
                    {
                        continue;
                    }
                    await passwordService.RemoveSavedCredentialsForProfile(profileName, cancellationToken);
                }
            }
        }

        public async Task ForceUpdateAsync()
        {
            // Each caller gets its own event, so several concurrent callers are each released by
            // the loop.
            var forceUpdateCompletedEvent = new AsyncManualResetEvent();
            forceUpdateCompletionEvents.Enqueue(forceUpdateCompletedEvent);
            forceUpdateEvent.Set();
            // Completes only after the loop finishes a pass that started after this request was
            // dequeued, or throws once the service is disposed.
            await forceUpdateCompletedEvent.WaitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Cancels the poll loop's waits and fetch, and any lock waits and timeouts in pending
            // operations.
            cancellationTokenSource?.Cancel();
            foreach (var profileUpdate in waitOnProfileToUpdate)
            {
                // Ends any WaitUntilProfileUpdate still waiting on a profile.
                profileUpdate.Value.TrySetCanceled();
            }
        }

        private async Task WaitUntilProfileUpdate(Func<Task> profileOperation, string profileName)
        {
            try
            {
                // Registered before the operation runs, so a pass right after the operation cannot
                // be missed. Concurrent changes to the same name share one completion.
                var taskComplete = waitOnProfileToUpdate.GetOrAdd(profileName, new TaskCompletionSource());
                using (await profilesSynchronization.WriterLockAsync(cancellationTokenSource.Token).ConfigureAwait(false))
                {
                    // The writer lock waits for any running poll pass, so the operation never runs
                    // between a pass's fetch and its reconcile.
                    await profileOperation.Invoke().ConfigureAwait(false);
                }

                // Wakes the loop so the change shows up without waiting for the five-second delay.
                forceUpdateEvent.Set();
                // WhenAny does not throw: a timeout or cancellation just ends the wait, and the
                // caller goes on whether or not the change was seen.
                await Task.WhenAny(taskComplete.Task, Task.Delay(TimeSpan.FromSeconds(15), cancellationTokenSource.Token)).ConfigureAwait(false);
            }
            finally
            {
                // Removing the entry here keeps later passes from completing a stale entry, and
                // lets the next change to this name register a fresh one.
                waitOnProfileToUpdate.Remove(profileName, out _);
            }
        }

        private ProfileViewModel AddOrGet(VpnPlugInProfile vpnProfile)
        {
            // Matches by exact, case-sensitive name; an unknown name gets a new view model from
            // the factory.
            var profile = Profiles.FirstOrDefault(x => x.Name == vpnProfile.ProfileName)
                          ?? funcProfileViewModel();

            // Checked before the update fills in the backing profile, so a view model is added to
            // the list only the first time.
            var isNew = profile.VpnPlugInProfile == null;
            profile.UpdateWithVpnPlugInProfile(vpnProfile, rasPhonePbkReader);
            if (isNew)
            {
                profiles.Add(profile);
            }

            var status = vpnProfile.ConnectionStatus;
            if (status == VpnManagementConnectionStatus.Connected)
            {
                if (!ReferenceEquals(ActiveProfile, profile))
                {
                    ActiveProfile = profile;
                }
            }

            // Completes any change waiting on this name, whether the profile is new or changed.
            if (waitOnProfileToUpdate.TryGetValue(profile.Name, out var tsc))
            {
                tsc.TrySetResult();
            }

            return profile;
        }

        private async void RunProfilePollLoop()
        {
            // Events dequeued after the previous pass; they are set only after the next full pass.
            var waitingUpdateEvents = new List<AsyncManualResetEvent>();
            var firstIteration = true;
            try
            {
                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    // The reader lock lets this pass fetch and reconcile without a create, update
                    // or delete running in between.
                    using (await profilesSynchronization.ReaderLockAsync(cancellationTokenSource.Token))
                    {
                        try
                        {
                            var currentProfiles = (await vpnManagementAgentWrapper.GetProductProfiles(cancellationTokenSource.Token)).ToList();

                            foreach (var vpnProfile in currentProfiles)
                            {
                                var profile = AddOrGet(vpnProfile);

                                var status = vpnProfile.ConnectionStatus;
                                profile.ProfileConnectionStatus = status;
                                // && binds tighter than ||, so any Connected profile becomes
                                // active, and a Connecting one does too unless it already is. When
                                // several qualify, the last in fetch order wins.
                                if (status == VpnManagementConnectionStatus.Connected
                                    || status == VpnManagementConnectionStatus.Connecting && profile != ActiveProfile)
                                {
                                    ActiveProfile = profile;
                                }
                            }

                            foreach (var profile in profiles.ToList())
                            {
                                // A listed profile missing from this fetch was deleted; removing
                                // it also completes a pending delete or rename waiting on that
                                // name.
                                if (currentProfiles.All(x => x.ProfileName != profile.Name))
                                {
                                    profiles.Remove(profile);
                                    if (waitOnProfileToUpdate.TryGetValue(profile.Name, out var tsc))
                                    {
                                        tsc.TrySetResult();
                                    }

                                    if (ReferenceEquals(profile, ActiveProfile))
                                    {
                                        ActiveProfile = null;
                                    }
                                }
                            }

                            // With no active profile the status reads as Disconnected.
                            ActiveProfileConnectionStatus = ActiveProfile?.ProfileConnectionStatus ?? VpnManagementConnectionStatus.Disconnected;
                            // All over an empty list is true, so having no profiles counts as all
                            // disconnected.
                            AllAreDisconnected = profiles.All(x => x.ProfileConnectionStatus == VpnManagementConnectionStatus.Disconnected);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // A failed fetch is only logged; the loop goes on to its next pass.
                            AnotarLogger.ErrorException("Exception while getting status on the profile", ex);
                        }

                        // Only the first pass restores the last connected profile from settings.
                        // It overrides any Connected or Connecting profile found in this pass; a
                        // later pass switches back when that status is seen again.
                        if (firstIteration)
                        {
                            if (settingsService.TryGetValue<string>(LastProfileAppDataKey, out var lastProfile)
                                && !string.IsNullOrWhiteSpace(lastProfile))
                            {
                                ActiveProfile = Profiles.FirstOrDefault(x => x.Name == lastProfile);
                            }
                        }
                    }

                    // Credentials for profiles that no longer exist are pruned once, after this
                    // pass has let go of its lock (the prune takes the lock itself). A failing
                    // password store is only logged, like a failing profile fetch.
                    if (firstIteration)
                    {
                        firstIteration = false;
                        try
                        {
                            await RemoveCredentialsForInvalidProfiles(CancellationToken.None);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            AnotarLogger.ErrorException("Exception while removing credentials of removed profiles", ex);
                        }
                    }

                    // Completes on the first pass even when that pass failed; later calls are
                    // no-ops.
                    initialUpdateDoneTaskCompletionSource.TrySetResult();
                    // Releases the ForceUpdateAsync callers picked up after the previous pass, now
                    // that a full pass has run since then.
                    foreach (var ev in waitingUpdateEvents)
                    {
                        ev.Set();
                    }

                    waitingUpdateEvents.Clear();
                    // Requests queued during or before this pass are held until another full pass
                    // has run.
                    while (forceUpdateCompletionEvents.TryDequeue(out var handle))
                    {
                        waitingUpdateEvents.Add(handle);
                    }

                    if (waitingUpdateEvents.Any())
                    {
                        // Runs the next pass at once, without waiting for the delay.
                        continue;
                    }

                    var forceUpdateOrDelay = Task.WhenAny(forceUpdateEvent.WaitAsync(cancellationTokenSource.Token), Task.Delay(TimeSpan.FromSeconds(5), cancellationTokenSource.Token));
                    // WhenAny does not throw, so it also returns once the token is cancelled.
                    var completedTask = await forceUpdateOrDelay;
                    // Reset after waking, so the next Set wakes the loop again; a Set between the
                    // wake and this reset is covered by the pass that starts next.
                    forceUpdateEvent.Reset();
                    // Awaiting the finished task rethrows a cancellation, which ends the loop
                    // through the OperationCanceledException handler.
                    await completedTask;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any unexpected failure ends the loop for good and faults InitialUpdateDone if it
                // has not completed yet.
                initialUpdateDoneTaskCompletionSource.TrySetException(ex);
                AnotarLogger.ErrorException("Connection puller caught an exception", ex);
            }
            finally
            {
                // A no-op when InitialUpdateDone has already completed; otherwise it stops
                // awaiters from hanging after cancellation.
                initialUpdateDoneTaskCompletionSource.TrySetCanceled();
                // Releases callers picked up before the loop ended, so their ForceUpdateAsync
                // calls return.
                foreach (var ev in waitingUpdateEvents)
                {
                    ev.Set();
                }
            }
        }

        private void HandleProfilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Recomputed on every add or remove; the setter raises a notification only when the
            // value flips.
            HasAnyProfiles = profiles.Any();
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
