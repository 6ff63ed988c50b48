/*
 * Turns an endpoint string, with or without a scheme, port or IPv6 brackets, into an https Uri.
 * Any scheme before :// is dropped, the text is split on colons to separate host and port, and
 * bare IPv6 addresses are wrapped in brackets.
 */
using System;
using System.Linq;
using System.Net;

namespace ElleZo.UserInterface.Helpers
{
    public static class UriHelpers
    {
        private static readonly string _schemePart = Uri.UriSchemeHttps + Uri.SchemeDelimiter;
        public static Uri BuildUriFromString(string endpointstring)
        {
            if (string.IsNullOrEmpty(endpointstring) || endpointstring.Trim().Length == 0)
            {
                throw new ArgumentException("Endpoint descriptor may not be empty.");
            }

            string endpoint = endpointstring;

            if (endpointstring.Contains(Uri.SchemeDelimiter))
            {
                int schemeSplitIndex = endpointstring.IndexOf(Uri.SchemeDelimiter, System.StringComparison.InvariantCultureIgnoreCase);
                endpoint = endpointstring[(schemeSplitIndex + Uri.SchemeDelimiter.Length)..];
            }

            string[] ipPortSplit = endpoint.Split(':');
            int port = -1;

            // With zero or one colon this is a plain host with an optional port, e.g.
            // "vpn.example:8443" gives host "vpn.example" and port 8443. A port ends at the first
            // slash, so "vpn.example:8443/" gives the same.
            if (ipPortSplit.Length <= 2)
            {
                port = ipPortSplit.Length == 1 ? -1 : GetPort(ipPortSplit[1].Split('/')[0]);
                endpoint = ipPortSplit[0].TrimEnd('/');
            }
            else if (ipPortSplit.Length > 2)
            {
                // A bracketed IPv6 with a port, e.g. "[::1]:443", splits into "[", "", "1]",
                // "443". The last part is the port, and the rest rejoin to "[::1]".
                if (ipPortSplit[0].StartsWith("[") && ipPortSplit[ipPortSplit.Length - 2].EndsWith("]"))
                {
                    endpoint = string.Join(":", ipPortSplit.Take(ipPortSplit.Length - 1).ToArray());
                    port = GetPort(ipPortSplit[ipPortSplit.Length - 1].Split('/')[0]);
                }
                else
                {
                    // Otherwise there is no port: "::1" becomes "[::1]", while an already
                    // bracketed "[::1]" is kept.
                    endpoint = ipPortSplit[0].StartsWith("[") && ipPortSplit[ipPortSplit.Length - 1].EndsWith("]") ? endpoint : "[" + endpoint + "]";
                }
            }

            return new Uri($"{_schemePart}{endpoint}{(port == -1 ? "" : $":{port}")}");
        }

        /// <summary>
        /// Throws FormatException for non-numeric text or a port outside 0 to 65535.
        /// </summary>
        private static int GetPort(string portText)
        {

            if (!int.TryParse(portText, out int port) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
            {
                throw new FormatException($"Invalid end point port '{portText}'");
            }

            return port;
        }
    }
}
