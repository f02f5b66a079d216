/*
 * Parses the delimited reply fetched by the payment check request into a response code, a
 * recommendation, a sum and a currency. It also writes these values to an assistResponse XML
 * element and reads them back from one. Process must run after OriginalText is set, and it reports
 * failures through the context's Error instead of throwing; the only exception it throws is for a
 * missing context. IsSuccessed depends only on the parsed code. WriteXml and ReadXml carry all
 * five values, including the original text.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Xml;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Currency;

namespace Nordenex.Sale
{
	public class BXAssistPaymentCheckResponse : BXSalePaymentCheckResponse
	{
		public static string GetXmlTagName() { return "assistResponse"; }

		private string responseCode = string.Empty;
		private string recommendation = string.Empty;

		public BXAssistPaymentCheckResponse() { }

		protected string XmlTagName { get { return GetXmlTagName(); } }

		BXSalePaymentCheckContext context = null;
		public override BXSalePaymentCheckContext Context { get { return this.context; } set { this.context = value; } }

		#region Process()
		public override void Process()
		{
			if (this.context == null)
				throw new System.InvalidOperationException("Could not find context");

			try
			{
				// An empty reply gets its own error, separate from a reply starting with "ERROR:",
				// which is reported as a PaymentSystem error.
				if (string.IsNullOrEmpty(this.OriginalText))
				{
					this.context.Error = BXSalePaymentCheckError.ResponseTextEmpty;
					return;
				}

				if (string.IsNullOrEmpty(this.OriginalText) || this.OriginalText.StartsWith("ERROR:", StringComparison.Ordinal))
				{
					this.context.Error = BXSalePaymentCheckError.PaymentSystem;
					return;
				}

				// StringSplitOptions.None keeps empty fields, so positions stay fixed in the
				// request's S_FIELDS order. For example, "AS000;x;y;150.00;RUR" gives code AS000,
				// sum 150.00 and currency RUB; the date and any fields after the fifth are not
				// kept.
				string[] parts = this.OriginalText.Split(new string[] { ";" }, StringSplitOptions.None);
				if (parts.Length < 5)
				{
					this.context.Error = BXSalePaymentCheckError.ResponseTextParsing;
					return;
				}

				this.responseCode = parts[0];
				this.recommendation = parts[1];
				NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;
				// The total is parsed with invariant formatting, so a dot is the decimal
				// separator; if parsing fails, TryParse leaves sum at zero and no error is raised.
				decimal.TryParse(parts[3], NumberStyles.Number, nfi, out this.sum);

				string currencyIso4217AlphaCode = parts[4];
				// The alpha code is compared with RUR ignoring case before lookup; a code the
				// lookup returns null for falls back to the national currency.
				if (string.Equals(currencyIso4217AlphaCode, "RUR", StringComparison.OrdinalIgnoreCase)) // RUB
					currencyIso4217AlphaCode = "RUB";
				this.currency = BXCurrency.GetByAlphaCode(currencyIso4217AlphaCode) ?? BXCurrency.NationalCurrency;
			}
			catch (Exception ex)
			{
				this.context.Error = BXSalePaymentCheckError.ResponseTextParsing;
				this.context.ErrorText = ex.Message;
			}
		}
		#endregion

		#region IsSuccessed
		/// <summary>
		/// Success requires the exact, case-sensitive code AS000; until Process or ReadXml sets the
		/// code it is empty, so this property is false.
		/// </summary>
		public override bool IsSuccessed { get { return string.Equals(this.responseCode, "AS000", StringComparison.Ordinal); } }
		#endregion

		#region ResponseCode
		public string ResponseCode { get { return this.responseCode; } }
		#endregion

		#region Recommendation
		public string Recommendation { get { return this.recommendation; } }
		#endregion

		#region Sum
		decimal sum = decimal.Zero;
		public override decimal Sum { get { return this.sum; } }
		#endregion

		#region Currency
		BXCurrency currency = null;
		public override BXCurrency Currency { get { return this.currency; } }
		#endregion

		#region ReadXml(XmlReader reader)
		public override void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			// The reader must be positioned on the assistResponse element itself, or nothing is
			// read; the loop then walks forward until that element's end tag or the end of input.
			if (!string.Equals(reader.Name, this.XmlTagName, StringComparison.Ordinal))
				return;

			NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;
			do
			{
				if (string.Equals(reader.Name, this.XmlTagName, StringComparison.Ordinal)
					&& reader.NodeType == XmlNodeType.EndElement)
				{
					return;
				}

				if (reader.NodeType != XmlNodeType.EndElement)
				{
					// ReadString returns the child element's text; a child that is missing leaves
					// its field at the previous value.
					if (string.Equals(reader.Name, "responseCode", StringComparison.Ordinal))
						this.responseCode = reader.ReadString();
					if (string.Equals(reader.Name, "recommendation", StringComparison.Ordinal))
						this.recommendation = reader.ReadString();
					if (string.Equals(reader.Name, "sum", StringComparison.Ordinal))
						decimal.TryParse(reader.ReadString(), NumberStyles.Number, nfi, out this.sum);
					// Unlike Process, this path does not remap RUR; a null lookup result again
					// falls back to the national currency.
					if (string.Equals(reader.Name, "currencyAlphaCode", StringComparison.Ordinal))
						this.currency = BXCurrency.GetByAlphaCode(reader.ReadString()) ?? BXCurrency.NationalCurrency;
					else if (string.Equals(reader.Name, "originalText", StringComparison.Ordinal))
						this.OriginalText = reader.ReadString();
				}
			}
			while (reader.Read());
		}
		#endregion

		#region WriteXml(XmlWriter writer)
		public override void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;
			writer.WriteStartElement(this.XmlTagName);
			writer.WriteElementString("responseCode", this.responseCode);
			writer.WriteElementString("recommendation", this.recommendation);
			// The "N" format with invariant culture adds group separators and two decimals, so
			// 1234.5 is written as "1,234.50", which NumberStyles.Number in ReadXml parses back.
			writer.WriteElementString("sum", this.sum.ToString("N", nfi));
			// A missing currency is written as an empty code.
			writer.WriteElementString("currencyAlphaCode", this.currency != null ? this.currency.Iso4217AlphaCode : string.Empty);
			writer.WriteElementString("originalText", this.OriginalText);
			writer.WriteEndElement();
		}
		#endregion
	}
}
