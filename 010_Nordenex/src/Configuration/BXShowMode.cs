using System;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Flags enum. All is 7 (View|Editor|Configurator) and NonView is 6 (Editor|Configurator).
	/// </summary>
	[Flags]
	public enum BXShowMode
	{
		None = 0,
		View = 1,
		// The commerce-site module asks for the standard (viewing) mode, the default one.
		Standard = View,
		Editor = 2,
		Configurator = 4,
		All = 7,
		NonView = 6
	}
}
