/*
 * Edits a "double list" parameter, an ordered selection picked from available items. The selection
 * is stored on the component as CSV, and the available items come from the parameter definition
 * via a helper. RenderControl emits an empty placeholder div plus a script that builds the
 * client-side widget from the items, the selection, localized captions and the AllowDuplicates
 * flag; the widget posts its value under UniqueID. Post data or a params bag arrives as a
 * comma-separated string, and LoadData replaces the selection only when it differs.
 * GetRegistratorConstructionScript builds the same widget from registration options through a
 * register function that fills in only the custom data that is missing.
 */
namespace Nordenex.UI
{
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Text;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	using Nordenex.Components;
	using Nordenex.DataTypes;
	using Nordenex.Services;
	using Nordenex.Services.Text;
	using Nordenex.Components.Editor;
	using Nordenex.Services.Js;

	public class BXComponentParameterViewDoubleList
		: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		private string[] _selectedValues = null;
		private ListItem[] _values = null;

		public BXComponentParameterViewDoubleList(
			BXComponent component, string parameterKey
			)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.DoubleList; }
		}

		public string[] SelectedValues
		{
			get
			{
				// Never returns null: a missing selection reads as an empty array.
				if (_selectedValues == null)
					_selectedValues = new string[]{ };
				return _selectedValues;
			}
			// Stored as given, so null is allowed and reads back as empty.
			set { _selectedValues = value; }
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

		private bool LoadData(string dataStr)
		{
			// Counts are compared first, then elements in order. For current ["a","b"]: "a,b" is
			// unchanged, while "b,a" or "a" counts as a change, so order matters.
			int sl = (_selectedValues != null) ? _selectedValues.Length : 0;
			// Splitting does not trim or drop entries. An empty string yields null, so a cleared
			// selection is stored as null.
			string[] loadedData = (string.IsNullOrEmpty(dataStr) == false) ? dataStr.Split(new char[]{ ',' }) : null;

			bool changed = sl != ((loadedData != null) ? loadedData.Length : 0);

			if (changed == false)
			{
				for (int i = 0; i < sl; i++)
				{
					if (string.Equals(_selectedValues[i], loadedData[i], StringComparison.InvariantCulture) == false)
					{
						changed = true;
						break;
					}
				}
			}

			if (changed == true)
				_selectedValues = loadedData;

			return changed;
		}

		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");

			// A missing key is treated as an empty string and clears any current selection.
			return LoadData((paramsBag.ContainsKey(this.UniqueID)) ? paramsBag[this.UniqueID] : string.Empty);
		}

		#region IPostBackDataHandler Members

		bool IPostBackDataHandler.LoadPostData(
			string postDataKey, NameValueCollection postCollection
			)
		{
			this.ArePostDataReceived = true;
			// The result becomes AreSettingsLoadedFromPostData, so it is true only if the posted
			// selection differs.
			this.AreSettingsLoadedFromPostData = this.LoadData(postCollection[postDataKey]);
			return this.AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion

		private static string[] GetSelectedValues(BXComponent component, string parameterKey)
		{
			if (component == null)
				throw new ArgumentNullException("component");
			if (string.IsNullOrEmpty(parameterKey))
				throw new ArgumentException("Is not assigned!", "parameterKey");

			// Returns null rather than an empty array when the parameter is missing or empty.
			string selected = component.Parameters.ContainsKey(parameterKey) ? component.Parameters[parameterKey] : string.Empty;
			List<string> selectedList = (string.IsNullOrEmpty(selected) == false) ? BXStringUtility.CsvToList(selected) : null;

			return (selectedList != null) ? selectedList.ToArray() : null;
		}

		protected override void SettingsFromComponent()
		{
			string parameterKey = this.ParameterKey;

			this._selectedValues = GetSelectedValues(this.Component, parameterKey);
			this._values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(this.Component, parameterKey);
		}

		protected override void SettingsToComponent()
		{
			if (this.SuppressSettingsToComponent)
				return;

			string parameterKey = this.ParameterKey;

			// A null or empty selection is written as an empty string, not as empty CSV.
			this.Component.Parameters[parameterKey] = (
				(this._selectedValues != null && this._selectedValues.Length > 0) ?
					BXStringUtility.ListToCsv(_selectedValues) : string.Empty
				);
		}

		internal static string GetRegistratorConstructionScript(BXComponentParameterViewRegistrationOptions options)
		{
			if (options == null)
				throw new ArgumentNullException("options");

			StringBuilder sb = new StringBuilder();

			// Defaults used when SkipValueHandling is set: empty items and selection.
			string items = "[]";
			string sel = "[]";
			string captions = "{}";

			sb = new StringBuilder();
			sb.Append('{');

			sb.Append("HeaderAvailable:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.AvailableFields")) + "\",");
			sb.Append("HeaderSelected:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.SelectedFields")) + "\",");
			sb.Append("TitleUp:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveUp")) + "\",");
			sb.Append("TitleDown:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveDown")) + "\",");
			sb.Append("TitleRemove:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Kernel.Delete")) + "\"");

			sb.Append('}');

			captions = sb.ToString();

			BXComponent component = options.Component;
			if (component == null)
				throw new InvalidOperationException("Component is not found!");

			string parameterKey = options.ParameterName;

			if ((options.Flags & BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling) != BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling)
			{
				// The builder is reused; setting Length to 0 clears it before each JSON fragment.
				sb.Length = 0;
				BXComponentParameterViewHelper.ParameterValuesToJsonArray(component, parameterKey, sb);
				items = sb.ToString();

				sb.Length = 0;
				BXComponentParameterViewHelper.ArrayToJson(GetSelectedValues(component, parameterKey), sb);
				sel = sb.ToString();
			}

			// The cast throws if the definition under this name is not a BXParamDoubleList.
			BXParamDoubleList parameter = (BXParamDoubleList)component.ParamsDefinition[options.ParameterName];

			sb.Length = 0;
			// Braces are doubled because of AppendFormat. Each customData key is set only if
			// absent, so data already supplied by the client takes precedence over these server
			// values.
			sb.AppendFormat(
				"{{ register: function(options){{ "
					+ "if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions)) return null; "
						+ "var customData = options.getCustomData(); "
						+ "if(!(\"Items\" in customData)) customData[\"Items\"] = {0}; "
						+ "if(!(\"SelectedValues\" in customData)) customData[\"SelectedValues\"] = {1}; "
						+ "if(!(\"Captions\" in customData)) customData[\"Captions\"] = {2}; "
						+ "if (!(\"AllowDuplicates\" in customData)) customData[\"AllowDuplicates\"] = {3}; "
							+ "return Nordenex.ComponentParameterViewDoubleList.create(options); "
				+ "}} }}",
				items, sel, captions, parameter.AllowDuplicates ? "true" : "false"
				);

			return sb.ToString();
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			string itemsAsJson = string.Empty;
			string selectedValuesAsJson = string.Empty;
			string captionsAsJson = string.Empty;

			StringBuilder sb = new StringBuilder();

			#region Values -> itemsAsJson
			sb.Append('[');
			// A null item array renders as "[]".
			int l = (this._values != null) ? this._values.Length : 0;
			for (int i = 0; i < l; i++)
			{
				if (i != 0)
					sb.Append(',');
				ListItem li = this._values[i];
				// Each item becomes {text, value}, with both strings JS-encoded.
				sb.AppendFormat("{{ text:\"{0}\", value:\"{1}\" }}", BXJSUtility.Encode(li.Text), BXJSUtility.Encode(li.Value));
			}
			sb.Append(']');
			itemsAsJson = sb.ToString();
			#endregion

			#region SelectedValues -> selectedValuesAsJson
			sb.Length = 0; // clear
			sb.Append('[');
			l = (this._selectedValues != null) ? this._selectedValues.Length : 0;
			for (int i = 0; i < l; i++)
			{
				if (i != 0)
					sb.Append(',');
				sb.AppendFormat("\"{0}\"", BXJSUtility.Encode(this._selectedValues[i]));
			}
			sb.Append(']');
			selectedValuesAsJson = sb.ToString();
			#endregion

			#region Captions mapping -> captionsAsJson
			sb.Length = 0; // clear

			sb.Append('{');

			sb.Append("HeaderAvailable:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.AvailableFields")) + "\",");
			sb.Append("HeaderSelected:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.SelectedFields")) + "\",");
			sb.Append("TitleUp:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveUp")) + "\",");
			sb.Append("TitleDown:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveDown")) + "\",");
			sb.Append("TitleRemove:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Kernel.Delete")) + "\"");

			sb.Append('}');

			captionsAsJson = sb.ToString();

			#endregion

			#region Rendering
			// The script finds this placeholder by ID, so the div has to be written before the
			// script.
			string plhId = this.ClientID + this.ClientIDSeparator + "PlaceHolder";
			writer.AddAttribute(HtmlTextWriterAttribute.Id, plhId);
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();

			writer.WriteBeginTag("script");
			writer.WriteAttribute("type", "text/javascript");
			writer.Write('>');
			// Arguments: {0} the control's ClientID, {1} UniqueID as the name of the widget's
			// value input (so the selection posts back under this control's key), {5} the
			// placeholder, {6} the component's ClientID, and {7} the parameter key.
			writer.WriteLine(
				"Nordenex.ComponentParameterViewDoubleList.create(Nordenex.ComponentParameterRegistrationOptions.create(\"{6}\", \"{7}\", "
					+ "\"{0}\", "
						+ "document.getElementById(\"{5}\"), "
							+ "true, "
								+ "{{ NameForValueInput:\"{1}\", Items:{2}, SelectedValues:{3}, Captions:{4}, AllowDuplicates:{8} }} ));"
				,
				this.ClientID, this.UniqueID, itemsAsJson, selectedValuesAsJson, captionsAsJson, plhId, this.Component.ClientID, this.ParameterKey,
				((BXParamDoubleList)this.Component.ParamsDefinition[this.ParameterKey]).AllowDuplicates ? "true" : "false"
				);
			writer.WriteEndTag("script");

			#endregion
		}

		#region IParamClientSideActionParticipantControl Members

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return this.ClientID;
		}

		#endregion
	}
}
