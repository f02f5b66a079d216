using System;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents local parsing state including current character, position, code and character classes.</para>
	/// </summary>
	internal struct BXParsingUtilityState
	{
		/// <summary>
		/// Current position (offset from start).
		/// </summary>
		public int CurPos;

		/// <summary>
		/// Current character.
		/// </summary>
		public Char CurChar;

		/// <summary>
		/// Code of current character.
		/// </summary>
		public UInt16 CurCharCode;

		/// <summary>
		/// Flags set for <see cref="BXParsingUtilityState.CurChar" />.
		/// </summary>
		public BXParsingUtilityCharacterClass CurCharClass;
	}
}
