using System;
using System.Globalization;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents the double-precision floating-point number in XML-RPC request.</para>
	/// </summary>
	public sealed class BXXmlRpcDoubleValue : BXXmlRpcValue<double>
	{
		internal BXXmlRpcDoubleValue(XmlNode value)
			: base(BXXmlRpcValueType.Double)
		{
			// Invariant parsing requires a dot as the decimal separator whatever the server
			// culture is.
			this.Value = Double.Parse(value.InnerText, NumberFormatInfo.InvariantInfo);
		}
		public BXXmlRpcDoubleValue(double value)
			: base(value, BXXmlRpcValueType.Double)
		{
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("double");
			// Invariant format, for example 1.5 as "1.5"; very large or small values come out in
			// exponent form such as "1E+20".
			xml.WriteRaw(this.Value.ToString(NumberFormatInfo.InvariantInfo));
			xml.WriteEndElement();
		}
	}
}
