using System;
using System.Collections.Generic;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>List of known character classifications.</para>
	/// </summary>
	[Flags]
	internal enum BXParsingUtilityCharacterClass
	{
		/// <summary>
		/// <para>A default value with no flags set.</para>
		/// </summary>
		None = 0x0,

		/// <summary>
		/// <para>Character is a printable character.</para>
		/// </summary>
		Printable = 0x1,

		/// <summary>
		/// <para>This is a flag that marks range <code>A-Za-z_</code>.</para>
		/// </summary>
		Alpha = 0x2,

		/// <summary>
		/// <para>Character is within <code>A-Za-z_</code> range.</para>
		/// </summary>
		Latin = 0x4,

		/// <summary>
		/// <para>Character is a white-space character.</para>
		/// </summary>
		Space = 0x20, // ' ' = 32

		/// <summary>
		/// <para>This is a flag that marks range <code>0-9</code>.</para>
		/// </summary>
		Numeric = 0x10,

		/// <summary>
		/// <para>Non-numeric character that may appear in HTML element names or CSS rule names.</para>
		/// </summary>
		Name = 0x40,

		/// <summary>
		/// <para>This character is generally allowed in URLs.</para>
		/// </summary>
		Url = 0x100,

		/// <summary>
		/// <para>This character is not printed.</para>
		/// </summary>
		NoPrint = 0x200,

		/// <summary>
		/// Character is a whitespace or would seem like it.
		/// </summary>
		Whitespace = 0x800,

		/// <summary>
		/// <para>Character is a punctuation mark that is used as a quote in HTML markup.</para>
		/// </summary>
		HtmlQuote = 0x2000,

		/// <summary>
		/// <para>Character can be used as a quoting character inside a tag.</para>
		/// </summary>
		TagQuote = 0x4000,

		/// <summary>
		/// <para>Character is \n.</para>
		/// </summary>
		NewLine = 0x10000
	}
}
