using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// This component provides helper methods for internally rendering markup code for HTML web controls from wizard steps.
	/// </summary>
	public sealed class BXWizardStepHtmlControlUIHelper
	{
		#region Fields

		private BXWizardContext context;
		private BXParamsBag<object> data = new BXParamsBag<object>();
		internal HtmlTextWriter writer;
		internal string namePrefix = "wizard$step$";
		internal string idPrefix = "wizard_step_";

		#endregion



		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BXWizardStepHtmlControlUIHelper"/> class.
		/// </summary>
		/// <param name="context">The context of this wizard step.</param>
		internal BXWizardStepHtmlControlUIHelper(BXWizardContext context)
		{
			this.context = context;
		}

		#endregion



		#region Internal methods
		/// <summary>
		/// Sets the writer where control markup will be written.
		/// </summary>
		/// <param name="writer">Output stream to which to write HTML markup.</param>
		internal void SetWriter(HtmlTextWriter writer)
		{
			this.writer = writer;
		}
		#endregion



		#region Public methods

		/// <summary>
		/// Loads persistent data from the wizard context into the data that this wizard step created.
		/// </summary>
		/// <param name="key">The persistent data container key. Pass <code>null</code> to load the data from the topmost persistent data container.</param>
		public void Load(string key)
		{
			object value;
			IDictionary<string, object> container;
			if (key == null)
			{
				container = context.State;
			}
			else if (context.State.TryGetValue(key, out value) && value != null)
			{
				container = (IDictionary<string, object>)value;
			}
			else
			{
				return;
			}
			// Values from the container override same-named entries already in Data.
			Data.Override(container);
		}

		/// <summary>
		/// Saves the data that this wizard step created into its persistent data container. Keeps any old data.
		/// </summary>
		/// <param name="key">The persistent data container key. Pass <code>null</code> to save the data into the topmost persistent data container.</param>
		public void Update(string key)
		{
			object value;
			IDictionary<string, object> container;
			if (key == null)
			{
				container = context.State;
			}
			else if (context.State.TryGetValue(key, out value) && value != null)
			{
				container = (IDictionary<string, object>)value;
			}
			else
			{
				context.State[key] = container = new BXParamsBag<object>();
			}

			// Posted files are never copied into the persistent container, so they exist only in
			// Data for the current request. SaveImage has to read them from there before the step
			// ends.
			foreach (KeyValuePair<string, object> pair in Data)
			{
				if (!(pair.Value is HttpPostedFile) && !(pair.Value is HttpPostedFile[]))
				{
					container[pair.Key] = pair.Value;
				}
			}
		}

		/// <summary>
		/// Saves the data that this wizard step created into its persistent data container. Clears any old data.
		/// </summary>
		/// <param name="key">The persistent data container key. Pass <code>null</code> to save the data into the topmost persistent data container.</param>
		public void Overwrite(string key)
		{
			object value;
			IDictionary<string, object> container;
			if (key == null)
			{
				container = context.State;
			}
			else if (context.State.TryGetValue(key, out value) && value != null)
			{
				container = (IDictionary<string, object>)value;
			}
			else
			{
				context.State[key] = container = new BXParamsBag<object>();
			}

			// The container is emptied first, so any key this step did not set again is lost.
			// Update keeps such keys.
			container.Clear();
			foreach (KeyValuePair<string, object> pair in Data)
			{
				if (!(pair.Value is HttpPostedFile) && !(pair.Value is HttpPostedFile[]))
				{
					container[pair.Key] = pair.Value;
				}
			}
		}

		/// <summary>
		/// Sets the specified posted values that carry the wizard step name prefix into the data that this wizard step created.
		/// </summary>
		/// <param name="values">The values to set.</param>
		public void LoadValues(BXCommonBag values)
		{
			// Nothing is posted, so Data is left unchanged.
			if (values == null || values.Count == 0)
			{
				return;
			}

			string key;
			List<string> checkedKeys = new List<string>();
			foreach (KeyValuePair<string, object> pair in values)
			{
				key = pair.Key;
				// Keys without the step prefix belong to other controls and are skipped.
				if (key != null && key.StartsWith(namePrefix))
				{
					// The suffix is stripped only when something precedes it, so a one-character
					// name such as "wizard$step$+" is kept whole as "+" instead of collapsing to
					// an empty key.
					int removeEndLength = key.Length - namePrefix.Length;
					// Posted names may end in a modifier: '?' and '!' (hidden, stores false unless
					// the same box was posted) are appended by CheckBox and '+' by
					// CheckBoxList. For example, "wizard$step$agree?" stores Data["agree"] = true,
					// and "wizard$step$langs+" stores a string array under "langs".
					char modifier = '\0';
					if (removeEndLength > 1)
					{
						modifier = key[key.Length - 1];
						if (modifier == '?' || modifier == '+' || modifier == '!')
						{
							removeEndLength--;
						}
					}

					key = key.Substring(namePrefix.Length, removeEndLength);
					// A '+' value is always stored as a sequence, so CheckBoxList can read it back
					// as string[] even when only one box was posted.
					if (modifier == '+')
					{
						if (pair.Value is IEnumerable<string>)
						{
							Data[key] = pair.Value;
						}
						else
						{
							Data[key] = new string[] { pair.Value == null ? null : pair.Value.ToString() };
						}
					}
					else if (modifier == '?')
					{
						Data[key] = true;
						checkedKeys.Add(key);
					}
					else if (modifier == '!')
					{
						if (!checkedKeys.Contains(key))
						{
							Data[key] = false;
						}
					}
					else
					{
						Data[key] = pair.Value;
					}
				}
			}
		}

		/// <summary>
		/// Gets collection of data that this wizard step created.
		/// </summary>
		/// <value>The wizard step's data.</value>
		public BXParamsBag<object> Data
		{
			get
			{
				return data;
			}
		}
		#endregion



		#region Helper internal methods

		internal void WriteAttributes(KeyValuePair<string, string>[] attributes, string[] exceptions)
		{
			foreach (KeyValuePair<string, string> attribute in attributes)
			{
				// Keys are compared case-insensitively, so "NAME" is excluded just like "name".
				if (!Array.Exists<string>(exceptions, delegate(string x) { return string.Equals(x, attribute.Key, StringComparison.OrdinalIgnoreCase); }))
				{
					writer.Write(attribute.Key);
					writer.Write("=\"");
					// A null value is written as an empty attribute, not left out.
					HttpUtility.HtmlAttributeEncode(attribute.Value ?? "", writer);
					writer.Write("\" ");
				}
			}
		}

		internal static string GetAttribute(KeyValuePair<string, string>[] attributes, string key)
		{
			if (attributes == null)
			{
				return null;
			}

			// When no key matches, Array.Find returns a default pair whose Value is null, so
			// callers can fall back with ??.
			return Array.Find<KeyValuePair<string, string>>(attributes, delegate(KeyValuePair<string, string> x) { return string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase); }).Value;
		}

		#endregion

		#region Methods for rendering HTML form controls

		/// <summary>
		/// Writes HTML markup for editing a text with a HTML INPUT:TEXT tag.
		/// </summary>
		/// <param name="name">Name part of the text.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void InputText(string name, KeyValuePair<string, string>[] attributes)
		{
			writer.Write("<input type=\"text\" name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("\" value=\"");
			// An explicit "value" attribute takes precedence over saved step data. It is written
			// here and then excluded from the attribute loop so it appears only once.
			HttpUtility.HtmlAttributeEncode(GetAttribute(attributes, "value") ?? data.GetString(name) ?? "", writer);
			writer.Write("\" ");
			if (attributes != null)
			{
				WriteAttributes(attributes, new string[3] { "value", "type", "name" });
			}
			writer.Write("/>");
		}

		/// <summary>
		/// Writes HTML markup for keeping a text in a HTML INPUT:HIDDEN tag.
		/// </summary>
		/// <param name="name">Name part of the text.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void InputHidden(string name, KeyValuePair<string, string>[] attributes)
		{
			writer.Write("<input type=\"hidden\" name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("\" value=\"");
			HttpUtility.HtmlAttributeEncode(GetAttribute(attributes, "value") ?? data.GetString(name) ?? "", writer);
			writer.Write("\" ");
			if (attributes != null)
			{
				WriteAttributes(attributes, new string[3] { "value", "type", "name" });
			}
			writer.Write("/>");
		}

		/// <summary>
		/// Writes HTML markup for uploading a file with a HTML INPUT:FILE tag.
		/// </summary>
		/// <param name="name">Name part of the file.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void InputFile(string name, KeyValuePair<string, string>[] attributes)
		{
			writer.Write("<input type=\"file\" name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("\" ");
			if (attributes != null)
			{
				WriteAttributes(attributes, new string[2] { "type", "name" });
			}
			writer.Write("/>");
		}

		/// <summary>
		/// Writes HTML markup for editing a multi-line text with a HTML TEXTAREA tag.
		/// </summary>
		/// <param name="name">Name part of the text.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void Textarea(string name, KeyValuePair<string, string>[] attributes)
		{
			writer.Write("<textarea name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("\" ");
			if (attributes != null)
			{
				WriteAttributes(attributes, new string[1] { "name" });
			}
			writer.Write(">");
			HttpUtility.HtmlEncode(data.GetString(name) ?? "", writer);
			writer.Write("</textarea>");
		}

		/// <summary>
		/// Writes HTML markup for editing a password with a HTML INPUT:PASSWORD tag.
		/// </summary>
		/// <param name="name">Name part of the password.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void InputPassword(string name, KeyValuePair<string, string>[] attributes)
		{
			writer.Write("<input type=\"password\" name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("\" value=\"");
			HttpUtility.HtmlAttributeEncode(GetAttribute(attributes, "value") ?? data.GetString(name) ?? "", writer);
			writer.Write("\" ");
			if (attributes != null)
			{
				WriteAttributes(attributes, new string[3] { "value", "type", "name" });
			}
			writer.Write("/>");
		}

		/// <summary>
		/// Writes HTML markup for editing a selected value with a HTML SELECT tag.
		/// </summary>
		/// <param name="name">Name part of the SELECT field.</param>
		/// <param name="options">List of options.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void Select(string name, ListItem[] options, KeyValuePair<string, string>[] attributes)
		{
			string value = Data.GetString(name);
			writer.Write("<select name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("\" ");
			if (attributes != null)
			{
				WriteAttributes(attributes, new string[1] { "name" });
			}
			writer.Write(">");
			if (options != null && options.Length > 0)
			{
				foreach (ListItem option in options)
				{
					writer.Write("<option value=\"");
					writer.WriteEncodedText(option.Value);
					writer.Write("\"");
					// The selected option is found by exact ordinal string comparison with the
					// stored value.
					if (option.Value == value)
					{
						writer.Write(" selected=\"selected\"");
					}
					writer.Write(">");
					writer.WriteEncodedText(option.Text);
					writer.Write("</option>");
				}
			}
			writer.Write("</select>");
		}

		/// <summary>
		/// Writes HTML markup for editing a boolean with a HTML INPUT:CHECKBOX tag.
		/// </summary>
		/// <param name="name">Name part of the checkbox.</param>
		/// <param name="titleHtml">Title of the checkbox as markup (already encoded for HTML output).</param>
		/// <param name="attributes">HTML attributes.</param>
		public void CheckBox(string name, string titleHtml, KeyValuePair<string, string>[] attributes)
		{
			bool value = Data.GetBool(name);
			writer.Write("<input type=\"hidden\" name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			writer.Write("!\" value=\"\" />");
			writer.Write("<input type=\"checkbox\" name=\"");
			HttpUtility.HtmlAttributeEncode(namePrefix, writer);
			HttpUtility.HtmlAttributeEncode(name, writer);
			// The '?' suffix tells LoadValues to store true for this name when the box is posted.
			writer.Write("?\" ");
			// The id falls back to the prefix plus the name, so the label's "for" matches the
			// input. The same id is reused for the label below.
			string id = GetAttribute(attributes, "id") ?? (idPrefix + name);
			if (!string.IsNullOrEmpty(id))
			{
				writer.Write("id=\"");
				HttpUtility.HtmlAttributeEncode(id, writer);
				writer.Write("\" ");
			}
			if (value)
			{
				writer.Write("checked=\"checked\" ");
			}
			if (attributes != null)
			{
				// Attributes that this method already wrote, or that would break the name and
				// checked state, are filtered out of the caller's list.
				WriteAttributes(attributes, new string[4] { "type", "name", "id", "checked" });
			}
			writer.Write(">");
			if (!string.IsNullOrEmpty(titleHtml))
			{
				writer.Write("<label for=\"");
				HttpUtility.HtmlAttributeEncode(id, writer);
				writer.Write("\">");
				writer.Write(titleHtml);
				writer.Write("</label>");
			}
		}

		/// <summary>
		/// Writes HTML markup for editing a list of values with HTML check box tags.
		/// </summary>
		/// <param name="name">Name part of the control.</param>
		/// <param name="options">List of options.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void CheckBoxList(string name, ListItem[] options, KeyValuePair<string, string>[] attributes)
		{
			string[] value = Data.Get<string[]>(name);
			if (options == null || options.Length == 0)
			{
				return;
			}

			string originalId = GetAttribute(attributes, "id") ?? (idPrefix + name);
			// Exceptions stay null only when attributes is null, and in that case WriteAttributes
			// is never called.
			string[] exceptions = attributes == null ? null : new string[5] { "type", "name", "id", "checked", "value" };
			for (int i = 0; i < options.Length; i++)
			{
				if (i != 0)
				{
					writer.Write("<br/>");
				}

				ListItem option = options[i];
				writer.Write("<input type=\"checkbox\" name=\"");
				HttpUtility.HtmlAttributeEncode(namePrefix, writer);
				HttpUtility.HtmlAttributeEncode(name, writer);
				// The '+' suffix makes LoadValues collect the checked values as a string array.
				writer.Write("+\" id=\"");
				// Each box gets the id "<id>_<index>", for example "wizard_step_langs_0", so every
				// label points at its own input.
				HttpUtility.HtmlAttributeEncode(originalId, writer);
				writer.Write("_");
				writer.Write(i);
				writer.Write("\" value=\"");
				HttpUtility.HtmlAttributeEncode(option.Value, writer);
				writer.Write("\" ");
				// A box is checked when its value appears in the stored array, so several can be
				// checked at once.
				if (value != null && Array.IndexOf<string>(value, option.Value) != -1)
				{
					writer.Write("checked=\"checked\" ");
				}
				if (attributes != null)
				{
					WriteAttributes(attributes, exceptions);
				}
				writer.Write("/><label for=\"");
				HttpUtility.HtmlAttributeEncode(originalId, writer);
				writer.Write("_");
				writer.Write(i);
				writer.Write("\">");
				writer.Write(option.Text);
				writer.Write("</label>");
			}
		}

		/// <summary>
		/// Writes HTML markup for editing a selected value with HTML radio button tags.
		/// </summary>
		/// <param name="name">Name part of the control.</param>
		/// <param name="options">List of options.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void RadioButtonList(string name, ListItem[] options, KeyValuePair<string, string>[] attributes)
		{
			string value = Data.GetString(name);
			if (options == null || options.Length == 0)
			{
				return;
			}

			string originalId = GetAttribute(attributes, "id") ?? (idPrefix + name);
			string[] exceptions = attributes == null ? null : new string[5] { "type", "name", "id", "checked", "value" };
			for (int i = 0; i < options.Length; i++)
			{
				if (i != 0)
				{
					writer.Write("<br/>");
				}

				ListItem option = options[i];
				writer.Write("<input type=\"radio\" name=\"");
				HttpUtility.HtmlAttributeEncode(namePrefix, writer);
				HttpUtility.HtmlAttributeEncode(name, writer);
				writer.Write("\" id=\"");
				HttpUtility.HtmlAttributeEncode(originalId, writer);
				writer.Write("_");
				writer.Write(i);
				writer.Write("\" value=\"");
				HttpUtility.HtmlAttributeEncode(option.Value, writer);
				writer.Write("\" ");
				// string.Equals also matches when both the option value and the stored value are
				// null.
				if (string.Equals(option.Value, value))
				{
					writer.Write("checked=\"checked\" ");
				}
				if (attributes != null)
				{
					WriteAttributes(attributes, exceptions);
				}
				writer.Write("/><label for=\"");
				HttpUtility.HtmlAttributeEncode(originalId, writer);
				writer.Write("_");
				writer.Write(i);
				writer.Write("\">");
				writer.Write(option.Text);
				writer.Write("</label>");
			}
		}

		/// <summary>
		/// Creates <see cref="BXWizardStepHtmlControlUIHelperRadioButtonList"/> object to easily write radio button lists.
		/// </summary>
		/// <param name="name">Name part of the control.</param>
		public BXWizardStepHtmlControlUIHelperRadioButtonList RadioButtonList(string name)
		{
			// Each call returns a new object whose button index starts at 0.
			return new BXWizardStepHtmlControlUIHelperRadioButtonList(this, name);
		}

		/// <summary>
		/// Clears the progress bar with specified name.
		/// </summary>
		/// <param name="name">The name of the progress bar.</param>
		/// <param name="clearMaxValues">Clear all maximal values also.</param>
		public void ClearProgressBar(string name, bool clearMaxValues)
		{
			// Without clearMaxValues only current values are reset, so the bar keeps its total and
			// starts again from 0%.
			if (clearMaxValues)
			{
				// The maxima and current values live in State under "<name>.MaxValues" and
				// "<name>.Values", so they survive between steps.
				BXParamsBag<int> maxValues = context.State.Get<BXParamsBag<int>>(name + ".MaxValues");
				if (maxValues != null)
				{
					maxValues.Clear();
				}
			}

			BXParamsBag<int> values = context.State.Get<BXParamsBag<int>>(name + ".Values");
			if (values != null)
			{
				values.Clear();
			}
		}

		/// <summary>
		/// Sets the maximum progress bar value for the specified information.
		/// </summary>
		/// <param name="name">The name of the progress bar.</param>
		/// <param name="key">The value's key or <code>null</code> to update the default value.</param>
		/// <param name="maxValue">Maximum value.</param>
		public void SetProgressBarMaxValue(string name, string key, int maxValue)
		{
			string maxValuesKey = name + ".MaxValues";
			BXParamsBag<int> maxValues = context.State.Get<BXParamsBag<int>>(maxValuesKey);
			if (maxValues == null)
			{
				context.State[maxValuesKey] = maxValues = new BXParamsBag<int>();
			}

			// A null key is stored under "" and acts as the default part of the bar.
			maxValues[key ?? ""] = maxValue;
		}

		/// <summary>
		/// Sets the current progress bar value for the specified information.
		/// </summary>
		/// <param name="name">The name of the progress bar.</param>
		/// <param name="key">The value's key or <code>null</code> to update the default value.</param>
		/// <param name="value">Current value.</param>
		public void SetProgressBarValue(string name, string key, int value)
		{
			string valuesKey = name + ".Values";
			BXParamsBag<int> values = context.State.Get<BXParamsBag<int>>(valuesKey);
			if (values == null)
			{
				context.State[valuesKey] = values = new BXParamsBag<int>();
			}

			// A null key is stored under "" so it pairs with the default maximum set by
			// SetProgressBarMaxValue.
			values[key ?? ""] = value;
		}

		/// <summary>
		/// Creates progress bar for the specified name.
		/// </summary>
		/// <param name="name">The name of the progress bar.</param>
		public void ProgressBar(string name)
		{
			int currentValue = 0;
			int maximumValue = 0;
			BXParamsBag<int> maxValues = context.State.Get<BXParamsBag<int>>(name + ".MaxValues");
			if (maxValues != null)
			{
				BXParamsBag<int> values = context.State.Get<BXParamsBag<int>>(name + ".Values");
				if (values != null)
				{
					// Only parts with a positive maximum count. Each current value is clamped to
					// 0..maximum, so one part cannot push the bar past its share. For example,
					// maxima {a:10, b:30} with values {a:5, b:40} give 5+30 = 35 of 40, which is
					// 87.5%.
					foreach (KeyValuePair<string, int> pair in maxValues)
					{
						if (pair.Value > 0)
						{
							maximumValue += pair.Value;
							currentValue += Math.Max(0, Math.Min(pair.Value, values.Get(pair.Key)));
						}
					}
				}
			}

			// With no positive maxima the bar shows 0% instead of dividing by zero.
			float percent = maximumValue == 0 ? 0 : (100f * currentValue / maximumValue);

			writer.Write("<div id=\"result\">\r\n\t<table border=\"0\" cellspacing=\"0\" cellpadding=\"2\" width=\"100%\">\r\n\t\t<tr>\r\n\t\t\t<td colspan=\"2\"><div id=\"status\"></div></td>\r\n\t\t</tr>\r\n\t\t<tr>\r\n\t\t\t<td width=\"90%\" height=\"10px\">\r\n\t\t\t\t<div style=\"border:1px solid #B9CBDF\">\r\n\t\t\t\t<div id=\"indicator\" style=\"height:10px;");

			// The width and colour are written only for a positive percentage, so an empty bar has
			// no fill.
			if (percent > 0)
			{
				writer.Write(" width: ");
				// Invariant formatting keeps a dot as the decimal separator in the CSS width
				// whatever the server culture. "{0:.##}" keeps at most two decimals, so 87.5 is
				// written as "87.5".
				writer.Write(string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "{0:.##}", percent));
				writer.Write("%; background-color:#B9CBDF");
			}
			writer.Write("\"></div>\r\n\t\t\t\t</div>\r\n\t\t\t</td>\r\n\t\t\t<td width=\"10%\">&nbsp;<span id=\"percent\">");
			// The label truncates toward zero, so 87.5% is shown as "87%".
			writer.Write((int)percent);
			writer.WriteLine("%</span></td>\r\n\t\t</tr>\r\n\t</table>\r\n</div>");
		}

		/// <summary>
		/// Tries to save the inputted file as image using specified settings, if that is valid image.
		/// </summary>
		/// <param name="name">The name of the file.</param>
		/// <param name="settings">The image settings. Might contain numeric values <code>"maxWidth"</code>, <code>"maxHeight"</code> and <code>"maxFileSize"</code> from which to validate.</param>
		/// <param name="errors">Validation errors.</param>
		/// <returns>Image's identifier on success, <code>0</code> on image validation failure.</returns>
		public int SaveImage(string name, BXParamsBag<object> settings, ICollection<string> errors)
		{
			// Missing settings behave as an empty bag, so every limit falls back to 0.
			settings = settings ?? new BXParamsBag<object>();
			int maxFileSize = settings.GetInt("maxFileSize", 0);
			int maxWidth = settings.GetInt("maxWidth", 0);
			int maxHeight = settings.GetInt("maxHeight", 0);

			HttpPostedFile file = data.Get<HttpPostedFile>(name);
			// No file, or a file posted with an empty name, returns 0 without adding any error. A
			// caller cannot tell this apart from a validation failure except through the errors
			// collection.
			if (file == null || string.IsNullOrEmpty(file.FileName))
			{
				return 0;
			}

			BXFile bxFile = new BXFile(file, "wizard_files", "main", null);
			BXFileValidationResult validationResult = bxFile.ValidateAsImage(maxFileSize, maxWidth, maxHeight);
			// The file is saved only after validation succeeds. On failure nothing is stored and 0
			// is returned.
			if (validationResult != BXFileValidationResult.Success)
			{
				BuildErrors(validationResult, file.FileName, maxFileSize, maxWidth, maxHeight, errors);
				return 0;
			}
			else
			{
				bxFile.Save();
				// The identifier is read after Save.
				return bxFile.Id;
			}
		}

		/// <summary>
		/// Copies the file with the specified identifier to the specified path.
		/// </summary>
		/// <param name="fileId">The file's identifier.</param>
		/// <param name="destPhysicalPath">The destination path.</param>
		/// <param name="deleteAfterCopy">Deletes the file after successfull copy.</param>
		/// <returns><code>true</code> on success, <code>false</code> on failure.</returns>
		public bool CopyFile(int fileId, string destPhysicalPath, bool deleteAfterCopy)
		{
			BXFile file = BXFile.GetById(fileId);
			if (file == null)
			{
				return false;
			}
			string srcPhysicalPath = BXPath.MapPath(file.FileVirtualPath);
			// A database record whose physical file is gone counts as a failure. Nothing is copied
			// or deleted in that case.
			if (!System.IO.File.Exists(srcPhysicalPath))
			{
				return false;
			}

			// The destination folder is created first so the copy does not fail on a missing
			// directory. An existing destination file is overwritten.
			Directory.CreateDirectory(Path.GetDirectoryName(destPhysicalPath));
			File.Copy(srcPhysicalPath, destPhysicalPath, true);
			// The source record is deleted only after the copy has finished without an exception.
			if (deleteAfterCopy)
			{
				file.Delete();
			}

			return true;
		}
		#endregion

		#region Internal Helper methods
		private void BuildErrors(BXFileValidationResult result, string fileName, int maxFileSize, int maxWidth, int maxHeight, ICollection<string> errors)
		{
			// Earlier errors are discarded, so the collection holds at most the one message built
			// here.
			if (errors.Count > 0)
			{
				errors.Clear();
			}
			if (result == BXFileValidationResult.Success)
			{
				return;
			}

			StringBuilder sb = new StringBuilder();
			// Several flags can be set at once. Their messages are joined with ", " in a fixed
			// order: type, extension, image, size, then dimensions.
			if ((result & BXFileValidationResult.InvalidContentType) == BXFileValidationResult.InvalidContentType)
			{
				sb.Append(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectType", true));
			}
			if ((result & BXFileValidationResult.InvalidExtension) == BXFileValidationResult.InvalidExtension)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				sb.Append(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectExtension", true));
			}
			if ((result & BXFileValidationResult.InvalidImage) == BXFileValidationResult.InvalidImage)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				sb.Append(BXMain.GetModuleMessage("UI", "UploadImage.Incorrect", true));
			}
			if ((result & BXFileValidationResult.InvalidSize) == BXFileValidationResult.InvalidSize)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				sb.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectSize", true), HttpUtility.HtmlEncode(BXStringUtility.BytesToString(maxFileSize)));
			}
			// When both limits are positive, one combined dimensions message replaces the separate
			// width and height messages.
			if (maxWidth > 0 && maxHeight > 0)
			{
				if ((result & (BXFileValidationResult.InvalidHeight | BXFileValidationResult.InvalidWidth)) != 0)
				{
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					sb.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectDimensions", true), maxWidth, maxHeight);
				}
			}
			else
			{
				if ((result & BXFileValidationResult.InvalidWidth) != 0)
				{
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					sb.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectWidth", true), maxWidth);
				}
				if ((result & BXFileValidationResult.InvalidHeight) != 0)
				{
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					sb.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectHeight", true), maxHeight);
				}
			}

			// The final message formats the file name with the joined reasons.
			errors.Add(String.Format(BXMain.GetModuleMessage("UI", "FileCantBeUploaded", true), fileName, sb.ToString()));
		}

		#endregion
	}


	/// <summary>
	/// This component allows to extend internal rendering for specified RADIO BUTTON LIST using BXWizardStepHtmlControlUIHelper.
	/// </summary>
	public sealed class BXWizardStepHtmlControlUIHelperRadioButtonList : IDisposable
	{
		#region Fields
		private BXWizardStepHtmlControlUIHelper ui;
		private string name;
		/// <summary>
		/// The running index gives each button that has no explicit id the id
		/// "&lt;prefix&gt;&lt;name&gt;_&lt;index&gt;".
		/// </summary>
		private int i;

		#endregion



		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXWizardStepHtmlControlUIHelperRadioButtonList"/> class.
		/// </summary>
		/// <param name="ui">The UI helper.</param>
		/// <param name="name">Name part of the control.</param>
		public BXWizardStepHtmlControlUIHelperRadioButtonList(BXWizardStepHtmlControlUIHelper ui, string name)
		{
			this.ui = ui;
			this.name = name;
		}
		#endregion



		#region Public methods
		/// <summary>
		/// Renders the next radio button.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="value">The value.</param>
		/// <param name="attributes">HTML attributes.</param>
		public void RadioButton(string text, string value, KeyValuePair<string, string>[] attributes)
		{
			string selected = ui.Data.GetString(name);
			// An explicit id attribute overrides the generated one, but the index still advances.
			string originalId = BXWizardStepHtmlControlUIHelper.GetAttribute(attributes, "id") ?? ui.idPrefix + name + "_" + i;
			string[] exceptions = attributes == null ? null : new string[5] { "type", "name", "id", "checked", "value" };

			ui.writer.Write("<input type=\"radio\" name=\"");
			HttpUtility.HtmlAttributeEncode(ui.namePrefix, ui.writer);
			HttpUtility.HtmlAttributeEncode(name, ui.writer);
			ui.writer.Write("\" id=\"");
			HttpUtility.HtmlAttributeEncode(originalId, ui.writer);
			ui.writer.Write("\" value=\"");
			HttpUtility.HtmlAttributeEncode(value, ui.writer);
			ui.writer.Write("\" ");
			if (string.Equals(value, selected))
			{
				ui.writer.Write("checked=\"checked\" ");
			}
			if (attributes != null)
			{
				ui.WriteAttributes(attributes, exceptions);
			}
			ui.writer.Write("/><label for=\"");
			HttpUtility.HtmlAttributeEncode(originalId, ui.writer);
			ui.writer.Write("\">");
			ui.writer.Write(text);
			ui.writer.Write("</label>");

			// The index advances per call, so buttons must be rendered in the order their ids
			// should follow.
			i++;
		}

		/// <summary>
		/// Dispose has nothing to release. It only lets callers wrap a group of buttons in a using
		/// block.
		/// </summary>
		void IDisposable.Dispose()
		{
		}
		#endregion
	}
}
