namespace ElleZo.UserInterface.Config
{
    /// <summary>
    /// This class defines the result of <see cref="IApplicationArgumentsPreProcessor.Process"/>.
    /// </summary>
    public sealed class PreProcessArgumentsResult
    {
        /// <summary>
        /// Gets a value indicating whether the application's main window should be shown to the user.
        /// </summary>
        public bool ShouldActivateWindow { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PreProcessArgumentsResult"/> class.
        /// </summary>
        /// <param name="shouldActivateWindow">The value of <see cref="ShouldActivateWindow"/>.</param>
        public PreProcessArgumentsResult(bool shouldActivateWindow)
        {
            // Immutable after construction; a new result is needed for each processing run.
            this.ShouldActivateWindow = shouldActivateWindow;
        }
    }
}
