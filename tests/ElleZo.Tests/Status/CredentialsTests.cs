/*
 * Tests CredentialsService, which answers a credentials query from saved credentials when allowed
 * and otherwise asks the user through the window. The fake window answers every dialog by filling
 * each requested key with typed- plus its name, and records what it was asked. The empty vault
 * counts its lookups. Queries are built from authentication parameters, where a field named
 * password gets the password type and every other field text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common.Config;
using ElleZo.Common.Enums;
using ElleZo.UserInterface.Models.Credentials;
using ElleZo.UserInterface.Services.Credentials;
using Xunit;

namespace ElleZo.Tests.Status;

public class CredentialsTests
{
    private readonly FakeWindow window = new()
    {
        // The user fills in every field the dialog shows.
        Answer = query => new CredentialsSet
        {
            Credentials = query.CredentialKeys.Select(key => new Credential { Key = key, Value = "typed-" + key.Name }).ToList(),
        },
    };

    private readonly EmptyPasswordVault vault = new();

    /// <summary>
    /// Uses the real saved-credentials service over the empty vault unless a test passes its own;
    /// the fake window serves as both arguments of the GUI service.
    /// </summary>
    private CredentialsService NewCredentialsService(ISavedCredentialsService saved = null) =>
        new(saved ?? new SavedCredentialsService(vault), new GuiCredentialsService(window, window));

    /// <summary>
    /// Every query carries a server message; only the one-time code test checks which field
    /// receives it.
    /// </summary>
    private static CredentialsServiceQueryParameters Query(bool trySaved, params string[] names) => new()
    {
        ProfileName = "Office",
        TryGetSavedCredentials = trySaved,
        MessageFromServer = "Enter the code from your app",
        Parameters = names.Select(name => new ConfigAuthXmlParameter
        {
            Name = name,
            Label = name + ":",
            Type = name == "password" ? ConfigAuthAuthenticationParameterType.Password : ConfigAuthAuthenticationParameterType.Text,
        }).ToList(),
    };

    [Fact]
    public async Task Without_saved_credentials_the_window_is_asked_and_its_answer_returned()
    {
        var result = await NewCredentialsService().GetCredentials(Query(true, "username", "password"), CancellationToken.None);

        var asked = Assert.Single(window.Asked);
        Assert.Equal(new[] { "username", "password" }, asked.CredentialKeys.Select(k => k.Name));
        Assert.Equal(ConfigAuthAuthenticationParameterType.Password, asked.CredentialKeys[1].Type);
        // With username and password requested and saved credentials allowed, the vault is
        // consulted before the window is asked.
        Assert.True(vault.Lookups > 0);
        // Typed answers are marked as not coming from saved credentials.
        Assert.Equal(new[] { ("username", "typed-username", false), ("password", "typed-password", false) },
                     result.Credentials.Select(c => (c.Name, c.Value, c.FromSavedCredentials)));
    }

    [Fact]
    public async Task Saved_credentials_answer_first_and_the_window_is_not_asked()
    {
        var saved = new CredentialsServiceQueryResult
        {
            Credentials = new[] { new CredentialsServiceQueryEntryResult { Name = "username", Value = "anna", FromSavedCredentials = true } },
        };

        // A saved answer is returned as the same object, and the dialog is skipped.
        var result = await NewCredentialsService(new SavedAnswer(saved)).GetCredentials(Query(true, "username"), CancellationToken.None);

        Assert.Same(saved, result);
        Assert.Empty(window.Asked);
    }

    /// <summary>
    /// The vault is skipped when TryGetSavedCredentials is false and also when the query asks for a
    /// field besides username and password, here otp; the user is then asked for every field.
    /// </summary>
    [Theory]
    [InlineData(false, "username", "password")]
    [InlineData(true, "username", "password", "otp")]
    public async Task The_vault_is_not_read_when_the_query_forbids_it_or_asks_for_more_than_it_holds(bool trySaved, params string[] names)
    {
        await NewCredentialsService().GetCredentials(Query(trySaved, names), CancellationToken.None);

        Assert.Equal(0, vault.Lookups);
        Assert.Equal(names, Assert.Single(window.Asked).CredentialKeys.Select(k => k.Name));
    }

    [Fact]
    public async Task Only_the_one_time_code_field_carries_the_server_message()
    {
        // Keys follow query order, so index 1 is the OTP field.
        await NewCredentialsService().GetCredentials(Query(true, "username", "OTP"), CancellationToken.None);

        var keys = Assert.Single(window.Asked).CredentialKeys;
        Assert.Null(keys[0].ServerMessage);
        Assert.Equal("Enter the code from your app", keys[1].ServerMessage);
    }

    /// <summary>
    /// Only Name decides equality, compared exactly, so case matters; label and type differ in
    /// every row, and two null names count as equal.
    /// </summary>
    [Theory]
    [InlineData("password", "password", true)]
    [InlineData("password", "Password", false)]
    [InlineData("otp", "otp2", false)]
    [InlineData(null, null, true)]
    public void Credential_keys_are_equal_by_their_exact_name_only(string leftName, string rightName, bool equal)
    {
        var left = new CredentialKey { Name = leftName, Label = "Password", Type = ConfigAuthAuthenticationParameterType.Password };
        var right = new CredentialKey { Name = rightName, Label = "Other label", Type = ConfigAuthAuthenticationParameterType.Text };

        Assert.Equal(equal, left.Equals(right));
        if (equal)
        {
            // Equal keys also hash alike, so a HashSet keeps just one of them.
            Assert.Equal(left.GetHashCode(), right.GetHashCode());
            Assert.Single(new HashSet<CredentialKey> { left, right });
        }

        // A plain string holding the same name is not equal to a key.
        Assert.False(left.Equals(leftName));
    }

    /// <summary>
    /// Stands for saved credentials found in the Windows password vault, whose entries
    /// (PasswordCredential) exist only on Windows.
    /// </summary>
    private sealed class SavedAnswer(CredentialsServiceQueryResult answer) : ISavedCredentialsService
    {
        /// <summary>
        /// Returns the fixed answer for any query, as if the vault held matching entries.
        /// </summary>
        public ValueTask<CredentialsServiceQueryResult> AttemptGetSavedCredentials(CredentialsServiceQueryParameters credentialsBackendQueryParameters, CancellationToken cancellationToken) => new(answer);

        public ValueTask SaveCredentials(string profileName, string username, string password, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
