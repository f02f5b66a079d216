using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex
{
	/// <summary>
	/// Edits the value of a custom field on public pages: loads a property, renders its inputs
	/// and saves the posted value into a property collection; problems go to the error list when one is given.
	/// </summary>
	public abstract class BXCustomTypePublicEdit
	{
		private BXCustomField field;

		public BXCustomField Field
		{
			get { return this.field; }
		}

		public virtual void Init(BXCustomField field)
		{
			this.field = field;
		}

		public abstract void Load(BXCustomProperty property);

		public abstract void Render(string uniqueId, string clientId, HtmlTextWriter writer);

		/// <summary>
		/// Reads the posted value and stores it in the collection under the field's name.
		/// </summary>
		public abstract void DoSave(string uniqueId, BXCustomPropertyCollection storage, ICollection<string> errors);
	}
}
