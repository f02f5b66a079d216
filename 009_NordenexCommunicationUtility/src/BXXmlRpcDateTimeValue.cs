using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents the <see cref="DateTime"/> value in the XML-RPC request.</para>
	/// </summary>
	public sealed class BXXmlRpcDateTimeValue : BXXmlRpcValue<DateTime>
	{
		/// <summary>
		/// Format without separators in the date part and colons in the time, for example
		/// 20240131T08:05:09; no fraction or time zone is read or written.
		/// </summary>
		private static readonly string[] dateTimeFormats = new[] { "yyyyMMdd\\THH\\:mm\\:ss" };

		internal BXXmlRpcDateTimeValue(XmlNode value)
			: base(BXXmlRpcValueType.DateTime)
		{
			this.Value = DateTime.ParseExact(value.InnerText, dateTimeFormats,
				DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
		}
		public BXXmlRpcDateTimeValue(DateTime value)
			: base(value, BXXmlRpcValueType.DateTime)
		{
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("dateTime.iso8601");
			// No time-zone conversion is made; the DateTime Kind is dropped on output.
			xml.WriteRaw(this.Value.ToString(dateTimeFormats[0], DateTimeFormatInfo.InvariantInfo));
			xml.WriteEndElement();
		}
	}
}
