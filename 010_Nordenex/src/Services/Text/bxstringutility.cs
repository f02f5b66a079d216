using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Nordenex.DataTypes;
using System.Globalization;
using System.Web;

namespace Nordenex.Services.Text
{
	public static class BXStringUtility
	{
		public static bool IsNullOrTrimEmpty(string s)
		{
			if (String.IsNullOrEmpty(s))
				return true;

			for (int i = 0; i < s.Length; i++)
				if (!Char.IsWhiteSpace(s, i))
					return false;

			return true;
		}

		public static bool CharToBool(string ch)
		{
			if (ch == null)
				return false;
			return (String.Compare(ch, "Y", true) == 0 || String.Compare(ch, "T", true) == 0);
		}

		public static bool ToBool(string s)
		{
			// Unlike CharToBool, this also accepts "True". All comparisons ignore case.
			return s != null && (String.Equals(s, "Y", StringComparison.OrdinalIgnoreCase) ||
				String.Equals(s, "T", StringComparison.OrdinalIgnoreCase) ||
				String.Equals(s, "True", StringComparison.OrdinalIgnoreCase));
		}

		public static string BoolToChar(bool f)
		{
			return (f ? "Y" : "N");
		}

		/// <summary>
		/// Replaces substring in a case-insensitive manner.
		/// </summary>
		/// <param name="original">The original string.</param>
		/// <param name="pattern">The substring to be replaced.</param>
		/// <param name="replacement">The replacement for the pattern.</param>
		/// <returns>The resulting string.</returns>
		public static string ReplaceIgnoreCase(string original, string pattern, string replacement)
		{
			if (String.IsNullOrEmpty(original))
				return "";

			if (String.IsNullOrEmpty(pattern))
				return original;

			if (String.IsNullOrEmpty(replacement))
				replacement = "";

			int matchIndex = 0;
			int outLength = 0;
			int searchFrom = 0;
			// Matches are found in the uppercased copies, but the text is copied from original, so
			// the case of unmatched text is kept. This relies on each uppercased copy having the
			// same length as its source.
			string upperOriginal = original.ToUpperInvariant();
			string upperPattern = pattern.ToUpperInvariant();
			// The buffer is sized for the worst case, where every pattern-length slice of original
			// is a match. Example: original 10 chars, pattern 2, replacement 5 gives 10 / 2 * 3 =
			// 15 extra, so 25 chars. When the replacement is shorter, the growth is negative and
			// Math.Max keeps the buffer at original.Length.
			int maxGrowth = original.Length / pattern.Length * (replacement.Length - pattern.Length);
			char[] buffer = new char[original.Length + Math.Max(0, maxGrowth)];

			while ((matchIndex = upperOriginal.IndexOf(upperPattern, searchFrom)) != -1)
			{
				for (int k = searchFrom; k < matchIndex; ++k)
					buffer[outLength++] = original[k];

				for (int j = 0; j < replacement.Length; ++j)
					buffer[outLength++] = replacement[j];

				searchFrom = matchIndex + pattern.Length;
			}

			// searchFrom is still 0 only when nothing matched, because any match moves it to at least
			// pattern.Length.
			if (searchFrom == 0)
				return original;

			for (int k = searchFrom; k < original.Length; ++k)
				buffer[outLength++] = original[k];

			return new string(buffer, 0, outLength);
		}

		/// <summary>
		/// Converts the specified list of strings to a single string that contains all items encoded independently.
		/// </summary>
		/// <param name="list">The sequence of strings to encode.</param>
		/// <returns>A single encoded string.</returns>
		/// <seealso cref="DecodeStringList"/>
		public static string EncodeStringList(IEnumerable<string> list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			StringBuilder builder = new StringBuilder();
			var enumerator = list.GetEnumerator();
			bool isFirst = true;

			while (enumerator.MoveNext())
			{
				if (isFirst)
					isFirst = false;
				else
					builder.Append(',');

				// URL encoding turns ',' into %2C, so items may contain the separator.
				builder.Append(HttpUtility.UrlEncode(enumerator.Current));
			}

			return builder.ToString();
		}

		/// <summary>
		/// Decodes the specified encoded string to list of single strings.
		/// </summary>
		/// <param name="encodedList">The encoded list.</param>
		/// <param name="list">The list of decoded strings.</param>
		/// <seealso cref="EncodeStringList"/>
		public static void DecodeStringList(string encodedList, ICollection<string> list)
		{
			if (encodedList == null)
				throw new ArgumentNullException("encodedList");
			if (list == null)
				throw new ArgumentNullException("list");
			if (list.IsReadOnly)
				throw new InvalidOperationException("'list' collection is read-only!");

			// An empty string yields one empty item, so an empty sequence does not round-trip to
			// an empty list.
			var items = encodedList.Split(',');
			foreach (var item in items)
				list.Add(HttpUtility.UrlDecode(item));
		}

		/// <summary>
		/// Converts the specified HTML to text.
		/// </summary>
		/// <param name="text">The HTML text.</param>
		/// <returns>The plan text.</returns>
		public static string HtmlToText(string text)
		{
			// Order matters. Scripts and styles are removed before the generic tag strip so their
			// bodies go too. Decoding comes last so that an entity such as &lt; is not turned into
			// '<' and then stripped as a tag.
			if (text == null)
				text = String.Empty;

			// removing scripts and styles
			text = stripOffScript.Replace(text, String.Empty);
			text = stripOffStyle.Replace(text, String.Empty);

			// transforming breaks (br, p) into new lines
			text = Regex.Replace(text, @"<br[^>]*>", Environment.NewLine);
			// Breaks are converted before the bold rule runs, because <b[^>]*> would also match
			// <br>.
			text = Regex.Replace(text, @"<p[^>]*>", Environment.NewLine + Environment.NewLine);
			// transforming bold (b) into brackets
			text = Regex.Replace(text, @"<b[^>]*>(.*?)</\s*b>", "[$1]");

			// removing other tags
			text = stripOffTags.Replace(text, String.Empty);

			// decoding other html chars
			text = HttpUtility.HtmlDecode(text);

			return text;
		}

        public static string HtmlDecode(string text)
        {
            if (String.IsNullOrEmpty(text))
                return text;
            return HttpUtility.HtmlDecode(text.Replace("&apos;", "'"));
        }

		public static string HtmlEncodeEx(string text)
		{
			if (String.IsNullOrEmpty(text))
				return String.Empty;
			// Encoding comes before inserting <br/> so the tag is not escaped. '\r' is dropped so
			// "\r\n" gives a single <br/>.
			return HttpUtility.HtmlEncode(text).Replace("\r", "").Replace("\n", "<br/>");
		}

		public static string XmlEncode(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;

			// '&' is replaced first so the ampersands of the entities added afterwards are not
			// encoded again.
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
		}

		public static string XmlDecode(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;

			// "&amp;" is decoded last so that "&amp;lt;" becomes "&lt;" rather than "<".
			return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
		}

		/// <summary>
		/// Unlike the helpers below, null is not handled here; Regex.Replace throws on null input.
		/// </summary>
		public static string PrepareHtmlContent(string html)
		{
			html = stripOffScript.Replace(html, String.Empty);
			html = stripOffTags.Replace(html, String.Empty);
			html = compactWhitespace.Replace(html, " ");

			return HttpUtility.HtmlDecode(html);
		}

		public static string StripOffScriptTag(string html)
		{
			return String.IsNullOrEmpty(html) ? String.Empty : stripOffScript.Replace(html, String.Empty);
		}

		public static string StripOffStyleTag(string html)
		{
			return String.IsNullOrEmpty(html) ? String.Empty : stripOffStyle.Replace(html, String.Empty);
		}

		public static string StripOffServerTags(string html)
		{
			// Server tags are replaced with a space so the text on either side does not run
			// together.
			return String.IsNullOrEmpty(html) ? String.Empty : stripOffServerTags.Replace(html, " ");
		}

		public static string StripOffSimpleTags(string html)
		{
			return String.IsNullOrEmpty(html) ? String.Empty : stripOffTags.Replace(html, " ");
		}

		public static string CompactWhitespace(string text)
		{
			return String.IsNullOrEmpty(text) ? String.Empty : compactWhitespace.Replace(text, " ");
		}

		/// <summary>
		/// An unclosed script or style block is removed up to the end of the input, since $ without
		/// Multiline means end of string.
		/// </summary>
		private static readonly Regex stripOffScript = new Regex(@"<\s*script[^>]*>(.|[\n\r])*?((<\s*/\s*script[^>]*>)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private static readonly Regex stripOffStyle = new Regex(@"<\s*style[^>]*>(.|[\n\r])*?((<\s*/\s*style[^>]*>)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private static readonly Regex stripOffTags = new Regex("<[^>]*>", RegexOptions.Compiled);
		private static readonly Regex stripOffServerTags = new Regex(@"<%.*?%>", RegexOptions.Compiled);
		private static readonly Regex compactWhitespace = new Regex(@"[\s]+", RegexOptions.Compiled);
		private static readonly Regex escapeRegex = new Regex(@"[\\\.\(\)\[\]\?\:\*\$\^\{\}\+\|]", RegexOptions.Compiled);
		private static readonly Regex escapeWildcard = new Regex(@"[\\_\%\[\]]", RegexOptions.Compiled);
		private static readonly Regex csvRegex = new Regex(@"'(''|[^'\r\n])*'|[^;\r\n]*", RegexOptions.Compiled);

		/// <summary>
		/// Delegate used in ProcessSegments method family to identify segments for processing.
		/// </summary>
		/// <typeparam name="T">The type of arbitrary item.</typeparam>
		/// <param name="item">Item instance.</param>
		/// <returns>Segment to process.</returns>
		public delegate BXSegment SegmentProvider<T>(T item);

		/// <summary>
		/// Generic delegate to process string segments.
		/// </summary>
		/// <param name="segment">String segment to process.</param>
		/// <returns>Processed string.</returns>
		public delegate string StringProcessor(string segment);
		public delegate string StringProcessor<T>(string segment, T item);

		[Obsolete]
		public static string ProcessSegments(string input, IEnumerable<BXSegment> segments, StringProcessor innerProcessor, StringProcessor outerProcessor)
		{
			if (innerProcessor == null && outerProcessor == null)
				return input;

			var segs = new List<BXSegment>(segments);
			segs.Sort((x, y) => x.Start.CompareTo(y.Start));

			var i = 0;
			while (i < segs.Count)
			{
				// This merges overlapping segments into the earlier one. Example: {Start 0, Length
				// 5} and {Start 3, Length 4} give 3 + 4 = 7, so the result is {0, 7}. A segment
				// fully inside, such as {1, 2}, gives 3, and Max keeps 5.
				if (i > 0 && segs[i].Start < segs[i - 1].Start + segs[i - 1].Length)
				{
					var lastLength = segs[i].Start - segs[i - 1].Start;
					var lengthToMaximize = (lastLength + segs[i].Length);
					var newLength = Math.Max(lengthToMaximize, segs[i - 1].Length);
					// This sets Length on the caller's own segment object, since the list holds
					// the same references.
					segs[i - 1].Length = newLength;
					segs.RemoveAt(i);
					continue;
				}

				++i;
			}


			var sb = new StringBuilder();
			var position = 0;

			foreach (var seg in segs)
			{
				if (position < seg.Start)
				{
					var d = input.Substring(position, seg.Start - position);
					if (outerProcessor != null)
						d = outerProcessor(d);
					sb.Append(d);
				}

				// Every segment must lie within input, or Substring throws.
				var g = input.Substring(seg.Start, seg.Length);
				if (innerProcessor != null)
					g = innerProcessor(g);
				sb.Append(g);

				position = seg.Start + seg.Length;
			}

			if (position < input.Length)
			{
				var e = input.Substring(position);
				if (outerProcessor != null)
					e = outerProcessor(e);
				sb.Append(e);
			}

			return sb.ToString();
		}

		public static string ProcessSegments<T>(string input, IEnumerable<T> items, SegmentProvider<T> segmentProvider, StringProcessor<T> innerProcessor, StringProcessor outerProcessor)
		{
			if (innerProcessor == null && outerProcessor == null)
				return input;

			var segs = new List<BXPair<BXSegment, T>>();
			foreach (var item in items)
				segs.Add(new BXPair<BXSegment,T>(segmentProvider(item), item));

			segs.Sort((x, y) => x.A.Start.CompareTo(y.A.Start));

			BXSegment seg;
			var sb = new StringBuilder();
			var position = 0;

			string fragment;
			// Unlike the obsolete overload, segments are not merged here. Each one should start at
			// or after the previous one's end, otherwise the overlapping text is emitted twice.
			foreach (var segment in segs)
			{
				seg = segment.A;
				if (position < seg.Start)
				{
					fragment = input.Substring(position, seg.Start - position);
					if (outerProcessor != null)
						fragment = outerProcessor(fragment);
					sb.Append(fragment);
				}

				fragment = input.Substring(seg.Start, seg.Length);
				if (innerProcessor != null)
					fragment = innerProcessor(fragment, segment.B);
				sb.Append(fragment);

				position = seg.Start + seg.Length;
			}

			if (position < input.Length)
			{
				fragment = input.Substring(position);
				if (outerProcessor != null)
					fragment = outerProcessor(fragment);
				sb.Append(fragment);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Reverses the given string.
		/// </summary>
		/// <param name="original">The original string.</param>
		/// <returns>The reversed version of input string.</returns>
		public static string Reverse(string original)
		{
			// This reverses UTF-16 code units, so surrogate pairs come out in reversed order. Null
			// input throws.
			var chars = original.ToCharArray();
			Array.Reverse(chars);
			return new String(chars);
		}

		/// <summary>
		/// Concatenates the specified values with the given separator.
		/// </summary>
		/// <param name="separator">The separator.</param>
		/// <param name="values">The values sequence.</param>
		/// <returns>The concatenated string.</returns>
		public static string Join(string separator, IEnumerable<string> values)
		{
			return Join(separator, values, false);
		}

		/// <summary>
		/// Concatenates the specified values with the given separator, but may ignore empty items.
		/// </summary>
		/// <param name="separator">The separator.</param>
		/// <param name="values">The values sequence.</param>
		/// <param name="ignoreEmpty">if set to <c>true</c> then instead of consecutive separators an empty string will be omitted.</param>
		/// <returns>
		/// The concatenated string.
		/// </returns>
		public static string Join(string separator, IEnumerable<string> values, bool ignoreEmpty)
		{
			var result = new StringBuilder();

			var isFirst = true;
			foreach (var item in values)
			{
				// With ignoreEmpty, null and "" items produce no separator. Without it, a null
				// item adds nothing but its separator.
				if (ignoreEmpty && String.IsNullOrEmpty(item))
					continue;

				if (isFirst)
					isFirst = false;
				else
					result.Append(separator);

				result.Append(item);
			}

			return result.ToString();
		}

		public static string BytesToString(long bytes)
		{
			string bytesAbbr = BXLoc.GetModuleMessage("main", "StringUtility.ByteAbbr");
			if (bytes <= 0)
				return "0 " + bytesAbbr;

			var result = (double)bytes;

			// The tests are strictly greater than 1024, so 1024 bytes stays in bytes, while 1536
			// becomes 1.5 in kilobytes.
			if (result > 1024)
			{
				result /= 1024;
				bytesAbbr = BXLoc.GetModuleMessage("main", "StringUtility.KiloBytesAbbr");
			}

			if (result > 1024)
			{
				result /= 1024;
				bytesAbbr = BXLoc.GetModuleMessage("main", "StringUtility.MegaBytesAbbr");
			}

			if (result > 1024)
			{
				result /= 1024;
				bytesAbbr = BXLoc.GetModuleMessage("main", "StringUtility.GigaBytesAbbr");
			}

			if (result > 1024)
			{
				result /= 1024;
				bytesAbbr = BXLoc.GetModuleMessage("main", "StringUtility.TeraBytesAbbr");
			}

			// "#.##" keeps at most two decimals and drops trailing zeros, using the current
			// culture's decimal separator.
			return String.Format("{0:#.##} {1}", result, bytesAbbr);
		}

		/// <summary>
		/// Encodes the given string to ensure it'd be used as a part of
		/// regular expression without unexpected special characters being
		/// interpreted.
		/// </summary>
		/// <param name="alphaString">The original string.</param>
		/// <returns>The encoded string that can be considered a safe part of
		/// regular expression.</returns>
		public static string RegexEncode(string alphaString)
		{
			// "$&" is the whole match, so each special character is prefixed with a backslash.
			return escapeRegex.Replace(alphaString, @"\$&");
		}

		/// <summary>
		/// Creates a string representation of the given interval.
		/// </summary>
		/// <param name="start">Lower bound of the interval.</param>
		/// <param name="end">Higher bound of the interval.</param>
		/// <returns></returns>
		public static string TimeIntervalToString(DateTime start, DateTime end)
		{
			// The invariant general pattern has no ';' and drops fractions of a second, so a round
			// trip loses milliseconds.
			return String.Format("{0};{1}", start.ToString(CultureInfo.InvariantCulture.DateTimeFormat),
				end.ToString(CultureInfo.InvariantCulture.DateTimeFormat));
		}

		/// <summary>
		/// Parses the given string as time interval.
		/// </summary>
		/// <param name="timeInterval">String representation of the interval
		/// returned by TimeIntervalToString method.</param>
		/// <returns>Parsed or fallback interval.</returns>
		public static DateTime[] StringToTimeInterval(string timeInterval)
		{
			var start = DateTime.MinValue;
			var end = DateTime.MaxValue;

			// Empty entries are removed, so ";x" yields a single part, which is read as the start.
			var parts = timeInterval.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			for (var i = 0; i < parts.Length; i++)
			{
				if (i == 0 && !DateTime.TryParse(parts[i], CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None, out start))
					start = DateTime.MinValue;
				if (i == 1 && !DateTime.TryParse(parts[i], CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None, out end))
					end = DateTime.MinValue;
			}

			return new DateTime[] { start, end };
		}

		/// <summary>
		/// Merges specified parameter name and value into one string.
		/// </summary>
		/// <param name="paramName">Name of the parameter.</param>
		/// <param name="paramValue">Value of the parameter.</param>
		/// <returns></returns>
		public static string ParamToString(string paramName, string paramValue)
		{
			return String.Format("{0};{1}", paramName, paramValue);
		}

		/// <summary>
		/// Extracts parameter name and value from the given string.
		/// </summary>
		/// <param name="str">The source string.</param>
		/// <returns>Pair of strings: first is a parameter name and second is a parameter value.</returns>
		public static string[] StringToParam(string str)
		{
			string pName = string.Empty;
			string pValue = string.Empty;
			// Empty entries are removed, so ";v" yields the name "v". A value is taken only when
			// there are exactly two parts, so a value containing ';' comes back empty.
			string[] p = str.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			if (p.Length >= 1)
			{
				pName = p[0];
			}
			if (p.Length == 2)
			{
				pValue = p[1];
			}

			return new string[] { pName, pValue };
		}

		/// <summary>
		/// Joins the specified strings.
		/// </summary>
		/// <param name="list">The list of strings.</param>
		/// <returns>String with all items concatenated.</returns>
		public static string ListToString(string[] list)
		{
			StringBuilder builder = new StringBuilder();
			foreach (string s in list)
			{
				builder.Append(s);
				// Every item, including the last, is followed by ';'. StringToList drops empty
				// entries, so empty items do not survive a round trip.
				builder.Append(";");
			}

			return builder.ToString();
		}

		/// <summary>
		/// Extracts items from the specified string.
		/// </summary>
		/// <param name="str">String with items.</param>
		/// <returns>The list of parsed items.</returns>
		public static string[] StringToList(string str)
		{
			List<string> list = new List<string>();
			var parts = str.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

			foreach (string s in parts)
			{
				list.Add(s);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Encodes the given string to ensure it'd be used as a search mask in LIKE operator of Transact-SQL.
		/// </summary>
		/// <param name="likeString">The original wildcard mask.</param>
		/// <returns>The encoded string that can be used in T-SQL statement.</returns>
		public static string WildcardEncode(string likeString)
		{
			// The backslash prefix works only if the LIKE clause declares ESCAPE '\', because
			// T-SQL LIKE has no default escape character.
			return escapeWildcard.Replace(likeString, @"\$&");
		}

		/// <summary>
		/// Converts the specified list of string to CSV-list.
		/// </summary>
		/// <param name="items">The items to serialize.</param>
		/// <returns>A CSV-list.</returns>
		public static string ListToCsv(IEnumerable<string> items)
		{
			var charsToEscapeWith = new Char[] { '\'', ';' };

			var sb = new StringBuilder();

			foreach (var s in items)
			{
				// Null items are skipped entirely and leave no separator.
				if (s == null)
					continue;

				if (sb.Length > 0)
					sb.Append(';');

				var t = s ?? "";
				// An empty item is always quoted, so it is written as '' and not lost between
				// separators.
				var escape = t.Length == 0;

				if (!escape)
				{
					int from = 0, length = t.Length;
					TrimIndex(t, ref from, ref length);
					escape = (t.Length == length);
				}

				if (!escape)
					escape = t.IndexOfAny(charsToEscapeWith) != -1;

				if (escape)
				{
					// Quotes inside an item are doubled, which CsvToList undoes.
					t = t.Replace("'", "''");
					sb.Append('\'');
				}

				sb.Append(t);

				if (escape)
					sb.Append('\'');
			}

			var result = sb.ToString();
			sb.Length = 0;

			return result;

		}

		/// <summary>
		/// Converts the specified list of integer numbers to CSV-list.
		/// </summary>
		/// <param name="items">The items to serialize.</param>
		/// <returns>A CSV-list.</returns>
		public static string ListToCsv(IEnumerable<int> items)
		{
			var sb = new StringBuilder();

			foreach (var i in items)
			{
				if (sb.Length > 0)
					sb.Append(';');

				sb.Append(i);
			}

			var result = sb.ToString();
			sb.Length = 0;

			return result;
		}

		/// <summary>
		/// Converts the given CSV-list to a flat strings sequence.
		/// </summary>
		/// <param name="value">CSV representation of list.</param>
		/// <returns>A sequence of strings without qualifications (quotes) and
		/// delimiters (semicolons).</returns>
		public static List<string> CsvToList(string value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			var result = new List<string>();

			if (String.IsNullOrEmpty(value))
				return result;

			// Each match is either a quoted item with '' as an escaped quote, or a run up to the
			// next ';'. An empty match still succeeds, so "a;" yields "a" and "".
			var match = csvRegex.Match(value);
			while (match.Success)
			{
				var element = match.Value;
				// Only an item both starting and ending with a quote is unquoted. For example,
				// 'it''s' becomes it's.
				if (element.Length >= 2 && element[0] == '\'' && element[element.Length - 1] == '\'')
					element = element.Substring(1, element.Length - 2).Replace("''", "'");

				result.Add(element);

				// Stops once a match reaches the end of the text. Otherwise the matched text plus
				// the one separator after it are cut off and matching restarts at index 0.
				if (match.Index + match.Length >= value.Length)
					break;

				// skip matched characters and one extra separator
				value = value.Substring((match.Index + match.Length) + 1);
				match = csvRegex.Match(value);
			}

			return result;
		}

		/// <summary>
		/// Generates unique string of hexadecimal character representation.
		/// </summary>
		/// <param name="length">The number of bytes.</param>
		/// <returns>Hex-string.</returns>
		public static string GenerateUniqueString(uint length)
		{
			// Each byte becomes two lowercase hex characters, so length 16 gives 32 characters and
			// 0 gives "".
			var byteArray = new Byte[length];
			var generator = new RNGCryptoServiceProvider();
			generator.GetBytes(byteArray);

			var result = new StringBuilder();
			foreach (var b in byteArray)
				result.Append(b.ToString("x2"));

			return result.ToString();
		}

		/// <summary>
		/// Trims the start and end indexes of substring in the given string removing whitespaces.
		/// </summary>
		/// <param name="input">The input string.</param>
		/// <param name="start">The start position of substring.</param>
		/// <param name="length">The length of substring.</param>
		public static void TrimIndex(string input, ref int start, ref int length)
		{
			// Trailing whitespace is trimmed first, then leading whitespace, bounded by the new
			// end. Example: " ab " with start 0 and length 4 gives start 1 and length 2. An
			// all-whitespace range gives length 0 with start unchanged.
			var end = start + length;
			for (; end > start; end--)
			{
				if (!Char.IsWhiteSpace(input, end - 1))
					break;
			}

			while (start < end && Char.IsWhiteSpace(input, start))
				++start;

			length = end - start;
		}

		private static readonly char[] WildcardMaskSpecialChars = new char[] { '*', '?' };

		/// <summary>
		/// Converts the specified wildcard mask to regular expression.
		/// </summary>
		/// <param name="mask">The wildcard mask to convert.</param>
		/// <returns>Equivalent regular expression.</returns>
		public static string WildcardMaskToRegex(string mask)
		{
			if (mask == null)
				throw new ArgumentNullException("mask");

			var sb = new StringBuilder();

			// The mask is trimmed, and the resulting pattern is not anchored with ^ or $.
			string m = mask.Trim();

			int k = 0;
			int j;
			while ((j = m.IndexOfAny(WildcardMaskSpecialChars, k)) != -1)
			{
				if (k < j)
					sb.Append(Regex.Escape(m.Substring(k, j - k)));

				switch (m[j])
				{
					case '*':
						sb.Append(".*");
						break;
					case '?':
						sb.Append(".");
						break;
				}

				k = j + 1;
			}

			if (k < m.Length)
				sb.Append(RegexEncode(m.Substring(k, m.Length - k)));

			string result = sb.ToString();
			sb.Length = 0;
			return result;
		}

		public static string Clone(string source, int count)
		{
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			if (String.IsNullOrEmpty(source) || count == 0)
				return "";

			var length = source.Length;
			var index = 0;
			var buffer = new char[length * count];

			for (var i = 0; i < count; i++)
			{
				source.CopyTo(0, buffer, index, length);
				index += length;
			}

			return new String(buffer);
		}
	}
}
