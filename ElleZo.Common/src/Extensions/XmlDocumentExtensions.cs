/*
 * Serializes an XmlDocument to text through a UTF-8 XmlWriter without byte-order mark; the writer
 * is disposed before the stream is read so all output is flushed.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace ElleZo.Common.Extensions;

public static class XmlDocumentExtensions
{
    /// <summary>
    /// The document as UTF-8 XML text, declaration included.
    /// </summary>
    public static string AsString(this XmlDocument document)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            document.Save(writer);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
