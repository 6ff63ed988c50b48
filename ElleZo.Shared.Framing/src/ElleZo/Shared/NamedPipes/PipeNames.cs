/*
 * Builds the named-pipe names used between processes. The control and data names end with the
 * tunnel process id, so id 1234 gives names ending in "-1234". The intercom name is a fixed
 * constant.
 */
namespace ElleZo.Shared.NamedPipes;

public static class PipeNames
{
    public static string GetTunnelToFrontControlPipeName(int tunnelProcessId)
    {
        return $"Albetro-ElleZo-Front-Control-{tunnelProcessId}";
    }

    public static string GetTunnelToFrontDataPipeName(int tunnelProcessId)
    {
        return $"Albetro-ElleZo-Front-Data-{tunnelProcessId}";
    }

    public static string GetFrontIntercomPipeName()
    {
        return "Albetro-ElleZo-Front-Intercom";
    }
}
