using System.IO;
using Windows.Storage;

#pragma warning disable SA1623 // Property summary documentation should match accessors

namespace ElleZo.UserInterface.Config
{
    /// <summary>
    /// Implementation of <see cref="IEnvironmentConfiguration"/> for Windows services.
    /// </summary>
    public sealed class EnvironmentConfiguration : IEnvironmentConfiguration
    {
        /// <inheritdoc />
        public string CurrentProcessDirectory
        {
            get
            {
                // The folder the app was started from, also in a framework-dependent or single-file
                // deployment; GetDirectoryName drops its trailing separator.
                var location = System.AppContext.BaseDirectory;

                if (location == null)
                {
                    throw new System.InvalidOperationException("Could not find path for executable");
                }

                return Path.GetDirectoryName(location);
            }
        }

        /// <inheritdoc />
        public string PackageRootDirectory
        {
            get
            {
                // Goes one level up from that folder, and GetFullPath turns "dir\.." into an
                // absolute path without the "..".
                return Path.GetFullPath(Path.Combine(this.CurrentProcessDirectory, ".."));
            }
        }

        /// <inheritdoc />
        public string LocalStateDirectory
        {
            get
            {
                // Requires a packaged app identity; ApplicationData.Current is only available with
                // one.
                return ApplicationData.Current.LocalFolder.Path;
            }
        }
    }
}
