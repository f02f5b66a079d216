using System;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents the usual number in the XML-RPC request.</para>
	/// </summary>
	public sealed class BXXmlRpcIntegerValue : BXXmlRpcValue<int>
	{
		internal BXXmlRpcIntegerValue(XmlNode value)
			: base(BXXmlRpcValueType.Integer)
		{
			// Int32.Parse uses the current culture and throws on empty text or values outside the
			// 32-bit range.
			this.Value = Int32.Parse(value.InnerText);
		}
		public BXXmlRpcIntegerValue(int value)
			: base(value, BXXmlRpcValueType.Integer)
		{
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("int");
			// XmlWriter.WriteValue writes the number in invariant form, for example -42 as "-42".
			xml.WriteValue(this.Value);
			xml.WriteEndElement();
		}
	}
}
