using System;
using Newtonsoft.Json;

namespace ElleZo.UserInterface.Services
{
    /// <summary>
    /// What is stored, as JSON, in the password field of a profile's vault entry. The vault
    /// resource of a profile is its name behind a fixed prefix.
    /// </summary>
    public sealed class PasswordData
    {
        private const string ResourceNamePrefix = "ElleZo.Profile:";

        public string Password { get; set; }

        public static string CreateResourceName(string profileName) => ResourceNamePrefix + profileName;

        /// <summary>
        /// Returns null for a resource that is not a profile's.
        /// </summary>
        public static string ResourceNameToProfileName(string resourceName) =>
            resourceName != null && resourceName.StartsWith(ResourceNamePrefix, StringComparison.Ordinal)
                ? resourceName.Substring(ResourceNamePrefix.Length)
                : null;

        public string ConvertToJson() => JsonConvert.SerializeObject(this);

        public static PasswordData ConvertFromJson(string json) => JsonConvert.DeserializeObject<PasswordData>(json);
    }
}
