using System;

namespace SiteUpdater
{
	/// <summary>
	/// Carries the text of an error that happened while the updater configuration was saved.
	/// </summary>
	public class BXUpdaterConfigErrorEventArgs : EventArgs
	{
		private string message;

		public BXUpdaterConfigErrorEventArgs(string message)
		{
			this.message = message;
		}

		public string Message
		{
			get { return message; }
		}
	}
}
