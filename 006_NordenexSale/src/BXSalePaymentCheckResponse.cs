/*
 * Abstract base for a payment-check response: subclasses supply the success flag, sum, currency
 * and context, fill themselves in Process, and handle their own XML reading and writing through
 * IXmlSerializable.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Nordenex.Currency;

namespace Nordenex.Sale
{
	public abstract class BXSalePaymentCheckResponse : IXmlSerializable
	{
		private string originalText = string.Empty;

		public virtual string OriginalText
		{
			get
			{
				return this.originalText;
			}
			protected internal set
			{
				this.originalText = value ?? string.Empty;
			}
		}

		/// <summary>
		/// The default HTML view is the OriginalText HTML-encoded; subclasses may override it.
		/// </summary>
		public virtual string ToHtml()
		{
			return System.Web.HttpUtility.HtmlEncode(this.OriginalText);
		}

		public abstract bool IsSuccessed { get; }

		public abstract decimal Sum { get; }

		public abstract BXCurrency Currency { get; }

		public abstract BXSalePaymentCheckContext Context { get; set; }

		public abstract void Process();

		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public abstract void ReadXml(XmlReader reader);

		public abstract void WriteXml(XmlWriter writer);

		#endregion
	}
}
