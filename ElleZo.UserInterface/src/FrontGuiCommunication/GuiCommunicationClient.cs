/*
 * Client end of the named pipe the front server opens. The base class requests a connected stream,
 * and this override connects to the local machine's pipe under the current user, letting the
 * server only identify, not impersonate, this client.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public sealed class GuiCommunicationClient : SharedCommunicationBase, IGuiCommunicationClient
    {
        public GuiCommunicationClient(Func<IStreamFramer> funcStreamFramer, Func<ICallsManager> funcCallsManager, Func<ICallStreamFramer> funcCallStreamFramer) : base(funcStreamFramer, funcCallsManager, funcCallStreamFramer)
        {
        }

        protected override async Task<PipeStream> CreateAndConnectNamedPipeStream()
        {
            var failed = true;
            var namedPipeStream = new NamedPipeClientStream(".", PipeNameFrontGuiProcess,
                PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification, HandleInheritability.None);

            try
            {
                // On cancellation or a failed connect, the finally block disposes the unconnected
                // stream. On success the caller owns it.
                await namedPipeStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
                failed = false;
                return namedPipeStream;
            }
            finally
            {
                if (failed)
                    await namedPipeStream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
