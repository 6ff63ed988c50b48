using Nito.AsyncEx.Synchronous;
using ElleZo.UserInterface.Config;
using System;
using System.Collections.Specialized;
using System.Web;

namespace ElleZo.UserInterface.DeepLinks
{
    public sealed class DeepLinkParser : IDeepLinkParser
    {
        public bool TryParseDeepLink(string text, out DeepLinkResult result)
        {
            // Scheme and host are compared with the ordinal string.Equals, so only exact matches
            // pass.
            if(string.IsNullOrEmpty(text) || 
                !Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                uri is null || !uri.IsAbsoluteUri ||
                !uri.Scheme.Equals("ellezo") || !uri.Host.Equals("configuration") ||
                uri.Query is null)
            {
                result = null;
                return false;
            }

            NameValueCollection parseQueryString = HttpUtility.ParseQueryString(uri.Query);
            string portText = parseQueryString.Get("port");
            // For the port, a valid number such as 11115 is kept and a missing or blank value
            // becomes null. Text that does not fit a ushort, such as "abc" or "70000", becomes 0.
            var isValidPort = ushort.TryParse(portText, out var port);
            result = new DeepLinkResult()
            {
                ProfileName = parseQueryString.Get("desc"),
                Server = parseQueryString.Get("server"),
                Port = isValidPort ? port : string.IsNullOrWhiteSpace(portText) ? null : ushort.MinValue,
                Username = parseQueryString.Get("user"),
                AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal = parseQueryString.Get("alsoTrustCertificateSha256")
            };
            return true;
        }
    }
}
