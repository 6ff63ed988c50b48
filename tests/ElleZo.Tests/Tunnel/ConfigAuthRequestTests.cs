/*
 * Sends credentials through SendUserCredentialAsync with an HttpClient whose handler records the
 * request instead of reaching a network. The test then parses the recorded body as XML and checks
 * its root, type and fields, and checks that the X-Pad header pads the byte length of the body to
 * a multiple of 64.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ElleZo.Common.Enums;
using ElleZo.UserInterface.TunnelCommunication;
using Xunit;

namespace ElleZo.Tests.Tunnel;

public class ConfigAuthRequestTests
{
    /// <summary>
    /// It keeps the single request sent and answers with an empty default response, so the send
    /// completes without a server.
    /// </summary>
    private sealed class CapturingHandler : HttpMessageHandler
    {
        public HttpRequestMessage Request { get; private set; }
        public string Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read here, as the request passes through, so the test can parse the
            // exact text that was sent.
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage();
        }
    }

    /// <summary>
    /// The credentials go as a config-auth "auth-reply" document, padded by X-Pad to the next multiple
    /// of 64 bytes (a full 64 when the body already is one).
    /// </summary>
    [Theory]
    [InlineData("user", "secret")]
    [InlineData("a-much-longer-user-name@example.invalid", "with <xml> & \"quotes\"")]
    public async Task SendUserCredential_PostsAuthReplyWithPadding(string username, string password)
    {
        var handler = new CapturingHandler();
        using var httpClient = new HttpClient(handler);

        // The second data row carries XML special characters; the InnerText checks below pass only
        // if they were escaped and read back unchanged.
        await TunnelContainerContext.SendUserCredentialAsync(httpClient, new Uri("https://vpn.invalid/auth"),
            [("username", username), ("password", password)], Authenticator.Password, CancellationToken.None);

        Assert.Equal(HttpMethod.Post, handler.Request.Method);
        Assert.Equal("text/xml", handler.Request.Content!.Headers.ContentType!.MediaType);
        var document = new XmlDocument();
        document.LoadXml(handler.Body);
        Assert.Equal("config-auth", document.DocumentElement!.Name);
        Assert.Equal("auth-reply", document.DocumentElement.GetAttribute("type"));
        Assert.Equal(username, document.SelectSingleNode("/config-auth/auth/username")!.InnerText);
        Assert.Equal(password, document.SelectSingleNode("/config-auth/auth/password")!.InnerText);

        // The length is taken in bytes, not characters, since the padding is reckoned on the
        // encoded body.
        var bodyLength = (await handler.Request.Content.ReadAsByteArrayAsync()).Length;
        var pad = handler.Request.Headers.GetValues("X-Pad").Single();
        Assert.All(pad, c => Assert.Equal('X', c));
        // For example, a 200-byte body needs 56 X's to reach 256, while a 256-byte body gets a
        // full 64; that is why the range below is 1 to 64 rather than 0 to 63.
        Assert.Equal(0, (bodyLength + pad.Length) % 64);
        Assert.InRange(pad.Length, 1, 64);
    }
}
