namespace ElleZo.UserInterface.Services.Credentials
{
    using System.Collections.Generic;
    using ElleZo.Common.Config;

    /// <summary>
    /// Holds parameters for querying username with the username and password service.
    /// </summary>
    public class CredentialsServiceQueryParameters
    {
        /// <summary>
        /// Gets or sets the name of the profile for which to query some credentials.
        /// </summary>
        /// <value>
        /// The name of the profile.
        /// </value>
        public string ProfileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [try get saved credentials].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [try get saved credentials]; otherwise, <c>false</c>.
        /// </value>
        public bool TryGetSavedCredentials { get; set; }

        /// <summary>
        /// Gets or sets the config auth XML message keys to ask for.
        /// </summary>
        /// <value>
        /// The message keys.
        /// </value>
        public IEnumerable<ConfigAuthXmlParameter> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the username for stored credentials for some profile -> will be used to find stored credentials
        /// </summary>
        public string UsernameForStoredCredentials { get; set; }

        /// <summary>
        /// Gets or sets the message from server -> important for OTP and other parameters
        /// </summary>
        public string MessageFromServer { get; set; }
    }
}
