using System;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Reads a string character by character, classifying each character, for hand-written parsers.</para>
	/// </summary>
	internal class BXParsingUtility
	{
		private string text;
		private int textLen;
		private BXParsingUtilityState state;

		/// <summary>
		/// Creates a parser positioned at the first character of the text.
		/// </summary>
		/// <param name="text">Text to parse.</param>
		public BXParsingUtility(string text)
		{
			this.text = text ?? "";
			this.textLen = this.text.Length;
			MoveTo(0);
		}

		/// <summary>
		/// Parsed text.
		/// </summary>
		public string Text
		{
			get { return text; }
		}

		/// <summary>
		/// Current position (offset from start).
		/// </summary>
		public int Position
		{
			get { return state.CurPos; }
		}

		/// <summary>
		/// Current character, '\0' at the end of the text.
		/// </summary>
		public char Char
		{
			get { return state.CurChar; }
		}

		/// <summary>
		/// Classes of the current character, None at the end of the text.
		/// </summary>
		public BXParsingUtilityCharacterClass CharClass
		{
			get { return state.CurCharClass; }
		}

		/// <summary>
		/// Moves to the next character.
		/// </summary>
		/// <returns>The new current character.</returns>
		public char Step()
		{
			return MoveTo(state.CurPos + 1);
		}

		/// <summary>
		/// Moves to the specified position. Positions at or past the end give '\0' with class None.
		/// </summary>
		/// <returns>The new current character.</returns>
		public char MoveTo(int pos)
		{
			if (pos >= textLen)
			{
				state.CurPos = textLen;
				state.CurChar = '\0';
				state.CurCharCode = 0;
				state.CurCharClass = BXParsingUtilityCharacterClass.None;
				return state.CurChar;
			}

			char c = text[pos];
			BXParsingUtilityCharacterClass cls = BXParsingUtilityCharacterClass.None;

			if (char.IsControl(c))
				cls |= BXParsingUtilityCharacterClass.NoPrint;
			else if (char.IsLetter(c))
				cls |= BXParsingUtilityCharacterClass.Printable | BXParsingUtilityCharacterClass.Alpha;
			else if (c >= '0' && c <= '9')
				cls |= BXParsingUtilityCharacterClass.Printable | BXParsingUtilityCharacterClass.Numeric | BXParsingUtilityCharacterClass.Name;

			if (c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z')
				cls |= BXParsingUtilityCharacterClass.Latin | BXParsingUtilityCharacterClass.Name;
			else if (c == '\r' || c == '\n')
				cls |= BXParsingUtilityCharacterClass.Whitespace | BXParsingUtilityCharacterClass.NewLine;
			else if (char.IsWhiteSpace(c))
				cls |= BXParsingUtilityCharacterClass.Space | BXParsingUtilityCharacterClass.Whitespace;
			if (c == '\'')
				cls |= BXParsingUtilityCharacterClass.Printable | BXParsingUtilityCharacterClass.HtmlQuote | BXParsingUtilityCharacterClass.TagQuote;
			else if (c == '"')
				cls |= BXParsingUtilityCharacterClass.Printable | BXParsingUtilityCharacterClass.TagQuote;
			if (cls == BXParsingUtilityCharacterClass.None)
				cls = char.IsControl(c) ? BXParsingUtilityCharacterClass.NoPrint : BXParsingUtilityCharacterClass.Printable;

			state.CurPos = pos;
			state.CurChar = c;
			state.CurCharCode = c;
			state.CurCharClass = cls;
			return c;
		}

		/// <summary>
		/// Steps over the current character if it is the specified one.
		/// </summary>
		/// <returns>True if the character matched and was skipped.</returns>
		public bool MatchChar(char c)
		{
			if (state.CurCharClass == BXParsingUtilityCharacterClass.None || state.CurChar != c)
				return false;
			Step();
			return true;
		}

		/// <summary>
		/// Skips white-space characters, new lines included.
		/// </summary>
		/// <returns>True if any have been skipped.</returns>
		public bool SkipWhitespace()
		{
			bool l = false;
			while ((state.CurCharClass & BXParsingUtilityCharacterClass.Whitespace) != 0)
			{
				Step();
				l = true;
			}
			return l;
		}

		/// <summary>
		/// Moves to the next occurence of the character, the current one included.
		/// </summary>
		/// <returns>'\0' if not found (the position is left unchanged), the character otherwise.</returns>
		public char SkipUntilChar(char c)
		{
			if (state.CurPos >= textLen)
				return '\0';
			int index = text.IndexOf(c, state.CurPos);
			if (index == -1)
				return '\0';
			return MoveTo(index);
		}

		/// <summary>
		/// Saves parser state in order to later restore it if need.
		/// </summary>
		public BXParsingUtilityStateCookie SaveState()
		{
			BXParsingUtilityStateCookie cookie;
			cookie.state = state;
			return cookie;
		}

		/// <summary>
		/// Restores parser state from stored state.
		/// </summary>
		public void RestoreState(BXParsingUtilityStateCookie cookie)
		{
			state = cookie.state;
		}
	}
}
