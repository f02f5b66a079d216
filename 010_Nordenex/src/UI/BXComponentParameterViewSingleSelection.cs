/*
 * Shows a single-choice parameter as an HTML select and carries the chosen value between the
 * component and the form. SettingsFromComponent loads the stored value and the option list. Then
 * LoadPostData, or LoadData with a parameter bag, replaces the value and reports whether it
 * changed. SettingsToComponent writes it back unless SuppressSettingsToComponent is set. Both the
 * posted field and the bag are keyed by UniqueID, which is also the select's name.
 */
namespace Nordenex.UI
{
	using System;
	using System.Collections.Specialized;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	using Nordenex.Components;
	using Nordenex.DataTypes;
	using Nordenex.Components.Editor;

	/// <summary>
	/// Editor for a single-selection parameter: one drop-down of the values declared by the
	/// parameter definition, whose id is the view's ClientID.
	/// </summary>
	public class BXComponentParameterViewSingleSelection
		: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		/// <summary>
		/// Stays null until SettingsFromComponent or LoadData sets it; SelectedValue reads null as
		/// the empty string.
		/// </summary>
		private string _selectedValue = null;
		/// <summary>
		/// When this is null, RenderControl writes a select with no options.
		/// </summary>
		private ListItem[] _values = null;

		public BXComponentParameterViewSingleSelection(
			BXComponent component, string parameterKey
			)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.SingleSelection; }
		}

		private string SelectedValue
		{
			get { return _selectedValue ?? string.Empty; }
		}

		protected override void SettingsFromComponent()
		{
			string parameterKey = this.ParameterKey;

			// A parameter the component does not hold becomes the empty string, so no option is
			// marked selected unless one has an empty value.
			this._selectedValue = this.Component.Parameters.ContainsKey(parameterKey) ? this.Component.Parameters[parameterKey] : string.Empty;
			this._values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(this.Component, parameterKey);
		}

		protected override void SettingsToComponent()
		{
			if (this.SuppressSettingsToComponent)
				return;

			// SelectedValue never returns null, so an unset view stores the empty string.
			this.Component.Parameters[this.ParameterKey] = this.SelectedValue;
		}

		private bool LoadData(string dataStr)
		{
			// A missing posted value (null) counts as empty. For example, a stored "list" compared
			// with a posted "list" gives false, and nothing is assigned.
			bool changed = !string.Equals(dataStr ?? string.Empty, this.SelectedValue, StringComparison.InvariantCulture);

			if (changed == true)
				this._selectedValue = dataStr ?? string.Empty;

			return changed;
		}

		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");

			// A bag without this UniqueID loads the empty string, which clears a previously
			// non-empty selection and returns true.
			return LoadData((paramsBag.ContainsKey(this.UniqueID)) ? paramsBag[this.UniqueID] : string.Empty);
		}

		#region IPostBackDataHandler Members

		bool IPostBackDataHandler.LoadPostData(
			string postDataKey, NameValueCollection postCollection
			)
		{
			this.ArePostDataReceived = true;
			// The flag is true only when the posted value differed from the current one.
			this.AreSettingsLoadedFromPostData = this.LoadData(postCollection[postDataKey]);
			return this.AreSettingsLoadedFromPostData;
		}

		/// <summary>
		/// No change event is raised; callers learn of a change from AreSettingsLoadedFromPostData.
		/// </summary>
		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.WriteLine();
			writer.WriteBeginTag("select");
			// The id is the same ClientID that GetClientID returns, so client-side actions can
			// find this select.
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(this.ClientID));
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(this.UniqueID));
			writer.WriteAttribute("class", "bx-select-parameter");
			this.RenderAttributes(writer);
			writer.Write(HtmlTextWriter.TagRightChar);

			int l = (this._values != null) ? this._values.Length : 0;
			for (int i = 0; i < l; i++)
			{
				writer.WriteLine();

				ListItem li = this._values[i];

				writer.WriteBeginTag("option");
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(li.Value));
				// With rendering of settings suppressed, no option carries selected, and the
				// browser shows the first option.
				if (this.SuppressComponentSettingsRendering == false
					&& string.Equals(li.Value, this._selectedValue, StringComparison.InvariantCulture))
				{
					writer.WriteAttribute("selected", "selected");
				}
				writer.Write(HtmlTextWriter.TagRightChar);

				// The option text is HTML-encoded; the value above is attribute-encoded.
				writer.Write(HttpUtility.HtmlEncode(li.Text));

				writer.WriteEndTag("option");
			}

			writer.WriteLine();
			writer.WriteEndTag("select");
		}

		#region IParamClientSideActionParticipantControl Members

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return this.ClientID;
		}

		#endregion
	}
}
