namespace ElleZo.UserInterface.Config
{
    public interface IEnvironmentConfiguration
    {
        /// <summary>
        /// Gets the folder the running code was loaded from.
        /// </summary>
        string CurrentProcessDirectory { get; }

        /// <summary>
        /// Gets the folder above <see cref="CurrentProcessDirectory"/>, where the package's resources lie.
        /// </summary>
        string PackageRootDirectory { get; }

        /// <summary>
        /// Gets the app's local data folder.
        /// </summary>
        string LocalStateDirectory { get; }
    }
}
