using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Marks a row dirty when one of its editors raises its change event (DoChange is attached to
	/// SelectedIndexChanged, TextChanged and CheckedChanged).
	/// </summary>
	public class BXGridViewOnChangeDirtyfier : BXGridViewDirtyfier
	{
		private List<int> changedRows = new List<int>();

		public void DoChange(object sender, EventArgs e)
		{
			int rowIndex = GetRowIndex(sender as Control);
			if (rowIndex >= 0 && !this.changedRows.Contains(rowIndex))
				this.changedRows.Add(rowIndex);
		}

		public override void FillDirtyRows(Collection<int> dirtyRows)
		{
			foreach (int rowIndex in this.changedRows)
				AddRow(dirtyRows, rowIndex);
			this.changedRows.Clear();
		}
	}
}
