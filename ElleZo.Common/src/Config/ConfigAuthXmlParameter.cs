using ElleZo.Common.Enums;

namespace ElleZo.Common.Config;

/// <summary>
/// One form input of a config-auth document: what the server asks for (Name, Label, Type) and,
/// in the client's reply, the Value.
/// </summary>
public sealed class ConfigAuthXmlParameter
{
    public string Name { get; set; }

    public string Value { get; set; }

    public string Label { get; set; }

    public ConfigAuthAuthenticationParameterType Type { get; set; }
}
