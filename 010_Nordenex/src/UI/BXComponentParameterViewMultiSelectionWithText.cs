/*
 * Edits a multi-selection parameter that also accepts free-text values, stored on the component as
 * CSV with null or empty entries dropped. RenderControl shows a multiple-select list of the known
 * values with the current ones marked. Selected values not among the known items appear as
 * prefilled text boxes, followed by one blank text box and a "+" button that adds more. The select
 * and every text box share UniqueID as their name, so the browser posts them together and they
 * arrive as a single comma-separated string. LoadData splits that string, drops empty entries and
 * replaces the selection when ArrayDiff reports anything added or removed.
 */
namespace Nordenex.UI
{
	using System;
	using System.ComponentModel;
	using System.Collections.Specialized;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	using Nordenex.Components;
	using Nordenex.DataTypes;
	using Nordenex.Services.Text;
	using Nordenex.Components.Editor;

	public class BXComponentParameterViewMultiSelectionWithText
		: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		private string[] _selectedValues = null;
		private ListItem[] _values = null;

		public BXComponentParameterViewMultiSelectionWithText(
			BXComponent component, string parameterKey
			)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.MultiSelectionWithText; }
		}

		public string[] SelectedValues
		{
			get
			{
				if (_selectedValues == null)
					_selectedValues = new string[] { };
				return _selectedValues;
			}
			// Every assignment filters out null or empty entries, including the one made by
			// LoadData.
			set { _selectedValues = BXComponentParameterViewHelper.RemoveNullOrEmpty(value); }
		}

		public ListItem[] Values
		{
			get
			{
				if (_values == null)
					_values = new ListItem[]{ };
				return _values;
			}
		}

		protected override void SettingsFromComponent()
		{
			string parameterKey = this.ParameterKey;
			
			string selected = this.Component.Parameters.ContainsKey(parameterKey) ? this.Component.Parameters[parameterKey] : string.Empty;
			// Null when the parameter is missing or empty; the setter then normalizes it.
			string[] selectedArray = (string.IsNullOrEmpty(selected) == false) ? BXStringUtility.CsvToList(selected).ToArray() : null;

			this.SelectedValues = selectedArray;

			this._values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(this.Component, parameterKey);
		}

		protected override void SettingsToComponent()
		{
			if (this.SuppressSettingsToComponent)
				return;

			string parameterKey = this.ParameterKey;
			string[] arr = this.SelectedValues;

			// The getter never returns null, so reading Length is safe here.
			this.Component.Parameters[parameterKey] = (
				(arr.Length > 0) ? BXStringUtility.ListToCsv(arr) : string.Empty
				);
		}

		private bool LoadData(string dataStr)
		{
			// Blank text boxes post empty entries. For example "a,x," splits to ["a","x",""] and
			// is reduced to ["a","x"].
			string[] loadedData = BXComponentParameterViewHelper.RemoveNullOrEmpty(
				(string.IsNullOrEmpty(dataStr) == false) ? dataStr.Split(new char[] { ',' }) : null
				);

			string[] removed, added;
			BXComponentParameterViewHelper.ArrayDiff(_selectedValues, loadedData, out removed, out added);

			// The selection is replaced only when ArrayDiff reports removed or added values.
			bool changed = (removed.Length > 0 || added.Length > 0);

			if (changed == true)
				this.SelectedValues = loadedData;

			return changed;
		}

		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");

			// A missing key is treated as an empty string and clears the selection.
			return LoadData((paramsBag.ContainsKey(this.UniqueID)) ? paramsBag[this.UniqueID] : string.Empty);
		}

		#region IPostBackDataHandler Members

		bool IPostBackDataHandler.LoadPostData(
			string postDataKey, NameValueCollection postCollection
			)
		{
			this.ArePostDataReceived = true;
			this.AreSettingsLoadedFromPostData = this.LoadData(postCollection[postDataKey]);
			return this.AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.WriteLine();
			writer.WriteBeginTag("div");
			
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(this.ClientID));
			
			// Writes this control's own attributes onto the wrapper div.
			this.RenderAttributes(writer);
			writer.Write(HtmlTextWriter.TagRightChar);

			writer.WriteBeginTag("select");
			
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(this.ClientID + this.ClientIDSeparator + "Select"));
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(this.UniqueID));
			writer.WriteAttribute("class", "bx-select-parameter");
			writer.WriteAttribute("size", "5");
			writer.WriteAttribute("multiple", "multiple");
			writer.Write(HtmlTextWriter.TagRightChar);
			
			int l = (this._values != null) ? this._values.Length : 0;
			for (int i = 0; i < l; i++)
			{
				writer.WriteLine();

				ListItem li = this._values[i];

				writer.WriteBeginTag("option");
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(li.Value));

				// With SuppressComponentSettingsRendering set, no option is marked selected and no
				// prefilled text boxes are produced below, so the current settings are not shown.
				if (this.SuppressComponentSettingsRendering == false 
					&& BXComponentParameterViewHelper.FindIndexInArray(li.Value, this._selectedValues) >= 0)
				{
					writer.WriteAttribute("selected", "selected");
				}
				writer.Write(HtmlTextWriter.TagRightChar);

				writer.Write(HttpUtility.HtmlEncode(li.Text));

				writer.WriteEndTag("option");
			}

			writer.WriteLine();
			writer.WriteEndTag("select");

			writer.WriteLine();
			writer.WriteBeginTag("br");
			writer.Write(" />");

			writer.WriteLine();
			// Selected values that match no known item value each get their own prefilled text
			// box, so free-text entries survive a round trip.
			string[] added = (this.SuppressComponentSettingsRendering == false) ?
				BXComponentParameterViewHelper.ArrayDiffAdded(
					BXComponentParameterViewHelper.ConvertToStringArray(this._values), this._selectedValues
					) :
				null;
			int anl = (added != null) ? added.Length : 0;
			for (int i = 0; i < anl; i++)
			{
				writer.WriteLine();
				writer.WriteBeginTag("input");
				writer.WriteAttribute("type", "text");
				writer.WriteAttribute("class", "bx-input-parameter");
				writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(this.UniqueID));
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(added[i]));
				writer.Write(" />");
				writer.WriteBeginTag("br");
				writer.Write(" />");
			}

			writer.WriteLine();
			writer.WriteBeginTag("input");
			writer.WriteAttribute("type", "text");
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(this.UniqueID));
			writer.Write(" />");

			writer.WriteLine();
			writer.WriteBeginTag("input");
			writer.WriteAttribute("type", "button");
			writer.WriteAttribute("value", "+");
			// Each click inserts a line break and a new text box named UniqueID before the button,
			// so added entries post together with the rest.
			writer.WriteAttribute("onclick", HttpUtility.HtmlAttributeEncode(string.Format(
				"this.parentNode.insertBefore(window.document.createElement('BR'), this); " +
					"var inp = window.document.createElement('INPUT'); inp.type = 'text'; inp.name = '{0}'; " +
					"this.parentNode.insertBefore(inp, this);"
					, UniqueID
				)));
			writer.Write(" />");
			writer.WriteBeginTag("br");
			writer.Write(" />");

			writer.WriteEndTag("div");
		}

		#region IParamClientSideActionParticipantControl Members

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return this.ClientID;
		}

		#endregion
	}
}
