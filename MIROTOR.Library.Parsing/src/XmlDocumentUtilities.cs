namespace MIROTOR.Library.Parsing 
{	
	#region Namespace Using Directives 

	using System;
	using System.Xml;
	using System.Xml.XPath;

	#endregion

	/// <summary>
	/// Provides static helper methods for using Xml dom to extract
	/// data safely.
	/// </summary>
	public class XmlDocumentUtilities
	{
        /// <summary>
        /// Gets the node attribute value a string using the specified node and attribute name.
        /// </summary>
        /// <param name="node">XmlNode object.</param>
        /// <param name="attributeName">The name of the node's attribute.</param>
        /// <returns>Attribute Value as a String</returns>
        /// <remarks>If the Attribute Value is null or empty, then this returns an empty string.</remarks>
        public static string GetAttribute(XmlNode node, string attributeName) 
        {
            return GetAttribute(node, attributeName, "");
        }

        /// <summary>
        /// Gets the node attribute value a string using the specified node and attribute name 
        /// and default value.
        /// </summary>
        /// <param name="node">XmlNode object.</param>
        /// <param name="attributeName">The name of the node's attribute.</param>
        /// <param name="defaultValue">String to return if the node or the attribute is missing</param>
        /// <remarks>A missing node or attribute returns the default value.</remarks>
        /// <returns>Attribute Value as a String</returns>
        public static string GetAttribute(XmlNode node, string attributeName, string defaultValue) 
        {
            if (node == null) return defaultValue;
            // Attributes is null for nodes that cannot carry attributes, such as text or comment
            // nodes, so the default value only protects against a null node, not every node type.
            XmlAttribute attribute = node.Attributes.GetNamedItem(attributeName) as XmlAttribute;
            return AttributeToString(attribute, defaultValue);
        }

        /// <summary>
        /// Attribute To string
        /// </summary>
        /// <param name="xmlAttribute">Xml attribute.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>A String.</returns>
        /// <remarks>A null attribute returns the default value.</remarks>
        public static string AttributeToString(XmlAttribute xmlAttribute, string defaultValue)
        {
            if (xmlAttribute == null) return defaultValue;
            // An attribute present with an empty value, such as a="", returns the empty string,
            // not the default.
            return xmlAttribute.Value;
        }

        /// <summary>
        /// Gets the node value.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="xPath">The path to the node as an XPath string.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>String containing the node value.</returns>
        /// <remarks>Null or empty node values return the default value.</remarks>
        public static string GetNodeValue(XmlNode node, string xPath, string defaultValue)
        {
            // SelectSingleNode returns null when nothing matches, which ValueFromNode turns into
            // the default. A null node here throws instead of returning the default.
            XmlNode result = node.SelectSingleNode(xPath);
            return ValueFromNode(result, defaultValue);
        }

        /// <summary>
        /// Returns the trimmed inner text of the given node; if it is empty,
        /// returns the trimmed text of the node's first comment child instead.
        /// </summary>
        public static string ValueFromXmlCommentedNode(XmlNode node)
        {
            // Comment text is not part of InnerText, so a node holding only a comment yields an
            // empty string here; the loop below falls back to the first comment child. Throws if
            // node is null, unlike the other helpers.
            string result = node.InnerText.Trim();

            if (result.Length == 0 && node.HasChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    // Only the first comment is used, even if its trimmed text is empty; later
                    // comments and whitespace text nodes are ignored.
                    if (childNode.NodeType == XmlNodeType.Comment)
                    {
                        result = childNode.InnerText.Trim();
                        break;
                    }
                }
            }

            return result;
        }

		/// <summary>
		/// Gets the inner text of the node.
		/// </summary>
		/// <param name="node">Node.</param>
		/// <param name="defaultValue">Default value.</param>
		/// <returns>A String.</returns>
		public static string ValueFromNode(XmlNode node, string defaultValue)
		{
			if (node == null) return defaultValue;
			// A node that exists but has empty text, such as <a/> or <a></a>, also returns the
			// default. Whitespace-only text is returned unchanged, not trimmed.
			if (node.InnerText == null || node.InnerText.Length == 0) return defaultValue;
			return node.InnerText;
		}
	}
}
