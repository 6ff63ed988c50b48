using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using ElleZo.Common.Config;
using ElleZo.Common.Extensions;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.Calls;
using ElleZo.Shared.Framing.Calls.VpnCalls;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.VpnManagementAgentWrapper;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// Joins the pipes to the VPN plug-in with the tunnel context: the plug-in's calls connect and
/// disconnect the tunnel, and the data pipe carries the packets both ways.
/// </summary>
public sealed class TunnelContainer : ITunnelContainer
{
    private static readonly Logger AnotarLogger = LogManager.GetLogger(typeof(TunnelContainer).FullName);

    private readonly ITunnelCommunicationManager tunnelCommunicationManager;
    private readonly TunnelContainerContext tunnelContainerContext;
    private readonly IVpnManagementAgentWrapper vpnManagementAgentWrapper;
    private int isReconnect;

    public TunnelContainer(ITunnelCommunicationManager tunnelCommunicationManager, TunnelContainerContext tunnelContainerContext, IVpnManagementAgentWrapper vpnManagementAgentWrapper)
    {
        this.tunnelCommunicationManager = tunnelCommunicationManager ?? throw new ArgumentNullException(nameof(tunnelCommunicationManager));
        this.tunnelContainerContext = tunnelContainerContext ?? throw new ArgumentNullException(nameof(tunnelContainerContext));
        this.vpnManagementAgentWrapper = vpnManagementAgentWrapper ?? throw new ArgumentNullException(nameof(vpnManagementAgentWrapper));
        this.tunnelContainerContext.ConnectionStatusChanged += (sender, e) => ConnectionStatusChanged?.Invoke(this, e);
    }

    public event EventHandler<EventArgs>? ConnectionStatusChanged;

    public ConnectionStatus GetConnectionStatus() => tunnelContainerContext.GetConnectionStatus();

    public async Task Run()
    {
        tunnelContainerContext.SetTunnelCommunication(tunnelCommunicationManager);
        await tunnelCommunicationManager.RegisterDataStreamFramerPreInitializeCallbacks(async streamFramer =>
        {
            tunnelContainerContext.SetWriteDataOperation(streamFramer.WriteOperation);
            await streamFramer.RegisterOperationCodeHandler(FramingOperationCode.EncapsulatePacket, HandleEncapsulateRequest).ConfigureAwait(false);
            await streamFramer.RegisterOperationCodeHandler(FramingOperationCode.EncapsulatePacketImmediate, HandleEncapsulateRequest).ConfigureAwait(false);
        }).ConfigureAwait(false);

        tunnelContainerContext.RunProcessingLoops();

        await tunnelCommunicationManager.InitializeAndConnect(HandleCall).ConfigureAwait(false);
        AnotarLogger.Info("Connected to the VPN plug-in");

        await tunnelCommunicationManager.DisposedTask.ConfigureAwait(false);
    }

    private ValueTask HandleEncapsulateRequest((int payloadLength, FramingOperationCode framingOperationCode, Stream stream, CancellationToken cancellationToken) parameters)
    {
        return tunnelContainerContext.HandleEncapsulateRequest(parameters, parameters.cancellationToken);
    }

    private async Task<CallBaseResponse> HandleCall((CallBaseRequest Request, CancellationToken CancellationToken) call)
    {
        var cancellationToken = call.CancellationToken;
        switch (call.Request)
        {
            case VpnConnectRequest connectRequest:
            {
                var profile = (await vpnManagementAgentWrapper.GetProductProfiles(cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(x => x.ProfileName == connectRequest.ProfileName)
                    ?? throw new InvalidOperationException($"No VPN profile named {connectRequest.ProfileName}");
                var elleZoConfig = profile.CustomConfiguration.XmlToObject<ElleZoConfig>() ?? new ElleZoConfig();

                tunnelContainerContext.SetTunnelConfiguration(elleZoConfig, profile);
                tunnelContainerContext.CallerReference = connectRequest.Channel.CallerReference;
                // A restart of the tunnel makes the next connect a reconnect.
                tunnelContainerContext.SetRestartAction(() => Volatile.Write(ref isReconnect, 1));

                var sessionToken = await tunnelContainerContext.Connect(Interlocked.Exchange(ref isReconnect, 0) == 1, connectRequest.Channel.Configuration, connectRequest.CurrentSessionToken, cancellationToken).ConfigureAwait(false);
                return new VpnConnectResponse { SessionToken = sessionToken };
            }
            case VpnDisconnectRequest:
                await tunnelContainerContext.Disconnect(cancellationToken).ConfigureAwait(false);
                return new VpnDisconnectResponse();
            default:
                throw new NotSupportedException($"Unsupported call: {call.Request?.GetType().Name}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        tunnelContainerContext.Dispose();
        await tunnelCommunicationManager.DisposeAsync().ConfigureAwait(false);
    }
}
