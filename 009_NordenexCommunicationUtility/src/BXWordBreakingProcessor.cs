/*
 * Breaks over-long runs of non-whitespace by inserting a soft line break (default markup
 * "<wbr/>&shy;") after every MaxLength characters. DoProcess does this inside a processor chain,
 * emitting the pieces and breaks in order through Transfer. The static Break does the same to a
 * whole string, with a chosen separator and optional HTML encoding of the pieces. A maximum of
 * zero or less turns breaking off.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.Text;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Web;

	using Nordenex.Services.Text;

	public class BXWordBreakingProcessor : BXMessageProcessor
	{
		#region Fields
		private int maxLen;
		private const string WordSeparatorPart = @"\s";
		/// <summary>
		/// Matches each maximal run of non-whitespace that is bounded by whitespace or by the ends
		/// of the searched text.
		/// </summary>
		private static readonly Regex WordBreaker = new Regex(
			string.Format(
				@"(?<=[{0}]|^)[^{0}]+(?=[{0}]|$)",
				WordSeparatorPart
			),
			RegexOptions.Compiled
		);
		#endregion

		#region Ctor & Dtor
		public BXWordBreakingProcessor()
		{
		}

		public BXWordBreakingProcessor(int maxLength)
		{
			this.maxLen = maxLength;
		}
		#endregion

		public int MaxLength
		{
			get {return this.maxLen;}
			// Negative values are clamped to 0, which disables breaking; the constructor does not
			// clamp, but DoProcess treats any value of 0 or less the same way.
			set {this.maxLen = Math.Max(0, value);}
		}

		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			if (this.maxLen <= 0)
			{
				Transfer(input, start, length, writer);
			}
			else
			{
				int inputStart = start;
				int inputLen = length;
				// Only the adjusted bounds feed the length test and the word search; the original
				// bounds are kept so all of the slice is still copied.
				BXStringUtility.TrimIndex(input, ref start, ref length);

				if (length == 0 || length <= this.maxLen)
				{
					Transfer(input, inputStart, inputLen, writer);
				}
				else
				{
					int copyStart = inputStart;
					int end = inputStart + inputLen;
					Match wordMatch = WordBreaker.Match(input, start, length);
					while(wordMatch.Success)
					{
						if (wordMatch.Length > this.maxLen)
						{			
							// Break long words in parts
							for (int i = 0; i < (wordMatch.Length - 1) / this.maxLen; i++)
							{
								int breakAfter = wordMatch.Index + (i + 1) * this.maxLen;
								// Copies everything since the last break, including shorter words
								// and whitespace before this one.
								Transfer(input, copyStart, breakAfter - copyStart, writer);
								writer.Write("<wbr/>&shy;");
								copyStart = breakAfter;
							}
						}

						wordMatch = wordMatch.NextMatch();
					}
					// Writes whatever follows the last break.
					if (copyStart < end)
						Transfer(input, copyStart, end - copyStart, writer);
				}
			}
		}

		public static string Break(string input, int maxLength, bool encodeParts)
		{
			return Break(input, maxLength, encodeParts, "<wbr/>&shy;");
		}

		public static string Break(string input, int maxLength, bool encodeParts, string separatorHtml)
		{
			if (string.IsNullOrEmpty(input))
				return input;

			// Returns the input whole when breaking is off, the input already fits, or there is no
			// separator.
			if (maxLength <= 0 || input.Length <= maxLength || string.IsNullOrEmpty(separatorHtml))
			{
				if (encodeParts)
					return HttpUtility.HtmlEncode(input);
				else
					return input;
			}			

			int copyStart = 0;
			StringBuilder output = new StringBuilder(input.Length);
			Match wordMatch = WordBreaker.Match(input);
			while (wordMatch.Success)
			{
				if (wordMatch.Length > maxLength)
				{
					// Break long words
					for (int i = 0; i < (wordMatch.Length - 1) / maxLength; i++)
					{				
						int breakAfter = wordMatch.Index + (i + 1) * maxLength;
						
						// Each piece is encoded on its own so the separator markup is appended
						// unencoded.
						if (encodeParts)
							output.Append(HttpUtility.HtmlEncode(input.Substring(copyStart, breakAfter - copyStart)));
						else
							output.Append(input, copyStart, breakAfter - copyStart);

						output.Append(separatorHtml);				

						copyStart = breakAfter;
				}
				}

				wordMatch = wordMatch.NextMatch();
			}

			if (copyStart < input.Length)
			{
				if (encodeParts)
					output.Append(HttpUtility.HtmlEncode(input.Substring(copyStart, input.Length - copyStart)));
				else
					output.Append(input, copyStart, input.Length - copyStart);
			}

			return output.ToString();
		}
	}
}
