using System;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents the <see cref="String"/> type in XML-RPC and in its XML-representation.
	/// </summary>
	public sealed class BXXmlRpcStringValue : BXXmlRpcValue<string>
	{
		internal BXXmlRpcStringValue(XmlNode value)
			: base(BXXmlRpcValueType.String)
		{
			// InnerText joins all descendant text, so an empty element gives an empty string
			// rather than null.
			this.Value = value.InnerText;
		}
		public BXXmlRpcStringValue(string value)
			: base(value, BXXmlRpcValueType.String)
		{
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("string");
			// WriteFullEndElement emits an explicit closing tag, so an empty string is written as
			// an open and close tag pair rather than a self-closing element.
			xml.WriteString(this.Value);
			xml.WriteFullEndElement();
		}
	}
}
