namespace ElleZo.UserInterface.FrontGuiCommunication
{
    /// <summary>
    /// The tunnel process's end of the pipe to the window process.
    /// </summary>
    public interface IFrontCommunicationServer : ISharedCommunicationBase
    {
    }
}
