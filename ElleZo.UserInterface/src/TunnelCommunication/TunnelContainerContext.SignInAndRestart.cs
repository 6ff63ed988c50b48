/*
 * Drives the client side of establishing and restarting the VPN tunnel. SetupAndAuthenticate opens
 * the TLS control channel, reads the server endpoint from it, then runs the authentication
 * handshake and returns the updated session token. StartWebServerWaitOnResponse runs an OpenID
 * Connect browser login against a temporary HTTP listener on the loopback address and returns the
 * issued tokens plus an optional portal address. TryDisconnectTunnel and TryRestartTunnel close
 * the tunnel on the current profile, log failures instead of throwing, and share the profile and
 * restartAction fields with the rest of the class.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.System;
using Windows.Networking.Connectivity;
using Windows.Networking.Vpn;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Vanara.PInvoke;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.UI.Notifications;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ElleZo.Common;
using ElleZo.Shared;
using ElleZo.Shared.Framing;
using IPAddress = System.Net.IPAddress;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// Setup and manage the state of the single instance VPN tunnel
/// </summary>
public sealed partial class TunnelContainerContext : IDisposable
{
    /// <summary>
    /// The connect step comes first because the remote endpoint is read from
    /// controlChannelTcpClient and the handshake runs over that channel. The caller gets back the
    /// session token from the handshake, which may differ from the one passed in, and whether the
    /// connection should be reset.
    /// </summary>
    private async Task<(IPEndPoint remote, string currentSessionToken, bool shouldResetConnection)> SetupAndAuthenticate
        (Uri serverUri, string currentSessionToken, CancellationToken cancellationToken)
    {
        await ConnectControlChannelWithTls(serverUri, cancellationToken).ConfigureAwait(false);
        // Reads the endpoint only after ConnectControlChannelWithTls has finished, so the client
        // is already connected.
        var remote = GetControlChannelRemoteEndpoint(controlChannelTcpClient);

        AnotarLogger.Info("Will negotiate tunnel configuration with server");

        var (newSessionToken, shouldResetConnection) =
            await AuthenticateAndHandshake(serverUri, currentSessionToken, cancellationToken).ConfigureAwait(false);
        return (remote, newSessionToken, shouldResetConnection);
    }

    /// <summary>
    /// Blocks until the browser calls back on the loopback redirect or the token is cancelled. The
    /// identity token, not a separate access token, is returned in the first slot, and the
    /// albetro_url value is null unless the identity token carries that claim.
    /// </summary>
    private async Task<(string accessToken, string refreshToken, string albetro_url)> StartWebServerWaitOnResponse(string address, string clientId, string nonce, CancellationToken cancellationToken)
    {
        JwtSecurityTokenHandler jwtHandler = new JwtSecurityTokenHandler();

        HttpListener listener = null;
        string dynamicRedirectUri = null;
        try
        {
            //find and try start listener on a valid ip and port
            var portNr = 49215;
            // Probes ports upward from 49215 and keeps the first that starts, so it ends on the
            // redirect address passed to the identity provider. If every port fails, the loop ends
            // with a closed listener, which the IsListening check below turns into an exception.
            for (; portNr < 65535; portNr++)
            {
                listener = new HttpListener();

                //Find first available OS loopback
                string loopbackAddress = null;
                // IPv4 is preferred, and the choice does not change between ports, so each attempt
                // differs only in its port number.
                if (Socket.OSSupportsIPv4)
                {
                    loopbackAddress = "127.0.0.1";
                }
                else if (Socket.OSSupportsIPv6)
                {
                    loopbackAddress = "[::1]";
                }
                else
                {
                    throw new InvalidOperationException("Ipv4 and Ipv6 loopback isn't available");
                }

                //Setup web prefix
                dynamicRedirectUri = $"http://{loopbackAddress}:{portNr}/ellezo/oauth/";
                AnotarLogger.Info($"redirect URI: {dynamicRedirectUri}");

                listener.Prefixes.Add(dynamicRedirectUri);
                try
                {
                    listener.Start();
                    break;
                }
                catch
                {
                    //Port in use try next
                    listener.Close();
                }
            }

            // Covers both an empty port range, where listener stays null, and the case where every
            // Start attempt failed.
            if (listener is null || !listener.IsListening)
            {
                throw new InvalidOperationException("Failed to setup http loopback");
            }
            //Setup authentication
            var options = new OidcClientOptions
            {
                Authority = address,
                ClientId = clientId,
                // Ask for an offline_access scope to start off the process and get a refresh token allowed 
                // in the scope of what the identity provider allows for that client. 
                Scope = "openid offline_access", //The refresh token depends on the rights that the scope as stated above
                RedirectUri = dynamicRedirectUri,
                Policy = new Policy() 
                {
                    Discovery = new DiscoveryPolicy 
                    {
                        ValidateEndpoints = false
                    }
                }
            };

            // Endpoint validation in discovery is turned off above, so the discovered endpoints
            // are not checked against the authority.
            var oidcClient = new OidcClient(options);
            Parameters customParams = null;
            // A blank or null nonce sends no custom parameters, and the OIDC client then uses its
            // own defaults.
            if (!string.IsNullOrWhiteSpace(nonce))
            {
                customParams = new Parameters { { "nonce", nonce } };
            }
            // The returned state holds the values that ProcessResponseAsync later needs to check
            // the callback, so the same instance must be passed there.
            var state = await oidcClient.PrepareLoginAsync(customParams, cancellationToken)
                .ConfigureAwait(false);
            // Opens the login page in the user's default browser, and the user finishes the
            // sign-in there.
            await Windows.System.Launcher.LaunchUriAsync(new Uri(state.StartUrl));

            var tcs = new TaskCompletionSource<object>();
            var contextTask = listener.GetContextAsync();
            // Cancellation completes tcs instead of faulting, so WhenAny wakes up.
            // ThrowIfCancellationRequested then turns that wake-up into an
            // OperationCanceledException, and the finally block stops the listener.
            using var registration = cancellationToken.Register(state => ((TaskCompletionSource<object>)state).TrySetResult(null), tcs);
            await Task.WhenAny(contextTask, tcs.Task).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // When cancellation was not requested, WhenAny can only have finished through
            // contextTask, so Result does not block here.
            var context = contextTask.Result;

            //Done extract authentication result and close response
            var response = context.Response;

            // Passes the full callback URL, query included, so the OIDC client can take the code
            // and state from it.
            var url = context.Request.Url?.OriginalString;
                
            // Will use the responseUrl to extract data from the query
            var result = await oidcClient
                .ProcessResponseAsync(url, state, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // An empty string leaves a plain meta tag with no redirect.
            string metaRefreshAttributes = "";
            string responseText =
                "Authentication is done and the browser can be closed.";
                                            
            string albetro_url = null;
            if (!result.IsError) 
            {
                //Get response from successful handshake.
                var jwt = jwtHandler.ReadJwtToken(result.IdentityToken);
                // Only the first albetro_url claim is taken; a missing claim leaves the portal
                // address null.
                albetro_url = jwt.Claims.FirstOrDefault(x => x.Type == "albetro_url")?.Value;

                // A redirect is added only for an absolute http or https address, so a malformed
                // or non-web claim just shows the default message.
                if (!string.IsNullOrWhiteSpace(albetro_url)
                    && Uri.TryCreate(albetro_url, UriKind.Absolute, out var portalUri)
                    && (portalUri.Scheme == Uri.UriSchemeHttps || portalUri.Scheme == Uri.UriSchemeHttp))
                {
                    // The address is HTML-encoded inside the attribute, and the browser goes to
                    // the portal after 10 seconds.
                    metaRefreshAttributes = @$" http-equiv='refresh' content='10;url={WebUtility.HtmlEncode(albetro_url)}'";
                    responseText = "Your Single Sign-On portal is being prepared. Please wait to be redirected.";
                }                                
            }
            else
            {                
                // The description is preferred, and the error code is shown only when the
                // description is blank.
                responseText = $"Error: {(string.IsNullOrWhiteSpace(result.ErrorDescription) ? result.Error : result.ErrorDescription)}";
            }

            string responseString =
                @$"<html>
	<head>
		<meta{metaRefreshAttributes}>
	</head>
		<body style=""background-color:#457ea4"">
			<div style=""display:block; position:relative; width:100%; height:500px "">
				<div style=""display:block; position:absolute; width:100%; height:50%; margin:auto; top:0; bottom:0; right:0; left:0; "">
					<h2 style=""text-align:center;color:#ffffff;font-family: Arial, sans-serif;"">{WebUtility.HtmlEncode(responseText)}</h2>
				</div>
			</div>
		</body>
</html>";
            var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);

            response.ContentLength64 = buffer.Length;
            // The browser gets 400 on a failed sign-in, but the same page is still rendered with
            // the error text.
            response.StatusCode = result.IsError ? 400 : 200;
            // Disposing the output stream at the end of scope follows the explicit Close below.
            await using var responseOutput = response.OutputStream;
            await responseOutput.WriteAsync(buffer, 0, buffer.Length, cancellationToken)
                .ConfigureAwait(false);

            // Closes the response here so the browser gets the full page before the delay and any
            // exception that follows.
            response.Close();
                            
            // Give the browser time to receive the response, there is no control over when it is closed.
            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                
            // The error page has already been sent, and only after that is the failure raised to
            // the caller.
            if (result.IsError)
            {
                throw new InvalidOperationException($"Error Message: {result.Error}, Description: {result.ErrorDescription}");
            }                
            return (result.IdentityToken, result.RefreshToken, albetro_url);
        }
        finally
        {
            //Make sure that the evil socket is closed and not lingering
            if (listener is not null && listener.IsListening)
            {
                // Stopping in finally releases the port on success, error and cancellation alike.
                listener?.Stop();
            }
        }                    
    }

    /// <summary>
    /// The message is shown to the user even when closing the tunnel failed, because the failure is
    /// only logged.
    /// </summary>
    public async Task TryDisconnectTunnel(string message = null)
    {
        try
        {
            // Copies the field once so the null check and the close call see the same profile.
            var internalProfile = this.profile;
            if (internalProfile != null)
            {
                await vpnManagementAgentWrapper.CloseTunnelOnProfile(internalProfile).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            AnotarLogger.Error(e, "Failed to disconnect VPN tunnel");
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            notificationService.NotifyUserAboutDisconnectMessage(message);
        }
    }

    /// <summary>
    /// Returns quietly when there is no profile or no restart action is pending.
    /// </summary>
    public async Task TryRestartTunnel()
    {
        try
        {
            var internalProfile = this.profile;
            if (internalProfile != null)
            {
                // Taking the action and setting the field to null in one atomic step means only
                // one concurrent caller runs a given restart, and later calls do nothing until
                // restartAction is set again.
                var restart = Interlocked.Exchange(ref restartAction, null);
                if (restart != null)
                {
                    AnotarLogger.Info("Try restart the tunnel");
                    // The restart action runs before the tunnel is closed.
                    restart();
                    await vpnManagementAgentWrapper.CloseTunnelOnProfile(internalProfile)
                        .ConfigureAwait(false);
                    // Queues a TryRestartTunnel callback on the thread pool, so this call does not
                    // wait for the follow-up work.
                    ThreadPool.QueueUserWorkItem(TryRestartTunnel);
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions from the action, the close or the queueing are logged and not rethrown.
            AnotarLogger.Error(e, "Failed to reconnect VPN tunnel");
        }
    }
}
