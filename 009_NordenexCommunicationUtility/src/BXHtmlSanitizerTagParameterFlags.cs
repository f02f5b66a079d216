namespace Nordenex.CommunicationUtility
{
	using System;


	/// <summary>
	/// <para>Represents flags that can be enforced for a tag parameter.</para>
	/// </summary>
	[Flags]
	public enum BXHtmlSanitizerTagParameterFlags
	{
		/// <summary>
		/// <para>No flags set, used for bit testing.</para>
		/// </summary>
		None = 0,

		/// <summary>
		/// <para>Parameter is required. When sanitizer does not have the parameter, it will call your handler.</para>
		/// </summary>
		Required = 0x1,

		/// <summary>
		/// <para>Parameter value will always be overwritten with value provided in configuration.</para>
		/// </summary>
		Forced = 0x2
	}
}
