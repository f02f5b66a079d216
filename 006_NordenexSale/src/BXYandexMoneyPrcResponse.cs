/*
 * Holds the outcome of a payment notification: Process reads the values of an HTTP request into
 * invoice, sum, currency code, paid flag and a text description, and the success flag simply
 * mirrors the paid flag. WriteXml and ReadXml store and restore those fields under one element, so
 * the response can be kept and rebuilt later, and ToHtml shows the description. Currency is not
 * read from the request; it is looked up on first use.
 */
using System;
using System.Globalization;
using System.Web;
using System.Xml;
using Nordenex.Currency;
using Nordenex.Services.Text;

namespace Nordenex.Sale
{
	public class BXYandexMoneyPrcResponse : BXSalePaymentCheckResponse
	{
		private BXSalePaymentCheckContext context;
		private bool success;
		private string description;
		private string invoiceId;
		private string internalCurrencyCode;
		private bool orderIsPaid;
		private decimal sum;
		private BXCurrency currency;

		public HttpRequest Request
		{
			get;
			set;
		}

		public string Description
		{
			get
			{
				return this.description ?? "";
			}
		}

		public string InvoiceId
		{
			get
			{
				return this.invoiceId ?? "";
			}
		}

		public string InternalCurrencyCode
		{
			get
			{
				return this.internalCurrencyCode ?? "";
			}
		}

		public bool IsOrderPaid
		{
			get
			{
				return this.orderIsPaid;
			}
		}

		protected string XmlTagName
		{
			get
			{
				return GetXmlTagName();
			}
		}

		#region IBXPaySystemResponse Members

		public override BXSalePaymentCheckContext Context
		{
			get
			{
				return this.context;
			}
			set
			{
				this.context = value;
			}
		}

		public override bool IsSuccessed
		{
			get
			{
				return this.success;
			}
		}

		public override decimal Sum
		{
			get
			{
				return this.sum;
			}
		}

		/// <summary>
		/// Resolved once and cached: the RUB currency if it is defined, otherwise the national
		/// currency.
		/// </summary>
		public override BXCurrency Currency
		{
			get
			{
				return this.currency ?? (this.currency = BXCurrency.GetByAlphaCode("RUB") ?? BXCurrency.NationalCurrency);
			}
		}

		#endregion

		#region Constructors

		public BXYandexMoneyPrcResponse(HttpRequest request)
		{
			this.Request = request;
		}

		/// <summary>
		/// This constructor leaves Request null, so Request must be assigned before Process is
		/// called.
		/// </summary>
		public BXYandexMoneyPrcResponse()
		{
		}

		#endregion

		#region Serialization

		public static string GetXmlTagName()
		{
			return "yandexMoneyPrcResponse";
		}

		/// <summary>
		/// Missing request values come through as null; the getters above turn them into empty
		/// strings.
		/// </summary>
		public override void Process()
		{
			this.description = string.Format(
							"ид заказа - {0}\r\nид транзакции - {1}\r\nдата платежа - {2}\r\nкод подтверждения платежа - {3}",
							Request["customerNumber"],
							Request["invoiceId"],
							Request["paymentDatetime"],
							Request["orderIsPaid"]);

			this.invoiceId = Request["invoiceId"];

			string orderSumAmount = Request["orderSumAmount"];
			NumberStyles style = NumberStyles.Currency;

			// Parses with the invariant culture and the currency style, so "1,234.50" gives
			// 1234.50; an empty, missing or unparsable amount leaves the sum at zero.
			if (string.IsNullOrEmpty(orderSumAmount) || !decimal.TryParse(orderSumAmount, style, CultureInfo.InvariantCulture, out this.sum))
				this.sum = 0;

			// Only the exact value "1" counts as paid; "0", "true" or a missing value do not.
			this.orderIsPaid = Request["orderIsPaid"] == "1";
			this.internalCurrencyCode = Request["orderSumCurrencyPaycash"];
			this.success = this.orderIsPaid;
		}

		/// <summary>
		/// Reads nothing unless the reader sits on this class's own element; it then walks the
		/// child elements until that element's end tag, ignoring unknown names.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (!string.Equals(reader.Name, this.XmlTagName, StringComparison.Ordinal))
				return;

			while (reader.Read())
			{
				if (string.Equals(reader.Name, this.XmlTagName, StringComparison.Ordinal) && reader.NodeType == XmlNodeType.EndElement)
					break;

				if (reader.NodeType == XmlNodeType.EndElement)
					continue;

				if (string.Equals(reader.Name, "sum", StringComparison.Ordinal))
					decimal.TryParse(reader.ReadString(), NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out this.sum);
				else if (string.Equals(reader.Name, "description", StringComparison.Ordinal))
					this.description = reader.ReadString();
				else if (string.Equals(reader.Name, "invoiceId", StringComparison.Ordinal))
					this.invoiceId = reader.ReadString();
				else if (string.Equals(reader.Name, "internalCurrencyCode", StringComparison.Ordinal))
					this.internalCurrencyCode = reader.ReadString();
				else if (string.Equals(reader.Name, "orderIsPaid", StringComparison.Ordinal))
					this.orderIsPaid = string.Equals(reader.ReadString(), "True", StringComparison.OrdinalIgnoreCase);
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(this.XmlTagName);
			// The "N" format adds group separators and rounds to two decimals, so 1234.5 is
			// written as "1,234.50", which the Number style in ReadXml accepts.
			writer.WriteElementString("sum", this.sum.ToString("N", CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteElementString("description", this.description ?? "");
			writer.WriteElementString("invoiceId", this.invoiceId ?? "");
			writer.WriteElementString("internalCurrencyCode", this.internalCurrencyCode ?? "");
			writer.WriteElementString("orderIsPaid", this.orderIsPaid.ToString());
			writer.WriteEndElement();
		}

		#endregion

		public override string ToHtml()
		{
			return BXStringUtility.HtmlEncodeEx(this.Description);
		}
	}
}
