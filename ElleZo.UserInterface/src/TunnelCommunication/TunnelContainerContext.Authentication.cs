/*
 * Signs the client in over an already-open control-channel TLS stream by sending HTTP requests
 * through a handler built on that stream, then asks the server to set up the tunnel. It first
 * sends tunnel and DTLS headers, then either tries an existing session token or posts an XML init
 * describing the client. It then answers each server auth request (SAML, OIDC or password) until
 * the server stops asking. After a successful sign-in it may store the credentials, prunes stored
 * credentials for the profile, and runs the tunnel handshake, which fills the shared
 * TunnelConfiguration. Every failure throws, except a rejected session token, which returns
 * CanContinue true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Common.Config;
using ElleZo.Common.Enums;
using ElleZo.Common.Extensions;
using ElleZo.Common.Http;
using ElleZo.Common.Logging;
using ElleZo.Shared.Framing;
using ElleZo.Shared.Framing.Configuration;
using System.Security;
using ElleZo.UserInterface.Models.ConnectionProgress;
using ElleZo.UserInterface.Services.Credentials;
using Windows.ApplicationModel;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Profile;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using wolfSSL.CSharp;
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Xaml;

namespace ElleZo.UserInterface.TunnelCommunication;

public sealed partial class TunnelContainerContext : IDisposable
{
    /// <summary>
    /// The method returns in only three ways: the token with CanContinue false after a successful
    /// handshake, null with CanContinue true when a session token is rejected, or an exception. An
    /// exception comes from a refused request, a failed sign-in or a failed handshake.
    /// </summary>
    private async Task<(string SessionToken, bool CanContinue)> AuthenticateAndHandshake(Uri serverUri, string? currentSessionToken, CancellationToken cancellationToken)
    {
        await UpdateConnectionStatus(cs => cs.ConnectionProgress = ConnectionProgressSteps.Authenticating);
        string? sessionToken = null;
        var profileName = profile.ProfileName;
        var saveCredentials = profile.RememberCredentials;

        string? myAppsUrlFromIdToken = null;

        // The null-forgiving operator means the control-channel TLS stream must already be
        // established before this method is called.
        var controlChannelSslStream = controlChannelTlsStream!;

        var elleZoMessageHandler = new ElleZoHttpMessageHandler(controlChannelSslStream);

        try
        {
            // The handler is not disposed with the client because the outer finally disposes it,
            // after the client.
            var httpClient = new HttpClient(elleZoMessageHandler, disposeHandler: false);
            try
            {
                var requestHeaders = httpClient.DefaultRequestHeaders;
                Windows.ApplicationModel.PackageVersion clientVersion = Package.Current.Id.Version;

                var credentialsUsername = GetLocalUsername();
                var antivirusStatus = GetAntivirusStatus();
                // The publisher-scoped system ID, together with the local username, forms the UID
                // below.
                var systemId = SystemIdentification.GetSystemIdForPublisher();

                // UID is the lowercase hex SHA-256 of the system ID bytes followed by the UTF-8
                // username bytes, so two local users on one machine get different UIDs. The 32
                // hash bytes give 64 characters, and "x2" writes byte 0x0A as "0a".
                StringBuilder sb = new();
                using (var alg = SHA256.Create())
                using (MemoryStream systemIdStream = new())
                {
                    await systemId.Id.AsStream().CopyToAsync(systemIdStream, cancellationToken).ConfigureAwait(false);
                    await systemIdStream.WriteAsync(Encoding.UTF8.GetBytes(credentialsUsername), cancellationToken).ConfigureAwait(false);
                    // ToArray copies the whole stream whatever its position, so no rewind is
                    // needed after the two writes.
                    byte[] result = alg.ComputeHash(systemIdStream.ToArray());
                    for (int i = 0; i < result.Length; i++)
                    {
                        sb.Append(result[i].ToString("x2"));
                    }
                }

                ClientEnvironment environment = new()
                {
                    ClientVersion = $"{clientVersion.Major}.{clientVersion.Minor}.{clientVersion.Build}.{clientVersion.Revision}",
                    WolfSSLVersion = WolfSsl.GetWolfSslVersion() ?? "Unknown",
                    OperatingSystemInformation = Environment.OSVersion.VersionString,
                    OperatingSystemArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                    IsAVEnable = antivirusStatus.antivirusIsInstalled,
                    IsAVUpdated = antivirusStatus.antivirusIsUpToDate,
                    UID = sb.ToString()
                };

                requestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ElleZo", environment.ClientVersion));
                // The single-string ProductInfoHeaderValue constructor takes a comment, so the
                // header reads "ElleZo/<version> (Albetro ElleZo VPN)".
                requestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(Albetro ElleZo VPN)"));
                HttpResponseMessage? httpResponse = null;

                // Send auth request.
                TunnelConfiguration = new TunnelConfiguration();

                // These headers go on DefaultRequestHeaders, so they travel with every request on
                // this client: the init post, each credential post and the handshake. The new
                // TunnelConfiguration above supplies their cipher lists and secret.
                requestHeaders.Add("X-CSTP-Version", "1");
                requestHeaders.Add("X-CSTP-Base-MTU", "1500");
                requestHeaders.Add("X-CSTP-Address-Type", "IPv4");
                // "PSK-NEGOTIATE" always comes first. For example, allowed suites A and B give
                // "PSK-NEGOTIATE:A:B".
                requestHeaders.Add("X-DTLS-CipherSuite", string.Join(":", new[] { "PSK-NEGOTIATE" }.Concat(TunnelConfiguration.DtlsAllowedCipherSuites)));
                requestHeaders.Add("X-DTLS12-CipherSuite", string.Join(":", TunnelConfiguration.Dtls12AllowedCipherSuites));
                requestHeaders.Add("X-DTLS-Accept-Encoding", "identity");
                // BitConverter.ToString yields "0A-1B", and removing the dashes gives uppercase
                // hex "0A1B", unlike the lowercase UID.
                requestHeaders.Add("X-DTLS-Master-Secret", BitConverter.ToString(TunnelConfiguration.DtlsPreMasterSecret).Replace("-", ""));


                // When a token is given, no credential exchange happens. Ellezo attempt
                // decides the result, and on failure the caller must run a normal sign-in instead
                // of this method falling through to it.
                if (!string.IsNullOrWhiteSpace(currentSessionToken))
                {
                    AnotarLogger.Info($"Session token found and used");
                    requestHeaders.Add("Cookie", $"webvpn={currentSessionToken}");
                    // The method counts the token as accepted only if the handshake reports
                    // success and the filled configuration is valid for a connection. The
                    // ClientEnvironment and init XML are never sent on this path.
                    var success = await SendAndReceiveControlMessage(httpClient).ConfigureAwait(false);

                    if (success && TunnelConfiguration.IsValidForConnection())
                    {
                        return (currentSessionToken, false);
                    }

                    AnotarLogger.Info($"Failed to login to core using session token. Continue with normal login.");
                    // A null token with CanContinue true tells the caller to start a normal
                    // sign-in.
                    return (null!, true);
                }

                // The init document always names the Password authenticator. The server's reply
                // then chooses the actual method.
                ConfigAuthXml init = new(null, Authenticator.Password) { ClientEnvironment = environment };
                StringContent postContent = new(init.CreateXmlDocument().AsString(), Encoding.UTF8, "text/xml");

                httpResponse = await httpClient.PostAsync(serverUri, postContent, cancellationToken).ConfigureAwait(false);

                if (!httpResponse.IsSuccessStatusCode)
                {
                    AnotarLogger.Error($"Unsuccessful http response from server: {httpResponse}");
                    // A refusal here happens before any credential is asked for, and it throws
                    // UnauthorizedAccessException rather than SecurityException.
                    throw new UnauthorizedAccessException("The connection was refused.");
                }

                var serverResponse = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var standardResponse = ConfigAuthXml.ReadXml(serverResponse);
                var formActionString = standardResponse.FormAction ?? "/auth";
                var formActionUri = new Uri(serverUri, formActionString);

                // These hold the username and password last used, and whether each came from
                // stored credentials. They persist across rounds so later prompts and the final
                // save can see them.
                string? usedUsernameWasSaved = null;
                var usedUsernameFromSaved = false;
                string? usedPasswordWasSaved = null;
                var usedPasswordFromSaved = false;

                var xmlResponse = standardResponse;

                IEnumerable<ValueTuple<string, string>>? parameters = null;
                Authenticator authenticator = Authenticator.Password;
                string? message = null;
                // Each Request response starts a new round. The parameters and authenticator are
                // reset, so an authenticator value with no case below posts an empty parameter
                // list as Password.
                while (xmlResponse.MessageType == ConfigAuthMessageType.Request)
                {
                    parameters = Array.Empty<ValueTuple<string, string>>();
                    authenticator = Authenticator.Password;

                    await UpdateConnectionStatus(cs => cs.OneTouchMessage = null);

                    switch (xmlResponse.Authenticator)
                    {
                        case Authenticator.SAML:
                            {
                                authenticator = Authenticator.SAML;
                                // SAML collects no parameters here. The round only shows the
                                // single sign-on message and posts with the SAML authenticator.
                                await UpdateConnectionStatus(cs => cs.OneTouchMessage = ElleZoText.SingleSignOn);
                                break;
                            }
                        case Authenticator.OIDC:
                            {
                                authenticator = Authenticator.OIDC;
                                await UpdateConnectionStatus(cs => cs.ConnectionProgress = ConnectionProgressSteps.AuthenticatingWaitingForWebBrowser);
                                // Waits for the browser sign-in. The returned URL is kept for the
                                // handshake, which receives it through the local function below.
                                var (idToken, refreshToken, myAppsUrl) = await StartWebServerWaitOnResponse(xmlResponse.DiscoveryEndPoint, xmlResponse.ClientId, xmlResponse.Nonce, cancellationToken).ConfigureAwait(false);
                                parameters = new[] { ("id-token", idToken), ("refresh-token", refreshToken) };
                                myAppsUrlFromIdToken = myAppsUrl;
                                break;
                            }
                        // Get credentials
                        case Authenticator.Password:
                            {
                                message = xmlResponse.Message;
                                await UpdateConnectionStatus(cs => cs.ConnectionProgress = ConnectionProgressSteps.AuthenticatingWaitingForCredentials);

                                // UsernameForStoredCredentials is null on the first round. On
                                // later rounds, such as a follow-up prompt, it carries the
                                // username entered or loaded earlier.
                                var credentialGetterResult = await credentialsBackend!.GetCredentials(new CredentialsServiceQueryParameters
                                {
                                    ProfileName = profileName,
                                    Parameters = xmlResponse.Parameters,
                                    TryGetSavedCredentials = saveCredentials,
                                    UsernameForStoredCredentials = usedUsernameWasSaved,
                                    MessageFromServer = message
                                }, cancellationToken).ConfigureAwait(false);

                                // Lookups ignore case. If a round returns no username or password
                                // entry, the earlier values and flags stay in place.
                                var usedUsernameEntry = credentialGetterResult.Credentials.FirstOrDefault(x => string.Equals(x.Name, "username", StringComparison.OrdinalIgnoreCase));
                                if (usedUsernameEntry is not null)
                                {
                                    usedUsernameWasSaved = usedUsernameEntry.Value;
                                    usedUsernameFromSaved = usedUsernameEntry.FromSavedCredentials;
                                }

                                var usedPasswordEntry = credentialGetterResult.Credentials.FirstOrDefault(x => string.Equals(x.Name, "password", StringComparison.OrdinalIgnoreCase));
                                if (usedPasswordEntry is not null)
                                {
                                    usedPasswordWasSaved = usedPasswordEntry.Value;
                                    usedPasswordFromSaved = usedPasswordEntry.FromSavedCredentials;
                                }

                                // Every returned credential is posted, not only the username and
                                // password.
                                parameters = credentialGetterResult.Credentials.Select(x => (x.Name, x.Value)).ToList();
                                break;
                            }
                    }

                    httpResponse = await SendUserCredentialAsync(httpClient, formActionUri, parameters, authenticator, cancellationToken).ConfigureAwait(false);
                    await UpdateConnectionStatus(cs => cs.OneTouchMessage = null);
                    await UpdateConnectionStatus(cs => cs.ConnectionProgress = ConnectionProgressSteps.Authenticating);

                    // A 403 always throws SecurityException with an Unknown error. A 401 throws
                    // "Wrong username or password" only for Password rounds. Any other failure,
                    // including a 401 under SAML or OIDC, throws InvalidOperationException with an
                    // Unknown error.
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        AnotarLogger.Info($"Unsuccessful http response from server: {httpResponse}");
                        if (httpResponse.StatusCode == HttpStatusCode.Forbidden)
                        {
                            await UpdateConnectionStatus(cs => cs.Errors.Add(ConnectionStatusError.Unknown));
                            throw new SecurityException("You are not authorized to log in");
                        }

                        if (httpResponse.StatusCode == HttpStatusCode.Unauthorized && authenticator == Authenticator.Password)
                        {
                            // Saved credentials that fail are flagged, so the dialog offers to forget them.
                            await UpdateConnectionStatus(cs => cs.Errors.Add(usedPasswordFromSaved ? ConnectionStatusError.AuthenticationFailed | ConnectionStatusError.InvalidCredentialsWasSaved : ConnectionStatusError.AuthenticationFailed));
                            throw new SecurityException("Wrong username or password");
                        }

                        await UpdateConnectionStatus(cs => cs.Errors.Add(ConnectionStatusError.Unknown));
                        throw new InvalidOperationException("Unknown error when authorizing, Check firewall logs");
                    }

#pragma warning disable MA0042 // Do not use blocking calls in an async method
                    serverResponse = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
#pragma warning restore MA0042 // Do not use blocking calls in an async method

                    xmlResponse = ConfigAuthXml.ReadXml(serverResponse);
                    parameters = null;
                }

                // Only Complete together with Success proceeds. Any other final response, such as
                // Complete with a failed AuthId, reaches "Failed to authenticate".
                if (xmlResponse.MessageType == ConfigAuthMessageType.Complete && xmlResponse.AuthId == ConfigAuthId.Success)
                {
                    // If the server sends no session token, sessionToken stays null and is still
                    // returned on success.
                    if (!string.IsNullOrWhiteSpace(xmlResponse.SessionToken))
                    {
                        sessionToken = xmlResponse.SessionToken;
                    }

                    if (saveCredentials)
                    {
                        // The && operators bind tighter than ||, so a save happens when a
                        // non-empty username or a non-empty password was not taken from storage.
                        // For example, a stored username with a newly typed password is saved.
                        if (!usedUsernameFromSaved && !string.IsNullOrEmpty(usedUsernameWasSaved) || !usedPasswordFromSaved && !string.IsNullOrEmpty(usedPasswordWasSaved))
                        {
                            await savedCredentialsService!.SaveCredentials(profileName, usedUsernameWasSaved, usedPasswordWasSaved, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // This runs even when saveCredentials is false, and it keeps only the username
                    // used for this profile.
                    await passwordService!.RemoveAllCredentialsExceptUsernameForProfile(profileName, usedUsernameWasSaved, cancellationToken).ConfigureAwait(false);
                    await UpdateConnectionStatus(cs => cs.ConnectionProgress = ConnectionProgressSteps.HandshakingTunnel);

                    // The handshake uses the same client and stream, so it carries the cookie and
                    // tunnel headers set above.
                    var success = await SendAndReceiveControlMessage(httpClient).ConfigureAwait(false);
                    if (success && TunnelConfiguration.IsValidForConnection())
                    {
                        return (sessionToken!, false);
                    }

                    // A successful sign-in followed by a failed handshake throws rather than
                    // returning CanContinue.
                    throw new InvalidOperationException("Failed to connect tunnel");
                }

                throw new InvalidOperationException("Failed to authenticate");
            }
            finally
            {
                httpClient?.Dispose();
            }
        }
        finally
        {
            // The handler is disposed last, after the HttpClient that used it has been released.
            elleZoMessageHandler.Dispose();
        }

        // The local function captures serverUri, cancellationToken and myAppsUrlFromIdToken. On
        // the session-token path myAppsUrlFromIdToken is still null when it runs.
        async ValueTask<bool> SendAndReceiveControlMessage(HttpClient httpClient)
        {
            // The CONNECT request fills the current TunnelConfiguration from the server's headers.
            return await HandshakeTunnel(httpClient, serverUri, myAppsUrlFromIdToken, cancellationToken);
        }
    }
}
