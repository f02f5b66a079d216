using System;

namespace Nordenex.UI
{
	/// <summary>
	/// Arguments of BXPageAsDialogBaseAdapter.ButtonClick: the button that was pressed.
	/// </summary>
	public class BXPageAsDialogButtonClickEventArgs : EventArgs
	{
		public BXPageAsDialogButtonClickEventArgs(BXPageAsDialogButtonEntry buttonEntry)
		{
		}
	}
}
