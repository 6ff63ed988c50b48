namespace ElleZo.UserInterface.Services.Credentials
{
    using System.Collections.Generic;

    /// <summary>
    /// Mapping of queried credentials key - for instance username or password - to their values
    /// </summary>
    public class CredentialsServiceQueryResult
    {
        /// <summary>
        /// Gets or sets the query results.
        /// </summary>
        /// <value>
        /// The query results.
        /// </value>
        public IEnumerable<CredentialsServiceQueryEntryResult> Credentials { get; set; }
    }
}
