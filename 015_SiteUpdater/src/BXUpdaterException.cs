using System;
using System.Collections.Generic;

namespace SiteUpdater
{
	/// <summary>
	/// Raised when the update server refuses a request or an update cannot be installed; Errors
	/// lists the reasons when they are known.
	/// </summary>
	public class BXUpdaterException : Exception
	{
		private List<BXUpdaterError> errors;

		public BXUpdaterException(string message)
			: base(message)
		{
		}

		public BXUpdaterException(string message, List<BXUpdaterError> errors)
			: base(message)
		{
			this.errors = errors;
		}

		public List<BXUpdaterError> Errors
		{
			get { return errors; }
		}
	}
}
