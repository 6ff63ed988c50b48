namespace ElleZo.UserInterface.Services.Credentials
{
    /// <summary>
    /// Class containing a credential entry (name + value), for instance "username" + "abc123".
    /// </summary>
    public sealed class CredentialsServiceQueryEntryResult
    {
        /// <summary>
        /// Gets or sets the name of the credential entry, for instance "username".
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value of the credential entry, for instance "abc123".
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the values were fetched from previously saved credentials.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the values were fetched from previously saved credentials; otherwise, <c>false</c>.
        /// </value>
        public bool FromSavedCredentials { get; set; }
    }
}
