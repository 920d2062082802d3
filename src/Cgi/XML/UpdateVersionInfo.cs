using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML;

/// <summary>
/// Represents an XML root element for version information of updates.
/// Contains details such as new version, MSI URL, and installation parameters.
/// </summary>
/// <remarks>
/// This class is used to deserialize XML data that contains update information, including the new version number,
/// the URL to the MSI package, the MSI installation method, and any additional parameters
/// required for the MSI installation. The XML schema for this class is defined by the attributes
/// applied to the properties of this class.
/// </remarks>
[XmlRoot(ElementName="Version")]
public sealed class UpdateVersionInfo
{
    /// <summary>
    /// Gets or sets the new version of the application or component being updated.
    /// </summary>
    [XmlElement(ElementName="NewVersion")]
    public required string NewVersion { get; set; }

    /// <summary>
    /// Gets or sets the URL of the MSI package associated with the update.
    /// </summary>
    [XmlElement(ElementName="MsiUrl")]
    public required string MsiUrl { get; set; }

    /// <summary>
    /// Gets or sets the installation method to be used for the MSI package.
    /// </summary>
    [XmlElement(ElementName="MsiMethod")]
    public required string MsiMethod { get; set; }

    /// <summary>
    /// Gets or sets the installation parameters for the MSI package.
    /// </summary>
    /// <remarks>
    /// This property specifies additional parameters to be passed to the MSI installer,
    /// such as silent installation flags or custom options.
    /// </remarks>
    [XmlElement(ElementName="MsiParameters")]
    public string? MsiParameters { get; set; }
}
