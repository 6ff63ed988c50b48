/*
 * Tests the profile service's polling when the system has none of the app's VPN profiles. A stub
 * agent returns an empty list or throws. A fake password vault reports credentials saved for one
 * profile and records removals, and the phone book reader finds nothing. Each test waits on
 * InitialUpdateDone with a ten-second limit, so a poll that never completes fails the test instead
 * of hanging it, and disposes the service afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Native.RasPhonePbk;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.ViewModel;
using ElleZo.UserInterface.VpnManagementAgentWrapper;
using Windows.Networking.Vpn;
using Windows.Security.Credentials;
using Xunit;

namespace ElleZo.Tests.Profiles;

public class ProfileServiceTests
{
    /// <summary>Stands for the system's VPN management agent, here with no profiles of this app.</summary>
    private sealed class NoProfilesAgent : IVpnManagementAgentWrapper
    {
        /// <summary>
        /// When set, the profile query throws at the call itself rather than returning a faulted
        /// task.
        /// </summary>
        public bool Fail { get; init; }

        public Task<IReadOnlyList<VpnPlugInProfile>> GetProductProfiles(CancellationToken cancellationToken) =>
            Fail ? throw new InvalidOperationException("agent failed") : Task.FromResult<IReadOnlyList<VpnPlugInProfile>>(Array.Empty<VpnPlugInProfile>());

        /// <summary>
        /// The remaining agent members throw NotSupportedException.
        /// </summary>
        public Task CreateProfile(VpnPlugInProfile profile, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task UpdateProfile(VpnPlugInProfile profile, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task DeleteProfile(VpnPlugInProfile profile) => throw new NotSupportedException();
        public Task Connect(VpnPlugInProfile profile, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task CloseTunnelOnProfile(VpnPlugInProfile profile, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>Stands for the Windows password vault.</summary>
    private sealed class FakePasswordService : IPasswordService
    {
        public List<string> Removed { get; } = new();
        public bool Fail { get; init; }

        /// <summary>
        /// The vault reports one credential, for a profile named Gone, unless Fail makes the
        /// listing throw.
        /// </summary>
        public ValueTask<IEnumerable<(string profileName, string username)>> GetAllSavedCredentials(CancellationToken cancellationToken) =>
            Fail ? throw new InvalidOperationException("vault failed") : new(new[] { ("Gone", "anna") });

        public ValueTask RemoveSavedCredentialsForProfile(string profileName, CancellationToken cancellationToken)
        {
            // Records each removal so tests can see which saved credentials were dropped.
            Removed.Add(profileName);
            return default;
        }

        public ValueTask ChangeProfileName(string oldName, string newName, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ValueTask<IReadOnlyList<PasswordCredential>> FindAllByProfileNameSafe(string profileName, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ValueTask<PasswordCredential> RetrieveSafe(string profileName, string username, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ValueTask AddOrUpdatePasswordData(string profileName, string username, PasswordData passwordData, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ValueTask RemoveAllCredentialsExceptUsernameForProfile(string profileName, string username, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    /// <summary>
    /// A phone book reader that never finds an entry, so no phone number is read for any profile.
    /// </summary>
    private sealed class NoPhoneBook : IRasPhonePbkReader
    {
        public bool TryReadPhoneNumber(string entryName, out string phoneNumber)
        {
            phoneNumber = null;
            return false;
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_first_poll_completes_and_drops_saved_credentials_of_profiles_that_are_gone(bool agentFails)
    {
        var passwords = new FakePasswordService();
        var settings = new FakeSettingsService();
        // Remembers Gone as the last used profile although no such profile exists, so it must not
        // become active.
        settings.SetValue(ProfileService.LastProfileAppDataKey, "Gone");
        using var service = new ProfileService(new NoProfilesAgent { Fail = agentFails }, passwords, () => new ProfileViewModel(), new NoPhoneBook(), settings);

        // Completing the first poll is itself part of the check: with a throwing agent it must
        // still complete instead of faulting or waiting forever.
        await service.InitialUpdateDone.WaitAsync(TimeSpan.FromSeconds(10));

        // Gone has saved credentials but no profile, so they are removed, even when the agent
        // throws.
        Assert.Equal(new[] { "Gone" }, passwords.Removed);
        Assert.Null(service.ActiveProfile);
        Assert.False(service.HasAnyProfiles);
    }

    [Fact]
    public async Task A_failing_password_store_does_not_end_the_poll()
    {
        // The vault listing throws on every poll.
        using var service = new ProfileService(new NoProfilesAgent(), new FakePasswordService { Fail = true }, () => new ProfileViewModel(), new NoPhoneBook(), new FakeSettingsService());

        await service.InitialUpdateDone.WaitAsync(TimeSpan.FromSeconds(10));
        // A forced second poll must also complete, showing that the failure did not stop polling.
        await service.ForceUpdateAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
