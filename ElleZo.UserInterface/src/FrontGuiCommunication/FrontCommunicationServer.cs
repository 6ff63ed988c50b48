/*
 * Serves the front side of a named pipe restricted to the current user. The base class asks for a
 * connected stream, and this override creates the single-instance server end, waits for a client
 * and hands the stream over.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.StreamFraming;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public sealed class FrontCommunicationServer : SharedCommunicationBase, IFrontCommunicationServer
    {
        public FrontCommunicationServer(Func<IStreamFramer> funcStreamFramer, Func<ICallsManager> funcCallsManager, Func<ICallStreamFramer> funcCallStreamFramer) : base(funcStreamFramer, funcCallsManager, funcCallStreamFramer)
        {
        }

        protected override async Task<PipeStream> CreateAndConnectNamedPipeStream()
        {
            var failed = true;
            var namedPipeStream = new NamedPipeServerStream(PipeNameFrontGuiProcess,
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                32768, 32768);
            try
            {
                // If the wait is cancelled or throws, failed stays true and the finally block
                // disposes the pipe, so no unconnected server instance keeps the name. On success
                // the caller owns the stream.
                await namedPipeStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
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
