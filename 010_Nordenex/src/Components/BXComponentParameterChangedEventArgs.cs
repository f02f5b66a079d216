using System;

namespace Nordenex.Components
{
	/// <summary>
	/// Carries the key of the parameter whose value was set, so a subscriber can react to just that
	/// entry.
	/// </summary>
	internal class BXComponentParameterChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the parameter key.
		/// </summary>
		public string ParameterKey
		{
			get { return _parameterKey; }
		}
		/// <summary>
		/// The empty-string initial value is replaced by whatever the constructor receives, null
		/// included.
		/// </summary>
		private readonly string _parameterKey = string.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="BXComponentParameterChangedEventArgs"/> class.
		/// </summary>
		/// <param name="parameterKey">The parameter key.</param>
		public BXComponentParameterChangedEventArgs(string parameterKey)
		{
			_parameterKey = parameterKey;
		}
	}
}
