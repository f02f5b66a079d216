namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Parsing state structure.</para>
	/// </summary>
	internal struct BXParsingUtilityStateCookie
	{
		/// <summary>
		/// The parser's saved state. CurChar lets callers read the character at the saved position.
		/// </summary>
		internal BXParsingUtilityState state;
	}
}
