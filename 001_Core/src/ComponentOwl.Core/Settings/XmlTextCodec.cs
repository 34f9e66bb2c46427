/*
 * XmlTextCodec converts between plain text and its XML-escaped form through one reusable detached
 * element: Escape sets InnerText and reads InnerXml, and Unescape does the reverse.
 * IndentedXmlWriter is an XmlTextWriter that always indents and writes no XML declaration, so its
 * output is a fragment that can be embedded inside another element.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "xml")]
internal sealed class XmlTextCodec
{
    private readonly XmlDocument _xmlDocument;

    private readonly XmlElement _xmlElement;

    public XmlTextCodec()
    {
        _xmlDocument = new XmlDocument();
        _xmlElement = _xmlDocument.CreateElement(ResourceStringLoader.GetString(15548));
    }

    /// <summary>
    /// E.g. "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c"; null and empty strings pass through
    /// unchanged.
    /// </summary>
    public string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        _xmlElement.InnerText = value;
        return _xmlElement.InnerXml;
    }

    public string Unescape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        // The input must be a well-formed fragment, otherwise assigning InnerXml throws
        // XmlException.
        _xmlElement.InnerXml = value;
        return _xmlElement.InnerText;
    }
}

internal sealed class IndentedXmlWriter : XmlTextWriter
{
    public IndentedXmlWriter(System.IO.Stream w, System.Text.Encoding encoding)
        : base(w, encoding)
    {
        Init();
    }

    public IndentedXmlWriter(string filename, System.Text.Encoding encoding)
        : base(filename, encoding)
    {
        Init();
    }

    public IndentedXmlWriter(System.IO.TextWriter w)
        : base(w)
    {
        Init();
    }

    [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly")]
    public Formatting OutputFormatting
    {
        [DebuggerStepThrough]
        get { return base.Formatting; }
        [DebuggerStepThrough]
        set { throw new InvalidOperationException(ResourceStringLoader.GetString(15537)); }
    }

    /// <summary>
    /// Left empty, so no declaration is written.
    /// </summary>
    [DebuggerStepThrough]
    public override void WriteStartDocument()
    {
    }

    [DebuggerStepThrough]
    public override void WriteStartDocument(bool standalone)
    {
    }

    private void Init()
    {
        base.Formatting = Formatting.Indented;
    }
}
