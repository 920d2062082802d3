using System.Xml.Serialization;

namespace AlmeVio.NET.Cgi.XML;

/// <summary>
/// The answer of every response from the upgrade server: the product it is about and, in its body, the result
/// of the request.
/// </summary>
/// <typeparam name="TOK">The result of a successful request.</typeparam>
public sealed class Answer<TOK>
{
    [XmlAttribute(AttributeName="product_name")]
    public string? product_name { get; set; }

    [XmlAttribute(AttributeName="product_version")]
    public string? product_version { get; set; }

    [XmlElement(ElementName="Body")]
    public required AnswerBody<TOK> Body { get; set; }
}

public sealed class AnswerBody<TOK>
{
    [XmlElement(ElementName="OK")]
    public required TOK OK { get; set; }
}
