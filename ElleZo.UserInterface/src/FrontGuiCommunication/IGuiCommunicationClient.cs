namespace ElleZo.UserInterface.FrontGuiCommunication
{
    /// <summary>
    /// The window process's end of the pipe to the tunnel process.
    /// </summary>
    public interface IGuiCommunicationClient : ISharedCommunicationBase
    {
    }
}
