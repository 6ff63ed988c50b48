using System;
using System.Linq;

namespace ElleZo.UserInterface.Config
{
    public static class ApplicationArguments
    {
        /// <summary>
        /// The process is the window process unless some argument matches /InitFrontCommunication,
        /// ignoring case; with it, the process is the tunnel process.
        /// </summary>
        public static bool IsGuiProcess(string[] commandLineArguments) =>
            commandLineArguments.All(x => !string.Equals("/InitFrontCommunication", x, StringComparison.OrdinalIgnoreCase));
    }
}
