using System;

namespace Nordenex.UI
{
	/// <summary>
	/// Arguments of BXPageAsDialogBaseAdapter.ButtonClick: the button that was pressed.
	/// </summary>
	public class BXPageAsDialogButtonClickEventArgs : EventArgs
	{
		private BXPageAsDialogButtonEntry buttonEntry;

		public BXPageAsDialogButtonClickEventArgs(BXPageAsDialogButtonEntry buttonEntry)
		{
			this.buttonEntry = buttonEntry;
		}

		public BXPageAsDialogButtonEntry ButtonEntry
		{
			get { return this.buttonEntry; }
		}
	}
}
