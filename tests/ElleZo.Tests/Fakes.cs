/*
 * Test doubles for the services the tunnel and window processes use. Each one records what it
 * receives so a test can check it afterwards, and none of them touches the operating system.
 * InlineSynchronizationContext runs posted callbacks synchronously on the calling thread, so work
 * a component posts has finished before Post returns. FakeWindow handles every Call as a
 * credentials request answered by the test's Answer function. EmptyPasswordVault reports nothing
 * found and counts each lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Native.TaskbarList;
using ElleZo.UserInterface.FrontGuiCommunication;
using ElleZo.UserInterface.FrontGuiCommunication.Credentials;
using ElleZo.UserInterface.Models.Credentials;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Activation;
using ElleZo.UserInterface.Services.Badges;
using Windows.Security.Credentials;

namespace ElleZo.Tests;

/// <summary>Runs posted work at once, as the window's UI thread would in order.</summary>
internal sealed class InlineSynchronizationContext : SynchronizationContext
{
    /// <summary>
    /// The delegate runs on the caller's thread before Post returns, so posted callbacks finish in
    /// the order they were posted, and an exception from one reaches the code that posted it.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => d(state);
}

/// <summary>Stands for the Win32 taskbar button.</summary>
internal sealed class RecordingTaskbar : ITaskbarListWrapper
{
    public TaskbarProgressStatus Status { get; private set; }
    public (int chunk, int chunks) WorkDone { get; private set; }
    public string OverlayIconPath { get; private set; }

    public void SetWindowHandle(IntPtr windowHandle) { }

    /// <summary>
    /// Both values are replaced together by a single tuple assignment, so a test sees only the
    /// latest status and chunk pair, not a history.
    /// </summary>
    public void SetProgress(TaskbarProgressStatus status, (int chunk, int chunks) workDone) => (Status, WorkDone) = (status, workDone);

    public void SetCurrentOverlayIcon(string iconPath) => OverlayIconPath = iconPath;
}

/// <summary>Stands for the tile badge.</summary>
internal sealed class RecordingBadges : IBadgesService
{
    /// <summary>
    /// Every badge value is appended, so a test can check both the sequence and the count of
    /// updates.
    /// </summary>
    public List<BadgeValue> Values { get; } = new();

    public ValueTask SetBadgeValue(BadgeValue badgeValue, CancellationToken cancellationToken)
    {
        Values.Add(badgeValue);
        // A default ValueTask is already completed, so callers that await it continue
        // synchronously.
        return default;
    }
}

/// <summary>
/// Stands for the pipe between the tunnel process and the window process; the window answers a
/// credentials request with <see cref="Answer"/>.
/// </summary>
internal sealed class FakeWindow : IFrontCommunicationServerCaller, IApplicationActivationService
{
    /// <summary>
    /// It starts connected. A test can set it to false and then call RaiseIsConnectedChanged to act
    /// out a disconnection.
    /// </summary>
    public bool IsConnected { get; set; } = true;
    public event EventHandler<EventArgs> IsConnectedChanged;
    public List<CredentialsQuery> Asked { get; } = new();
    /// <summary>
    /// This must be set before any Call, because Call invokes it without a null check.
    /// </summary>
    public Func<CredentialsQuery, CredentialsSet> Answer { get; set; }

    public void RaiseIsConnectedChanged() => IsConnectedChanged?.Invoke(this, EventArgs.Empty);

    public Task<TResponse> Call<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
        where TRequest : CallBaseRequest where TResponse : CallBaseResponse
    {
        // Casting through CallBaseRequest lets the generic TRequest be converted. Any request
        // other than GetCredentialsRequest makes this cast throw InvalidCastException, so this
        // fake serves credentials calls only.
        var query = ((GetCredentialsRequest)(CallBaseRequest)request).Query;
        // The query is recorded before Answer runs, so Asked holds it even if Answer throws.
        Asked.Add(query);
        return Task.FromResult((TResponse)(CallBaseResponse)new GetCredentialsResponse { Credentials = Answer(query) });
    }

    public ValueTask EnsureGuiConnected(bool showGui, CancellationToken cancellationToken) => default;

    public Task AttemptActivation(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Stands for the Windows password vault, here one that holds nothing for any profile.</summary>
internal sealed class EmptyPasswordVault : IPasswordService
{
    /// <summary>
    /// This counter is a public field shared by both lookup methods, so it counts finds and
    /// retrievals together.
    /// </summary>
    public int Lookups;

    public ValueTask<IReadOnlyList<PasswordCredential>> FindAllByProfileNameSafe(string profileName, CancellationToken cancellationToken)
    {
        Lookups++;
        return new(new List<PasswordCredential>());
    }

    public ValueTask<PasswordCredential> RetrieveSafe(string profileName, string username, CancellationToken cancellationToken)
    {
        Lookups++;
        // A null credential tells the caller that no password is saved for this profile and
        // username.
        return new((PasswordCredential)null);
    }

    /// <summary>
    /// Writes and enumeration throw NotSupportedException, so a test fails loudly if the code under
    /// test goes beyond lookups.
    /// </summary>
    public ValueTask ChangeProfileName(string oldName, string newName, CancellationToken cancellationToken) => throw new NotSupportedException();
    public ValueTask AddOrUpdatePasswordData(string profileName, string username, PasswordData passwordData, CancellationToken cancellationToken) => throw new NotSupportedException();
    public ValueTask RemoveSavedCredentialsForProfile(string profileName, CancellationToken cancellationToken) => throw new NotSupportedException();
    public ValueTask<IEnumerable<(string profileName, string username)>> GetAllSavedCredentials(CancellationToken cancellationToken) => throw new NotSupportedException();
    public ValueTask RemoveAllCredentialsExceptUsernameForProfile(string profileName, string username, CancellationToken cancellationToken) => throw new NotSupportedException();
}
