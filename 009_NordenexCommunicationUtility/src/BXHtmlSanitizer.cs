/*
 * Rewrites an HTML fragment by a configuration of tag and attribute rules, using a backtracking
 * recursive-descent parser. Its cursor, tag stack and parse state live in fields, so one instance
 * parses one input at a time. Process and Correct reset that state and call ProcessHtml until
 * input ends. ProcessHtml reads an open tag, recurses through ProcessTag for its content, then
 * MakeTag emits the tag, only its content, or nothing. Closing tags matched in ProcessCloseTag,
 * and implied closes, return a count of levels to unwind, which each returning level decrements.
 * Text is decoded and re-encoded; comments and declarations are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Nordenex.Services.Text;
using Nordenex.DataTypes;

namespace Nordenex.CommunicationUtility
{
	public class BXHtmlSanitizer
	{
		private const string BRXhtml = "<br/>";
		private const string BR = "<br>";
		private const string NL = "\r\n";

		/// <summary>
		/// Tag rules, default attribute validators and the XHTML flag; the constructor rejects
		/// null, so every method dereferences it freely.
		/// </summary>
		private BXHtmlSanitizerConfiguration config;

		// active state for parsing HTML
		private string text;
		private int textLen;
		private int curPos;
		private char curChar;
		private ushort curCharCode;
		private CharacterClass curCharClass;
		private State state;
		/// <summary>
		/// Names of the currently open tags, innermost on top; foreach walks it from innermost
		/// outward, which the depth counts in ProcessHtml and ProcessCloseTag depend on.
		/// </summary>
		private Stack<string> tags = new Stack<string>();
		/// <summary>
		/// Caller-supplied and may be null, in which case Error drops messages.
		/// </summary>
		private List<string> errors;
		/// <summary>
		/// Set only by Correct; when true, MakeTag does not run per-tag custom processors.
		/// </summary>
		private bool correctionMode;

		public BXHtmlSanitizer(BXHtmlSanitizerConfiguration config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			this.config = config;
		}

		/// <summary>
		/// Null or empty input is returned as is; otherwise leading spaces are dropped before
		/// parsing.
		/// </summary>
		public string Process(string input, List<string> errors)
		{
			if (string.IsNullOrEmpty(input))
				return input;

			// init environment
			this.text = input;
			this.textLen = text.Length;
			this.errors = errors;

			// Starting one before the text lets the first GetChar land on index 0.
			curPos = -1;
			curChar = '\0';
			curCharCode = 0;
			curCharClass = CharacterClass.None;
			state = State.Top;
			tags.Clear();
			correctionMode = false;

			// get first char
			GetChar();
			SkipSpaces();

			// process input
			StringBuilder output = new StringBuilder();
			// A top-level ProcessHtml can return early when a nested level asks to unwind, so the
			// loop re-enters it until the cursor reaches the end.
			while (curCharClass != CharacterClass.None)
				ProcessHtml(output, null, false);

			return output.ToString();
		}

		/// <summary>
		/// Same pipeline as Process, differing only in that correctionMode suppresses custom tag
		/// processors.
		/// </summary>
		public string Correct(string input, List<string> errors)
		{
			if (string.IsNullOrEmpty(input))
				return input;

			// init environment
			this.text = input;
			this.textLen = text.Length;
			this.errors = errors;

			curPos = -1;
			curChar = '\0';
			curCharCode = 0;
			curCharClass = CharacterClass.None;
			state = State.Top;
			tags.Clear();
			correctionMode = true;

			// get first char
			GetChar();
			SkipSpaces();

			// process input
			StringBuilder output = new StringBuilder();
			while (curCharClass != CharacterClass.None)
				ProcessHtml(output, null, false);

			return output.ToString();
		}

		#region Low level

		/// <summary>
		/// Past the last character the class becomes None, which every loop here treats as end of
		/// input.
		/// </summary>
		private char GetChar()
		{
			return GoToPosition(curPos + 1);
		}

		/// <summary>
		/// Classifies the character as a flag set. For example 'a' gets Printable, Alpha, Latin and
		/// Name; '5' gets Printable, Numeric and Name; '\n' gets NoPrint, Whitespace and NewLine; a
		/// tab gets NoPrint, Space and Whitespace; a non-Latin letter gets only Printable and
		/// Alpha, so it cannot appear in tag names.
		/// </summary>
		private char GoToPosition(int pos)
		{
			curPos = pos;
			if (curPos >= textLen)
			{
				curChar = '\0';
				curCharCode = 0;
				curCharClass = CharacterClass.None;
			}
			else
			{
				curChar = text[curPos];
				curCharCode = curChar;
				curCharClass = CharacterClass.None;

				if (Char.IsControl(curChar))
					curCharClass |= CharacterClass.NoPrint;
				else if (Char.IsLetter(curChar))
					curCharClass |= CharacterClass.Printable | CharacterClass.Alpha;
				else if (curChar >= '0' && curChar <= '9')
					curCharClass |= CharacterClass.Printable | CharacterClass.Numeric | CharacterClass.Name;

				if (curChar >= 'A' && curChar <= 'Z' || curChar >= 'a' && curChar <= 'z')
					curCharClass |= CharacterClass.Latin | CharacterClass.Name;
				else if (curChar == '\r' || curChar == '\n')
					curCharClass |= CharacterClass.Whitespace | CharacterClass.NewLine;
				else if (Char.IsWhiteSpace(curChar))
					curCharClass |= CharacterClass.Space | CharacterClass.Whitespace;
				if (curChar == '\'')
					curCharClass |= CharacterClass.Printable | CharacterClass.HtmlQuote | CharacterClass.TagQuote;
				else if (curChar == '"')
					curCharClass |= CharacterClass.Printable | CharacterClass.TagQuote;
				// Characters with no other class, such as '<' or '=', become Printable, so an
				// in-range character is never left as None.
				if (curCharClass == CharacterClass.None)
					curCharClass = (Char.IsControl(curChar)) ? CharacterClass.NoPrint : CharacterClass.Printable;
			}

			return curChar;
		}

		/// <summary>
		/// Snapshot of the cursor only: the tag stack, parse state and any output already appended
		/// are not saved, so restoring rewinds reading but not writing.
		/// </summary>
		struct StateCookie
		{
			private int curPos;
			private char curChar;
			private ushort curCharCode;
			private CharacterClass curCharClass;

			public StateCookie(BXHtmlSanitizer sanitizer)
			{
				curPos = sanitizer.curPos;
				curChar = sanitizer.curChar;
				curCharCode = sanitizer.curCharCode;
				curCharClass = sanitizer.curCharClass;
			}

			internal void Restore(BXHtmlSanitizer sanitizer)
			{
				sanitizer.curPos = curPos;
				sanitizer.curChar = curChar;
				sanitizer.curCharCode = curCharCode;
				sanitizer.curCharClass = curCharClass;
			}
		}

		/// <summary>
		/// Saves parser state in order to later restore it if need.
		/// </summary>
		/// <returns></returns>
		private StateCookie SaveState()
		{
			return new StateCookie(this);
		}

		/// <summary>
		/// Restores parser state from stored state.
		/// </summary>
		/// <param name="cookie"></param>
		private void RestoreState(StateCookie cookie)
		{
			cookie.Restore(this);
		}

		/// <summary>
		/// Adds error to list if it is available.
		/// </summary>
		/// <param name="message"></param>
		private void Error(string message)
		{
			// to support modification of mode errors are just skiped
			if (errors != null)
				errors.Add(message);
		}

		/// <summary>
		/// Skips characters until s string found and skip that string will.
		/// </summary>
		/// <param name="s"></param>
		/// <returns>Returns true if s string found.</returns>
		private bool SkipUntilStringInclusive(string s)
		{
			// s must be non-empty, since its first character is read unguarded.
			char head = s[0];
			int len = s.Length;

			while (curCharClass != CharacterClass.None)
			{
				if (curChar == head)
				{
					StateCookie cookie = SaveState();
					GetChar();
					bool found = true;
					for (int i = 1; i < len; i++)
					{
						// Input ending mid-match returns false with the cursor at the end, so the
						// remaining text is consumed.
						if (curCharClass == CharacterClass.None)
							return false;

						if (curChar != s[i])
						{
							found = false;
							break;
						}
						GetChar();
					}

					if (found)
						return true;

					// Rewinding to the head and then advancing one finds overlapping matches: in
					// "--->" the attempt at index 0 fails on the third '-', and the retry from
					// index 1 finds "-->".
					RestoreState(cookie);
				}
				GetChar();
			}

			return false;
		}

		// returns '\0' if not found and character if it was found.
		private char SkipUntilChar(char c)
		{
			// Searches from the current position inclusive, so a cursor already on c stays put;
			// when c is absent the cursor does not move.
			int index = text.IndexOf(c, curPos);
			if (index == -1)
				return '\0';
			return GoToPosition(index);
		}

		// returns true if any hav been.
		private bool SkipClass(CharacterClass characterClass)
		{
			bool l = false;
			while ((curCharClass & characterClass) != 0)
			{
				GetChar();
				l = true;
			}
			return l;
		}

		// returns true if any hav been.
		private bool SkipSpaces()
		{
			bool l = false;
			while ((curCharClass & CharacterClass.Space) != 0)
			{
				GetChar();
				l = true;
			}
			return l;
		}

		// returns true if any hav been.
		private bool SkipLines()
		{
			// Each newline also takes the spaces after it, so "\r\n  \r\n x" is consumed up to
			// 'x'.
			bool l = false;
			while ((curCharClass & CharacterClass.NewLine) != 0)
			{
				GetChar();
				SkipSpaces();
				l = true;
			}
			return l;
		}

		/// <summary>
		/// Skips XML comment. Comment must started at current position.
		/// </summary>
		/// <returns>Returns true if comment was skipped.</returns>
		private bool SkipComment()
		{
			// When "<!--" matches but "-->" never follows, the scan leaves the cursor at the end
			// of input, discarding the rest.
			if (!MatchString("<!--", false))
				return false;

			return SkipUntilStringInclusive("-->");
		}

		/// <summary> 
		/// Skip IE conditional compilation. Conditional compilation definition must be at current position.
		/// </summary>
		/// <returns>Returns trues if condition was skipped.</returns>
		private bool SkipConditional()
		{
			StateCookie cookie = SaveState();

			if (!MatchString("<![", false))
				return false;

			// Without "]>" the cursor is rewound to '<' so the caller can try other readings.
			if (!SkipUntilStringInclusive("]>"))
			{
				RestoreState(cookie);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Skips tags like XML declarations, etc.
		/// </summary>
		/// <returns>Returns true if special tag was skipped.</returns>
		private bool SkipXmlSpecial()
		{
			StateCookie cookie = SaveState();

			if (!MatchString("<?", false) && !MatchString("<!", false))
				return false;

			// "<?" or "<!" without a later '>' is not consumed; the caller then emits "&lt;".
			if (SkipUntilChar('>') == '\0')
			{
				RestoreState(cookie);
				return false;
			}

			GetChar();
			return true;
		}

		/// <summary>
		/// Returns char if it is available by corresponding classt. 
		/// Advances position if operation is success.
		/// </summary>
		/// <param name="characterClass"></param>
		/// <param name="skipSpaces"></param>
		/// <returns>Returns '\0' is character class is not match.</returns>
		private char MatchCharClass(CharacterClass characterClass, bool skipSpaces)
		{
			if ((curCharClass & characterClass) != 0)
			{
				char c = curChar;
				GetChar();
				if (skipSpaces)
					SkipSpaces();
				return c;
			}

			return '\0';
		}

		/// <summary>
		/// Matches given string s and advances position.
		/// </summary>
		/// <param name="str"></param>
		/// <param name="skipSpaces"></param>
		/// <returns>Returns true if string was found.</returns>
		private bool MatchString(string str, bool skipSpaces)
		{
			StateCookie cookie = SaveState();

			int len = 0;
			while (len < str.Length && curCharClass != CharacterClass.None)
			{
				if (curChar != str[len])
					break;
				len++;
				GetChar();
			}

			if (len != str.Length)
			{
				RestoreState(cookie);
				return false;
			}

			if (skipSpaces)
				SkipSpaces();

			return true;
		}

		/// <summary>
		/// Matches given character and advances current position.
		/// </summary>
		/// <param name="c"></param>
		/// <param name="skipSpaces"></param>
		/// <returns>Returns true if character was found.</returns>
		private bool MatchChar(char c, bool skipSpaces)
		{
			if (curChar == c)
			{
				GetChar();
				if (skipSpaces)
					SkipSpaces();
				return true;
			}

			return false;
		}

		#endregion Low level

		#region Mid level

		/// <summary>
		/// Reads "&lt;name attributes [/]&gt;", allowing spaces after '&lt;'; any failure rewinds
		/// to '&lt;' so the caller can escape it as text. Example: with "b" configured as not
		/// Short, "&lt;b/&gt;" is rejected; an unconfigured "&lt;x/&gt;" is accepted as short.
		/// </summary>
		private bool ReadOpenTag(out string name, out BXParamsBag<string> parameters, out bool shortTag)
		{
			name = null;
			parameters = null;
			shortTag = false;

			StateCookie cookie = SaveState();
			// match open tag token
			if (!MatchChar('<', true))
				return false;

			// tag name is required.
			if (!ReadXmlTagName(out name))
			{
				RestoreState(cookie);
				return false;
			}
			// Lower-casing here means all later lookups in config.Tags and the tag stack use
			// lower-case names.
			name = name.ToLowerInvariant();

			// attributes
			if (curChar != '>' && curChar != '/')
				ReadAttributes(out parameters);

			// special
			BXHtmlSanitizerTagInfo tag;
			config.Tags.TryGetValue(name, out tag);
			bool alwaysShort = tag != null && ((tag.Flags & BXHtmlSanitizerTagFlags.Short) != 0);

			bool slash = MatchChar('/', false);
			if (tag != null && !alwaysShort)
			{
				// short '/' should not be for tag that aren't short (XHTML/Nested style)
				if (slash)
				{
					RestoreState(cookie);
					return false;
				}
			}

			// A tag configured as Short is short even when written "<br>" without a slash.
			shortTag = alwaysShort || slash;

			// rest space before close
			SkipSpaces();
			// close
			if (!MatchChar('>', false))
			{
				RestoreState(cookie);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Accepts spaces after '&lt;' and before '&gt;', as in "&lt; / b &gt;", and rewinds on any
		/// mismatch.
		/// </summary>
		private bool ReadCloseTag(out string name)
		{
			name = null;
			if (curChar != '<')
				return false;

			StateCookie cookie = SaveState();

			// skip <
			GetChar();
			SkipSpaces();

			// close tag
			if (!MatchChar('/', true))
			{
				RestoreState(cookie);
				return false;
			}
			// read tag name
			if (!ReadXmlTagName(out name))
			{
				RestoreState(cookie);
				return false;
			}
			name = name.ToLowerInvariant();

			// >
			SkipSpaces();
			if (!MatchChar('>', false))
			{
				RestoreState(cookie);
				return false;
			}

			return true;
		}

		private bool ReadName(out string name, bool minus)
		{
			if ((curCharClass & CharacterClass.Latin) == 0)
			{
				name = null;
				return false;
			}

			name = curChar.ToString();
			GetChar();
			while ((curCharClass & CharacterClass.Name) != 0 || (minus && curChar == '-'))
			{
				name += curChar;
				GetChar();
			}

			SkipSpaces();
			return true;
		}

		/// <summary>
		/// Parameters stays null when no attribute is read; a repeated name keeps its last value
		/// through the indexer.
		/// </summary>
		private bool ReadAttributes(out BXParamsBag<string> parameters)
		{
			parameters = null;

			string attrName;
			string attrValue;

			while (ReadAttribute(out attrName, out attrValue))
			{
				if (parameters == null)
					parameters = new BXParamsBag<string>();

				parameters[attrName] = attrValue;
			}

			return parameters != null && parameters.Count != 0;
		}

		/// <summary>
		/// A name without '=' is kept with a null value only when followed by '&gt;', '/' or a
		/// Latin letter starting the next attribute; any other character rewinds and ends the
		/// attribute list.
		/// </summary>
		private bool ReadAttribute(out string name, out string value)
		{
			StateCookie cookie = SaveState();

			if (!ReadXmlAttributeName(out name))
			{
				value = null;
				return false;
			}

			// '='
			if (!MatchChar('=', true))
			{
				if (curChar == '>' || curChar == '/' || (curCharClass & CharacterClass.Latin) != 0)
				{
					value = null;
					return true;
				}

				RestoreState(cookie);
				value = null;
				return false;
			}

			// Opinionated: skip spaces after '=' just to simplify quote state detection.
			SkipClass(CharacterClass.Whitespace);

			// '"'|"'"
			char quote = MatchCharClass(CharacterClass.TagQuote, false);
			// Spaces right after an opening quote are also skipped, so they never become part of
			// the value.
			if (quote != '\0')
				SkipClass(CharacterClass.Whitespace);

			ReadAttributeValue(out value, quote);

			// A quoted value with no closing quote rewinds the whole attribute, which makes
			// ReadOpenTag fail for lack of '>'.
			if (quote != '\0' && !MatchChar(quote, false))
			{
				RestoreState(cookie);
				return false;
			}

			SkipClass(CharacterClass.Whitespace);
			return true;
		}

		/// <summary>
		/// First character must be a Latin letter or '_', then Latin letters, digits, ':', '_', '.'
		/// or '-'; trailing whitespace is consumed but not counted into the name.
		/// </summary>
		private bool ReadXmlTagName(out string name)
		{
			if ((curCharClass & CharacterClass.Latin) == 0 && curChar != '_')
			{
				name = null;
				return false;
			}

			int start = curPos;
			int l = 1;

			GetChar();
			while ((curCharClass & CharacterClass.Name) != 0 || (curChar == ':' || curChar == '_' || curChar == '.' || curChar == '-'))
			{
				l++;
				GetChar();
			}
			SkipClass(CharacterClass.Whitespace);
			name = text.Substring(start, l);
			return true;
		}

		/// <summary>
		/// Same rules as tag names, except a leading ':' is also accepted.
		/// </summary>
		private bool ReadXmlAttributeName(out string name)
		{
			if ((curCharClass & CharacterClass.Latin) == 0 && curChar != ':' && curChar != '_')
			{
				name = null;
				return false;
			}

			int start = curPos;
			int l = 1;

			GetChar();
			while ((curCharClass & CharacterClass.Name) != 0 || (curChar == ':' || curChar == '_' || curChar == '.' || curChar == '-'))
			{
				l++;
				GetChar();
			}
			SkipClass(CharacterClass.Whitespace);
			name = text.Substring(start, l);
			return true;
		}

		/// <summary>
		/// Quoted values run to the matching quote or the end of input; unquoted ones stop at
		/// whitespace or '&gt;', so in "href=x/&gt;" the value is "x/". The raw slice is
		/// HTML-decoded.
		/// </summary>
		private void ReadAttributeValue(out string value, char quote)
		{
			int start = curPos;
			int l = 0;
			if (quote != '\0')
			{
				while (curCharClass != CharacterClass.None && curChar != quote)
				{
					l++;
					GetChar();
				}
			}
			else
			{
				for (; curCharClass != CharacterClass.None && ((curCharClass & CharacterClass.Whitespace) == 0) && curChar != '>'; )
				{
					l++;
					GetChar();
				}
			}
			value = HttpUtility.HtmlDecode(text.Substring(start, l));
		}

		#endregion

		#region High level

		/// <summary>
		/// Short tags have no content and return 0 without touching the stack. Otherwise the tag is
		/// pushed and its state set for the recursive ProcessHtml, then both are restored. The
		/// returned count is how many further levels still need closing.
		/// </summary>
		private int ProcessTag(string tag, out string output, bool shortTag, bool preformatted)
		{
			output = null;

			if (shortTag)
				return 0;

			// internal parser state
			State oldState = state;
			state = State.InsideTag;

			BXHtmlSanitizerTagInfo tagInfo;
			if (config.Tags.TryGetValue(tag, out tagInfo))
			{
				if (tagInfo != null)
				{
					// Preformatted is passed down by value, so it holds for this tag's whole
					// subtree and ends when the tag closes.
					if ((tagInfo.Flags & BXHtmlSanitizerTagFlags.Preformatted) != 0)
						preformatted = true;
					else if ((tagInfo.Flags & BXHtmlSanitizerTagFlags.TagsOnly) != 0)
						state = State.InsideNoTextTag;
				}
			}

			tags.Push(tag);
			StringBuilder innerContent = new StringBuilder();

			int cut = ProcessHtml(innerContent, tag, preformatted);

			output = innerContent.ToString();

			tags.Pop();

			// restore state
			state = oldState;
			return cut;
		}

		/// <summary>
		/// Returns how many enclosing levels above this one must also end; 0 means the caller
		/// continues parsing its own content.
		/// </summary>
		private int ProcessHtml(StringBuilder output, string parentTag, bool preformated)
		{
			// skip spaces / new lines
			if (!preformated)
				SkipLines();

			// parse tags
			while (curCharClass != CharacterClass.None)
			{
				// preserve spaces / new ilnes
				string tag = "";
				// Inside tags flagged TagsOnly, text between tags is skipped without output.
				if (state == State.InsideNoTextTag && curChar != '<')
				{
					SkipUntilChar('<');
				}
				else if (!preformated)
				{
					// Outside preformatted content a run of spaces collapses to a single space.
					bool skipped = SkipSpaces();
					if (skipped)
						output.Append(" ");
				}

				// process it
				if (curChar == '<')
				{
					string insideContent;
					bool shortTag;
					BXParamsBag<string> parameters = null;

					// Kept so an open tag that implicitly closes the current tag can be left
					// unread for an outer level.
					StateCookie backup = SaveState();

					BXHtmlSanitizerTagInfo tagInfo;
					if (ReadOpenTag(out tag, out parameters, out shortTag))
					{
						// refine closing tag may be the parent itself
						if (parentTag != null && config.Tags.TryGetValue(tag, out tagInfo))
						{
							bool isBlock = ((tagInfo.Flags & BXHtmlSanitizerTagFlags.Block) != 0);
							bool isCloseByOpenTag = ((tagInfo.Flags & BXHtmlSanitizerTagFlags.ClosedByOpenTag) != 0);

							int depths = 0;
							if (isBlock || isCloseByOpenTag)
							{

								// find self in parent
								int i = 0;
								// Walks from the innermost open tag outward, with i being the
								// depth of stackedTag.
								foreach (string stackedTag in tags)
								{
									i++;
									// Example: "<li>" while the stack top is "li" gives depths 1,
									// so this level ends and its parent rereads "<li>" as a
									// sibling. Meeting one of the new tag's allowed parent tags
									// first stops the search, so a list nested inside "li" does
									// not close the outer "li".
									if (isCloseByOpenTag)
									{
										if (tag == stackedTag)
										{
											// found self, always break no way up to parent tags
											depths = i;
											break;
										}

										// check open tag setup last
										if (tagInfo.allowedParentTags != null && tagInfo.allowedParentTags.Contains(stackedTag))
											isCloseByOpenTag = false;
									}

									// compute for block tag processing
									BXHtmlSanitizerTagInfo tagInfo2;
									if (config.Tags.TryGetValue(stackedTag, out tagInfo2))
									{
										// No break here, so depths ends at the outermost enclosing
										// tag flagged ClosedByOpenBlock; "<div>" inside such a "p"
										// closes that "p".
										if (isBlock && (tagInfo2.Flags & BXHtmlSanitizerTagFlags.ClosedByOpenBlock) != 0)
											depths = i;
									}
								}
							}

							if (depths > 0)
							{
								// The open tag is left unread, and depths-1 further levels unwind
								// before it is parsed again.
								RestoreState(backup);
								return depths - 1;
							}
						}

						int cut = ProcessTag(tag, out insideContent, shortTag, preformated);
						bool addedData = MakeTag(tag, parameters, insideContent, shortTag, parentTag, output);
						// After "<br>", following newlines are skipped so a source line break does
						// not add a space; when a tag produced nothing, following spaces are
						// skipped instead.
						if (!preformated)
						{
							if (tag == "br")
								SkipLines();
							else if (!addedData)
								SkipSpaces();
						}

						if (cut > 0)
							return cut - 1;
					}
					else if (!SkipComment() && !SkipConditional() && !SkipXmlSpecial())
					{
						int cut = ProcessCloseTag(parentTag);
						if (cut >= 0)
						{
							// A result of 0 means the close tag was consumed as an error and
							// parsing continues at this level.
							if (cut > 0)
								return cut - 1;
						}
						else
						{
							// A '<' that starts no recognised construct is written escaped and
							// skipped, except in TagsOnly content, where it is dropped.
							if (state != State.InsideNoTextTag)
								output.Append("&lt;");	// open tag as &lt;
							GetChar();						// go to next char
						}
					}
				}
				else
				{
					// data
					ProcessText(output, preformated);
				}
			}

			return 0;
		}

		/// <summary>
		/// Returns -1 if no closing tag is at the cursor, 0 if one was consumed but discarded with
		/// an error, 1 if it closes the current parent, and n greater than 1 if it closes an
		/// ancestor n levels up, ending the tags between.
		/// </summary>
		private int ProcessCloseTag(string parentTag)
		{
			StateCookie cookie = SaveState();

			string closedTag;
			if (!ReadCloseTag(out closedTag))
				return -1;

			if (parentTag == null || (state != State.InsideTag && state != State.InsideNoTextTag))
			{
				Error(string.Format(BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "UnexpectedClosingTag"), closedTag));
			}
			else
			{
				if (closedTag != parentTag)
				{
					bool found = false;
					bool isCloseByParent = true;
					bool isCloseByBlock = true;
					int depths = 0;

					// search parent in stack
					// process omission rules
					BXHtmlSanitizerTagInfo tagInfo;
					// The first tag visited is the parent itself. Each tag passed on the way out
					// must be ClosedByParent, or be non-block or ClosedByBlock; otherwise the
					// search stops with an error. Example: stack "li" over "ul" with "li" flagged
					// ClosedByParent, "</ul>" returns 2, ending both.
					foreach (string tag in tags)
					{
						depths++;

						if (closedTag != tag)
						{
							isCloseByParent = (config.Tags.TryGetValue(tag, out tagInfo) && tagInfo != null
								&& (tagInfo.Flags & BXHtmlSanitizerTagFlags.ClosedByParent) != 0);
							isCloseByBlock = !config.Tags.TryGetValue(tag, out tagInfo)
								|| tagInfo == null || (tagInfo.Flags & BXHtmlSanitizerTagFlags.Block) == 0
								|| ((tagInfo.Flags & BXHtmlSanitizerTagFlags.ClosedByBlock) != 0);
							if (!isCloseByParent && !isCloseByBlock)
								break;
						}
						else
						{
							// The flags kept are those of the last tag passed; only when it is not
							// ClosedByParent does the target also need the Block flag.
							found = (isCloseByParent
								|| ((isCloseByBlock)
									&& config.Tags.TryGetValue(tag, out tagInfo)
									&& tagInfo != null
									&& (tagInfo.Flags & BXHtmlSanitizerTagFlags.Block) != 0));
							break;
						}
					}

					if (found)
					{
						// found, it is not what we expected, restor to parent ublock
						return depths;
					}
					else
					{
						Error(string.Format(BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "InvalidClosingTag"), closedTag, parentTag));
					}
				}
				else
				{
					return 1;
				}
			}

			return 0;
		}

		/// <summary> 
		/// Read text data as sentence (by spaces).
		/// </summary>
		/// <param name="output"></param>
		/// <param name="preformatted"></param>
		private void ProcessText(StringBuilder output, bool preformatted)
		{
			int outLen = 0;
			int outStart = curPos;
			while (curChar != '<' && curCharClass != CharacterClass.None)
			{
				// && binds tighter than ||: outside preformatted content only printable
				// non-whitespace characters extend the run; inside it whitespace and newlines do
				// as well.
				if (!preformatted && (curCharClass & CharacterClass.Whitespace) == 0 && (curCharClass & CharacterClass.Printable) != 0
					|| preformatted && (curCharClass & (CharacterClass.Printable | CharacterClass.Whitespace)) != 0)
				{
					outLen++;
					GetChar();
				}
				else
				{
					if (outLen > 0)
					{
						// Decode first, then encode, so existing entities are not double-escaped.
						// For example, "&amp;" stays "&amp;" rather than "&amp;amp;".
						output.Append(HttpUtility.HtmlEncode(BXStringUtility.HtmlDecode(text.Substring(outStart, outLen))));
						outLen = 0;
					}

					// A whitespace run becomes one space; other non-printing characters are
					// dropped by stepping over them.
					if (!preformatted && (curCharClass & CharacterClass.Whitespace) != 0)
					{
						SkipClass(CharacterClass.Whitespace);
						output.Append(' ');
					}
					else
						GetChar();

					outStart = curPos;
				}
			}

			if (outLen > 0)
			{
				output.Append(HttpUtility.HtmlEncode(BXStringUtility.HtmlDecode(text.Substring(outStart, outLen))));
			}
		}

		/// <summary>
		/// Special hanling for preformatted tags like script and style.
		/// </summary>
		/// <param name="output">Output.</param>
		/// <param name="tag">Tag which is proformatted (like style or script).</param>
		private void ProcessPreformatted(StringBuilder output, string tag)
		{
			int outStart = curPos;
			int outLen = 0;

			while (curCharClass != CharacterClass.None)
			{
				// if close tag
				if (curChar == '<')
				{
					StateCookie cookie = SaveState();
					string closedTag;
					if (ReadCloseTag(out closedTag))
					{
						if (closedTag == tag)
							break;

						RestoreState(cookie);
					}
				}
				outLen++;
				GetChar();
			}
			if (outLen > 0)
				output.Append(HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(text.Substring(outStart, outLen))));
		}

		/// <summary>
		/// Returns true when something was appended to output; ProcessHtml uses that to decide
		/// whether to skip following spaces. Checks run in order: cut with content, not allowed,
		/// rejected by parent, wrong parent, empty, then attribute validation.
		/// </summary>
		private bool MakeTag(string tag, BXParamsBag<string> parameters,
			string content, bool shortTag, string parentTag, StringBuilder output)
		{
			// is tag can be haendled?
			BXHtmlSanitizerTagInfo tagInfo;
			config.Tags.TryGetValue(tag, out tagInfo);

			if (tagInfo != null && (tagInfo.Flags & BXHtmlSanitizerTagFlags.CutWithContent) != 0)
				return false;

			BXHtmlSanitizerTagInfo parentTagInfo;
			if (string.IsNullOrEmpty(parentTag) || !config.Tags.TryGetValue(parentTag, out parentTagInfo))
				parentTagInfo = null;

			// A parent listing allowed child tags only admits those children and puts a line break
			// after each one it emits.
			bool wrapBreaks = parentTagInfo != null && parentTagInfo.allowedChildTags != null && parentTagInfo.AllowedChildTags.Count > 0;
			bool tagsOnly = parentTagInfo != null && (parentTagInfo.Flags & BXHtmlSanitizerTagFlags.TagsOnly) != 0;

			if (tagInfo == null || (tagInfo.Flags & BXHtmlSanitizerTagFlags.Allowed) == 0)
			{
				// cut tag leave content as is.
				// small trick:
				//		livel noTextOnly tag: skip content
				//		pass by content to out
				if (!tagsOnly && !string.IsNullOrEmpty(content))
				{
					output.Append(content);
					return true;
				}
				return false;
			}

			if (wrapBreaks && !(parentTagInfo.AllowedChildTags.Contains(tag)))
				return false;

			// At top level parentTag is null, so a tag limited to certain parents keeps only its
			// content there.
			if (tagInfo.allowedParentTags != null && tagInfo.AllowedParentTags.Count > 0 && !tagInfo.AllowedParentTags.Contains(parentTag))
			{
				output.Append(content);
				return !string.IsNullOrEmpty(content);
			}

			// Example: "<b></b>" is dropped unless the tag is flagged CanBeEmpty; short tags skip
			// this check.
			if (!shortTag && string.IsNullOrEmpty(content) && (tagInfo.Flags & BXHtmlSanitizerTagFlags.CanBeEmpty) == 0)
			{
				return false;
			}

			// building validated attributes output
			BXParamsBag<string> processedParameters = new BXParamsBag<string>();
			// Only attributes defined for the tag are emitted; any other attribute read from the
			// input is dropped.
			foreach (KeyValuePair<string, BXHtmlSanitizerTagParameterInfo> entry in tagInfo.Parameters)
			{
				string keyLower = entry.Key.ToLowerInvariant();
				BXHtmlSanitizerTagParameterInfo parameterInfo = entry.Value;
				if (parameterInfo != null && (parameterInfo.Flags & BXHtmlSanitizerTagParameterFlags.Forced) != 0)
				{
					// forced value from definition
					processedParameters[keyLower] = parameterInfo.DefaultValue;
				}
				else
				{
					string parameterValue;
					// A value that is empty after trimming counts as missing.
					if (parameters == null || !parameters.TryGetValue(keyLower, out parameterValue) || string.IsNullOrEmpty(parameterValue = parameterValue.Trim()))
						parameterValue = null;
					if (parameterValue == null)
					{
						if (parameterInfo != null && parameterInfo.DefaultValue != null)
						{
							processedParameters[keyLower] = parameterInfo.DefaultValue;
						}
						else if (parameterInfo != null && ((parameterInfo.Flags & BXHtmlSanitizerTagParameterFlags.Required) != 0))
						{
							// required is not defined, cut
							output.Append(content);
							return !string.IsNullOrEmpty(content);
						}
					}
					else
					{
						BXHtmlSanitizerValueValidator parameterValidator = parameterInfo != null ? parameterInfo.Validator : null;
						// Without a per-attribute validator, the configuration's default validator
						// for that attribute name is used, if any.
						if (parameterValidator == null)
							config.DefaultParameterValidators.TryGetValue(keyLower, out parameterValidator);
						string ret;
						// A failed validation records an error and omits only this attribute; the
						// tag itself is still emitted.
						if (parameterValidator != null && !parameterValidator.Validate(ref parameterValue, out ret))
						{
							Error(string.Format(BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "InvalidAttributeValue"), tag, keyLower, parameterValue, ret));
						}
						else
						{
							processedParameters[keyLower] = parameterValue;
						}
					}
				}
			}

			// The processor may rename the tag, change its content or short flag, or write its own
			// output and cancel. Attributes are still emitted from processedParameters, the same
			// dictionary placed in args.Attributes.
			if (tagInfo.CustomProcessor != null && !correctionMode)
			{
				// allow to override something
				BXHtmlSanitizerTagProcessArgs args = new BXHtmlSanitizerTagProcessArgs();
				args.Attributes = processedParameters;
				args.Content = content;
				args.IsShort = shortTag;
				args.Tag = tag;
				args.Output = output;
				tagInfo.CustomProcessor.Invoke(args);
				// handling response
				if (args.CancelDefaultProcessing)
					return true;
				content = args.Content;
				shortTag = args.IsShort;
				tag = args.Tag;
			}

			// building output
			StringBuilder sb = output;

			sb.Append('<');
			sb.Append(tag);

			foreach (KeyValuePair<string, string> argument in processedParameters)
			{
				sb.Append(' ');
				sb.Append(argument.Key);
				sb.Append("=\"");
				// Values are HTML-encoded here because ReadAttributeValue decoded them.
				sb.Append(HttpUtility.HtmlEncode(argument.Value));
				sb.Append('"');
			}

			// Outside XHTML mode short tags are written as plain "<br>".
			sb.Append((shortTag && config.IsXhtmlMode) ? "/>" : ">");
			if ((tagInfo.Flags & BXHtmlSanitizerTagFlags.TagsOnly) != 0)
				sb.Append(NL);

			if (!shortTag)
			{
				// Content is appended without encoding because it was already sanitized by the
				// recursive parse.
				sb.Append(content);
				sb.Append("</");
				sb.Append(tag);
				sb.Append('>');
			}

			if (wrapBreaks)
				sb.Append(NL);

			if (tag == "br")
				sb.Append(NL);

			return true;
		}

		#endregion High level

		// character classes
		[Flags]
		enum CharacterClass
		{
			/// <summary>
			/// None also marks end of input; GoToPosition never gives it to an in-range character.
			/// </summary>
			None = 0x0000,
			Printable = 0x0001,
			Alpha = 0x0002,
			Latin = 0x0004,
			Numeric = 0x0010,
			Space = 0x0020,
			Name = 0x0040,
			Url = 0x0100,
			NoPrint = 0x0200,
			Whitespace = 0x0800,
			HtmlQuote = 0x2000,
			TagQuote = 0x4000,
			NewLine = 0x10000
		}

		/// <summary>
		/// Top is the outermost level; ProcessTag sets InsideTag or InsideNoTextTag while one tag's
		/// content is parsed and restores the previous value afterwards.
		/// </summary>
		enum State
		{
			Top,
			InsideTag,
			InsideNoTextTag,
			PreformattedTag
		}
	}
}
