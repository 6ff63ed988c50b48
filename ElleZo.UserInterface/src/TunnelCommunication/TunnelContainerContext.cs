/*
 * Holds the state of one VPN tunnel connection: the TCP/TLS control-channel and UDP data-channel
 * sockets and streams, bounded packet queues, the connected and handshake flags, and a connection
 * status that is mirrored into a badge. The constructor takes the required services and ties
 * cleanup to an internal cancellation token, so Dispose only cancels and the registered callback
 * closes the DTLS session and disposes every socket and stream on the thread pool. Configuration,
 * communication manager, write operation and restart action are supplied through setter methods,
 * and RunProcessingLoops then starts the encapsulate, decapsulate, data-channel write and DPD
 * loops. ValidateServerCertificate can waive a name mismatch or an untrusted root when the
 * certificate's SHA-256 hash matches a configured hexadecimal value.
 */
using Nito.AsyncEx;
using Nito.AsyncEx.Synchronous;
using ElleZo.Common;
using ElleZo.Common.Config;
using ElleZo.Common.Enums;
using ElleZo.Common.Extensions;
using ElleZo.Common.Streams;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.Configuration;
using ElleZo.Shared.Framing.WrappedTypes;
using ElleZo.Shared.Native;
using ElleZo.Shared.Native.RasPhonePbk;
using ElleZo.UserInterface.Dtls;
using ElleZo.UserInterface.Helpers;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.Services.Badges;
using ElleZo.UserInterface.Services.Credentials;
using ElleZo.UserInterface.Services.Notification;
using ElleZo.UserInterface.VpnManagementAgentWrapper;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using Windows.Networking.Vpn;
using Vanara.PInvoke;
namespace ElleZo.UserInterface.TunnelCommunication;
public sealed partial class TunnelContainerContext : IDisposable
{
 /// <summary>
 /// Token of cancellationTokenSource, cached in the constructor; cancelling it runs DisposeInternal
 /// through the registration made there.
 /// </summary>
 private readonly CancellationToken cancellationToken;
 private readonly CancellationTokenSource cancellationTokenSource;
 internal int frameSize;
 /// <summary>
 /// Read and written only through Volatile in HasDoneHandshake, so threads without a lock see the
 /// latest value.
 /// </summary>
 private bool hasDoneHandshake;
 /// <summary>
 /// Backing field for IsConnected, accessed with Volatile reads and writes; changes also drive the
 /// stopwatch and isConnectedEvent.
 /// </summary>
 private bool isConnected;
 private TcpListener loopbackTcpListener;
 private int mtu;
 private WrappedVpnPacketBufferHeader nextEncapsulateRequestPacketHeader;
 internal ElleZoConfig elleZoConfiguration;
 private VpnPlugInProfile profile;
 private IVpnManagementAgentWrapper vpnManagementAgentWrapper;
 private readonly ConcurrentDictionary<CancellationTokenSource, object> currentConnectCancellationTokenSources = new();
 /// <summary>
 /// Shared mutable status; UpdateConnectionStatus and GetConnectionStatus touch it only while
 /// holding connectionStatusLockObject.
 /// </summary>
 private readonly ConnectionStatus connectionStatus = new();
 private readonly object connectionStatusLockObject = new();
 /// <summary>
 /// Async monitor held across the awaited badge update in UpdateConnectionStatus, which a plain
 /// lock cannot span, so badge writes are applied one at a time in order.
 /// </summary>
 private readonly AsyncMonitor connectionStatusMutex = new();
 private readonly object lockObject = new();
 private readonly AsyncReaderWriterLock mutex = new();
 /// <summary>
 /// Set when IsConnected becomes true and reset when it becomes false, so async code can await a
 /// live connection.
 /// </summary>
 private readonly AsyncManualResetEvent isConnectedEvent = new();
 private readonly ICredentialsService credentialsBackend;
 private readonly ISavedCredentialsService savedCredentialsService;
 private readonly IBadgesService badgesService;
 private readonly IRasPhonePbkReader rasPhonePbkReader;
 private readonly IPasswordService passwordService;
 private readonly INotificationService notificationService;
 /// <summary>
 /// Restarted on connect and reset on disconnect, always under connectionStatusLockObject; its
 /// elapsed time is copied into status snapshots.
 /// </summary>
 private readonly System.Diagnostics.Stopwatch connectedForStopwatch = new();
 /// <summary>
 /// Bounded to 2048 items; in Wait mode a writer awaits free space instead of dropping packets. One
 /// reader and many writers are declared, and synchronous continuations are disabled so a writer's
 /// thread does not run the reader's continuation inline.
 /// </summary>
 internal readonly Channel<(byte, ByteArrayPool)> packetsToDecapsulateChannel = Channel.CreateBounded<(byte, ByteArrayPool)>(new BoundedChannelOptions(2048)
 {
  AllowSynchronousContinuations = false,
  SingleReader = true,
  SingleWriter = false,
  FullMode = BoundedChannelFullMode.Wait,
 });
 /// <summary>
 /// Initially unsignalled, with a spin count of 1 so a waiter spins only briefly before blocking.
 /// </summary>
 private readonly ManualResetEventSlim packetsToDecapsulateChannelEvent = new(false, 1);
 private ITunnelCommunicationManager tunnelCommunicationManager;
 /// <summary>
 /// Two separate DpdContext instances, both created up front.
 /// </summary>
 private readonly DpdContext[] dpdContexts = new DpdContext[] { new(), new() };
 /// <summary>
 /// Timing for the DPD loop: a one-second tick, a one-second send interval and a ten-second
 /// timeout.
 /// </summary>
 private static readonly TimeSpan DpdLoopInterval = TimeSpan.FromSeconds(1);
 private static readonly TimeSpan DpdSendInterval = TimeSpan.FromSeconds(1);
 private static readonly TimeSpan DpdConsiderDeadTimeout = TimeSpan.FromSeconds(10);
 private Action restartAction;
 /// <summary>
 /// Takes a callback that receives a (Stream, CancellationToken) pair, plus a token, and returns a
 /// ValueTask; set through SetWriteDataOperation.
 /// </summary>
 private Func<Func<(Stream, CancellationToken), ValueTask>, CancellationToken, ValueTask> writeDataOperation;
 /// <summary>
 /// Same bounds and single-reader setup as the decapsulate queue; each item carries a packet
 /// header, its pooled buffer and the memory slice holding the data.
 /// </summary>
 internal readonly Channel<(WrappedVpnPacketBufferHeader, ByteArrayPool, Memory<byte>)> packetsToEncapsulateChannel = Channel.CreateBounded<(WrappedVpnPacketBufferHeader, ByteArrayPool, Memory<byte>)>(new BoundedChannelOptions(2048)
 {
  AllowSynchronousContinuations = false,
  SingleReader = true,
  SingleWriter = false,
  FullMode = BoundedChannelFullMode.Wait,
 });
 private readonly ManualResetEventSlim packetsToEncapsulateChannelEvent = new(false, 1);
 private MemoryQueueBufferStream receivedEncapsulatedTcpPackets = new();
 private readonly AsyncReaderWriterLock controlChannelReaderLoopLock = new();
 private TcpClient controlChannelTcpClient;
 private NetworkStream controlChannelTcpClientStream;
 private SslStream controlChannelTlsStream;
 private HttpResponseMessage httpResponse;
 private BufferedStream controlChannelTlsStreamBufferedRead;
 internal BufferedStream controlChannelTlsStreamBufferedWrite;
 /// <summary>
 /// Length in bytes of each CSTP frame header.
 /// </summary>
 private const int CstpHeaderLength = 8;
 private static readonly TimeSpan UdpConnectionAttemptTimeout = TimeSpan.FromSeconds(10);
 private UdpClient dataChannelUdpClient;
 private IPEndPoint dataChannelUdpClientRemoteEndpoint;
 /// <summary>
 /// Queue of pooled buffers waiting to be sent over the UDP data channel, bounded to 2048 with
 /// writers waiting when it is full.
 /// </summary>
 private readonly Channel<ByteArrayPool> udpPacketsToSend = Channel.CreateBounded<ByteArrayPool>(new BoundedChannelOptions(2048)
 {
  AllowSynchronousContinuations = false,
  FullMode = BoundedChannelFullMode.Wait,
  SingleReader = true,
  SingleWriter = false,
 });
 private readonly ManualResetEventSlim udpPacketsToSendEvent = new(false, 1);
 private bool isDisconnecting;
 internal DtlsSession dtlsSession;
 internal bool udpConnected;
 /// <summary>
 /// Every service is required; a null argument throws ArgumentNullException before any state is
 /// created.
 /// </summary>
 public TunnelContainerContext(IVpnManagementAgentWrapper vpnManagementAgentWrapper, ICredentialsService credentialsBackend, ISavedCredentialsService savedCredentialsService, IBadgesService badgesService, IRasPhonePbkReader rasPhonePbkReader, IPasswordService passwordService, INotificationService notificationService)
 {
  this.vpnManagementAgentWrapper = vpnManagementAgentWrapper ?? throw new ArgumentNullException(nameof(vpnManagementAgentWrapper));
  this.credentialsBackend = credentialsBackend ?? throw new ArgumentNullException(nameof(credentialsBackend));
  this.savedCredentialsService = savedCredentialsService ?? throw new ArgumentNullException(nameof(savedCredentialsService));
  this.badgesService = badgesService ?? throw new ArgumentNullException(nameof(badgesService));
  this.rasPhonePbkReader = rasPhonePbkReader ?? throw new ArgumentNullException(nameof(rasPhonePbkReader));
  this.passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));
  this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
  this.cancellationTokenSource = new CancellationTokenSource();
  this.cancellationToken = this.cancellationTokenSource.Token;
  // The callback runs at most once, on the thread that first calls Cancel, so repeated Dispose
  // calls do not clean up twice.
  this.cancellationToken.Register(DisposeInternal);
 }
 /// <summary>
 /// Returns the user principal name from GetUserNameEx, or Environment.UserName whenever either
 /// call fails.
 /// </summary>
 private static string GetLocalUsername()
 {
  var userNameStringBuilder = new StringBuilder(255);
  var userNameLength = userNameStringBuilder.Capacity;
  bool success = false;
  // userNameLength is passed in as the buffer capacity (255) and comes back holding the length the
  // call reports.
  if (!NativeMethods.GetUserNameEx(NativeMethods.ExtendedNameFormat.NameUserPrincipal, userNameStringBuilder, ref userNameLength))
  {
   if (Marshal.GetLastPInvokeError() == Win32Error.ERROR_MORE_DATA) // "More data is available"
   {
    // The buffer is resized to the reported length plus one, leaving room for a terminating
    // character, and the call is made a second and final time.
    userNameStringBuilder = new StringBuilder(userNameLength + 1);
    success = NativeMethods.GetUserNameEx(NativeMethods.ExtendedNameFormat.NameUserPrincipal, userNameStringBuilder, ref userNameLength);
   }
  }
  else
   success = true;
  var currentUsername = success
   ? userNameStringBuilder.ToString()
   : Environment.UserName;
  return currentUsername;
 }
 /// <summary>
 /// Queries the Windows Security Center WMI namespace and reports whether an antivirus product is
 /// active and whether its definitions are current.
 /// </summary>
 private static (bool antivirusIsInstalled, bool antivirusIsUpToDate) GetAntivirusStatus()
 {
  bool antivirusIsInstalled = false;
  bool antivirusIsUpToDate = false;
  try
  {
   using var searcher = new System.Management.ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntivirusProduct");
   using var antivirusObjects = searcher.Get();
   foreach (var antivirusObject in antivirusObjects)
   {
    // ProductState is formatted as uppercase hex without leading zeros, and two-character slices
    // are compared. Example: 0x61000 gives "61000", so active is "10" (installed) and updated is
    // "00" (up to date).
    var productState = ((UInt32)antivirusObject.Properties["ProductState"].Value).ToString("X");
    string active = productState.Substring(1, 2);
    string updated = productState.Substring(3, 2);
    // The flag is overwritten for each product, and the loop stops at the first installed one, so
    // products listed after it are never checked.
    antivirusIsInstalled = active is "10" or "11";
    if (antivirusIsInstalled)
    {
     antivirusIsUpToDate = updated == "00";
     break;
    }
   }
  }
  catch (Exception ex)
  {
   // A query failure or a hex string too short for Substring ends here; because the loop breaks as
   // soon as a product counts as installed, both flags are still false at this point.
   AnotarLogger.Info($"Failed to fetch antivirus", ex);
  }
  return (antivirusIsInstalled, antivirusIsUpToDate);
 }
 /// <summary>
 /// Posts the parameters and authenticator as a UTF-8 XML document and returns the response without
 /// disposing it, so the caller owns it.
 /// </summary>
 internal static async Task<HttpResponseMessage> SendUserCredentialAsync(HttpClient httpClient, Uri authUri, IEnumerable<(string Name, string Value)> parameters, Authenticator authenticator, CancellationToken cancellationToken)
 {
  var httpRequest = new HttpRequestMessage(HttpMethod.Post, authUri);
  ConfigAuthXml configAuthXml = new ConfigAuthXml(parameters?.Select(parameter => new ConfigAuthXmlParameter()
  {
   Name = parameter.Name,
   Value = parameter.Value,
  }).ToList(), authenticator);
  string configuration = configAuthXml.CreateXmlDocument().AsString();
  httpRequest.Content = new StringContent(configuration, Encoding.UTF8, "text/xml");
  // Measures the encoded body in bytes, not characters, so the padding below reflects what is
  // actually sent.
  var requestContentLength = (await httpRequest.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false)).Length;
  // Pads the body length up to the next multiple of 64. Example: a 100-byte body gives 100 % 64 =
  // 36, so 28 'X' characters are added. A body that is already a multiple of 64 still gets 64
  // characters.
  httpRequest.Headers.Add("X-Pad", new string('X', 64 - (requestContentLength % 64)));
  var httpResponseMessage = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
  return httpResponseMessage;
 }
 /// <summary>
 /// Detaches every socket and stream under lockObject so concurrent callers never get the same
 /// object twice. Each object is then disposed in its own thread-pool work item, which keeps the
 /// caller from blocking and logs any exception. The order in which those disposals finish is not
 /// fixed.
 /// </summary>
 private void ResetSockets()
 {
  TcpListener loopbackTcpListener;
  TcpClient controlChannelTcpClient;
  UdpClient dataChannelUdpClient;
  NetworkStream controlChannelTcpClientStream;
  SslStream controlChannelTlsStream;
  BufferedStream controlChannelTlsStreamBufferedWrite;
  BufferedStream controlChannelTlsStreamBufferedRead;
  lock (lockObject)
  {
   loopbackTcpListener = this.loopbackTcpListener;
   this.loopbackTcpListener = null;
   controlChannelTcpClient = this.controlChannelTcpClient;
   this.controlChannelTcpClient = null;
   dataChannelUdpClient = this.dataChannelUdpClient;
   this.dataChannelUdpClient = null;
   controlChannelTcpClientStream = this.controlChannelTcpClientStream;
   this.controlChannelTcpClientStream = null;
   controlChannelTlsStream = this.controlChannelTlsStream;
   this.controlChannelTlsStream = null;
   controlChannelTlsStreamBufferedWrite = this.controlChannelTlsStreamBufferedWrite;
   this.controlChannelTlsStreamBufferedWrite = null;
   controlChannelTlsStreamBufferedRead = this.controlChannelTlsStreamBufferedRead;
   this.controlChannelTlsStreamBufferedRead = null;
  }
  if (loopbackTcpListener != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     loopbackTcpListener.Stop();
     loopbackTcpListener.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on TcpListener stop/dispose", ex);
    }
   });
  if (controlChannelTcpClient != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     controlChannelTcpClient.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on TcpClient dispose", ex);
    }
   });
  if (controlChannelTcpClientStream != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     controlChannelTcpClientStream.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on NetworkStream dispose", ex);
    }
   });
  if (controlChannelTlsStream != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     controlChannelTlsStream.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on SslStream dispose", ex);
    }
   });
  if (controlChannelTlsStreamBufferedWrite != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     controlChannelTlsStreamBufferedWrite.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on BufferedStream dispose", ex);
    }
   });
  if (controlChannelTlsStreamBufferedRead != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     controlChannelTlsStreamBufferedRead.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on BufferedStream (for reading) dispose", ex);
    }
   });
  if (dataChannelUdpClient != null)
   ThreadPool.QueueUserWorkItem(_ =>
   {
    try
    {
     dataChannelUdpClient.Dispose();
    }
    catch (Exception ex)
    {
     AnotarLogger.ErrorException("Exception on UdpClient dispose", ex);
    }
   });
 }
 private static IPEndPoint GetControlChannelRemoteEndpoint(TcpClient controlChannelTcpClient)
 {
  var dataChannelTcpClientRemoteEndpoint = controlChannelTcpClient.Client.RemoteEndPoint as IPEndPoint ?? throw new InvalidOperationException("Could not get remote endpoint for data channel TCP socket");
  if (dataChannelTcpClientRemoteEndpoint.Address.IsIPv4MappedToIPv6)
   dataChannelTcpClientRemoteEndpoint = new IPEndPoint(dataChannelTcpClientRemoteEndpoint.Address.MapToIPv4(), dataChannelTcpClientRemoteEndpoint.Port);
  return dataChannelTcpClientRemoteEndpoint;
 }
 /// <summary>
 /// Reports failure by throwing an AuthenticationException that lists each remaining problem
 /// instead of returning false. It returns true only when no name, chain or other error is left.
 /// </summary>
 internal bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslpolicyerrors)
 {
  if (certificate == null)
  {
   throw new AuthenticationException("No certificate was provided when validating certificate");
  }
  if (chain == null)
  {
   throw new AuthenticationException("No certificate chain was provided");
  }
  bool hasNameMismatch = sslpolicyerrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch);
  bool hasChainErrors = sslpolicyerrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors);
  // Any flag other than name mismatch or chain errors, such as a missing certificate, cannot be
  // waived below.
  var otherErrors = sslpolicyerrors & ~(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors);
  bool hasOtherErrors = otherErrors != SslPolicyErrors.None;
  if (hasChainErrors)
  {
   // When the only chain problems are unknown or offline revocation status under an offline
   // policy, the chain is rebuilt with an online revocation check. A successful rebuild clears the
   // chain error. This changes the policy of the chain object that was passed in.
   if (chain.ChainStatus.All(x => x.Status == X509ChainStatusFlags.RevocationStatusUnknown || x.Status == X509ChainStatusFlags.OfflineRevocation) && chain.ChainPolicy.RevocationMode == X509RevocationMode.Offline)
   {
    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
    using (var certificateToRebuild = new X509Certificate2(certificate.GetRawCertData()))
    {
     if (chain.Build(certificateToRebuild))
     {
      hasChainErrors = false;
      // The flag is also removed from sslpolicyerrors so that the "Other certificate errors"
      // message does not list it.
      sslpolicyerrors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
     }
    }
   }
  }
  // Caches the explicit-trust result so the hash is computed at most once, and only if an error
  // needs it.
  bool? certificateIsTrustedExplicitlyResult = null;
  bool certificateIsTrustedExplicitlyInternal()
  {
   // Reads elleZoConfiguration, so SetTunnelConfiguration must have run before a certificate with
   // errors reaches this check. A blank setting means no certificate is trusted explicitly.
   if (string.IsNullOrWhiteSpace(elleZoConfiguration.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal))
   {
    return false;
   }
   byte[] trustedHash;
   try
   {
    // Throws on an odd length or a non-hex character; that case is logged and treated as not
    // trusted.
    trustedHash = Convert.FromHexString(elleZoConfiguration.AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal);
   }
   catch (Exception ex)
   {
    AnotarLogger.WarnException("Failed to convert from hexadecimal to bytes", ex);
    return false;
   }
   var certificateHash = new byte[SHA256.HashSizeInBytes];
   // SHA-256 produces 32 bytes; a failed or short hash write is treated as not trusted.
   if (!certificate.TryGetCertHash(HashAlgorithmName.SHA256, certificateHash, out var bytesWritten) || bytesWritten != certificateHash.Length)
   {
    AnotarLogger.Warn("Failed to calculate SHA-256 hash for certificate");
    return false;
   }
   // A configured value of the wrong length also fails here, because SequenceEqual compares length
   // as well as content.
   return trustedHash.SequenceEqual(certificateHash);
  }
  bool certificateIsTrustedExplicitly()
  {
   if (!certificateIsTrustedExplicitlyResult.HasValue)
   {
    certificateIsTrustedExplicitlyResult = certificateIsTrustedExplicitlyInternal();
   }
   return certificateIsTrustedExplicitlyResult.Value;
  }
  if (hasChainErrors && certificateIsTrustedExplicitly())
  {
   // Only an untrusted root is waived; any other chain status keeps the error even for a
   // certificate whose hash matches.
   if (chain.ChainStatus.All(x => x.Status == X509ChainStatusFlags.UntrustedRoot))
   {
    hasChainErrors = false;
   }
  }
  if (hasNameMismatch && certificateIsTrustedExplicitly())
  {
   hasNameMismatch = false;
  }
  var errors = new List<string>();
  if (hasNameMismatch)
  {
   errors.Add("Certificate name did not match the host name");
  }
  if (hasChainErrors)
  {
   errors.Add("Certificate chain has errors:\r\n" + string.Join("\r\n", chain.ChainStatus.Select(x => $"{x.Status}: {x.StatusInformation}")));
  }
  if (hasOtherErrors)
  {
   errors.Add($"Other certificate errors: {sslpolicyerrors}");
  }
  if (hasNameMismatch | hasChainErrors | hasOtherErrors)
  {
   throw new AuthenticationException(string.Join("\r\n", errors));
  }
  return true;
 }
 /// <summary>
 /// The setter acts only when the value changes: true restarts the stopwatch and sets
 /// isConnectedEvent, false resets both, and either change raises IsConnectedChanged.
 /// </summary>
 public bool IsConnected
 {
  get { return Volatile.Read(ref isConnected); }
  set
  {
   if (Volatile.Read(ref this.isConnected) != value)
   {
    Volatile.Write(ref this.isConnected, value);
    if (value)
    {
     lock (this.connectionStatusLockObject)
     {
      this.connectedForStopwatch.Restart();
     }
     this.isConnectedEvent.Set();
    }
    else
    {
     lock (this.connectionStatusLockObject)
     {
      this.connectedForStopwatch.Reset();
     }
     this.isConnectedEvent.Reset();
    }
    IsConnectedChanged?.Invoke(this, EventArgs.Empty);
   }
  }
 }
 /// <summary>
 /// Raises HasDoneHandshakeChanged only when the stored value actually changes.
 /// </summary>
 public bool HasDoneHandshake
 {
  get { return Volatile.Read(ref this.hasDoneHandshake); }
  set
  {
   if (Volatile.Read(ref this.hasDoneHandshake) != value)
   {
    Volatile.Write(ref this.hasDoneHandshake, value);
    this.HasDoneHandshakeChanged?.Invoke(this, EventArgs.Empty);
   }
  }
 }
 public VpnChannelReference CallerReference { get; set; }
 public TunnelConfiguration? TunnelConfiguration { get; internal set; }
 public event EventHandler<EventArgs>? IsConnectedChanged;
 public event EventHandler<EventArgs>? HasDoneHandshakeChanged;
 public event EventHandler<EventArgs>? ConnectionStatusChanged;
 /// <summary>
 /// Returns a copy made under the lock, so callers cannot change shared state. The connected
 /// duration is filled in only while connected and is null otherwise.
 /// </summary>
 public ConnectionStatus GetConnectionStatus()
 {
  lock (this.connectionStatusLockObject)
  {
   var connectionStatus = new ConnectionStatus(this.connectionStatus);
   connectionStatus.ConnectedForDurationAtLatestStatusUpdateMoment = this.IsConnected ? connectedForStopwatch.Elapsed : null;
   return connectionStatus;
  }
 }
 /// <summary>
 /// The callback changes the shared status under the lock, and the badge value is computed from
 /// that same state before the lock is released. The badge is set with CancellationToken.None, so
 /// disposal does not stop it. ConnectionStatusChanged is raised only after the monitor is
 /// released.
 /// </summary>
 private async ValueTask UpdateConnectionStatus(Action<ConnectionStatus> updateConnectionStatusCallback)
 {
  using (await this.connectionStatusMutex.EnterAsync(CancellationToken.None).ConfigureAwait(false))
  {
   BadgeValue badgeValue;
   lock (this.connectionStatusLockObject)
   {
    var connectionStatus = this.connectionStatus;
    updateConnectionStatusCallback?.Invoke(connectionStatus);
    badgeValue = connectionStatus.GetBadgeValueForConnectionStatus();
   }
   await this.badgesService.SetBadgeValue(badgeValue, CancellationToken.None).ConfigureAwait(false);
  }
  this.OnConnectionStatusChanged();
 }
 private void OnConnectionStatusChanged()
 {
  this.ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
 }
 /// <summary>
 /// Null until SetTunnelConfiguration has supplied a profile.
 /// </summary>
 public string ProfileName => this.profile?.ProfileName;
 /// <summary>
 /// Only cancels the token; the cleanup itself happens in DisposeInternal through the constructor's
 /// registration.
 /// </summary>
 public void Dispose()
 {
  AnotarLogger.Info("Dispose called");
  this.cancellationTokenSource.Cancel();
 }
 private void DisposeInternal()
 {
  // Closes the DTLS session before the sockets underneath it are released.
  CloseDtlsSession();
  ResetSockets();
 }
 public void SetTunnelConfiguration(ElleZoConfig elleZoConfiguration, VpnPlugInProfile profile)
 {
  if (elleZoConfiguration == null)
  {
   throw new ArgumentNullException(nameof(elleZoConfiguration));
  }
  if (profile == null)
  {
   throw new ArgumentNullException(nameof(profile));
  }
  // Uses the same lock as ResetSockets, so the configuration and profile are published together.
  lock (this.lockObject)
  {
   this.elleZoConfiguration = elleZoConfiguration;
   this.profile = profile;
  }
 }
 public void SetTunnelCommunication(ITunnelCommunicationManager tunnelCommunicationManager)
 {
  if (tunnelCommunicationManager == null)
  {
   throw new ArgumentNullException(nameof(tunnelCommunicationManager));
  }
  this.tunnelCommunicationManager = tunnelCommunicationManager;
 }
 public void SetWriteDataOperation(Func<Func<(Stream Stream, CancellationToken CancellationToken), ValueTask>, CancellationToken, ValueTask> writeDataOperation)
 {
  if (writeDataOperation == null)
   throw new ArgumentNullException(nameof(writeDataOperation));
  this.writeDataOperation = writeDataOperation;
 }
 public void SetRestartAction(Action restartAction)
 {
  if (restartAction == null)
   throw new ArgumentNullException(nameof(restartAction));
  // The exchange publishes the new action atomically to threads that may be reading it.
  Interlocked.Exchange(ref this.restartAction, restartAction);
 }
 /// <summary>
 /// Starts the encapsulate, decapsulate, data-channel write and DPD loops one after another, in
 /// that order.
 /// </summary>
 public void RunProcessingLoops()
 {
  RunEncapsulateLoop();
  RunDecapsulateLoop();
  RunDataChannelWriteLoop();
  RunDpdLoop();
 }
}
