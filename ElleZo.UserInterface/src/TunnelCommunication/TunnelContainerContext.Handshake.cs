/*
 * Runs the tunnel's CONNECT handshake, its orderly disconnect and its reconnect retries.
 * HandshakeTunnel sends an HTTP CONNECT, keeps the response in httpResponse and builds
 * TunnelConfiguration from the response headers. DisconnectTransports marks the status as
 * disconnecting, then shuts down the DTLS and TLS transports at the same time. TryRestartTunnel
 * asks the VPN management agent to reconnect the profile, with growing pauses between attempts.
 */
namespace ElleZo.UserInterface.TunnelCommunication
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Nito.AsyncEx;
    using ElleZo.Common;
    using ElleZo.UserInterface.Models.ConnectionProgress;
    using ElleZo.UserInterface.Services;
    using ElleZo.Shared.Framing;
    using ElleZo.Shared.Framing.WrappedTypes;
    using ElleZo.Shared.Native;
    using Timer = System.Timers.Timer;
    using Windows.Networking.Vpn;
    using NLog;

    public sealed partial class TunnelContainerContext : IDisposable
    {
        private static Logger AnotarLogger = LogManager.GetLogger("ElleZo.UserInterface.TunnelCommunication.TunnelContainerContext");

        private async ValueTask<bool> HandshakeTunnel(HttpClient httpClient, Uri serverUri, string? myAppsUrlFromIdToken, CancellationToken cancellationToken)
        {
            // The path is resolved against serverUri, so any path already on serverUri is
            // replaced.
            var tunnelUrl = new Uri(serverUri, "/CSCOSSLC/tunnel");
            var request = new HttpRequestMessage(new HttpMethod("CONNECT"), tunnelUrl);

            // ResponseHeadersRead completes as soon as the headers arrive, so the body is not
            // buffered; the tunnel configuration is carried in those headers.
            this.httpResponse = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            AnotarLogger.Debug($"Connect response: {this.httpResponse.Headers}");

            if (!this.httpResponse.IsSuccessStatusCode)
            {
                AnotarLogger.Info($"Connect status response: {this.httpResponse.StatusCode}");
                return false;
            }

            // The headers are parsed before the MyApps check, so an address from the server takes
            // priority and the ID token value is used only when the server sent none.
            this.TunnelConfiguration.Parse(this.httpResponse.Headers);

            if (this.TunnelConfiguration.MyAppsAddress is not null)
            {
                AnotarLogger.Info($"MyApps URL received from server tunnel configuration: {this.TunnelConfiguration.MyAppsAddress}");
            }
            else if (myAppsUrlFromIdToken is not null)
            {
                AnotarLogger.Info($"MyApps URL received from OIDC ID token: {myAppsUrlFromIdToken}");
                this.TunnelConfiguration.MyAppsAddress = myAppsUrlFromIdToken;
            }

            // The server's address is taken from the live control channel socket rather than from
            // serverUri, so it is the address actually connected to.
            var remoteEndpoint = GetControlChannelRemoteEndpoint(this.controlChannelTcpClient!) ??
                throw new InvalidOperationException("Could not get remote endpoint");

            IPAddress remoteAddress = remoteEndpoint.Address;
            var addressFamily = remoteAddress.AddressFamily;
            // The server is added as a single-host exclusion route (/32 for IPv4, /128 for IPv6),
            // which keeps traffic to it out of the tunnel's routes; other address families add no
            // route.
            switch (addressFamily)
            {
                case AddressFamily.InterNetwork:
                    this.TunnelConfiguration.AssignedRoutes.Ipv4ExclusionRoutes.Add(
                        new WrappedVpnRoute(new(remoteAddress.ToString()), 32));
                    break;
                case AddressFamily.InterNetworkV6:
                    this.TunnelConfiguration.AssignedRoutes.Ipv6ExclusionRoutes.Add(
                        new WrappedVpnRoute(new(remoteAddress.ToString()), 128));
                    break;
            }

            this.TunnelConfiguration.ValidateCipherSuite();

            AnotarLogger.Info($"Effective tunnel configuration:\r\n" +
                $"Client IpV4:\r\n" +
                $"{this.TunnelConfiguration.AssignedClientIPv4List}\r\n" +
                $"Client IpV6:\r\n" +
                $"{this.TunnelConfiguration.AssignedClientIPv6List}\r\n" +
                $"Routes:\r\n" +
                $"{this.TunnelConfiguration.AssignedRoutes}");

            return true;
        }

        private async Task DisconnectTransports(CancellationToken cancellationToken)
        {
            var oldUdpConnectionProgress = UdpConnectionProgressSteps.Disconnected;

            // oldUdpConnectionProgress is read inside the same status update that sets
            // Disconnecting, so DisconnectDtls sees the UDP state from before the shutdown began.
            await this.UpdateConnectionStatus(connectionStatus =>
            {
                connectionStatus.ClearStatistics();
                connectionStatus.ConnectionProgress = ConnectionProgressSteps.Disconnecting;
                oldUdpConnectionProgress = connectionStatus.UdpConnectionProgress;
            }).ConfigureAwait(false);

            // The two local functions catch and log their own exceptions, so WhenAll does not
            // fault because of a failed disconnect.
            await Task.WhenAll(DisconnectDtls(), DisconnectTls()).ConfigureAwait(false);

            async Task DisconnectDtls()
            {
                try
                {
                    try
                    {
                        // sending to UDP if UDP is connected
                        if (oldUdpConnectionProgress == UdpConnectionProgressSteps.Connected)
                        {
                            // Only a connected UDP channel gets the disconnect packet, sent five
                            // times 100 ms apart (about 500 ms), because a single UDP datagram may
                            // be lost.
                            for (var i = 0; i < 5; i++)
                            {
                                await this.QueueDisconnectPacket(1, cancellationToken).ConfigureAwait(false);
                                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                    finally
                    {
                        // This runs in finally, so the DTLS session is closed and UDP is marked
                        // Disconnected even if sending fails or is cancelled.
                        this.CloseDtlsSession();

                        await this.UpdateConnectionStatus(connectionStatus => connectionStatus.UdpConnectionProgress = UdpConnectionProgressSteps.Disconnected).
                            ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    AnotarLogger.WarnException($"The server may not have received the DTLS disconnect request", ex);
                }
            }

            async Task DisconnectTls()
            {
                try
                {
                    await this.QueueDisconnectPacket(0, cancellationToken).ConfigureAwait(false);

                    // The linked source ends the wait after 10 seconds or on the caller's
                    // cancellation, whichever comes first; the OperationCanceledException is
                    // caught below and logged.
                    using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        timeoutSource.CancelAfter(TimeSpan.FromSeconds(10));
                        try
                        {
                            // The lock is taken and released at once; this only waits until any
                            // writer holding controlChannelReaderLoopLock lets go of it.
                            using (await this.controlChannelReaderLoopLock.ReaderLockAsync(timeoutSource.Token).ConfigureAwait(false))
                            {
                            }
                        }
                        finally
                        {
                            timeoutSource.Cancel();
                        }
                    }
                }
                catch (Exception ex)
                {
                    AnotarLogger.WarnException($"The server may not have received the TLS disconnect request", ex);
                }
            }
        }

        // ReSharper disable once UnusedParameter.Local
        private async void TryRestartTunnel(object state)
        {
            var isConnected = false;
            // The loop allows at most five attempts and stops after the first success.
            for (var i = 1; !isConnected && i <= 5; i++)
            {
                try
                {
                    await this.vpnManagementAgentWrapper.Connect(this.profile, CancellationToken.None).ConfigureAwait(false);

                    AnotarLogger.Info("Tunnel is restarted");

                    isConnected = true;
                }
                catch (Exception ex)
                {
                    AnotarLogger.ErrorException($"Failed to restart tunnel. Try number {i} out 5", ex);

                    // The pause grows with each attempt: 500, 1000, 1500, 2000 and then 2500 ms,
                    // and this last pause also follows the fifth failure.
                    await Task.Delay(TimeSpan.FromMilliseconds(i * 500)).ConfigureAwait(false);
                }
            }
        }
    }
}
