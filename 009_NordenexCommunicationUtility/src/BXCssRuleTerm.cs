/*
 * Turns parsed CSS value terms back into text and checks them before they are written.
 * ListToString joins a list using each term's Operator, ToString(StringBuilder) writes one term by
 * its Type and recurses into ListToString for function arguments, and MakeString quotes strings
 * and URIs. Validate can rewrite Value, so serialized output reflects its changes only when
 * Validate runs before ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// This class represents a CSS sub-value.
	/// </summary>
	internal class BXCssRuleTerm
	{
		/// <summary>
		/// Separator written before this term: '\0' means a plain space, ',' gives ", ", and any
		/// other character is written with a space on each side. It is ignored for the first term
		/// of a list.
		/// </summary>
		public char Operator;
		/// <summary>
		/// Field holds the type of value.
		/// </summary>
		public BXCssRuleTermType Type;

		/// <summary>
		/// Value or metric type.
		/// </summary>
		public string Value;



		/// <summary>
		/// Unit or Method type.
		/// </summary>
		public string Extra;

		/// <summary>
		/// Field holds the number assigned to term.
		/// </summary>
		public double Num;

		/// <summary>
		/// Arguments list for method.
		/// </summary>
		public List<BXCssRuleTerm> Expression;

		/// <summary>
		/// Writes input in double quotes. It backslash-escapes quotes, backslashes, \b, \t, \n, \f
		/// and \r, and drops any other control character. For example, a"b becomes "a\"b". Null or
		/// empty input gives "".
		/// </summary>
		private static void MakeString(string input, StringBuilder output)
		{
			if (input == null || input.Length == 0)
			{
				output.Append("\"\"");
				return;
			}

			int start = 0;
			int end = input.Length;
			output.Append('"');
			for (int i = 0; i < end; i++)
			{
				char c = input[i];
				char escape = '\0';
				if (c == '\\'
					|| c == '"')
				{
					escape = c;
				}
				else if (c == '\b') // 8
				{
					escape = 'b';
				}
				else if (c == '\t')
				{
					escape = 't';
				}
				else if (c == '\n')
				{
					escape = 'n';
				}
				else if (c == '\f') // 12
				{
					escape = 'f';
				}
				else if (c == '\r')
				{
					escape = 'r';
				}

				if (escape != '\0')
				{
					// Flush the run of plain characters before the escape so that output order is
					// kept.
					if (start < i)
						output.Append(input, start, i - start);
					start = i + 1;
					output.Append('\\');
					output.Append(escape);
				}
				else if (char.IsControl(c))
				{
					// Other control characters are dropped by flushing the run before them and
					// moving start past them.
					if (start < i)
						output.Append(input, start, i - start);
					start = i + 1;
				}
			}
			// start still 0 means no character was escaped or dropped, so the whole input is
			// copied at once.
			if (start == 0)
			{
				output.Append(input);
			}
			else if (start < end)
			{
				output.Append(input, start, end - start);
			}
			output.Append('"');
		}

		public static void ListToString(List<BXCssRuleTerm> input, StringBuilder output)
		{
			if (input == null || input.Count == 0)
				return;

			// Despite its name, first becomes true once a term has been written, so separators go
			// only between terms. Null terms are skipped and get no separator.
			bool first = false;
			foreach (BXCssRuleTerm term in input)
			{
				if (term == null)
					continue;

				if (first)
				{
					switch (term.Operator)
					{
						case '\0':
						{
							// Whitespace
							output.Append(" ");
							break;
						}
						case ',':
						{
							// Comma operator
							output.Append(", ");
							break;
						}
						default:
						{
							// Slash and other operators
							output.Append(" ");
							output.Append(term.Operator);
							output.Append(" ");
							break;
						}
					}
				}
				else
				{
					first = true;
				}

				term.ToString(output);
			}
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			ToString(builder);
			return builder.ToString();
		}

		public void ToString(StringBuilder output)
		{
			switch (Type)
			{
				case BXCssRuleTermType.Ems:
				case BXCssRuleTermType.Exs:
				case BXCssRuleTermType.Length:
				case BXCssRuleTermType.Angle:
				case BXCssRuleTermType.Time:
				case BXCssRuleTermType.Freq:
				case BXCssRuleTermType.Dimension:
				case BXCssRuleTermType.Percentage:
				case BXCssRuleTermType.Number:
				{
					// The "#.######" format prints nothing for zero, hence the explicit '0'.
					// Non-zero values lose their leading zero: 0.1234567 prints as ".123457", and
					// 1.5 with unit em prints as "1.5em".
					if (Num != default(double))
						output.Append(Num.ToString("#.######", CultureInfo.InvariantCulture.NumberFormat));
					else
						output.Append('0');
					if (Type == BXCssRuleTermType.Percentage)
						output.Append('%');
					else if (Type != BXCssRuleTermType.Number)
						output.Append(Value);
					break;
				}
				case BXCssRuleTermType.HexColor:
				{
					// Hex colors are uppercased, so #a0f becomes #A0F.
					output.Append(Value.ToUpperInvariant());
					break;
				}
				case BXCssRuleTermType.String:
				{
					MakeString(Value, output);
					break;
				}
				case BXCssRuleTermType.Function:
				{
					output.Append(Value);
					output.Append('(');
					ListToString(Expression, output);
					output.Append(')');
					break;
				}
				case BXCssRuleTermType.Identifier:
				{
					output.Append(Value);
					break;
				}
				case BXCssRuleTermType.Uri:
				{
					output.Append("url(");
					MakeString(Value, output);
					output.Append(")");
					break;
				}
				default:
				{
					throw new InvalidOperationException("Unknown term type");
				}
			}
		}


		public bool Validate()
		{
			if (Type == BXCssRuleTermType.Uri || Type == BXCssRuleTermType.String)
			{
				if (Regex.IsMatch(Value, @"(?:(?:javascript|vbscript)\s*:|expression\s*\()",
					RegexOptions.IgnoreCase))
				{
					return false;
				}

				if (Regex.IsMatch(Value, @"vbscript\s*:", RegexOptions.IgnoreCase))
				{
					return false;
				}

				if (Type == BXCssRuleTermType.Uri
					&& !Regex.IsMatch(Value, @"^(http|https|ftp):\/\/", RegexOptions.IgnoreCase)
					&& !Regex.IsMatch(Value, @"^\/"))
				{
					Value = "http://" + Value;
				}
			}
			else if (Type == BXCssRuleTermType.Function)
			{
				// rgb, in any letter case, is the only function accepted, and its name is
				// normalized to lowercase. Any other function makes the whole rule fail Validate.
				if (string.Equals(Value, "rgb", StringComparison.OrdinalIgnoreCase))
				{
					Value = "rgb";
					return true;
				}
				return false;
			}
			return true;
		}
	}
}
