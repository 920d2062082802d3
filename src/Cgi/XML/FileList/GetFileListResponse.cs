using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML.FileList;

/// <summary>
/// The upgrade server's answer to a <see cref="GetFileListRequest"/>: the version available for the distribution.
/// </summary>
[XmlRoot(ElementName="GetFileListResponse")]
public sealed class GetFileListResponse
{
    [XmlElement(ElementName="Answer")]
    public required Answer<FileListOK> Answer { get; set; }
}

public sealed class FileListOK
{
    /// <summary>
    /// The available version, as written in <c>NewVersion</c> of the versions file.
    /// </summary>
    [XmlElement(ElementName="Version")]
    public required string Version { get; set; }
}
