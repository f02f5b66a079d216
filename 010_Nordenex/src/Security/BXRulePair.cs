using System;

namespace Nordenex.Security
{
	/// <summary>
	/// A local right of a file: the operation type and whether it is allowed or denied.
	/// </summary>
	public class BXRulePair
	{
		private string _Type;
		private bool _Allow;

		public BXRulePair(string type, bool allow)
		{
			_Type = type;
			_Allow = allow;
		}

		public string Type
		{
			get { return _Type; }
		}

		public bool Allow
		{
			get { return _Allow; }
		}
	}
}
