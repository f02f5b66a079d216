using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Rows of editors that cannot report changes (custom type editors) are always saved.
	/// </summary>
	public class BXGridViewAlwaysDirtyfier : BXGridViewDirtyfier
	{
		private List<Control> controls = new List<Control>();

		public void AddControl(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");
			this.controls.Add(control);
		}

		public override void FillDirtyRows(Collection<int> dirtyRows)
		{
			foreach (Control control in this.controls)
				AddRow(dirtyRows, GetRowIndex(control));
		}
	}
}
