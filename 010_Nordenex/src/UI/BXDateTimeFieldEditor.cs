using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Web;
using System.Web.UI;
using Nordenex.DataTypes;
using Nordenex.Main;
using Nordenex.Services.Text;

namespace Nordenex.UI
{
	/// <summary>
	/// Represents DateTime editor.
	/// </summary>
	/// <remarks>This class is a type of IBXFieldEditor</remarks>
	/// <seealso creF="Nordenex.UI.BXDateTimeFieldEditor" />
	public sealed class BXDateTimeFieldEditor : IBXFieldEditor<DateTime>
	{
		/// <summary>
		/// DateTime.MinValue means "no date"; Render shows it as an empty box and the range check
		/// skips it.
		/// </summary>
		private DateTime fieldValue = DateTime.MinValue;
		private string postValue;
		/// <summary>
		/// Stays true until Validate fails. While false, Render echoes the raw posted text instead
		/// of the formatted value so the user can correct it.
		/// </summary>
		private bool isValidated = true;

		private bool validateForSql;

		#region Parameters

		private bool required;
		private string fieldTitle;
		private int textBoxSize;
		private bool showTime;

		#endregion

		#region IBXFieldEditor<DateTime> Members

		/// <summary>
		/// Loads the specified value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="settings">The settings.</param>
		public void Load(DateTime value, BXParamsBag<object> settings)
		{
			// Missing settings fall back to defaults: required, no title, box size 30, no time
			// part. validateForSql keeps its prior value.
			this.required = settings.ContainsKey("required") ? (bool)settings["required"] : true;
			this.fieldTitle = settings.ContainsKey("fieldTitle") ? (string)settings["fieldTitle"] : String.Empty;
			this.textBoxSize = settings.ContainsKey("textBoxSize") ? (int)settings["textBoxSize"] : 30;
			this.validateForSql = settings.ContainsKey("validateForSql") ? (bool)settings["validateForSql"] : this.validateForSql;
			this.showTime = settings.ContainsKey("showTime") ? (bool)settings["showTime"] : false;

			// Registered on every Load so the calendar popup emitted by Render has its scripts.
			BXCalendarHelper.RegisterScriptFiles();
			this.fieldValue = value;
		}

		/// <summary>
		/// Renders the specified editor.
		/// </summary>
		/// <param name="formFieldName">The value of the name attribute of the input html element.</param>
		/// <param name="uniqueID">The value of the id attribute of the input html element.</param>
		/// <returns><see cref="System.String"/></returns>
		public string Render(string formFieldName, string uniqueID)
		{
			string value;
			// After a failed Validate the posted text is shown as typed. Otherwise a stored value
			// is formatted with "G" (date and time) or "d" (date only).
			if (!isValidated && postValue != null)
				value = postValue;
			else
				value = fieldValue == DateTime.MinValue ? String.Empty : fieldValue.ToString(showTime ? "G" : "d");

			// The size attribute is fixed at 20 rather than using textBoxSize.
			// "this.previousSibling" ties the calendar to this input, so nothing may be emitted
			// between them.
			return String.Format(
				"<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" />{4}",
				HttpUtility.HtmlEncode(formFieldName),
				HttpUtility.HtmlEncode(value),
				uniqueID,
				20,
				BXCalendarHelper.GetMarkupByInputElement("this.previousSibling", this.showTime)
				);
		}

		/// <summary>
		/// Renders the specified editor.
		/// </summary>
		/// <param name="formFieldName">The value of the name attribute of the input html element.</param>
		/// <param name="uniqueID">The value of the id attribute of the input html element.</param>
		/// <param name="writer">The <see cref="System.Web.UI.HtmlTextWriter"/> writer.</param>
		public void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
		{
			string value;
			if (!isValidated && postValue != null)
				value = postValue;
			else
				value = fieldValue == DateTime.MinValue ? String.Empty : fieldValue.ToString(showTime ? "G" : "d");

			writer.Write(
				"<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" />{4}",
				HttpUtility.HtmlEncode(formFieldName),
				HttpUtility.HtmlEncode(value),
				uniqueID,
				20,
				BXCalendarHelper.GetMarkupByInputElement("this.previousSibling", this.showTime)
				);
		}

		/// <summary>
		/// Saves the specified editor.
		/// </summary>
		public DateTime Save(string formFieldName)
		{
			// Returns the value set by Load or by the last Validate. Call Validate first to pick
			// up posted input.
			return fieldValue;
		}

		/// <summary>
		/// Validates the specified editor.
		/// </summary>
		/// <returns><see langword="true"/> if validation is successful; otherwise <see langword="false"/>.</returns>
		public bool Validate(string formFieldName, ICollection<string> errors)
		{
			this.isValidated = true;

			this.postValue = HttpContext.Current.Request.Form[formFieldName];
			if (!BXStringUtility.IsNullOrTrimEmpty(this.postValue))
			{
				// On a parse failure TryParse sets fieldValue to DateTime.MinValue, so the range
				// check below is skipped.
				if (!DateTime.TryParse(this.postValue, out this.fieldValue))
				{
					errors.Add(
						String.Format(
							BXMain.GetModuleMessage("UI", "FieldValueMustBeDate", true),
							HttpUtility.HtmlEncode(this.fieldTitle)
						)
					);
					this.isValidated = false;
				}
				// Without showTime the time of day is dropped, so "5/1/2020 14:30" is stored as
				// midnight.
				this.fieldValue = this.showTime ? this.fieldValue : this.fieldValue.Date;
			}else if (this.required)
			{
				errors.Add(
					String.Format(
						BXMain.GetModuleMessage("UI", "EmptyFieldError", true),
						HttpUtility.HtmlEncode(this.fieldTitle)
					)
				);
				this.isValidated = false;
			}
			else
				this.fieldValue = DateTime.MinValue;

			// Parsed dates must fit SqlDateTime, which starts at 1753-01-01. The SqlDateTime
			// constructor throws for values outside that range.
			if (this.isValidated && this.fieldValue != DateTime.MinValue)
			{
				try { var validation = new SqlDateTime(this.fieldValue); }
				catch
				{
					errors.Add(
						String.Format(
							BXMain.GetModuleMessage("UI", "DateMustBeInRange", true),
							HttpUtility.HtmlEncode(((DateTime)SqlDateTime.MinValue).ToString("g")),
							HttpUtility.HtmlEncode(SqlDateTime.MaxValue.Value.ToString("g")))
						);
					// Returns false without clearing isValidated, so Render still shows the
					// formatted value rather than the posted text.
					return false;
				}
			}

			return this.isValidated;
		}

		#endregion
	}
}
