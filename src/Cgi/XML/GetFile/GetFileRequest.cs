using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML.GetFile;

/// <summary>
/// Asks the upgrade server for one file of the distribution in the header.
/// </summary>
[XmlRoot(ElementName="GetFileRequest")]
public sealed class GetFileRequest
{
    [XmlElement(ElementName="Request")]
    public required FileRequest Request { get; set; }
}

public sealed class FileRequest
{
    [XmlElement(ElementName="Header")]
    public required RequestHeader Header { get; set; }

    [XmlElement(ElementName="Body")]
    public required FileRequestBody Body { get; set; }
}

public sealed class FileRequestBody
{
    [XmlElement(ElementName="DownloadRequest")]
    public required DownloadRequest DownloadRequest { get; set; }
}

public sealed class DownloadRequest
{
    [XmlElement(ElementName="File")]
    public required RequestedFile File { get; set; }
}

public sealed class RequestedFile
{
    /// <summary>
    /// The file's path within the distribution.
    /// </summary>
    [XmlElement(ElementName="Path")]
    public required string Path { get; set; }
}
