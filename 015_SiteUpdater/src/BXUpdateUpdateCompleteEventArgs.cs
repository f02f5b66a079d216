/*
 * Carries the outcome of an update of the update system: whether it succeeded and, if it failed,
 * the exception and error text, each set and read with no checks.
 */
using System;

namespace SiteUpdater
{
	/// <summary>
	/// Outcome of an update of the update system itself.
	/// </summary>
	public class BXUpdateUpdateCompleteEventArgs : EventArgs
	{
		/// <summary>
		/// Defaults to false, so event arguments that never set it report a failed update.
		/// </summary>
		private bool updateSucceeded;
		private Exception failureException;
		private string errorMessage;

		public bool UpdateSucceeded
		{
			get { return updateSucceeded; }
			set { updateSucceeded = value; }
		}

		public Exception FailureException
		{
			get { return failureException; }
			set { failureException = value; }
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
			set { errorMessage = value; }
		}
	}
}
