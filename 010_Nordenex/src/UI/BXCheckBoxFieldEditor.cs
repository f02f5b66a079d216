/*
 * Edits a yes/no field as a single HTML checkbox whose submitted value is "Y". Load sets the
 * initial state, Render writes the box with checked when that state is true, Validate replaces the
 * state from the posted form, and Save returns it. Validate must run before Save for the user's
 * choice to take effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Main;

namespace Nordenex.UI
{
	/// <summary>
	/// Поле ввода значения типа "да/нет".
	/// </summary>
	public sealed class BXCheckBoxFieldEditor : IBXFieldEditor<Boolean>
	{
		/// <summary>
		/// {0} is the encoded field name, {1} the posted value "Y", and {2} either the checked
		/// attribute or an empty string.
		/// </summary>
		private String checkBoxPattern =
			"<input type=\"checkbox\" name=\"{0}\" value=\"{1}\" class=\"bx-custom-field custom-field-bool-checkbox\" {2}/>";

		private Boolean fieldValue;
		private String fieldTitle;

		#region IBXFieldEditor<bool> Members

		/// <summary>
		/// Fills a editor with settings
		/// </summary>
        public void Load(bool value, BXParamsBag<Object> settings)
        {
            // A missing fieldTitle key gives an empty title.
            fieldTitle = settings.ContainsKey("fieldTitle") ? (String)settings["fieldTitle"] : string.Empty;

			fieldValue = value;
		}

		public String Render(string formFieldName, string uniqueID)
		{
			return String.Format(checkBoxPattern,
				HttpUtility.HtmlEncode(formFieldName), "Y",
				fieldValue ? "checked=\"checked\"" : String.Empty);
		}

		public void Render(String formFieldName, String uniqueID, HtmlTextWriter writer)
        {
            writer.Write(String.Format(checkBoxPattern,
				HttpUtility.HtmlEncode(formFieldName), "Y",
				fieldValue ? "checked=\"checked\"" : String.Empty));
        }

		/// <summary>
		/// Save editor value to DB
		/// </summary>
		public bool Save(string formFieldName)
		{
			return fieldValue;
		}

		#endregion

		#region IBXFieldEditor<Boolean> Members
		/// <summary>
		/// An unchecked box posts nothing, so a missing or non-"Y" value becomes false; "y" also
		/// counts as true, and the result is always valid.
		/// </summary>
		public bool Validate(String formFieldName, ICollection<string> errors)
		{
			string[] values = HttpContext.Current.Request.Form.GetValues(formFieldName);

			if (values != null && values.Length > 0
				&& values[0].Equals("Y", StringComparison.OrdinalIgnoreCase))
			{
				fieldValue = true;
			}
			else
				fieldValue = false;

			return true;
		}
		#endregion
	}
}
