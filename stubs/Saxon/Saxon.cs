// Replaces Saxon.Api's Processor, XsltCompiler, XsltExecutable, Xslt30Transformer and Serializer, written from
// the engine's callers, not from the maker's code. A plain stand-in: the stylesheet runs in
// System.Xml.Xsl.XslCompiledTransform (XSLT 1.0, forwards-compatible mode for version="2.0"/"3.0"
// stylesheets), includes/imports and document() resolved against BaseUri.
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Saxon.Api
{
    public class Processor
    {
        public Processor() { }
        public XsltCompiler NewXsltCompiler() => new XsltCompiler();
        public Serializer NewSerializer(Stream output) => new Serializer(output);
    }

    public class Serializer
    {
        internal readonly Stream Output;
        internal Serializer(Stream output) { Output = output; }
    }

    public class XsltCompiler
    {
        public Uri BaseUri { get; set; }

        public XsltExecutable Compile(XmlReader stylesheet)
        {
            var resolver = new XmlUrlResolver();
            var xslt = new XslCompiledTransform();
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(stylesheet);
            var baseUri = BaseUri;
            if (baseUri != null && !baseUri.AbsoluteUri.EndsWith("/")) baseUri = new Uri(baseUri.AbsoluteUri + "/");
            using (var reader = XmlReader.Create(new StringReader(doc.OuterXml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }, baseUri?.AbsoluteUri + "stylesheet.xsl"))
                xslt.Load(reader, new XsltSettings(true, false), resolver);
            return new XsltExecutable(xslt, resolver);
        }

    }

    public class XsltExecutable
    {
        readonly XslCompiledTransform _xslt; readonly XmlResolver _resolver;
        internal XsltExecutable(XslCompiledTransform xslt, XmlResolver resolver) { _xslt = xslt; _resolver = resolver; }
        public Xslt30Transformer Load30() => new Xslt30Transformer(_xslt, _resolver);
    }

    public class Xslt30Transformer
    {
        readonly XslCompiledTransform _xslt; readonly XmlResolver _resolver;
        internal Xslt30Transformer(XslCompiledTransform xslt, XmlResolver resolver) { _xslt = xslt; _resolver = resolver; }

        /// <summary>Transforms the XML read from input and writes the result to the serializer's stream.</summary>
        public void Transform(Stream input, Serializer destination)
        {
            var settings = _xslt.OutputSettings.Clone();
            if (settings.Encoding is System.Text.UTF8Encoding) settings.Encoding = new System.Text.UTF8Encoding(false);   // no byte order mark
            using (var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            using (var writer = XmlWriter.Create(destination.Output, settings))
                _xslt.Transform(reader, null, writer, _resolver);
        }
    }
}
