using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents the XML-RPC array, each element of which is a value of either the standard XML-RPC type or an arbitrary class, inherited from
	/// <see cref="BXXmlRpcValue"/>.</para>
	/// </summary>
	public sealed class BXXmlRpcArrayValue : BXXmlRpcValue<List<BXXmlRpcValue>>
	{
		/// <summary>
		/// The first child must be a 'data' element; leading whitespace or comment nodes before it
		/// make the read fail.
		/// </summary>
		internal BXXmlRpcArrayValue(XmlNode value)
			: base(BXXmlRpcValueType.Array)
		{
			var xmlData = value.FirstChild as XmlElement;
			if (xmlData == null || xmlData.Name != "data")
				throw new InvalidDataException("XML-RPC standard defines the 'array' value node to have only 'data' node");
			var data = new List<BXXmlRpcValue>();
			for (var xmlElement = xmlData.FirstChild; xmlElement != null; xmlElement = xmlElement.NextSibling)
			{
				// Text, whitespace and any element other than 'value' are skipped, so only 'value'
				// children become items, kept in document order.
				if (xmlElement.NodeType != XmlNodeType.Element || xmlElement.Name != "value")
					continue;
				data.Add(BXXmlRpcValue.ReadValue(xmlElement));
			}

			this.Value = data;
		}
		/// <summary>
		/// Copies the given sequence, so later changes to the source do not reach this value.
		/// </summary>
		public BXXmlRpcArrayValue(IEnumerable<BXXmlRpcValue> value)
			: base(new List<BXXmlRpcValue>(value), BXXmlRpcValueType.Array)
		{}
		public BXXmlRpcArrayValue()
			: base(new List<BXXmlRpcValue>(), BXXmlRpcValueType.Array)
		{}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("array");
			xml.WriteStartElement("data");
			if (this.Value != null)
			{
				foreach (var item in this.Value)
				{
					// Null items are left out of the output, so reading the array back gives fewer
					// elements.
					if(item == null)
						continue;
					xml.WriteStartElement("value");
					item.WriteXml(xml);
					xml.WriteEndElement();
				}
			}
			xml.WriteEndElement();
			xml.WriteEndElement();
		}
	}
}
