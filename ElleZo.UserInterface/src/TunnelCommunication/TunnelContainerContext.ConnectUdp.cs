/*
 * Sets up the tunnel's UDP data channel. It creates a DTLS session and a UDP client under the
 * shared lock, binds the socket to the control channel's local address and connects it to the
 * configured DTLS port. It then starts the read loop and runs the DTLS handshake with a timeout.
 * Progress goes to the connection status. The udpConnected flag turns true only after the
 * handshake succeeds, and failures are logged as a fallback to TCP only.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.UserInterface.Dtls;
using ElleZo.UserInterface.Models.ConnectionProgress;

namespace ElleZo.UserInterface.TunnelCommunication;

public sealed partial class TunnelContainerContext : IDisposable
{
    /// <summary>
    /// Because this is async void, every exception is caught below so none escapes. The caller
    /// learns the outcome only through the completion source, which completes as soon as the new
    /// DTLS session is stored, before binding or the handshake.
    /// </summary>
    private async void BeginConnectUdp(IPEndPoint remoteEndpoint, TaskCompletionSource initialSetupDoneTaskCompletionSource, CancellationToken cancellationToken)
    {
        try
        {
            Debug.Assert(remoteEndpoint.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6);

            // Cleared first so nothing treats the data channel as usable while the new session is
            // being built.
            udpConnected = false;

            await UpdateConnectionStatus((status) => status.UdpConnectionProgress = UdpConnectionProgressSteps.Connecting);

            DtlsSession newDtlsSession;

            lock (lockObject)
            {
                // Checked inside the lock so a cancellation that is already requested stops the
                // new session from being installed; the thrown exception then faults the
                // completion source.
                cancellationToken.ThrowIfCancellationRequested();

                newDtlsSession = dtlsSession = new();
            }

            // Once set, the later TrySetException and TrySetCanceled calls do nothing, so failures
            // after this point reach only the status and the log, not the awaiting caller.
            initialSetupDoneTaskCompletionSource.TrySetResult();

            var endPointAddressFamilyRelatedToControlChannelTcpClient = controlChannelTcpClient?.Client?.LocalEndPoint as IPEndPoint ?? throw new InvalidOperationException("Could not get local endpoint");

            //NOTE: In C# when sending ipv4 traffic over a ipv6 socket, our local address that we bind to becomes a ipv6 mapped ipv4 address,
            //      and we don't want that to happen because the code won't get to the ipv6 native code and will try to send ipv4 packets over a ipv6 listening socket, which will fail
            if (endPointAddressFamilyRelatedToControlChannelTcpClient.Address.IsIPv4MappedToIPv6)
            {
                endPointAddressFamilyRelatedToControlChannelTcpClient = new IPEndPoint(endPointAddressFamilyRelatedToControlChannelTcpClient.Address.MapToIPv4(), endPointAddressFamilyRelatedToControlChannelTcpClient.Port);
            }

            UdpClient newDataChannelUdpClient;
            IPEndPoint newDataChannelUdpClientRemoteEndpoint;

            lock (lockObject)
            {
                newDataChannelUdpClient = dataChannelUdpClient = new(endPointAddressFamilyRelatedToControlChannelTcpClient.AddressFamily);

                //NOTE: Set a larger receive buffer to receive spikes of packets if we happen to get a lot of incoming packets and can't constantly handle them that well.
                newDataChannelUdpClient.Client.ReceiveBufferSize = 2 * 1024 * 1024;
                newDataChannelUdpClient.Client.SendBufferSize = 2 * 1024 * 1024;

                // IPv6 headers carry no don't-fragment flag, so this is set only for IPv4.
                if (endPointAddressFamilyRelatedToControlChannelTcpClient.AddressFamily == AddressFamily.InterNetwork)
                {
                    newDataChannelUdpClient.DontFragment = true;
                }

                newDataChannelUdpClient.AllowNatTraversal(true);
                newDataChannelUdpClient.EnableBroadcast = false;
                newDataChannelUdpClient.ExclusiveAddressUse = true;
                newDataChannelUdpClient.Client.Blocking = false;

                newDataChannelUdpClientRemoteEndpoint = dataChannelUdpClientRemoteEndpoint = new IPEndPoint(remoteEndpoint.Address, (int)TunnelConfiguration.DtlsPort!.Value);
            }

            // Port 0 lets the OS pick a free port, while the address keeps UDP traffic on the same
            // local interface as the control channel.
            var endPointToBindDataUdpClientSocketTo = new IPEndPoint(endPointAddressFamilyRelatedToControlChannelTcpClient.Address, 0);
            newDataChannelUdpClient.Client.Bind(endPointToBindDataUdpClientSocketTo);

            newDataChannelUdpClient.Connect(newDataChannelUdpClientRemoteEndpoint);

            // Started before the handshake so the DTLS replies are read.
            RunDataChannelReadLoop(newDataChannelUdpClient);

            newDtlsSession.SetCipherList(TunnelConfiguration.DtlsCipherSuiteWolfSsl ?? throw new InvalidOperationException("No cipher suite was selected for DTLS"));
            newDtlsSession.SetUdpPacketsToSendChannelWriter(QueueUdpPacketToSend);
            newDtlsSession.SetSessionDetails(TunnelConfiguration.DtlsSessionId, TunnelConfiguration.DtlsPreMasterSecret!);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Either the caller's cancellation or this timeout aborts ConnectAsync, which lands in
            // the catch block.
            cts.CancelAfter(UdpConnectionAttemptTimeout);

            await newDtlsSession.ConnectAsync(cts.Token);

            await UpdateConnectionStatus((status) => status.UdpConnectionProgress = UdpConnectionProgressSteps.Connected);

            udpConnected = true;
        }
        catch (Exception exceptionFromInitialSetup)
        {
            initialSetupDoneTaskCompletionSource.TrySetException(exceptionFromInitialSetup);

            await UpdateConnectionStatus((status) => status.UdpConnectionProgress = UdpConnectionProgressSteps.ConnectionFailed);

            AnotarLogger.WarnException($"Failed to connect DTLS (UDP), falling back to only using TCP", exceptionFromInitialSetup);
        }
        finally
        {
            // Ensures the completion source never stays pending.
            initialSetupDoneTaskCompletionSource.TrySetCanceled();
        }
    }
}
