using System;

namespace Nordenex
{
	/// <summary>
	/// Shows the values of a custom property on public pages.
	/// </summary>
	public abstract class BXCustomTypePublicView
	{
		private BXCustomProperty property;
		private BXCustomField field;

		public BXCustomProperty Property
		{
			get { return property; }
		}

		public BXCustomField Field
		{
			get { return this.field; }
		}

		public virtual void Init(BXCustomProperty property, BXCustomField field)
		{
			this.property = property;
			this.field = field;
		}

		/// <summary>
		/// True when there is nothing to show.
		/// </summary>
		public virtual bool IsEmpty
		{
			get { return property == null || property.Values == null || property.Values.Count == 0; }
		}

		public abstract string GetHtml(string separatorHtml);
	}
}
