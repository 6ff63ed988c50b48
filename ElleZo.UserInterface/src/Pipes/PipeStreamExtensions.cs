/*
 * Verifies that the server and client ends of a named pipe run the same executable. It reads each
 * end's process id from the pipe handle, resolves it to an executable path, and compares the two
 * paths; every failed step throws, so a normal return means the check passed.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using ElleZo.Shared.Native;

namespace ElleZo.UserInterface.Pipes
{
    public static class PipeStreamExtensions
    {
        public static void EnsureSameExecutableInBothEndsOfNamedPipe(this PipeStream pipeStream)
        {
            // Only named pipes carry server and client process ids, so other pipe streams are
            // rejected first.
            if (pipeStream is not (NamedPipeClientStream or NamedPipeServerStream))
            {
                throw new ArgumentException("Must be either NamedPipeClientStream or NamedPipeServerStream", nameof(pipeStream));
            }

            if (!NativeMethods.GetNamedPipeServerProcessId(pipeStream.SafePipeHandle.DangerousGetHandle(), out var serverProcessId))
            {
                // The parameterless Win32Exception captures the last Win32 error of the failed
                // call.
                throw new InvalidOperationException("Failed to get remote named pipe server process id", new Win32Exception());
            }

            var serverExecutablePath = ProcessHelpers.GetExecutablePathForProcessId(serverProcessId);

            if (serverExecutablePath == null)
            {
                throw new InvalidOperationException("Could not find path for executable for the server process");
            }

            if (!NativeMethods.GetNamedPipeClientProcessId(pipeStream.SafePipeHandle.DangerousGetHandle(), out var clientProcessId))
            {
                throw new InvalidOperationException("Failed to get remote named pipe client process id", new Win32Exception());
            }

            var clientExecutablePath = ProcessHelpers.GetExecutablePathForProcessId(clientProcessId);

            if (clientExecutablePath == null)
            {
                throw new InvalidOperationException("Could not find path for executable for the client process");
            }

            // Case is ignored because Windows paths are case-insensitive.
            if (!string.Equals(serverExecutablePath, clientExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Server and client executable are not the same for the pipe");
            }
        }
    }
}
