using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML.GetFile;

/// <summary>
/// The upgrade server's answer to a <see cref="GetFileRequest"/>: the requested file's content.
/// </summary>
[XmlRoot(ElementName="GetFileResponse")]
public sealed class GetFileResponse
{
    [XmlElement(ElementName="Answer")]
    public required Answer<FileOK> Answer { get; set; }
}

public sealed class FileOK
{
    /// <summary>
    /// The file's bytes in base64.
    /// </summary>
    [XmlElement(ElementName="File")]
    public required string File { get; set; }
}
