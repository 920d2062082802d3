using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML.FileList;

/// <summary>
/// Asks the upgrade server which version is available for the application and distribution in the header.
/// </summary>
[XmlRoot(ElementName="GetFileListRequest")]
public sealed class GetFileListRequest
{
    [XmlElement(ElementName="Request")]
    public required FileListRequest Request { get; set; }
}

public sealed class FileListRequest
{
    [XmlElement(ElementName="Header")]
    public required RequestHeader Header { get; set; }
}
