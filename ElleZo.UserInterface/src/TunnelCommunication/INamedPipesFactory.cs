using System;
using System.IO.Pipes;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// Creates the named pipes of the tunnel process (to the VPN plug-in) and between front processes.
/// </summary>
public interface INamedPipesFactory
{
    (NamedPipeServerStream namedPipeServerStream, int remoteProcessId) CreateTunnelToFrontNamedPipeServer(Func<int, string> getBasePipeNameFromProcessId);

    NamedPipeServerStream CreateFrontToFrontNamedPipeServer(string basePipeName);

    NamedPipeClientStream CreateFrontToFrontNamedPipeClient(string basePipeName);
}
