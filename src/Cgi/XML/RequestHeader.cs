using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML;

/// <summary>
/// The header of every request to the upgrade server: which application and distribution it asks for.
/// </summary>
public sealed class RequestHeader
{
    [XmlElement(ElementName="ClientApp")]
    public required string ClientApp { get; set; }

    [XmlElement(ElementName="DistroID")]
    public required string DistroID { get; set; }
}
