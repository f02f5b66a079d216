using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// This class represents CSS rules parser.
	/// </summary>
	internal class BXCssRulesSanitizer
	{
		#region Internal data structures

		/// <summary>
		/// This class contains parsing states for tokenizer.
		/// </summary>
		private enum TermState
		{
			Start = 0,
			Number = 1,
			Identifier = 2,
			String = 3,
			HexColor = 4,
			Error = 5
		}
		#endregion


		#region Private data

		/// <summary>
		/// Holds parser for CSS rules string.
		/// </summary>
		private BXParsingUtility parser;

		/// <summary>
		/// Temporary StringBuiler. Used by sub-processes.
		/// </summary>
		private StringBuilder buf = new StringBuilder();


		/// <summary>
		/// This is used to switch off recognition of function terms.
		/// </summary>
		private bool disableFunction;
		#endregion


		/// <summary>
		/// Parses CSS rules remvoing unapproved values and styles.
		/// </summary>
		/// <param name="input">Input string.</param>
		/// <param name="filter">Filter for style settings.</param>
		/// <returns>Sanitized CSS rules.</returns>
		public string Process(string input, IBXCssRuleFilter filter)
		{
			parser = new BXParsingUtility(input);

			// doc =: rules

			parser.SkipWhitespace();

			BXCssRule rule;
			// When the first declaration fails and no ';' follows, the result is empty. A
			// malformed declaration before a ';' is skipped and yields a null rule.
			if (!ReadOrSkipDeclaration(out rule))
				return "";

			StringBuilder sb = new StringBuilder();
			// A rule is written only if it parsed and has a filter. Passing a null filter drops
			// every declaration.
			if (rule != null && rule.Terms != null && filter != null)
			{
				if (Validate(rule, filter))
				{
					if (sb.Length != 0)
						sb.Append("; ");
					sb.Append(rule.Name);
					sb.Append(": ");
					BXCssRuleTerm.ListToString(rule.Terms, sb);
				}
			}
			// Each later declaration starts after the next ';'. Anything left in the current
			// declaration after its terms is discarded.
			while (parser.SkipUntilChar(';') != '\0')
			{
				parser.Step();
				parser.SkipWhitespace();
				// A failing declaration with no following ';' ends processing, and the rules
				// gathered so far are returned.
				if (!ReadOrSkipDeclaration(out rule))
					return sb.ToString();
				if (rule != null && rule.Terms != null && filter != null)
				{
					if (Validate(rule, filter))
					{
						if (sb.Length != 0)
							sb.Append("; ");
						sb.Append(rule.Name);
						sb.Append(": ");
						BXCssRuleTerm.ListToString(rule.Terms, sb);
					}
				}
			}

			return sb.ToString();
		}


		/// <summary>
		/// <para>Execute Style rule validation.</para>
		/// <para>Performs checks of the rule terms and then passes the rule to <see cref="IBXCssRuleFilter" />.</para>
		/// </summary>
		/// <param name="rule">Rule decalartion to check.</param>
		/// <param name="filter">Filter that performs actual permit/deny operation.</param>
		/// <returns>True if the rule is acceptable, false when the rule is to be removed.</returns>
		private bool Validate(BXCssRule rule, IBXCssRuleFilter filter)
		{
			// Every term must pass its own check before the filter sees the rule, and one bad term
			// drops the whole declaration. Validate can also rewrite a term, for example by
			// prefixing a URL or normalising "rgb".
			foreach (BXCssRuleTerm term in rule.Terms)
			{
				if (!term.Validate())
					return false;
			}
			return filter.Process(rule);
		}


		/// <summary>
		/// Read a declaration or skip it (if declaration is invalid). Returns false if failed.
		/// </summary>
		private bool ReadOrSkipDeclaration(out BXCssRule rule)
		{
			rule = null;

			// declaration =: [ property, S*, ':', S*, expr, prio? ]

			// Name of style
			string name;
			// On every failure the parser skips to the next ';'. The return value tells the caller
			// whether one was found.
			if (!ReadIdentifier(out name))
				return parser.SkipUntilChar(';') != '\0';

			parser.SkipWhitespace();

			if (!parser.MatchChar(':'))
				return parser.SkipUntilChar(';') != '\0';

			parser.SkipWhitespace();

			List<BXCssRuleTerm> terms;
			if (!ReadExpression(out terms))
				return parser.SkipUntilChar(';') != '\0';

			rule = new BXCssRule();
			rule.Name = name;
			rule.Terms = terms;

			return true;
		}


		/// <summary>
		/// Read a list of terms into the list.
		/// </summary>
		private bool ReadExpression(out List<BXCssRuleTerm> expression)
		{
			expression = null;

			// expr =: term, operator?
			// operator =: whitespace+ | whitespace*, [/|,], whitespace*

			BXCssRuleTerm term;
			if (!ReadTerm(out term))
				return false;

			expression = new List<BXCssRuleTerm>();
			expression.Add(term);

			while (parser.Char != '\0')
			{
				parser.SkipWhitespace();

				char op;
				// When there is no '/' or ',', op stays '\0', which later prints as a space.
				if (TryReadOperator(out op))
				{
					parser.SkipWhitespace();
				}

				// A term that cannot be read ends the expression without failing it. The caller
				// then skips ahead to ';'.
				if (!ReadTerm(out term))
					return true;

				term.Operator = op;
				expression.Add(term);
			}
			return true;
		}
	
	
		/// <summary>
		/// Read a term into provided list.
		/// </summary>
		private bool ReadTerm(out BXCssRuleTerm term)
		{
			// term =: unary_operator?
			//			[ NUMBER S* | DIMENSION S* | STRING S* | identifier S* | URI S* | hexcolor S* |
			//			  function S* expr ')' S* ]
			//			S* ;

			BXParsingUtilityStateCookie startState = parser.SaveState();
			bool negative = false;

			TermState state = TermState.Start;
			while (true)
			{
				switch (state)
				{
					case TermState.Start:
					{
						char opchar = parser.Char;

						if (opchar == '+')
						{
							parser.Step();
							state = TermState.Number;
							break;
						}

						if (opchar == '-')
						{
							parser.Step();
							// A '-' followed by a digit or '.' gives a negative number. A '-'
							// followed by a letter is moved back so it becomes part of an
							// identifier such as -moz-x. Anything else is an error.
							if ((parser.CharClass & BXParsingUtilityCharacterClass.Numeric) != 0 || parser.Char == '.')
							{
								negative = true;
								state = TermState.Number;
								break;
							}
							if ((parser.CharClass & BXParsingUtilityCharacterClass.Latin) != 0)
							{
								parser.MoveTo(parser.Position - 1);
								state = TermState.Identifier;
								break;
							}
							state = TermState.Error;
							break;
						}

						if (opchar == '.' || (parser.CharClass & BXParsingUtilityCharacterClass.Numeric) != 0)
						{
							state = TermState.Number;
							break;
						}
						if (opchar == '\'' || opchar == '"')
						{
							state = TermState.String;
							break;
						}
						if (opchar == '#')
						{
							state = TermState.HexColor;
							break;
						}
						if ((parser.CharClass & BXParsingUtilityCharacterClass.Latin) != 0) // identifier || function || uri
						{
							state = TermState.Identifier;
							break;
						}
						state = TermState.Error;
						break;
					}
					case TermState.Number:
					{
						double num;
						if (!ReadNumber(out num))
						{
							state = TermState.Error;
							break;
						}
						term = new BXCssRuleTerm();
						term.Num = negative ? -num : num;
						ReadSubType(out term.Type, out term.Value);
						return true;
					}
					case TermState.Identifier:
					{
						string value;
						if (!ReadIdentifier(out value))
						{
							state = TermState.Error;
							break;
						}

						// The position after the name is saved so a failed url( or function read
						// can fall back to a plain identifier.
						BXParsingUtilityStateCookie savedState = parser.SaveState();
						string url;
						List<BXCssRuleTerm> expression;

						if (!parser.MatchChar('('))
						{
							term = new BXCssRuleTerm();
							term.Value = value;
							term.Type = BXCssRuleTermType.Identifier;
							return true;
						}

						parser.SkipWhitespace();

						if (string.Equals(value, "url", StringComparison.OrdinalIgnoreCase))
						{
							if (ReadUrl(out url))
							{
								term = new BXCssRuleTerm();
								term.Value = url;
								term.Type = BXCssRuleTermType.Uri;
								return true;
							}
							else
							{
								parser.RestoreState(savedState);
								term = new BXCssRuleTerm();
								term.Value = value;
								term.Type = BXCssRuleTermType.Identifier;
								return true;
							}
						}
						else if (disableFunction == false)
						{
							// Function arguments are read with functions turned off, so nesting is
							// one level deep. An inner name( is then read as an identifier and the
							// '(' stops the argument list.
							disableFunction = true;
							bool result = ReadExpression(out expression);
							disableFunction = false;

							if (result)
							{
								if (parser.MatchChar(')'))
								{
									term = new BXCssRuleTerm();
									term.Value = value;
									term.Type = BXCssRuleTermType.Function;
									term.Expression = expression;
									return true;
								}
							}
							parser.RestoreState(savedState);
							term = new BXCssRuleTerm();
							term.Value = value;
							term.Type = BXCssRuleTermType.Identifier;
							return true;
						}
						else
						{
							parser.RestoreState(savedState);
							term = new BXCssRuleTerm();
							term.Value = value;
							term.Type = BXCssRuleTermType.Identifier;
							return true;
						}
					}
					case TermState.String:
					{
						string str;
						// The quote character is taken from the position where this term started,
						// which is the opening quote.
						if (!ReadString(out str, startState.state.CurChar))
						{
							state = TermState.Error;
							break;
						}
						term = new BXCssRuleTerm();
						term.Value = str;
						term.Type = BXCssRuleTermType.String;
						return true;
					}
					case TermState.HexColor:
					{
						string val;
						if (!ReadHexColor(out val))
						{
							state = TermState.Error;
							break;
						}
						term = new BXCssRuleTerm();
						term.Value = val;
						term.Type = BXCssRuleTermType.HexColor;
						return true;
					}
					case TermState.Error:
					{
						// An error rewinds to the term start, so the caller sees no input
						// consumed.
						parser.RestoreState(startState);
						term = null;
						return false;
					}
				}
			}
		}

		/// <summary>
		/// Read (quote '"' or '\'' char enclosed) string.
		/// </summary>
		private bool ReadString(out string str, char quote)
		{
			// string =: STRING|IDENT|STRING S* string
			// STRING	{string1}|{string2}
			// IDENT	-?{nmstart}{nmchar}*
			// string1	\"([^\n\r\f\\"]|\\{nl}|{nonascii}|{escape})*\"
			// string2	\'([^\n\r\f\\']|\\{nl}|{nonascii}|{escape})*\'
			// nonascii	[^\0-\237]


			if (!parser.MatchChar(quote))
			{
				str = null;
				return false;
			}

			// Start of current read block
			int segment = parser.Position;
			int start = segment;

			while (parser.Char != '\0')
			{
				char c = parser.Char;
				if (c == quote)
				{
					// Without escapes the substring is returned directly. Otherwise buf holds the
					// decoded pieces and is cleared for the next use.
					if (segment == start)
					{
						str = parser.Text.Substring(segment, parser.Position - segment);
					}
					else
					{
						if (segment < parser.Position)
							buf.Append(parser.Text, segment, parser.Position - segment);
						str = buf.ToString();
						buf.Length = 0;
					}
					parser.Step();
					return true;
				}
				else if (c == '\\')
				{
					parser.Step();
					c = parser.Char;
					char escape;
					// Only \\, \quote, \r, \n and \t are accepted. Any other escape fails the
					// string.
					if (c == '\\' || c == quote)
						escape = c;
					else if (c == 'r')
						escape = '\r';
					else if (c == 'n')
						escape = '\n';
					else if (c == 't')
						escape = '\t';
					else
						break;

					parser.Step();

					// The raw text before the backslash, two characters back, is flushed before
					// the decoded character is added.
					if (parser.Position - 2 > segment)
						buf.Append(parser.Text, segment, parser.Position - 2 - segment);

					segment = parser.Position;
					buf.Append(escape);
				}
				else if (c != ' ' && (c == '\r' || c == '\n' || c == '\f' || ((parser.CharClass & (BXParsingUtilityCharacterClass.Printable)) == 0)))
				{
					break;
				}
				else
				{
					parser.Step();
				}
			}
			// buf is cleared on failure so a partial decode does not leak into the next string.
			str = null;
			buf.Length = 0;
			return false;
		}

		/// <summary>
		/// Read a decimal number.
		/// </summary>
		private bool ReadNumber(out double num)
		{
			int start = parser.Position;
			while ((parser.CharClass & BXParsingUtilityCharacterClass.Numeric) != 0)
				parser.Step();

			// decimal =: numeric_digit * [ '.' numeric_digit * ]
			int end = parser.Position;
			// A dot counts only when a digit follows. For "5.", the dot is left unread and the
			// value is 5.
			if (parser.MatchChar('.'))
			{
				if ((parser.CharClass & BXParsingUtilityCharacterClass.Numeric) != 0)
				{
					parser.Step();
					while ((parser.CharClass & BXParsingUtilityCharacterClass.Numeric) != 0)
						parser.Step();
				}
				else
				{
					parser.MoveTo(end);
				}
			}

			end = parser.Position;
			if (start == end)
			{
				num = 0;
				return false;
			}

			string value = parser.Text.Substring(start, end - start);
			if (!Double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out num))
			{
				parser.MoveTo(start);
				return false;
			}

			// Values of 1e14 or more are rejected so they cannot be printed as huge literals.
			if (num >= 100000000000000d)
			{
				num = 0;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Read Subtype of term.
		/// </summary>
		private void ReadSubType(out BXCssRuleTermType type, out string sub)
		{
			if (parser.Char == '%')
			{
				parser.Step();
				type = BXCssRuleTermType.Percentage;
				sub = null;
				return;
			}

			// A number followed by a name has that name as its unit. The unit is lower-cased, so
			// "10PX" becomes Length with "px".
			if (!ReadIdentifier(out sub))
			{
				type = BXCssRuleTermType.Number;
				sub = null;
				return;
			}

			sub = sub.ToLowerInvariant();
			switch (sub)
			{
				case "em":
				{
					type = BXCssRuleTermType.Ems;
					break;
				}
				case "ex":
				{
					type = BXCssRuleTermType.Exs;
					break;
				}
				case "px":
				case "cm":
				case "mm":
				case "in":
				case "pt":
				case "pc":
				{
					type = BXCssRuleTermType.Length;
					break;
				}
				case "deg":
				case "rad":
				case "grad":
				{
					type = BXCssRuleTermType.Angle;
					break;
				}
				case "ms":
				case "s":
				{
					type = BXCssRuleTermType.Time;
					break;
				}
				case "hz":
				case "khz":
				{
					type = BXCssRuleTermType.Freq;
					break;
				}
				default:
				{
					type = BXCssRuleTermType.Dimension;
					break;
				}
			}
		}

		/// <summary>
		/// Read URL in form of url('str') or 'url(str)'
		/// </summary>
		/// <param name="url">Resulting decoded string.</param>
		/// <returns>Returns false if the string is ill-formed</returns>
		private bool ReadUrl(out string url)
		{
			string str;
			// A quoted url must be followed by optional whitespace and ')' to count.
			if (parser.Char == '"' || parser.Char == '\'')
			{
				if (ReadString(out str, parser.Char))
				{
					parser.SkipWhitespace();
					if (parser.MatchChar(')'))
					{
						url = str;
						return true;
					}
				}
				url = null;
				return false;
			}

			int start = parser.Position;
			int segment = start;

			char c = parser.Char;
			// URL characters as per RFC 2396: unreserved / reserved
			while (c != '\0')
			{
				if (c == '\\')
				{
					// The only escape allowed in an unquoted url is a doubled backslash, which
					// decodes to one backslash.
					c = parser.Step();
					if (c != '\\')
					{
						buf.Length = 0;
						url = null;
						return false;
					}

					if (parser.Position - 2 > segment)
						buf.Append(parser.Text, segment, parser.Position - 2 - segment);

					segment = parser.Position + 1;
					buf.Append('\\');
				}
				else
				{
					// Only the characters '*' through '~' plus & # % ! $ are accepted. Anything
					// else, including quotes, spaces and parentheses, ends the url.
					if (!((c >= '*' && c <= '~') || c == '&' || c == '#' || c == '%' || c == '!' || c == '$'))
						break;
				}
				c = parser.Step();
			}

			int end = parser.Position;
			parser.SkipWhitespace();
			if (parser.MatchChar(')'))
			{
				if (segment == start)
				{
					url = parser.Text.Substring(start, end - start);
				}
				else
				{
					if (segment < end)
						buf.Append(parser.Text, segment, end - segment);
					url = buf.ToString();
					buf.Length = 0;
				}
				return true;
			}
			url = null;
			return false;
		}

		/// <summary>
		/// Read a hex color.
		/// </summary>
		private bool ReadHexColor(out string val)
		{
			int start = parser.Position;
			if (!parser.MatchChar('#'))
			{
				val = null;
				return false;
			}

			// Three hex digits are required. If a fourth is not hex, the short form is returned,
			// such as "#abc".
			for (int i = 0; i < 3; i++)
			{
				char c = parser.Char;
				if ((c < '0' || c > '9') &&
					(c < 'A' || c > 'F') &&
					(c < 'a' || c > 'f'))
				{
					val = null;
					return false;
				}
				parser.Step();
			}

			{
				char c = parser.Char;
				if ((c < '0' || c > '9') &&
					(c < 'A' || c > 'F') &&
					(c < 'a' || c > 'f'))
				{
					val = parser.Text.Substring(start, parser.Position - start);
					return true;
				}
			}

			// After a fourth hex digit, exactly six are required. "#abcd" fails, and "#abcdef1"
			// returns "#abcdef" with the "1" left unread.
			for (int i = 3; i < 6; i++)
			{
				char c = parser.Char;
				if ((c < '0' || c > '9') &&
					(c < 'A' || c > 'F') &&
					(c < 'a' || c > 'f'))
				{
					val = null;
					return false;
				}
				parser.Step();
			}

			val = parser.Text.Substring(start, parser.Position - start);
			return true;
		}

		/// <summary>
		/// Used to read expression operators.
		/// </summary>
		private bool TryReadOperator(out char op)
		{
			// These are the only supported operators.
			if (parser.MatchChar('/'))
			{
				op = '/';
				return true;
			}
			if (parser.MatchChar(','))
			{
				op = ',';
				return true;
			}
			op = '\0';
			return false;
		}

		/// <summary>
		/// Reads an identifier away.
		/// </summary>
		/// <param name="name">Resulting identifier.</param>
		/// <returns></returns>
		private bool ReadIdentifier(out string name)
		{
			name = null;

			// NOTE: This is not compliant. It does not sanitize urls and escape characters. It doesn't support unicode.

			// identifier =: [ '-' ] nmstart nmchar *
			// nmchar     =: [a-z0-9] | '-' | '_'| nonascii

			int start = parser.Position;
			// One optional leading '-' is allowed, but a Latin character must follow it.
			parser.MatchChar('-');

			if ((parser.CharClass & BXParsingUtilityCharacterClass.Latin) == 0)
			{
				parser.MoveTo(start);
				return false;
			}

			do
			{
				parser.Step();
			}
			while ((parser.CharClass & (BXParsingUtilityCharacterClass.Latin | BXParsingUtilityCharacterClass.Numeric)) != 0
				|| parser.Char == '-' || parser.Char == '_');
			
			name = parser.Text.Substring(start, parser.Position - start);
			return true;
		}
	}
}
