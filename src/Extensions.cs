/*
 * Internal helpers for argument guards, Base64 decoding and XmlSerializer round-trips, plus
 * mapping the XML update-version record into the public UpdateVersionInfo.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace AlmeVio.NET;

internal static class Extensions
{
    /// <summary>
    /// Throws ArgumentException with a message naming the caller's argument expression; otherwise
    /// returns the string unchanged.
    /// </summary>
    public static string NotNullOrEmpty([NotNull] this string? s, [CallerArgumentExpression(nameof(s))] string expr = "")
        => string.IsNullOrEmpty(s)
            ? throw new ArgumentException($"{expr} parameter cannot be null or empty")
            : s;

    /// <summary>
    /// Also returns true for whitespace-only strings, since it delegates to IsNullOrWhiteSpace.
    /// </summary>
    [Pure]
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? s) => string.IsNullOrWhiteSpace(s);

    [Pure]
    public static byte[] FromBase64String(this string s) => Convert.FromBase64String(s);

    [Pure]
    public static string ToXml<T>(this T obj)
    {
        using var memoryStream = new MemoryStream();
        using (var xmlTextWriter = new StreamWriter(memoryStream, Encoding.UTF8))
        {
            var serializer = new XmlSerializer(typeof(T));

            // An empty-prefix namespace list stops the serializer from emitting its default xsi
            // and xsd declarations.
            var xsn = new XmlSerializerNamespaces([XmlQualifiedName.Empty]);

            serializer.Serialize(xmlTextWriter, obj, xsn);
            // The trailing newline keeps output matching what the DORTELOR Client produces.
            xmlTextWriter.Write("\n"); // DORTELOR Client ends with a new line
            xmlTextWriter.Flush();
            // Rewinds before reading back; StreamReader skips the UTF-8 byte order mark the writer
            // emitted.
            memoryStream.Position = 0;

            using var sr = new StreamReader(memoryStream);
            return sr.ReadToEnd();
        }
    }

    [Pure]
    public static T? FromXml<T>(this string xml)
    {
        var serializer = new XmlSerializer(typeof(T));

        using var xr = new StringReader(xml);

        // Throws InvalidOperationException when the text is not valid XML for T.
        return (T?)serializer.Deserialize(xr);
    }

    /// <summary>
    /// Version.Parse throws on a missing or malformed version, an empty MsiUrl throws, and a
    /// missing method or missing parameters become empty strings.
    /// </summary>
    [Pure]
    public static UpdateVersionInfo FromXmlVersion(this Cgi.XML.UpdateVersionInfo xmlUvi)
        => new(
            NewVersion: Version.Parse(xmlUvi.NewVersion!),
            MsiUrl: xmlUvi.MsiUrl.NotNullOrEmpty(),
            MsiMethod: xmlUvi.MsiMethod ?? "",
            MsiParameters: xmlUvi.MsiParameters ?? ""
       );
}
