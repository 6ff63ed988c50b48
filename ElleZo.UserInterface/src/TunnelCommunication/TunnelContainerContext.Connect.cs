/*
 * Sets up one tunnel connection under a writer lock, so only one connect attempt runs its setup at
 * a time, and a new attempt cancels any earlier ones still registered. Each attempt registers its
 * own linked cancellation source in a shared dictionary, which other attempts scan so they can
 * cancel it. Inside the lock the attempt authenticates against the server and asks the tunnel side
 * to create sockets. It then starts reading the TLS control channel, may bring up the UDP data
 * channel to choose the MTU and frame size, and finally asks the tunnel to start its transports.
 * Connection status is updated at each stage, and on failure the DTLS session and sockets are torn
 * down and the tunnel is told to stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Nito.AsyncEx;
using ElleZo.Common.Enums;
using ElleZo.Common.Extensions;
using ElleZo.Common.Streams;
using ElleZo.Shared;
using ElleZo.Shared.Framing.Calls.VpnCalls;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.UserInterface.Helpers;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.WrappedTypes;
using ElleZo.UserInterface.WrappedTypes.Extensions;
using ConnectionStatus = ElleZo.UserInterface.Models.ConnectionProgress.ConnectionStatus;

namespace ElleZo.UserInterface.TunnelCommunication {
	public sealed partial class TunnelContainerContext {
		public async Task<string> Connect(bool isReconnect, WrappedVpnChannelConfiguration configuration, string? currentSessionToken, CancellationToken cancellationToken) {
			// The linked source fires if the context's own token or the caller's token is
			// cancelled, and a later Connect call can also cancel it through the shared
			// dictionary.
			using var connectCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cancellationToken);
			this.currentConnectCancellationTokenSources.TryAdd(connectCancellationToken, null);
			string? sessionToken = null;
			this.notificationService.ClearDisconnectMessage();

			try {
				// The parameter is reassigned so every later await in this attempt observes the
				// linked token and not only the caller's token.
				cancellationToken = connectCancellationToken.Token;
				// The lock request is started here, but it is awaited only after the other
				// attempts are cancelled, so an attempt that holds the lock can abort and release
				// it.
				var writerLock = mutex.WriterLockAsync(cancellationToken);
				
				// ToList takes a snapshot, so attempts that add or remove themselves while the
				// loop runs do not disturb the enumeration.
				foreach (var otherToken in this.currentConnectCancellationTokenSources.Keys.ToList()) {
					if (otherToken != connectCancellationToken) {
						// An attempt that ended after the snapshot has disposed its source already.
						try {
							otherToken.Cancel();
						}
						catch (ObjectDisposedException) {
						}
					}
				}
				
				// If this attempt is cancelled while it waits here, the exception is thrown
				// outside the inner catch, so no cleanup or stop request runs and the exception
				// reaches the caller.
				using var acquiredLock = await writerLock.ConfigureAwait(false);
				
				try {
					await UpdateConnectionStatus(connectionStatus => {
						connectionStatus.FailedErrorMessage = null;
						connectionStatus.Errors.Clear();
						connectionStatus.ConnectionProgress = ConnectionProgressSteps.TunnelInitialize;
						connectionStatus.UdpConnectionProgress = UdpConnectionProgressSteps.WaitingForTunnelToStart;
						connectionStatus.ClearStatistics();
					});
			
					// Both flags are cleared so status readers see a fresh attempt until the
					// handshake and the transport start set them again.
					HasDoneHandshake = false;
					IsConnected = false;

					Uri? serverUri = configuration.GetServerUriFromConfig();
					if (serverUri == null) {
						throw new InvalidOperationException("Could not find any address to the server");
					}

					// A phone number read from the profile's phonebook entry replaces the
					// configured server URI; it must parse as an absolute URI, or the constructor
					// throws into the catch below.
					if (rasPhonePbkReader.TryReadPhoneNumber(profile.ProfileName, out var phoneNumber)) {
						serverUri = new Uri(phoneNumber, UriKind.Absolute);
					}
					
					// If the first authentication reports that the connection must be reset,
					// authentication runs once more with no session token, and the reset flag from
					// that second result is ignored.
					var (remoteEndpoint, newSessionToken, shouldResetConnection) = await SetupAndAuthenticate(serverUri, currentSessionToken, cancellationToken).ConfigureAwait(false);
					if (shouldResetConnection) {
						AnotarLogger.Info("Reset connection to reconnect to firewall");
						
						(remoteEndpoint, newSessionToken, _) = await SetupAndAuthenticate(serverUri, null, cancellationToken).ConfigureAwait(false);
					}
					sessionToken = newSessionToken;
			
					var response = await tunnelCommunicationManager.Invoke<VpnConnectCreateSocketsAndAssociateToChannelRequest, VpnConnectCreateSocketsAndAssociateToChannelResponse>(new VpnConnectCreateSocketsAndAssociateToChannelRequest {
						ChannelReference = CallerReference,
						RemoteAddress = remoteEndpoint!.Address.ToString()
					}, cancellationToken).ConfigureAwait(false);

					// All three objects are replaced under lockObject, so code that takes the same
					// lock sees them change together. Both wrappers sit on one TLS stream and each
					// has a 64 * 1024 = 65536 byte buffer.
					lock (lockObject) {
						controlChannelTlsStreamBufferedWrite = new BufferedStream(controlChannelTlsStream, 64 * 1024);
						controlChannelTlsStreamBufferedRead = new BufferedStream(controlChannelTlsStream, 64 * 1024);
						receivedEncapsulatedTcpPackets = new MemoryQueueBufferStream();
					}
					
					// This call is not awaited, so the connect flow continues while the loop reads
					// through the buffered reader.
					RunControlChannelReadLoop(controlChannelTlsStreamBufferedRead);

					// For TCP transport, we need to find the maximum output size of the stream in order to calculate the correct frame size before sending the assign configuration to the driver.
					var (mtu, frameSize) = GetMaxOutputSizeForControlChannel();
					
					// Have to try connect to data channel here so we have correct mtu and framesize before sending tunnel configuration to driver.
					var tryConnectToTheUdpChannel = TunnelConfiguration.IsDataChannelEnabled() && elleZoConfiguration.TransportType == TransportTypes.PreferUdp && TunnelConfiguration.DtlsPort != null;
					// UDP is tried only when the data channel is enabled, the transport prefers
					// UDP and a DTLS port is set. The await waits until BeginConnectUdp completes
					// the source it is given, and the sizes are then taken from the data channel.
					if (tryConnectToTheUdpChannel) {
						AnotarLogger.Info("Try connect UDP channel");
						
						var taskCompletionSource = new TaskCompletionSource();
						BeginConnectUdp(remoteEndpoint!, taskCompletionSource, cancellationToken);
						await taskCompletionSource.Task.ConfigureAwait(false);
						
						(mtu, frameSize) = GetMaxOutputSizeForDataChannel();
					}
					else {
						await UpdateConnectionStatus(connectionStatus => connectionStatus.UdpConnectionProgress = UdpConnectionProgressSteps.DisabledByConfiguration);
					}
					
					// The values are stored as int for the status display, while the start request
					// below sends the values as returned.
					this.mtu = (int) mtu;
					this.frameSize = (int) frameSize;

					AnotarLogger.Info($"Tunnel connected, but not configured yet. Will udp try to connect: {tryConnectToTheUdpChannel}; MTU: {mtu}; Frame Size: {frameSize}");
					// HasDoneHandshake becomes true before the transports are started; IsConnected
					// stays false until the start request returns.
					this.HasDoneHandshake = true;

					await UpdateConnectionStatus(connectionStatus => {
						connectionStatus.TunnelAddresses = TunnelConfiguration.AssignedClientIPv4List?.Select(x => x.RawName).ToArray() ?? Array.Empty<string>();
						connectionStatus.TunnelDnsServers = TunnelConfiguration.DnsServers?.Select(x => x.RawName).ToArray() ?? Array.Empty<string>();
						connectionStatus.TunnelProxy = TunnelConfiguration.ProxyUrl?.ToString();
						connectionStatus.MyAppsAddress = TunnelConfiguration.MyAppsAddress;
						connectionStatus.TunnelMtu = this.mtu;
						connectionStatus.TransportFrameSize = this.frameSize;
						connectionStatus.ConnectionProgress = ConnectionProgressSteps.StartingTunnel;
					});
					
					var startResponse = await tunnelCommunicationManager.Invoke<VpnStartExistingTransportsRequest, VpnStartExistingTransportsResponse>(new VpnStartExistingTransportsRequest {
						ChannelReference = CallerReference,
						Mtu = mtu,
						FrameSize = frameSize,
						AssignedClientIPv4List = TunnelConfiguration.AssignedClientIPv4List?.ToList(),
						AssignedDomainName = TunnelConfiguration.AssignedDomainName,
						AssignedRoutes = TunnelConfiguration.AssignedRoutes,
					}, cancellationToken).ConfigureAwait(false);

					IsConnected = true;
					await UpdateConnectionStatus(connectionStatus => connectionStatus.ConnectionProgress = ConnectionProgressSteps.Connected);

					return sessionToken!;
				}
				catch (Exception ex) {
					// This is read before the source is cancelled on the next line. If
					// cancellation was already requested, the attempt counts as cancelled and not
					// as failed.
					var shouldFail = !connectCancellationToken.IsCancellationRequested;
			
					connectCancellationToken.Cancel();

					// Close Dtls session
					CloseDtlsSession();

					// Reset sockets
					ResetSockets();

					AnotarLogger.ErrorException($"Failed to connect tunnel. Reconnect: {isReconnect}", ex);

					await UpdateConnectionStatus(connectionStatus => {
						connectionStatus.FailedErrorMessage = ex.GetShortMessage();
						connectionStatus.Errors.Add(ConnectionStatusError.Unknown);
					});

					// During connection we didn't have time to disconnect the tunnel, so we disconnect it upon error
					try {
						try {
							// CancellationToken.None is passed because this attempt's own token
							// was just cancelled, and passing that token would abort the stop
							// request.
							await this.tunnelCommunicationManager.Invoke<VpnStopTunnelRequest, VpnStopTunnelResponse>(new VpnStopTunnelRequest {
								ChannelReference = this.CallerReference,
								ErrorMessage = shouldFail ? ex.GetShortMessage() : "Connection attempt cancelled",
								IsReconnect = isReconnect,
							}, CancellationToken.None).ConfigureAwait(false);
						}
						catch (Exception ex2) {
							// A failed stop request is only logged, so the rest of the error
							// handling still runs.
							AnotarLogger.ErrorException($"Failed to stop tunnel during error handling. Reconnect: {isReconnect}", ex2);
						}
					}
					finally {
						// This sits in a finally block, so the final progress step is set even if
						// the stop request throws something the inner catch misses. A real failure
						// leaves ConnectFailed, while a cancellation leaves Disconnected.
						await UpdateConnectionStatus(connectionStatus => connectionStatus.ConnectionProgress = shouldFail ? ConnectionProgressSteps.ConnectFailed : ConnectionProgressSteps.Disconnected);
					}

					// On the error path this is the session token if login got that far,
					// otherwise null, even though the return type is non-nullable.
					return sessionToken!;
				}
			}
			finally {
				// Removal runs on every exit, including a failed lock wait, so the dictionary
				// holds only attempts that are still running.
				this.currentConnectCancellationTokenSources.TryRemove(connectCancellationToken, out _);
			}
		}
	}
}
