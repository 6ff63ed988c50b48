using System;
using System.ComponentModel;

namespace ElleZo.UserInterface.Config
{
    /// <summary>
    /// Configuration specifying where to save log files
    /// </summary>
    [Localizable(false)]
    public class LogPathConfig
    {
        /// <summary>
        /// Gets folder that log files should be saved to
        /// </summary>
        public string LogPathFolder { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogPathConfig"/> class
        /// </summary>
        /// <param name="logPathFolder">The folder that log files should be saved to</param>
        public LogPathConfig(string logPathFolder)
        {
            // Rejects null, empty and whitespace-only paths here, so LogPathFolder always holds a
            // non-blank string after construction.
            if (string.IsNullOrWhiteSpace(logPathFolder))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(logPathFolder));
            }

            LogPathFolder = logPathFolder;
        }
    }
}
