/*
 * Edits a string field as a single-line input or a textarea, configured from a settings bag in
 * Load. Render writes the HTML-encoded value. Validate reads the posted form value into the field
 * and checks it when the field is required, and Save returns the current value, so posted input
 * reaches Save only after Validate has run.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Web;
using Nordenex.Main;
using System.Security.Policy;

namespace Nordenex.UI.Editors
{
	public sealed class BXTextFieldEditor : IBXFieldEditor<String>
	{
		private String fieldValue;
		private Boolean required;
		private String fieldTitle;
		private Boolean multiLine;
		private Int32 textBoxSize;
		private Int32 rowCount;

		public void Load(string value, DataTypes.BXParamsBag<object> settings)
		{
			// Defaults are required true, an empty title and size 30. The direct casts need a
			// boxed value of exactly Boolean, String or Int32 under each key.
			required = settings.ContainsKey("required") ? (Boolean)settings["required"] : true;
			fieldTitle = settings.ContainsKey("fieldTitle") ? (String)settings["fieldTitle"] : String.Empty;
			textBoxSize = settings.ContainsKey("textBoxSize") ? (Int32)settings["textBoxSize"] : 30;
			multiLine = settings.GetBool("multiLine");
			rowCount = settings.GetInt("rowCount", 10);

			fieldValue = value;
		}

		public string Render(string formFieldName, string uniqueID)
		{
			// Index {3} fills size for the input or cols for the textarea. {4} is used only by the
			// textarea, and the input is always limited to 255 characters.
			return String.Format(multiLine ?
					"<textarea name=\"{0}\" id=\"{2}\" cols=\"{3}\" rows=\"{4}\">{1}</textarea>" :
					"<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" maxlength=\"255\" />",
					HttpUtility.HtmlEncode(formFieldName),
					HttpUtility.HtmlEncode(fieldValue),
					HttpUtility.HtmlEncode(uniqueID),
					textBoxSize,
					rowCount
				);
		}

		public void Render(string formFieldName, string uniqueID, System.Web.UI.HtmlTextWriter writer)
		{
			// Writes the same markup as the string overload, through the writer's format overload.
			writer.Write(multiLine ?
					"<textarea name=\"{0}\" id=\"{2}\" cols=\"{3}\" rows=\"{4}\">{1}</textarea>" :
					"<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" maxlength=\"255\" />",
					HttpUtility.HtmlEncode(formFieldName),
					HttpUtility.HtmlEncode(fieldValue),
					HttpUtility.HtmlEncode(uniqueID),
					textBoxSize,
					rowCount
				);
		}

		public string Save(string formFieldName)
		{
			return fieldValue;
		}

		public bool Validate(string formFieldName, ICollection<string> errors)
		{
			// The value loaded in Load is replaced by the posted value, which is null when the
			// form has no such field.
			fieldValue = HttpContext.Current.Request.Form[formFieldName];
			if (required)
			{
				// Null, empty and whitespace-only input all count as empty, and the error message
				// includes the HTML-encoded field title.
				if (Services.Text.BXStringUtility.IsNullOrTrimEmpty(fieldValue))
				{
					errors.Add(String.Format(BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(fieldTitle)));
					return false;
				}
			}
			return true;
		}
	}
}
