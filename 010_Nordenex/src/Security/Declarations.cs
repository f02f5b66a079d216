/*
 * Enumerations for access actions, user gender, password-policy failures and token kinds.
 */
using System;

namespace Nordenex.Security
{
	public enum BXAuthorizationConfigAction
	{
		Deny = 0,
		Allow = 1
	}

	public enum BXFileAuthorizationElementAction
	{
		Deny = 0,
		Allow = 1
	}

	public enum BXUserGender
	{
		Unknown = 0,
		Male = 1,
		Female = 2
	}

	/// <summary>
	/// Bits combine, so one result can report several failed rules; for example, Length |
	/// StrengthRegex is 5.
	/// </summary>
	[Flags]
	public enum BXUserPasswordPolicyError
	{
		None = 0,
		Length = 1,
		NonAlphanumericsCount = 2,
		StrengthRegex = 4
	}

	public enum BXUserTokenType
	{
		Unknown = 0,
		EmailChange = 1
	}
}
