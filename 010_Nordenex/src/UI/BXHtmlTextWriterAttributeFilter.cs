/*
 * HTML writer that silently drops attributes whose key is in a filter list. Only the AddAttribute
 * overloads that take an HtmlTextWriterAttribute key are checked. A null filter drops nothing, and
 * SetFilter can replace the list at any time, which affects attributes added afterwards.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;

using Nordenex;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
	internal class BXHtmlTextWriterAttributeFilter : HtmlTextWriter
	{
		#region Поля
		private HtmlTextWriterAttribute[] filter;
		#endregion

		public BXHtmlTextWriterAttributeFilter(System.IO.TextWriter writer, params HtmlTextWriterAttribute[] attributes)
			: base(writer)
		{
			filter = attributes;
		}


		#region Переопределенные методы
		public override void AddAttribute(HtmlTextWriterAttribute key, string value)
		{
			if (filter != null && filter.Contains<HtmlTextWriterAttribute>(key))
				return;
			base.AddAttribute(key, value);
		}

		public override void AddAttribute(HtmlTextWriterAttribute key, string value, bool fEncode)
		{
			if (filter != null && filter.Contains<HtmlTextWriterAttribute>(key))
				return;
			base.AddAttribute(key, value, fEncode);
		}

		public void SetFilter(params HtmlTextWriterAttribute[] attributes)
		{
			this.filter = attributes;
		}
		#endregion
	}
}
