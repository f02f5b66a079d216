using System;
using System.Collections.ObjectModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Finds the rows of a BXGridView whose editors were changed by the user, so only those rows
	/// are saved.
	/// </summary>
	public abstract class BXGridViewDirtyfier
	{
		/// <summary>
		/// Adds the indices of the dirty rows that are not in the list yet.
		/// </summary>
		public abstract void FillDirtyRows(Collection<int> dirtyRows);

		/// <summary>
		/// Index of the grid row that holds the control, or -1.
		/// </summary>
		protected static int GetRowIndex(Control control)
		{
			for (Control c = control; c != null; c = c.NamingContainer)
			{
				GridViewRow row = c as GridViewRow;
				if (row != null)
					return row.RowIndex;
			}
			return -1;
		}

		protected static void AddRow(Collection<int> dirtyRows, int rowIndex)
		{
			if (rowIndex >= 0 && !dirtyRows.Contains(rowIndex))
				dirtyRows.Add(rowIndex);
		}
	}
}
