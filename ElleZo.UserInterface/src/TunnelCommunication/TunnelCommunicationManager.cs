/*
 * Creates the control and data named pipe servers that connect the user interface to the tunnel
 * process, and checks that the process on the other end of both pipes is the one the pipe factory
 * expected. The pipe factory supplies each server stream together with an expected client process
 * id. Both pipes must expect the same process id, both must receive a connection, and the actual
 * client process id on each must match. Any failure disposes whichever streams were already
 * created, and the interface members simply forward to the base class's methods.
 */
using NLog;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.CommunicationManagers;
using ElleZo.Shared.Native;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.TunnelCommunication
{
    public sealed class TunnelCommunicationManager : BaseTunnelToFrontCommunicationManager, ITunnelCommunicationManager
    {
        // DI
        private readonly Func<INamedPipesFactory> namedPipesFactoryFunc;

        public TunnelCommunicationManager
        (
            Func<INamedPipesFactory> namedPipesFactoryFunc
        )
        {
            this.namedPipesFactoryFunc = namedPipesFactoryFunc ?? throw new ArgumentNullException(nameof(namedPipesFactoryFunc));
        }

        /// <summary>
        /// The explicit interface members below expose the base class's members of the same names.
        /// </summary>
        Task ITunnelCommunicationManager.DisposedTask => DisposedTask;

        Task<TResponse> ITunnelCommunicationManager.Invoke<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken) => Invoke<TRequest, TResponse>(request, cancellationToken);

        Task ITunnelCommunicationManager.InitializeAndConnect(Func<(CallBaseRequest, CancellationToken), Task<CallBaseResponse>> handleCallsManagerCallback) => InitializeAndConnect(handleCallsManagerCallback);

        ValueTask ITunnelCommunicationManager.RegisterDataStreamFramerPreInitializeCallbacks(Func<ElleZo.Shared.Framing.StreamFraming.IStreamFramer, ValueTask> callback) => RegisterDataStreamFramerPreInitializeCallbacks(callback);

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the connected streams as control first, then data. When it succeeds, the caller
        /// owns both streams.
        /// </summary>
        protected override async Task<(System.IO.Pipes.PipeStream, System.IO.Pipes.PipeStream)>
            CreateAndConnectNamedPipeStreams(CancellationToken cancellationToken)
        {
            var namedPipesFactory = namedPipesFactoryFunc();
            // Stays true until every check has passed. If anything throws, including a cancelled
            // wait, the finally block disposes the streams that were created.
            var failed = true;

            System.IO.Pipes.NamedPipeServerStream? controlNamedPipeServerStream = null;
            System.IO.Pipes.NamedPipeServerStream? dataNamedPipeServerStream = null;
            try
            {
                // Control
                (controlNamedPipeServerStream, var controlProcessId) = namedPipesFactory.CreateTunnelToFrontNamedPipeServer(Shared.NamedPipes.PipeNames.GetTunnelToFrontControlPipeName);
                Logger.Debug($"Expected control remote process id for tunnel process: {controlProcessId}");

                // Data
                (dataNamedPipeServerStream, var dataProcessId) = namedPipesFactory.CreateTunnelToFrontNamedPipeServer(Shared.NamedPipes.PipeNames.GetTunnelToFrontDataPipeName);
                Logger.Debug($"Expected data remote process id for tunnel process: {dataProcessId}");

                // Check we are actually expecting the same process id for both the control and the data connections
                if (controlProcessId != dataProcessId)
                {
                    throw new InvalidOperationException("The process id for both the control and the data named pipes are not the same");
                }

                // Wait for the connection from the tunnel process - for both the control and the data named pipe
                await controlNamedPipeServerStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                await dataNamedPipeServerStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                // Control
                if (!NativeMethods.GetNamedPipeClientProcessId(controlNamedPipeServerStream.SafePipeHandle.DangerousGetHandle(), out var actualControlProcessId))
                {
                    throw new InvalidOperationException("Failed to get control named pipe client process id", new System.ComponentModel.Win32Exception());
                }
                Logger.Debug($"Actual control remote process id for tunnel process: {actualControlProcessId}");
                // Check actual client connected process id matches expectations
                if (actualControlProcessId != controlProcessId)
                {
                    throw new InvalidOperationException("Wrong control named pipe client process id");
                }

                // Data
                if (!NativeMethods.GetNamedPipeClientProcessId(dataNamedPipeServerStream.SafePipeHandle.DangerousGetHandle(), out var actualDataProcessId))
                {
                    throw new InvalidOperationException("Failed to get data named pipe client process id", new System.ComponentModel.Win32Exception());
                }
                Logger.Debug($"Actual data remote process id for tunnel process: {actualDataProcessId}");
                // Check actual client connected process id matches expectations
                if (actualDataProcessId != dataProcessId)
                {
                    throw new InvalidOperationException("Wrong data named pipe client process id");
                }

                // Cleared only after all four process id checks have passed, so the finally block
                // leaves the returned streams open.
                failed = false;
                // The tuple element names only label the values. The base method signature fixes
                // their order as control first, then data.
                return (controlNamedPipeStream: controlNamedPipeServerStream, dataNamedPipeStream: dataNamedPipeServerStream);
            }
            finally
            {
                if (failed)
                {
                    if (controlNamedPipeServerStream != null)
                    {
                        await controlNamedPipeServerStream.DisposeAsync().ConfigureAwait(false);
                    }
                    if (dataNamedPipeServerStream != null)
                    {
                        await dataNamedPipeServerStream.DisposeAsync().ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
