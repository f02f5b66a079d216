using System;
using System.Web;

using Nordenex;
using Nordenex.Services;

namespace Nordenex.Sale
{
	public class BXSalePaymentVariant
	{
		private int id;

		private string title = String.Empty;

		private string description = String.Empty;

		public BXSalePaymentVariant() { }

		public BXSalePaymentVariant(int id, string title, string description)
		{
			this.Id = id;
			this.Title = title;
			this.Description = description;
		}

		/// <summary>
		/// Идентификатор способа оплаты.
		/// </summary>
		public virtual int Id
		{
			get { return this.id; }
			protected internal set { this.id = value; }
		}

		/// <summary>
		/// Название способа.
		/// </summary>
		public virtual string Title
		{
			get { return this.title; }
			// Null is stored as an empty string, so the Html getters always encode a non-null
			// value.
			protected internal set { this.title = value ?? String.Empty; }
		}

		/// <summary>
		/// Возвращает HTML-код названия способа.
		/// </summary>
		public virtual string GetTitleHtml()
		{
			return HttpUtility.HtmlEncode(this.title);
		}

		/// <summary>
		/// Описание способа.
		/// </summary>
		public virtual string Description
		{
			get { return this.description; }
			protected internal set { this.description = value ?? String.Empty; }
		}

		/// <summary>
		/// Возвращает HTML-код описания способа.
		/// </summary>
		public virtual string GetDescriptionHtml()
		{
			return HttpUtility.HtmlEncode(this.description);
		}
	}
}
