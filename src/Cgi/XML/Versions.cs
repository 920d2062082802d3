using System.Collections.Generic;
using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML;

/// <summary>
/// Represents a collection of version update information.
/// </summary>
/// <remarks>
/// This class is used to deserialize XML data containing a list of version updates.
/// Each version update is represented by an <see cref="UpdateVersionInfo"/> object.
/// </remarks>
[XmlRoot(ElementName="Versions")]
public sealed class Versions
{
    /// <summary>
    /// Gets or sets the list of version updates.
    /// </summary>
    /// <remarks>
    /// This property maps to the XML element named "Version" and contains
    /// a collection of <see cref="UpdateVersionInfo"/> objects representing
    /// individual version update details such as the new version, MSI URL, and installation parameters.
    /// </remarks>
    [XmlElement(ElementName="Version")]
    public required List<UpdateVersionInfo> Version { get; set; }
}
