// Stand-in for the XMLInStream reader that the scripts were written against (not its code): reads
// XML text with System.Xml. List calls the action for each child element of that name.
using System;
using System.Xml.Linq;

public class XMLInStream
{
    readonly XContainer node;

    public XMLInStream(string xml) : this(XDocument.Parse(xml)) { }

    XMLInStream(XContainer node) { this.node = node; }

    public XMLInStream List(string tag, Action<XMLInStream> action)
    {
        foreach (XElement child in node.Elements(tag)) action(new XMLInStream(child));
        return this;
    }

    /// <summary>The text of the first child element of that name, null when there is none.</summary>
    public XMLInStream Content(string tag, out string value)
    {
        value = node.Element(tag)?.Value;
        return this;
    }

    public XMLInStream Attribute(string name, out string value)
    {
        value = (node as XElement)?.Attribute(name)?.Value;
        return this;
    }
}
