using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// The outcome of an entity check before it is written: a result and the exceptions that
	/// explain it.
	/// </summary>
	public class BXModifyStatus
	{
		private BXModifyStatusResult result = BXModifyStatusResult.Success;
		private List<Exception> exceptions = new List<Exception>();

		public BXModifyStatus()
		{
		}

		public BXModifyStatus(BXModifyStatusResult result, Exception exception)
		{
			AddException(result, exception);
		}

		public BXModifyStatusResult Result
		{
			get { return result; }
		}

		/// <summary>
		/// Adds the exception; the status keeps the result given with it.
		/// </summary>
		public void AddException(BXModifyStatusResult result, Exception exception)
		{
			this.result = result;
			if (exception != null)
				exceptions.Add(exception);
		}

		/// <summary>
		/// Throws the first exception when the status is an error.
		/// </summary>
		public void TryThrowException()
		{
			if (result == BXModifyStatusResult.Success || result == BXModifyStatusResult.Warning)
				return;
			if (exceptions.Count > 0)
				throw exceptions[0];
		}
	}
}
