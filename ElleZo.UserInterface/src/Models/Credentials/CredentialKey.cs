/*
 * Describes one credential field requested at sign-in, and a query listing such fields. Keys are
 * equal by exact, case-sensitive Name, and the displayed label prefers a localized text looked up
 * from Name over the raw Label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElleZo.Common.Enums;
using ElleZo.UserInterface.Resources;

namespace ElleZo.UserInterface.Models.Credentials;

public sealed class CredentialKey
{
    public string Name { get; set; }
    public string Label { get; set; } = "";
    public ConfigAuthAuthenticationParameterType Type { get; set; }

    public string? ServerMessage { get; set; }

    public string LocalizedLabel
    {
        get
        {
            // Everything but ASCII letters is dropped and the rest lowered, so a Name of
            // "Pass-Word1" looks up "CredentialKey_Name_password".
            var stripped = string.Concat(Name.Where(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))).ToLowerInvariant();
            var localizedLabel = StringResources.ResourceLoader.GetString("CredentialKey_Name_" + stripped);

            // A missing resource yields an empty string, so Label is used instead.
            if (string.IsNullOrEmpty(localizedLabel))
            {
                return Label;
            }

            return localizedLabel;
        }
    }

    public override bool Equals(object? obj)
    {
        if (obj is not CredentialKey other)
        {
            return false;
        }

        return string.Equals(this.Name, other.Name, StringComparison.Ordinal);
    }

    public override int GetHashCode()
    {
        return this.Name?.GetHashCode() ?? 0;
    }
}

public sealed class CredentialsQuery
{
    public List<CredentialKey>? CredentialKeys { get; set; }
}
