/*
 * Builds the client's config-auth documents and parses the server's replies into one object type.
 * CreateXmlDocument picks "init" or "auth-reply" only by whether Parameters is null, adds the
 * client environment elements when ClientEnvironment is set, and writes each parameter as a child
 * of the auth element. ReadXml fills the read-only outcome properties (message type, auth id,
 * message, form action, session token, OIDC values) from a server document. Its Parameters list
 * holds the text and password inputs of the form, so a caller can set each Value and send the same
 * object back as an auth-reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElleZo.Common.Enums;

namespace ElleZo.Common.Config;

/// <summary>
/// The config-auth XML exchanged over HTTPS before the tunnel starts. The client sends an "init"
/// document (no parameters) and then "auth-reply" documents with the values of the requested inputs;
/// the server answers "auth-request" (a form to fill, or a SAML/OIDC sign-in) until "complete".
/// </summary>
public sealed class ConfigAuthXml
{
    private const string RootName = "config-auth";

    /// <summary>
    /// A null parameters list marks the init document; an empty list still gives an auth-reply with
    /// an empty auth element.
    /// </summary>
    public ConfigAuthXml(List<ConfigAuthXmlParameter> parameters, Authenticator authenticator)
    {
        Parameters = parameters;
        Authenticator = authenticator;
    }

    public ClientEnvironment ClientEnvironment { get; set; }

    public List<ConfigAuthXmlParameter> Parameters { get; }

    public Authenticator Authenticator { get; }

    public ConfigAuthMessageType MessageType { get; private set; }

    public ConfigAuthId AuthId { get; private set; }

    public string Message { get; private set; }

    public string FormAction { get; private set; }

    public string SessionToken { get; private set; }

    public string DiscoveryEndPoint { get; private set; }

    public string ClientId { get; private set; }

    public string Nonce { get; private set; }

    public XmlDocument CreateXmlDocument()
    {
        var document = new XmlDocument();
        document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", null));
        var root = document.CreateElement(RootName);
        root.SetAttribute("client", "vpn");
        root.SetAttribute("type", Parameters == null ? "init" : "auth-reply");
        root.SetAttribute("aggregate-auth-version", "2");
        document.AppendChild(root);

        // Creates a child element, sets its text only when text is given, and returns it so the
        // caller can add attributes; with no text the element stays empty, as antivirus does.
        XmlElement append(XmlElement parent, string name, string text = null)
        {
            var element = document.CreateElement(name);
            if (text != null) element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }

        // ReadXml never sets ClientEnvironment, so a parsed object sends no environment elements
        // until a caller assigns one.
        if (ClientEnvironment is { } environment)
        {
            append(root, "version", environment.ClientVersion).SetAttribute("who", "vpn");
            var deviceId = append(root, "device-id", "win");
            deviceId.SetAttribute("platform-version", environment.OperatingSystemInformation);
            deviceId.SetAttribute("device-type", environment.OperatingSystemArchitecture);
            deviceId.SetAttribute("unique-id", environment.UID);
            append(root, "tls-library-version", environment.WolfSSLVersion);
            var antivirus = append(root, "antivirus");
            antivirus.SetAttribute("enabled", environment.IsAVEnable ? "true" : "false");
            antivirus.SetAttribute("updated", environment.IsAVUpdated ? "true" : "false");
        }

        if (Parameters != null)
        {
            var auth = append(root, "auth");
            // The enum name is lowercased, e.g. OIDC becomes "oidc" and SAML becomes "saml".
            auth.SetAttribute("authenticator", Authenticator.ToString().ToLowerInvariant());
            foreach (var parameter in Parameters)
            {
                // Each parameter becomes an element named by its Name; a null Value is written as
                // empty text, so the element is still present.
                append(auth, parameter.Name, parameter.Value ?? "");
            }
        }

        return document;
    }

    /// <summary>
    /// LoadXml throws XmlException on malformed text; a well-formed document with another root
    /// element throws FormatException.
    /// </summary>
    public static ConfigAuthXml ReadXml(string xml)
    {
        var document = new XmlDocument();
        document.LoadXml(xml);
        var root = document.DocumentElement;
        if (root == null || root.Name != RootName)
        {
            throw new FormatException($"Not a {RootName} document");
        }

        // The indexer returns the first child element of that name or null, and every later lookup
        // uses ?., so a document without auth or form gives an empty parameter list, Unknown
        // AuthId and null form values.
        var auth = root["auth"];
        var form = auth?["form"];
        // A missing or unrecognized attribute falls back to Password; parsing ignores case and
        // also takes numeric text, so "saml" gives SAML and "2" gives OIDC.
        var authenticator = Enum.TryParse<Authenticator>(auth?.GetAttribute("authenticator"), true, out var a) ? a : Authenticator.Password;
        // GetElementsByTagName searches all descendants of form, not only its direct children;
        // inputs of any type other than text or password are dropped.
        var parameters = form?.GetElementsByTagName("input").Cast<XmlElement>()
            .Where(x => x.GetAttribute("type") is "text" or "password")
            .Select(x => new ConfigAuthXmlParameter
            {
                Name = x.GetAttribute("name"),
                Label = x.GetAttribute("label"),
                Type = x.GetAttribute("type") == "password" ? ConfigAuthAuthenticationParameterType.Password : ConfigAuthAuthenticationParameterType.Text,
            }).ToList() ?? [];
        var oidc = auth?["oidc"];

        // Any other root type gives Unknown, and any other auth id gives Unknown; an empty or
        // missing form action becomes null, so callers only need to test for null.
        return new ConfigAuthXml(parameters, authenticator)
        {
            MessageType = root.GetAttribute("type") switch
            {
                "auth-request" => ConfigAuthMessageType.Request,
                "complete" => ConfigAuthMessageType.Complete,
                _ => ConfigAuthMessageType.Unknown,
            },
            AuthId = auth?.GetAttribute("id") switch
            {
                "main" => ConfigAuthId.Main,
                "success" => ConfigAuthId.Success,
                "failure" => ConfigAuthId.Failure,
                _ => ConfigAuthId.Unknown,
            },
            Message = auth?["message"]?.InnerText,
            FormAction = string.IsNullOrEmpty(form?.GetAttribute("action")) ? null : form.GetAttribute("action"),
            SessionToken = root["session-token"]?.InnerText,
            DiscoveryEndPoint = oidc?.GetAttribute("discovery-endpoint"),
            ClientId = oidc?.GetAttribute("client-id"),
            Nonce = oidc?.GetAttribute("nonce"),
        };
    }
}
