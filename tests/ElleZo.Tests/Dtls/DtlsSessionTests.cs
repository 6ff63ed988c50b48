/*
 * Tests DtlsSession against the openssl command-line tool over loopback UDP. StartServer runs an
 * openssl DTLS 1.2 server with a fresh certificate, and Drive wires a session to a connected UDP
 * socket, sending its outgoing records and feeding it raw incoming datagrams. The tests check
 * session resumption with data both ways, refusal of a small Diffie-Hellman group, and handshake
 * retransmission until the caller's token cancels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common;
using ElleZo.Common.Enums;
using ElleZo.UserInterface.Dtls;
using Xunit;

namespace ElleZo.Tests.Dtls;

/// <summary>
/// xUnit runs the test classes of one collection one after another, not in parallel.
/// </summary>
[Collection("wolfSSL")]
public class DtlsSessionTests
{
    private const string Cipher = "ECDHE-RSA-AES128-GCM-SHA256";

    private static string Run(string arguments, string directory)
    {
        // Standard input is closed at once, so an openssl command that reads from it, like
        // s_client, ends instead of waiting for input.
        using var process = System.Diagnostics.Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 lets the system choose a free port, which is released when the probe
        // is disposed on return.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Drives the session over a connected UDP socket as TunnelContainerContext does: outgoing
    /// records are sent from the send callback, incoming datagrams are enqueued raw.
    /// </summary>
    private static UdpClient Drive(DtlsSession session, int port, CancellationToken cancellationToken, string cipher = Cipher)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A connected UDP socket only gets datagrams from the server's port.
        udp.Connect(IPAddress.Loopback, port);
        session.SetCipherList(cipher);
        session.SetUdpPacketsToSendChannelWriter(packet =>
        {
            udp.Send(packet.ByteArray, packet.ActualLength);
            // The packet goes back to its pool only after Send has copied it out.
            packet.ReturnToPool();
        });
        // The loop ends when the token is cancelled, since ReceiveAsync then throws and ends the
        // discarded task.
        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                UdpReceiveResult received = await udp.ReceiveAsync(cancellationToken);
                var buffer = new ByteArrayPool(received.Buffer.Length);
                received.Buffer.CopyTo(buffer.ByteArray, 0);
                session.EnqueueRawReceivedPacket(buffer);
            }
        });
        return udp;
    }

    /// <summary>An openssl DTLS 1.2 server on 127.0.0.1 with a throwaway certificate, once it accepts.</summary>
    private static async Task<System.Diagnostics.Process> StartServer(string directory, int port, string arguments, CancellationToken cancellationToken)
    {
        // The key is written without a passphrase (-nodes) and the self-signed certificate lasts
        // one day; both stay in the temp directory.
        Run("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=localhost", directory);
        var server = System.Diagnostics.Process.Start(new ProcessStartInfo("openssl", $"s_server -dtls1_2 -accept 127.0.0.1:{port} -cert cert.pem -key key.pem {arguments}") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // s_server prints ACCEPT once it is listening; if it never does, the token cancels the
        // read after the caller's timeout.
        while (await server.StandardOutput.ReadLineAsync(cancellationToken) != "ACCEPT")
        {
        }

        return server;
    }

    /// <summary>
    /// The tunnel gets a session id and master secret from the gateway and resumes that session
    /// over DTLS 1.2. Here an openssl client makes the session on an openssl DTLS server first;
    /// DtlsSession then resumes it with the same id and secret and datagrams go both ways.
    /// </summary>
    [Fact]
    public async Task ResumesSessionAndExchangesDatagrams()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        int port = FreeUdpPort();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var server = await StartServer(directory, port, $"-no_ticket -cipher {Cipher}", cts.Token);
        try
        {
            // The server runs with -no_ticket, so the session is kept by its id; -sess_out saves
            // the session that s_client made to sess.pem.
            Run($"s_client -dtls1_2 -connect 127.0.0.1:{port} -cipher {Cipher} -sess_out sess.pem", directory);
            string[] session = Run("sess_id -in sess.pem -text -noout", directory).Split('\n');
            // Takes the one line naming the field and hex-decodes what follows its colon; for
            // example "    Session-ID: AB12" gives the two bytes 0xAB and 0x12.
            byte[] Field(string name) => Convert.FromHexString(session.Single(l => l.Trim().StartsWith(name + ":")).Split(':')[1].Trim());

            using var dtlsSession = new DtlsSession();
            using var udp = Drive(dtlsSession, port, cts.Token);
            // The id and secret are set before ConnectAsync so the handshake resumes that session
            // rather than making a new one.
            dtlsSession.SetSessionDetails(Field("Session-ID"), Field("Master-Key"));
            await dtlsSession.ConnectAsync(cts.Token);

            byte[] toServer = Encoding.ASCII.GetBytes("xxhello server\n");
            // Offset 2 and length 13 hand Encrypt only "hello server\n", skipping the two leading
            // x bytes.
            dtlsSession.Encrypt(PayloadType.Data, toServer, 2, toServer.Length - 2);
            string line;
            bool resumed = false;
            // The payload line is matched with EndsWith because it is expected to start with a
            // zero byte ahead of the text; s_server prints "Reused session-id" beforehand when the
            // handshake resumed.
            while ((line = await server.StandardOutput.ReadLineAsync(cts.Token)) != null && !line.EndsWith("hello server"))
            {
                resumed |= line == "Reused session-id";
            }

            Assert.True(resumed);
            Assert.Equal("\0hello server", line);

            // s_server sends the typed line, newline included, to the client as DTLS data.
            await server.StandardInput.WriteLineAsync("hello client");
            await server.StandardInput.FlushAsync();
            ByteArrayPool? fromServer;
            // Read gives null while no decrypted datagram is waiting, so this polls every 20 ms
            // until one arrives or the token cancels the delay.
            while ((fromServer = dtlsSession.Read(1600)) == null)
            {
                await Task.Delay(20, cts.Token);
            }

            Assert.Equal("hello client\n", Encoding.ASCII.GetString(fromServer.Value.ByteArray, 0, fromServer.Value.ActualLength));
        }
        finally
        {
            // Cancelling stops the receive loop; the server is killed and waited for before its
            // temp directory, with key and certificate, is deleted.
            cts.Cancel();
            server.Kill();
            server.WaitForExit();
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// A full handshake with a server whose Diffie-Hellman group has fewer than 2048 bits does not
    /// complete: the client ends it with a handshake failure alert, and the caller gets an error.
    /// </summary>
    [Fact]
    public async Task RefusesServerDiffieHellmanGroupsUnder2048Bits()
    {
        // A DHE cipher makes the server use the finite-field Diffie-Hellman group it is given.
        const string dheCipher = "DHE-RSA-AES128-GCM-SHA256";
        string directory = Directory.CreateTempSubdirectory().FullName;
        Run("dhparam -out dh1024.pem 1024", directory);
        int port = FreeUdpPort();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // @SECLEVEL=0 lets the openssl server use the 1024-bit group, which a higher security
        // level would refuse.
        using var server = await StartServer(directory, port, $"-dhparam dh1024.pem -cipher {dheCipher}:@SECLEVEL=0", cts.Token);
        try
        {
            using var dtlsSession = new DtlsSession();
            using var udp = Drive(dtlsSession, port, cts.Token, dheCipher);
            await Assert.ThrowsAsync<InvalidOperationException>(() => dtlsSession.ConnectAsync(cts.Token));

            // s_server writes ERROR and then the alert it got to standard error when the client
            // aborts the handshake.
            Assert.Equal("ERROR", await server.StandardError.ReadLineAsync(cts.Token));
            Assert.Contains("alert handshake failure", await server.StandardError.ReadLineAsync(cts.Token));
        }
        finally
        {
            cts.Cancel();
            server.Kill();
            server.WaitForExit();
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Against a peer that never answers, the handshake keeps retransmitting its hello until the
    /// caller's timeout cancels it.
    /// </summary>
    [Fact]
    public async Task HandshakeWithSilentPeerEndsAtCallerTimeout()
    {
        // The peer is bound but never reads or answers, so every datagram sent to it stays queued.
        using var silentPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The 2.5 s limit has to outlast the session's first retransmission timeout, or the last
        // assertion fails.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2.5));
        using var dtlsSession = new DtlsSession();
        using var udp = Drive(dtlsSession, ((IPEndPoint)silentPeer.Client.LocalEndPoint!).Port, cts.Token);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dtlsSession.ConnectAsync(cts.Token));

        Assert.True(silentPeer.Available > 0);
        // Taking one queued datagram off shows whether a second, the resent hello, is still
        // waiting.
        await silentPeer.ReceiveAsync();
        Assert.True(silentPeer.Available > 0, "the hello was sent again after wolfSSL's first timeout");
    }
}
