namespace ElleZo.Common.Enums;

/// <summary>
/// How the server wants the user signed in (the "authenticator" attribute of the auth element).
/// </summary>
public enum Authenticator
{
    Password = 0,
    SAML = 1,
    OIDC = 2,
}

/// <summary>
/// The "type" attribute of a config-auth document the server sends.
/// </summary>
public enum ConfigAuthMessageType
{
    Unknown = 0,
    Request = 1,
    Complete = 2,
}

/// <summary>
/// The "id" attribute of the auth element.
/// </summary>
public enum ConfigAuthId
{
    Unknown = 0,
    Main = 1,
    Success = 2,
    Failure = 3,
}

/// <summary>
/// The "type" attribute of a form input the server asks for.
/// </summary>
public enum ConfigAuthAuthenticationParameterType
{
    Text = 0,
    Password = 1,
}
