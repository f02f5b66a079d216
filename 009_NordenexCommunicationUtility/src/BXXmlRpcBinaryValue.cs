using System;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents either the <see cref="String"/> or the <see langword="byte"/>[] in XML-RPC and in its XML-representation.
	/// </summary>
	public sealed class BXXmlRpcBinaryValue : BXXmlRpcValue<byte[]>
	{
		internal BXXmlRpcBinaryValue(XmlNode value)
			: base(BXXmlRpcValueType.Binary)
		{
			// InnerXml is decoded as Base64; whitespace between characters is allowed, other
			// markup makes it throw.
			this.Value = Convert.FromBase64String(value.InnerXml);
		}
		public BXXmlRpcBinaryValue(byte[] value)
			: base(value, BXXmlRpcValueType.Binary)
		{
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("base64");
			// A null array is written as an empty base64 element, which reads back as an empty
			// array, not null.
			if (this.Value != null)
				xml.WriteBase64(this.Value, 0, this.Value.Length);
			xml.WriteFullEndElement();
		}
	}
}
