using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Nordenex.Main;
using Nordenex.Services.Text;

namespace Nordenex
{
	/// <summary>
	/// Public editor of text-like custom values: one text input per value, all posted under one
	/// name (a multiple field shows its rows through BXCustomTypeHelper.GetMultipleView). Stores
	/// the text as it is; types whose values are not strings override FormatValue and TryParse.
	/// </summary>
	public class BXCustomTypeTextPublicEdit : BXCustomTypePublicEdit
	{
		private BXCustomType type;
		private List<string> values = new List<string>();

		public BXCustomTypeTextPublicEdit(BXCustomType type)
		{
			this.type = type;
		}

		public override void Load(BXCustomProperty property)
		{
			values.Clear();
			if (property == null)
				return;
			foreach (object value in property.Values)
				if (value != null)
					values.Add(FormatValue(value));
		}

		public override void Render(string uniqueId, string clientId, HtmlTextWriter writer)
		{
			if (!Field.Multiple)
			{
				writer.Write(RenderInput(uniqueId, clientId, values.Count > 0 ? values[0] : String.Empty));
				return;
			}

			// Each row is a format string whose {0} becomes the row's delete link, so braces in
			// the values are doubled.
			List<string> rows = new List<string>();
			foreach (string value in values)
				rows.Add(RenderInput(uniqueId, null, value).Replace("{", "{{").Replace("}", "}}") + " {0}");
			writer.Write(BXCustomTypeHelper.GetMultipleView(rows, RenderInput(uniqueId, null, String.Empty) + " {0}", clientId));
		}

		private static string RenderInput(string name, string id, string value)
		{
			return String.Format(
				"<input type=\"text\" name=\"{0}\"{1} value=\"{2}\" size=\"30\" />",
				HttpUtility.HtmlAttributeEncode(name),
				id == null ? String.Empty : " id=\"" + HttpUtility.HtmlAttributeEncode(id) + "\"",
				HttpUtility.HtmlAttributeEncode(value));
		}

		/// <summary>
		/// Empty inputs hold no value; a value that does not convert is left out, with a message
		/// when an error list is given.
		/// </summary>
		public override void DoSave(string uniqueId, BXCustomPropertyCollection storage, ICollection<string> errors)
		{
			List<object> parsed = new List<object>();
			string[] posted = HttpContext.Current.Request.Form.GetValues(uniqueId);
			if (posted != null)
			{
				foreach (string text in posted)
				{
					if (BXStringUtility.IsNullOrTrimEmpty(text))
						continue;
					object value;
					if (TryParse(text, out value))
						parsed.Add(value);
					else if (errors != null && InvalidValueMessageId != null)
						errors.Add(String.Format(BXMain.GetModuleMessage("UI", InvalidValueMessageId, true), HttpUtility.HtmlEncode(Field.TextEncoder.Decode(Field.EditFormLabel))));
				}
			}

			storage[Field.Name] = new BXCustomProperty(
				Field.Name,
				Field.Id,
				type.DbType,
				Field.Multiple,
				Field.Multiple ? (object)parsed : (parsed.Count > 0 ? parsed[0] : null),
				type.IsFile);
		}

		/// <summary>
		/// Text shown in the input for a stored value.
		/// </summary>
		protected virtual string FormatValue(object value)
		{
			return Convert.ToString(value, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Stored value for the posted text.
		/// </summary>
		protected virtual bool TryParse(string text, out object value)
		{
			value = text;
			return true;
		}

		/// <summary>
		/// Id of the UI message for a value that TryParse refuses; its {0} is the field's label.
		/// </summary>
		protected virtual string InvalidValueMessageId
		{
			get { return null; }
		}
	}
}
