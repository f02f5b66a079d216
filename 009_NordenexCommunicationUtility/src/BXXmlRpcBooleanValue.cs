using System;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents the boolean value (<see cref="System.Boolean"/>) in the XML-RPC request.</para>
	/// </summary>
	public sealed class BXXmlRpcBooleanValue : BXXmlRpcValue<bool>
	{
		internal BXXmlRpcBooleanValue(XmlNode value)
			: base(BXXmlRpcValueType.Boolean)
		{

			// Any integer other than 0 reads as true, so "2" is true; text that is not an integer
			// throws.
			this.Value = Int32.Parse(value.InnerText) == 0 ? false : true;
		}
		public BXXmlRpcBooleanValue(bool value)
			: base(value, BXXmlRpcValueType.Boolean)
		{
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("boolean");
			// Written as 1 or 0, never as "true" or "false".
			xml.WriteValue(this.Value ? 1 : 0);
			xml.WriteEndElement();
		}
	}
}
