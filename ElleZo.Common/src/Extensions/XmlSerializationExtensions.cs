using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ElleZo.Common.Extensions;

/// <summary>
/// Turns a settings object into XML text and back (used for a VPN profile's custom configuration).
/// </summary>
public static class XmlSerializationExtensions
{
    /// <summary>
    /// Without an XML declaration, so the text can sit inside another XML document.
    /// </summary>
    public static string ToXml<T>(this T value)
    {
        using var text = new StringWriter();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            new XmlSerializer(typeof(T)).Serialize(writer, value);
        }

        return text.ToString();
    }

    /// <summary>
    /// Empty text gives the default (null for a class).
    /// </summary>
    public static T XmlToObject<T>(this string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return default;
        }

        using var reader = new StringReader(xml);
        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
    }
}
