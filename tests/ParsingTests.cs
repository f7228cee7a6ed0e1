/*
 * Checks the XML helpers that read attributes, child element text and values hidden in comments,
 * on small documents parsed by Load.
 */
using System.Xml;
using MIROTOR.Library.Parsing;
using Xunit;

namespace TelsaRio.Tests
{
	public class ParsingTests
	{
		private static XmlElement Load(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void AttributesAndNodeValuesFallBackToTheirDefaults()
		{
			XmlElement host = Load("<host address=\"10.0.0.1\" port=\"\"><name>main</name><empty/></host>");
			Assert.Equal("10.0.0.1", XmlDocumentUtilities.GetAttribute(host, "address"));
			// An attribute that is present but empty returns the empty string, not the default;
			// the default applies only to a missing attribute or a null element, and with no
			// default a missing attribute gives the empty string.
			Assert.Equal("", XmlDocumentUtilities.GetAttribute(host, "port", "8737"));
			Assert.Equal("gtcp", XmlDocumentUtilities.GetAttribute(host, "protocol", "gtcp"));
			Assert.Equal("", XmlDocumentUtilities.GetAttribute(host, "protocol"));
			Assert.Equal("none", XmlDocumentUtilities.GetAttribute(null, "address", "none"));

			Assert.Equal("main", XmlDocumentUtilities.GetNodeValue(host, "name", "?"));
			// A child element with no text falls back to the default, just like a missing child.
			Assert.Equal("?", XmlDocumentUtilities.GetNodeValue(host, "empty", "?"));
			Assert.Equal("?", XmlDocumentUtilities.GetNodeValue(host, "missing", "?"));
		}

		[Fact]
		public void CommentedNodeGivesItsTextOrElseItsFirstComment()
		{
			// Text is trimmed; when the element holds only whitespace and comments, the trimmed
			// text of the first comment is used, and an empty element gives the empty string.
			Assert.Equal("plain", XmlDocumentUtilities.ValueFromXmlCommentedNode(Load("<v> plain </v>")));
			Assert.Equal("hidden", XmlDocumentUtilities.ValueFromXmlCommentedNode(Load("<v> <!-- hidden --><!-- second --></v>")));
			Assert.Equal("", XmlDocumentUtilities.ValueFromXmlCommentedNode(Load("<v/>")));
		}
	}
}
