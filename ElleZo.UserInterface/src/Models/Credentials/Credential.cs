/*
 * Sign-in answer models: each credential pairs a requested key with its value, and a set groups
 * them.
 */
using System.Collections.Generic;
using ElleZo.UserInterface.Resources;

namespace ElleZo.UserInterface.Models.Credentials;

public sealed class Credential
{
    public CredentialKey? Key { get; set; }
    public string? Value { get; set; }
}

public sealed class CredentialsSet
{
    public List<Credential>? Credentials { get; set; }
}
