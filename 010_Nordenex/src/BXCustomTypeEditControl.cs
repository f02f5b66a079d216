using System;
using System.Web.UI;

namespace Nordenex
{
	/// <summary>
	/// Control-panel editor of a custom field value (what BXCustomType.Edit returns): the type's
	/// public editor hosted in a control, rendered under the control's ids and saved from what was
	/// posted under them.
	/// </summary>
	public class BXCustomTypeEditControl : Control, IBXCustomTypeEdit
	{
		private BXCustomType type;
		private BXCustomTypePublicEdit editor;

		public BXCustomTypeEditControl(BXCustomType type)
		{
			this.type = type;
		}

		public string ValidationGroup { get; set; }

		public void Initialize(BXCustomField currentField, BXCustomProperty propertyValue)
		{
			editor = type.CreatePublicEditor();
			editor.Init(currentField);
			editor.Load(propertyValue);
		}

		/// <summary>
		/// Saves nothing until Initialize has named the field.
		/// </summary>
		public void Save(BXCustomPropertyCollection storage)
		{
			if (editor != null)
				editor.DoSave(UniqueID, storage, null);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (editor != null)
				editor.Render(UniqueID, ClientID, writer);
		}
	}
}
