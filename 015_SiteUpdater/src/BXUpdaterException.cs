using System;
using System.Collections.Generic;

namespace SiteUpdater
{
	/// <summary>
	/// Raised when the update server refuses a request or an update cannot be installed.
	/// </summary>
	public class BXUpdaterException : Exception
	{
		public BXUpdaterException(string message)
			: base(message)
		{
		}

		public BXUpdaterException(string message, List<BXUpdaterError> errors)
			: base(message)
		{
		}
	}
}
