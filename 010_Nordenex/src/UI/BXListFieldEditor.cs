/*
 * Edits a string field as an HTML select list built from ListItems supplied in the settings. Load
 * reads the options and the initial value, and Render writes one option per item with at most one
 * marked selected. Validate reads the posted value, optionally rejects values absent from the
 * items, then enforces required. Save returns the value, with empty turned into null when
 * treatEmptyAsNull is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Main;

namespace Nordenex.UI
{
	/// <summary>
	/// Поле ввода значения, принимающее значения из списка.
	/// </summary>
	public sealed class BXListFieldEditor : IBXFieldEditor<String>
	{
		/// <summary>
		/// Placeholders: {0} name, {1} id, {2} an optional width style, {3} size and {4} extra
		/// attributes; Render passes size 1, giving a one-row dropdown, and null for {4}, which
		/// formats as nothing.
		/// </summary>
		private const String DropDownStart = "<select name=\"{0}\" id=\"{1}\"{2} class=\"custom-field-list\" size=\"{3}\"{4}>";
        private const String DropDownOption = "<option value=\"{0}\"{1}>{2}</option>";
		private const String DropDownEnd = "</select>";

		private String fieldValue;

		private bool required;
		private String fieldTitle;
        private Int32 textBoxSize;
        private IEnumerable<ListItem> items;

		private bool treatEmptyAsNull;
		private bool validateItems;

		public BXListFieldEditor(bool treatEmptyAsNull, bool validateItems)
		{
			this.treatEmptyAsNull = treatEmptyAsNull;
			this.validateItems = validateItems;
		}

		#region IBXFieldEditor<String> Members

		/// <summary>
		/// Fills a editor with settings
		/// </summary>
        public void Load(String value, BXParamsBag<Object> settings)
        {
            // A missing required key means required is true; missing textBoxSize means no width
            // style.
            required = settings.ContainsKey("required") ? (bool)settings["required"] : true;
            fieldTitle = settings.ContainsKey("fieldTitle") ? (String)settings["fieldTitle"] : String.Empty;
            textBoxSize = settings.ContainsKey("textBoxSize") ? (Int32)settings["textBoxSize"] : 0;
            items = settings.Get<IEnumerable<ListItem>>("items");

			// A null value becomes "", so an item whose Value is "" can match it in Render.
			if (treatEmptyAsNull && String.IsNullOrEmpty(value))
				value = String.Empty;
            
			fieldValue = value;
		}
		
		public String Render(String formFieldName, String uniqueID)
		{
            using (var writer = new System.IO.StringWriter()) {
                using (var htmlWriter = new System.Web.UI.HtmlTextWriter(writer)) {
                    Render(formFieldName, uniqueID, htmlWriter);
                    return writer.ToString();
                }
            }
		}

        public void Render(String formFieldName, String uniqueID, HtmlTextWriter writer)
        {
            // The width is textBoxSize times 7 pixels, e.g. 20 gives 140px; a size of 0 omits the
            // style.
            writer.Write(DropDownStart, HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(uniqueID),
                textBoxSize != 0 ? String.Format(" style=\"width: {0}px\"", textBoxSize * 7) : "", 1, null);
            if (items != null) {
                ListItem selectedItem = null;
                // An item whose value equals the field value wins, the last such item if several
                // match; otherwise the first item flagged Selected is used. Only that one item
                // gets the selected attribute.
                foreach (ListItem li in items) {
                    if (li.Value == fieldValue) {
                        selectedItem = li;
                    } else if (li.Selected && (selectedItem == null)) {
                        selectedItem = li;
                    }
                }

                foreach (ListItem li in items) {
                    writer.Write(BXListFieldEditor.DropDownOption, HttpUtility.HtmlEncode(li.Value), li == selectedItem ? " selected=\"selected\"" : String.Empty,
                        HttpUtility.HtmlEncode(li.Text));
                }
            }
            writer.Write(BXListFieldEditor.DropDownEnd);
        }

		#region IBXFieldEditor<string> Members

		/// <summary>
		/// Save editor value to DB
		/// </summary>
		public string Save(string formFieldName)
		{
			// With treatEmptyAsNull both null and "" are stored as null; otherwise "" is kept as
			// is.
			if (treatEmptyAsNull && String.IsNullOrEmpty(fieldValue))
				return null;

			return fieldValue;
		}

		#endregion

		#region IBXFieldEditor<String> Members


		public bool Validate(String formFieldName, ICollection<String> errors)
		{
			// The posted value is null when the field was not submitted.
			fieldValue = HttpContext.Current.Request.Form[formFieldName];

            if (validateItems)
            {
                // Starts true and is cleared when an item matches; staying true means the value is
                // not in the list, and null items count as no match.
                bool isValueChecked = true;

                if (this.items != null)
                {
                    foreach (ListItem li in this.items)
                    {
                        if (li.Value == fieldValue)
                        {
                            isValueChecked = false;
                            break;
                        }
                    }
                }

                // A membership failure adds its message and returns before the required check, so
                // at most one error is added per call.
                if (isValueChecked)
                {
                    errors.Add(String.Format(BXMain.GetModuleMessage("UI", "ValueNotInList", true), HttpUtility.HtmlEncode(fieldTitle)));
                    return false;
                }
            }

            // Reached only when the membership check passed or was disabled; empty counts as
            // missing.
            if (required && String.IsNullOrEmpty(fieldValue))
            {
                errors.Add(String.Format(BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(fieldTitle)));
                return false;
            }
			
			return true;
		}

		#endregion
		#endregion
	}
}
