/*
 * Shows a yes/no parameter as one HTML check box and keeps its state in a bool.
 * SettingsFromComponent reads the stored value. LoadPostData or LoadData with a bag then set the
 * bool from whether any value arrived, returning true on a change. SettingsToComponent writes the
 * bool back as text unless suppressed. The box is named by UniqueID, so the post and the bag use
 * the same key.
 */
namespace Nordenex.UI
{
	using System;
	using System.Collections.Specialized;
	using System.Web;
	using System.Web.UI;

	using Nordenex.Components;
	using Nordenex.DataTypes;
	using Nordenex.Components.Editor;

	/// <summary>
	/// Editor for a yes/no parameter: one check box, whose id is the view's ClientID, stored in the
	/// component as bool.ToString() like BXParamYesNo stores its default.
	/// </summary>
	public class BXComponentParameterViewYesNo
		: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		private bool _checked = false;

		public BXComponentParameterViewYesNo(
			BXComponent component, string parameterKey
			)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.YesNo; }
		}

		protected override void SettingsFromComponent()
		{
			// A missing or unreadable parameter reads as false.
			this._checked = this.Component.Parameters.GetBool(this.ParameterKey, false);
		}

		protected override void SettingsToComponent()
		{
			if (this.SuppressSettingsToComponent)
				return;

			// Stored as "True" or "False".
			this.Component.Parameters[this.ParameterKey] = this._checked.ToString();
		}

		/// <summary>
		/// An unchecked box posts nothing, so a missing or empty value means "no".
		/// </summary>
		private bool LoadData(string dataStr)
		{
			// Any non-empty value counts as checked. The box posts "Y", but "0" would also load as
			// true.
			bool loaded = !string.IsNullOrEmpty(dataStr);
			// For example, _checked true with nothing posted gives loaded false, so changed is
			// true and the box becomes unchecked.
			bool changed = (loaded != this._checked);

			if (changed == true)
				this._checked = loaded;

			return changed;
		}

		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");

			// A bag without this UniqueID means unchecked.
			return LoadData((paramsBag.ContainsKey(this.UniqueID)) ? paramsBag[this.UniqueID] : string.Empty);
		}

		#region IPostBackDataHandler Members

		bool IPostBackDataHandler.LoadPostData(
			string postDataKey, NameValueCollection postCollection
			)
		{
			this.ArePostDataReceived = true;
			// True only when the checked state actually flipped.
			this.AreSettingsLoadedFromPostData = this.LoadData(postCollection[postDataKey]);
			return this.AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// An unchecked box is absent from the post; ask for LoadPostData anyway.
			if (this.Page != null)
				this.Page.RegisterRequiresPostBack(this);
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.WriteLine();
			writer.WriteBeginTag("input");
			writer.WriteAttribute("type", "checkbox");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(this.ClientID));
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(this.UniqueID));
			// This is the value a checked box posts; LoadData only tests that it is non-empty.
			writer.WriteAttribute("value", "Y");
			// When rendering of settings is suppressed, the box is always written unchecked.
			if (this.SuppressComponentSettingsRendering == false && this._checked)
				writer.WriteAttribute("checked", "checked");
			this.RenderAttributes(writer);
			writer.Write(" />");
		}

		#region IParamClientSideActionParticipantControl Members

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return this.ClientID;
		}

		#endregion
	}
}
