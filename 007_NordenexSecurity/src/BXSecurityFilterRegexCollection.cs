/*
 * Builds two ordered lists of compiled regular expressions with replacement patterns, one aimed at
 * script and markup constructs and one at SQL keywords. Each rule splits a recognised keyword into
 * two or three capture groups and puts a separator, or " * ", between them, so the keyword no
 * longer reads as one word. PreProcess works separately on a string passed by reference: it
 * decodes decimal and hexadecimal numeric character references, strips null characters and deletes
 * any zero references left over. Callers read the compiled rules through XssRules and SqlRules.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
namespace Nordenex.Security
{
	/// <summary>
	/// Holds the rule lists built once in the constructor. Construction compiles 72 regular
	/// expressions with RegexOptions.Compiled, so creating an instance costs far more than reading
	/// its lists.
	/// </summary>
	internal class BXSecurityFilterRegexCollection
	{
		/// <summary>
		/// Filled only by the constructor, in the same order as the XSS rule array.
		/// </summary>
		private List<BXSecurityFilterRegexCachedRule> cachedXssRules = new List<BXSecurityFilterRegexCachedRule>();
		/// <summary>
		/// Filled only by the constructor, in the same order as the SQL rule array.
		/// </summary>
		private List<BXSecurityFilterRegexCachedRule> cachedSqlRules = new List<BXSecurityFilterRegexCachedRule>();
		/// <summary>
		/// Returns the live list, not a copy, so a caller that adds or removes items changes this
		/// instance's rule set.
		/// </summary>
		public List<BXSecurityFilterRegexCachedRule> XssRules
		{
			get
			{
				return this.cachedXssRules;
			}
		}
		/// <summary>
		/// Also returns the live list, with the same effect as XssRules.
		/// </summary>
		public List<BXSecurityFilterRegexCachedRule> SqlRules
		{
			get
			{
				return this.cachedSqlRules;
			}
		}
		/// <summary>
		/// Matches any run, including an empty one, of tab, line feed, carriage return or
		/// backslash. Many rule patterns repeat this same text between letters, so a keyword split
		/// by those characters still matches.
		/// </summary>
		private const string _M = "(?:[\\x09\\x0a\\x0d\\\\]*)";
		/// <summary>
		/// Same as _M, but whitespace is also allowed between letters.
		/// </summary>
		private const string _M3 = "(?:[\\x09\\x0a\\x0d\\\\\\s]*)";
		/// <summary>
		/// Like _M3, but a block comment written as slash-star through star-slash may also sit
		/// between letters. The lazy .*? stops each comment at its first closing marker.
		/// </summary>
		private const string _M2 = "(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)";
		/// <summary>
		/// Each _J fragment matches its letter or symbol either as written or as a backslash,
		/// optional zeros and two fixed hex digits. Where the first digit is a class such as [64],
		/// either digit is accepted.
		/// </summary>
		private const string _Jj = "(?:j|(?:\\\\0*[64]a))";
		private const string _Ja = "(?:a|(?:\\\\0*[64]1))";
		private const string _Jb = "(?:b|(?:\\\\0*[64]2))";
		private const string _Jv = "(?:v|(?:\\\\0*[75]6))";
		private const string _Js = "(?:s|(?:\\\\0*[75]3))";
		private const string _Jc = "(?:c|(?:\\\\0*[64]3))";
		private const string _Jr = "(?:r|(?:\\\\0*[75]2))";
		private const string _Ji = "(?:i|(?:\\\\0*[64]9))";
		private const string _Jp = "(?:p|(?:\\\\0*[75]0))";
		private const string _Jt = "(?:t|(?:\\\\0*[75]4))";
		private const string _Je = "(?:e|(?:\\\\0*[64]5))";
		private const string _Jx = "(?:x|(?:\\\\0*[75]8))";
		private const string _Jo = "(?:o|(?:\\\\0*[64]f))";
		private const string _Jn = "(?:n|(?:\\\\0*[64]e))";
		private const string _Jm = "(?:m|(?:\\\\0*[64]d))";
		private const string _Jh = "(?:h|(?:\\\\0*[64]8))";
		/// <summary>
		/// These four fragments work the same way as the letter fragments, but for punctuation that
		/// has to be escaped in a pattern.
		/// </summary>
		private const string _Jgav = "(?:@|(?:\\\\0*40))";
		private const string _Jdd = "(?:\\:|(?:\\\\0*3a))";
		private const string _Jss = "(?:\\(|(?:\\\\0*28))";
		private const string _Jvopr = "(?:\\?|(?:\\\\0*3f))";
		private const string _Jgalka = "(?:\\<|(?:\\\\0*3c))";
		/// <summary>
		/// Passing a null separator gives a single space. Every split rule then puts that string
		/// between its groups, so "&lt;script" becomes "&lt;sc ript".
		/// </summary>
		public BXSecurityFilterRegexCollection(string separator)
		{
			// The separator is joined into .NET replacement text, so any "$" in it is read as a
			// substitution token and is not copied as written.
			string sep = separator ?? " ";
			// The array size has to match the highest index assigned below plus one. A slot left
			// unassigned stays null and makes the build loop throw.
			BXSecurityFilterRegexCollection.Rule[] rules = new BXSecurityFilterRegexCollection.Rule[49];
			// This rule and rules 37 and 43 through 46 put a fixed " * " between groups instead of
			// the configurable separator. Group 2 ends at the colon, which may follow control
			// characters or whitespace.
			rules[0] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "((?:b|(?:\\\\0*[64]2))(?:[\\x09\\x0a\\x0d\\\\]*)(?:e|(?:\\\\0*[64]5))(?:[\\x09\\x0a\\x0d\\\\]*)(?:h|(?:\\\\0*[64]8))(?:[\\x09\\x0a\\x0d\\\\]*))((?:a|(?:\\\\0*[64]1))(?:[\\x09\\x0a\\x0d\\\\]*)(?:v|(?:\\\\0*[75]6))(?:[\\x09\\x0a\\x0d\\\\]*)(?:i|(?:\\\\0*[64]9))(?:[\\x09\\x0a\\x0d\\\\]*)(?:o|(?:\\\\0*[64]f))(?:[\\x09\\x0a\\x0d\\\\]*)(?:r|(?:\\\\0*[75]2))[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*(?:\\:|(?:\\\\0*3a)))",
				Replace = "$1 * $2"
			};
			// The split comes after "<sc". With a space separator, "<SCRIPT" becomes "<SC RIPT",
			// because the match is case-insensitive and the groups keep the input's case.
			rules[1] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*))(r(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)p(?:[\\x09\\x0a\\x0d\\\\]*)t)",
				Replace = "$1" + sep + "$2"
			};
			rules[2] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)x(?:[\\x09\\x0a\\x0d\\\\]*):(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*))(r(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)p(?:[\\x09\\x0a\\x0d\\\\]*)t)",
				Replace = "$1" + sep + "$2"
			};
			rules[3] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)p(?:[\\x09\\x0a\\x0d\\\\]*)p(?:[\\x09\\x0a\\x0d\\\\]*))(l(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)t)",
				Replace = "$1" + sep + "$2"
			};
			rules[4] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)b)(e(?:[\\x09\\x0a\\x0d\\\\]*)d)",
				Replace = "$1" + sep + "$2"
			};
			rules[5] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)t(?:[\\x09\\x0a\\x0d\\\\]*))(y(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)e)",
				Replace = "$1" + sep + "$2"
			};
			// Unlike rule 5, no "<" is needed, but an "=" must follow, possibly after whitespace
			// or control characters. So it targets attribute text such as style= and leaves the
			// plain word untouched.
			rules[6] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(s(?:[\\x09\\x0a\\x0d\\\\]*)t(?:[\\x09\\x0a\\x0d\\\\]*))(y(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)e[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			// Rules 7 to 28 share one shape: "on" plus an event name, then optional whitespace and
			// "=". The capitals in these patterns have no effect, because every rule is given
			// IgnoreCase.
			rules[7] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)A(?:[\\x09\\x0a\\x0d\\\\]*))(b(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)t[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[8] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)B(?:[\\x09\\x0a\\x0d\\\\]*))(l(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)r[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[9] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)C(?:[\\x09\\x0a\\x0d\\\\]*))(h(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)g(?:[\\x09\\x0a\\x0d\\\\]*)e[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[10] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)C(?:[\\x09\\x0a\\x0d\\\\]*))(l(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)k[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[11] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)D(?:[\\x09\\x0a\\x0d\\\\]*))(b(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)C(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)k[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[12] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)E(?:[\\x09\\x0a\\x0d\\\\]*))(r(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)r[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[13] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)F(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)s[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[14] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)K(?:[\\x09\\x0a\\x0d\\\\]*))(e(?:[\\x09\\x0a\\x0d\\\\]*)y(?:[\\x09\\x0a\\x0d\\\\]*)D(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)w(?:[\\x09\\x0a\\x0d\\\\]*)n[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[15] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)K(?:[\\x09\\x0a\\x0d\\\\]*))(e(?:[\\x09\\x0a\\x0d\\\\]*)y(?:[\\x09\\x0a\\x0d\\\\]*)P(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)s[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[16] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)K(?:[\\x09\\x0a\\x0d\\\\]*))(e(?:[\\x09\\x0a\\x0d\\\\]*)y(?:[\\x09\\x0a\\x0d\\\\]*)U(?:[\\x09\\x0a\\x0d\\\\]*)p[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[17] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)L(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)d[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[18] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)D(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)w(?:[\\x09\\x0a\\x0d\\\\]*)n[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[19] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)v(?:[\\x09\\x0a\\x0d\\\\]*)e[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[20] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)O(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)t[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[21] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)O(?:[\\x09\\x0a\\x0d\\\\]*)v(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)r[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[22] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)U(?:[\\x09\\x0a\\x0d\\\\]*)p[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[23] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)M(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)v(?:[\\x09\\x0a\\x0d\\\\]*)e[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[24] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)R(?:[\\x09\\x0a\\x0d\\\\]*))(e(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)t[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[25] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)R(?:[\\x09\\x0a\\x0d\\\\]*))(e(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)z(?:[\\x09\\x0a\\x0d\\\\]*)e[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[26] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)S(?:[\\x09\\x0a\\x0d\\\\]*))(e(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)t[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[27] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)S(?:[\\x09\\x0a\\x0d\\\\]*))(u(?:[\\x09\\x0a\\x0d\\\\]*)b(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)t[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			rules[28] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(o(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)U(?:[\\x09\\x0a\\x0d\\\\]*))(n(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)d[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\=)",
				Replace = "$1" + sep + "$2"
			};
			// The whitespace-and-comment fragment is allowed around each colon, so the prefix
			// still matches when a comment is placed next to a colon.
			rules[29] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(u(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)n(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)\\:(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)s(?:[\\x09\\x0a\\x0d\\\\]*))(c(?:[\\x09\\x0a\\x0d\\\\]*)h(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)\\-(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)s(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)f(?:[\\x09\\x0a\\x0d\\\\]*)t(?:[\\x09\\x0a\\x0d\\\\]*)\\-(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)m(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)\\:)",
				Replace = "$1" + sep + "$2"
			};
			// Matches "data:" anywhere, even inside longer words, because there is no boundary
			// check. "metadata:" is split as well.
			rules[30] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(d(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)t(?:[\\x09\\x0a\\x0d\\\\]*))(a(?:[\\x09\\x0a\\x0d\\\\]*)\\:)",
				Replace = "$1" + sep + "$2"
			};
			rules[31] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)f(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*))(m(?:[\\x09\\x0a\\x0d\\\\]*)e)",
				Replace = "$1" + sep + "$2"
			};
			rules[32] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)f(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*))(a(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)e)",
				Replace = "$1" + sep + "$2"
			};
			rules[33] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)f(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*))(r(?:[\\x09\\x0a\\x0d\\\\]*)m)",
				Replace = "$1" + sep + "$2"
			};
			// The leading dot is needed, so only text like ".cookie" is split and the bare word is
			// left alone.
			rules[34] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\.(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*))(o(?:[\\x09\\x0a\\x0d\\\\]*)k(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)e)",
				Replace = "$1" + sep + "$2"
			};
			rules[35] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)b(?:[\\x09\\x0a\\x0d\\\\]*))(j(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)t)",
				Replace = "$1" + sep + "$2"
			};
			rules[36] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)l(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*))(n(?:[\\x09\\x0a\\x0d\\\\]*)k)",
				Replace = "$1" + sep + "$2"
			};
			// The " * " goes between "@im" and the rest. Group 2 begins with the
			// optional-separator fragment, so any tabs or backslashes found there stay after the
			// inserted text.
			rules[37] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "((?:@|(?:\\\\0*40))(?:[\\x09\\x0a\\x0d\\\\]*)(?:i|(?:\\\\0*[64]9))(?:[\\x09\\x0a\\x0d\\\\]*)(?:m|(?:\\\\0*[64]d)))((?:[\\x09\\x0a\\x0d\\\\]*)(?:p|(?:\\\\0*[75]0))(?:[\\x09\\x0a\\x0d\\\\]*)(?:o|(?:\\\\0*[64]f))(?:[\\x09\\x0a\\x0d\\\\]*)(?:r|(?:\\\\0*[75]2))(?:[\\x09\\x0a\\x0d\\\\]*)(?:t|(?:\\\\0*[75]4)))",
				Replace = "$1 * $2"
			};
			rules[38] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*)t)((?:[\\x09\\x0a\\x0d\\\\]*)a)",
				Replace = "$1" + sep + "$2"
			};
			rules[39] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\<(?:[\\x09\\x0a\\x0d\\\\]*)L(?:[\\x09\\x0a\\x0d\\\\]*)A(?:[\\x09\\x0a\\x0d\\\\]*)Y(?:[\\x09\\x0a\\x0d\\\\]*))(E(?:[\\x09\\x0a\\x0d\\\\]*)R)",
				Replace = "$1" + sep + "$2"
			};
			// The colon may be surrounded by whitespace or control characters, and "url" must
			// follow it.
			rules[40] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(\\-(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)z(?:[\\x09\\x0a\\x0d\\\\]*)\\-(?:[\\x09\\x0a\\x0d\\\\]*)b(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*))(n(?:[\\x09\\x0a\\x0d\\\\]*)d(?:[\\x09\\x0a\\x0d\\\\]*)i(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)g(?:[\\x09\\x0a\\x0d\\\\]*)[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*\\:[\\x00\\x09\\x0A\\x0B\\x0C\\x0D\\s]*(?:[\\x09\\x0a\\x0d\\\\]*)u(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)l)",
				Replace = "$1" + sep + "$2"
			};
			// Unlike most tag rules, no separator characters are allowed between "<" and the first
			// letter, so "<\thtml" does not match here.
			rules[41] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(<h(?:[\\x09\\x0a\\x0d\\\\]*)t(?:[\\x09\\x0a\\x0d\\\\]*))(m(?:[\\x09\\x0a\\x0d\\\\]*)l)",
				Replace = "$1" + sep + "$2"
			};
			rules[42] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(<x(?:[\\x09\\x0a\\x0d\\\\]*)m(?:[\\x09\\x0a\\x0d\\\\]*))(l)",
				Replace = "$1" + sep + "$2"
			};
			// Both "<" and "?" may be written in escaped form. They have to be next to each other,
			// because no separator fragment sits between them.
			rules[43] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "((?:\\<|(?:\\\\0*3c))(?:\\?|(?:\\\\0*3f))(?:[\\x09\\x0a\\x0d\\\\]*)(?:i|(?:\\\\0*[64]9))(?:[\\x09\\x0a\\x0d\\\\]*))((?:m|(?:\\\\0*[64]d))(?:[\\x09\\x0a\\x0d\\\\]*)(?:p|(?:\\\\0*[75]0))(?:[\\x09\\x0a\\x0d\\\\]*)(?:o|(?:\\\\0*[64]f))(?:[\\x09\\x0a\\x0d\\\\]*)(?:r|(?:\\\\0*[75]2))(?:[\\x09\\x0a\\x0d\\\\]*)(?:t|(?:\\\\0*[75]4)))",
				Replace = "$1 * $2"
			};
			// These two rules use the whitespace-allowing fragment, so letters spread out with
			// spaces, such as "j a v a s c r i p t :", still match.
			rules[44] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "((?:j|(?:\\\\0*[64]a))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:a|(?:\\\\0*[64]1))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:v|(?:\\\\0*[75]6))(?:[\\x09\\x0a\\x0d\\\\\\s]*))((?:a|(?:\\\\0*[64]1))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:s|(?:\\\\0*[75]3))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:c|(?:\\\\0*[64]3))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:r|(?:\\\\0*[75]2))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:i|(?:\\\\0*[64]9))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:p|(?:\\\\0*[75]0))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:t|(?:\\\\0*[75]4))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:\\:|(?:\\\\0*3a)))",
				Replace = "$1 * $2"
			};
			rules[45] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "((?:v|(?:\\\\0*[75]6))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:b|(?:\\\\0*[64]2))(?:[\\x09\\x0a\\x0d\\\\\\s]*))((?:s|(?:\\\\0*[75]3))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:c|(?:\\\\0*[64]3))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:r|(?:\\\\0*[75]2))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:i|(?:\\\\0*[64]9))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:p|(?:\\\\0*[75]0))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:t|(?:\\\\0*[75]4))(?:[\\x09\\x0a\\x0d\\\\\\s]*)(?:\\:|(?:\\\\0*3a)))",
				Replace = "$1 * $2"
			};
			// Block comments may appear between any two letters and before the opening
			// parenthesis.
			rules[46] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "((?:e|(?:\\\\0*[64]5))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:x|(?:\\\\0*[75]8))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*))((?:p|(?:\\\\0*[75]0))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:r|(?:\\\\0*[75]2))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:e|(?:\\\\0*[64]5))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:s|(?:\\\\0*[75]3))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:s|(?:\\\\0*[75]3))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:i|(?:\\\\0*[64]9))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:o|(?:\\\\0*[64]f))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:n|(?:\\\\0*[64]e))(?:(?:[\\x09\\x0a\\x0d\\\\\\s]|(?:\\/\\*.*?\\*\\/))*)(?:\\(|(?:\\\\0*28)))",
				Replace = "$1 * $2"
			};
			// Setting None here does not change anything: the build loop treats None as unset and
			// swaps in IgnoreCase and Singleline, just as for rules that do not set Options.
			rules[47] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(f(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)m)((?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)h(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)r(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)o(?:[\\x09\\x0a\\x0d\\\\]*)d(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\\\s]*)\\()",
				Replace = "$1" + sep + "$2",
				Options = RegexOptions.None
			};
			rules[48] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(u(?:[\\x09\\x0a\\x0d\\\\]*)n(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\]*))(s(?:[\\x09\\x0a\\x0d\\\\]*)c(?:[\\x09\\x0a\\x0d\\\\]*)a(?:[\\x09\\x0a\\x0d\\\\]*)p(?:[\\x09\\x0a\\x0d\\\\]*)e(?:[\\x09\\x0a\\x0d\\\\\\s]*)\\()",
				Replace = "$1" + sep + "$2",
				Options = RegexOptions.None
			};
			// Turns each plain rule into a compiled cached rule, keeping the array order.
			for (int i = 0; i < rules.Length; i++)
			{
				BXSecurityFilterRegexCollection.Rule rule = rules[i];
				// Because RegexOptions.None is zero and is also the field's default, this check
				// cannot tell an explicit None from an unset value. No rule can end up
				// case-sensitive this way.
				if (rule.Options == RegexOptions.None)
				{
					rule.Options = (RegexOptions.IgnoreCase | RegexOptions.Singleline);
				}
				// Compiled is always added to whatever options the rule has. A malformed pattern
				// throws ArgumentException here, which stops the constructor.
				this.cachedXssRules.Add(new BXSecurityFilterRegexCachedRule
				{
					Regex = new Regex(rule.Match, rule.Options | RegexOptions.Compiled),
					Replace = rule.Replace
				});
			}
			// A gap is one or more of: characters from 0x00 to 0x20, parentheses, single or double
			// quotes, backticks, block comments, or "--" comments that run to a line break. A "--"
			// comment with no line break after it is not a gap.
			string gap = "(?:[\\x00-\\x20\\(\\)'\"\\`]|(?:\\/\\*.*?\\*\\/)|(?:--.*?[\\n\\r]))+";
			// This reuses the local for the SQL set. Again, the size has to match the highest
			// index assigned.
			rules = new BXSecurityFilterRegexCollection.Rule[23];
			// Needs a gap, at least one character, then another gap between "union" and "select".
			// With a space separator, "union all select" becomes "uni on all sel ect": $1 is
			// "uni", $2 is "on all sel" and $3 is "ect".
			rules[0] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = string.Concat(new string[]
				{
					"(uni)(on",
					gap,
					".+",
					gap,
					"sel)(ect)"
				}),
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			// Covers the direct "union select" case that rule 0 misses, because rule 0 needs at
			// least three characters between the two words. A single space is only one.
			rules[1] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(uni)(on" + gap + "sel)(ect)",
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			// Singleline lets .+ cross line breaks, and being greedy it runs to the last "from" it
			// can still match. One split can therefore cover a wide span of the input.
			rules[2] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = string.Concat(new string[]
				{
					"(sel)(ect",
					gap,
					".+",
					gap,
					"fr)(om)"
				}),
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			rules[3] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = string.Concat(new string[]
				{
					"(fr)(om",
					gap,
					".+",
					gap,
					"wh)(ere)"
				}),
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			// Only "alter" is split. The gap group $3 and the object word $4 are put back
			// unchanged, so "alter table" becomes "alt er table" with a space separator.
			rules[4] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(alt)(er)(" + gap + ")(database|table|function|procedure|server|event|view|index)",
				Replace = "$1" + sep + "$2$3$4"
			};
			rules[5] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(cre)(ate)(" + gap + ")(database|table|function|procedure|server|event|view|index)",
				Replace = "$1" + sep + "$2$3$4"
			};
			rules[6] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(dr)(op)(" + gap + ")(database|table|function|procedure|server|event|view|index)",
				Replace = "$1" + sep + "$2$3$4"
			};
			rules[7] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = string.Concat(new string[]
				{
					"(upd)(ate",
					gap,
					".+",
					gap,
					"se)(t)"
				}),
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			rules[8] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = string.Concat(new string[]
				{
					"(ins)(ert",
					gap,
					".+",
					gap,
					"val)(ue)"
				}),
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			rules[9] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = string.Concat(new string[]
				{
					"(ins)(ert",
					gap,
					".+",
					gap,
					"se)(t)"
				}),
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			// The split points are after "i" and before "file", so "into outfile" becomes "i nto
			// out file".
			rules[10] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(i)(nto" + gap + "out)(file)",
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			rules[11] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(i)(nto" + gap + "dump)(file)",
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			// Needs the opening parenthesis right after the name. "load_file (" with a space does
			// not match.
			rules[12] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(load_)(file\\()",
				Replace = "$1" + sep + "$2"
			};
			// A gap must come before the two-letter prefix, so text such as " xp_name(" is split
			// after "xp", while the same name at the very start of the input does not match.
			rules[13] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(" + gap + "[sx]p)(_\\w+\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[14] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(ex)(ec\\()",
				Replace = "$1" + sep + "$2"
			};
			// No gap is needed here. Any "from" followed later by "limit" matches, across lines
			// too, and "limit" is split into "lim" and "it".
			rules[15] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(fr)(om.+lim)(it)",
				Replace = string.Concat(new string[]
				{
					"$1",
					sep,
					"$2",
					sep,
					"$3"
				})
			};
			// Rules 16 to 22 split a function name that is directly followed by "(". There is no
			// word boundary, so the name also matches at the end of a longer identifier, as in
			// "getuser(".
			rules[16] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(ben)(chmark\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[17] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(sl)(eep\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[18] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(us)(er\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[19] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(ver)(sion\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[20] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(dat)(abase\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[21] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(sche)(ma\\()",
				Replace = "$1" + sep + "$2"
			};
			rules[22] = new BXSecurityFilterRegexCollection.Rule
			{
				Match = "(sub)(string\\()",
				Replace = "$1" + sep + "$2"
			};
			// Same conversion as the XSS loop, with the same treatment of None and with Compiled
			// added.
			for (int j = 0; j < rules.Length; j++)
			{
				BXSecurityFilterRegexCollection.Rule rule = rules[j];
				if (rule.Options == RegexOptions.None)
				{
					rule.Options = (RegexOptions.IgnoreCase | RegexOptions.Singleline);
				}
				this.cachedSqlRules.Add(new BXSecurityFilterRegexCachedRule
				{
					Regex = new Regex(rule.Match, rule.Options | RegexOptions.Compiled),
					Replace = rule.Replace
				});
			}
		}
		/// <summary>
		/// A plain rule template used only while the constructor runs. It is a class, so setting
		/// Options in the build loops changes the array element itself.
		/// </summary>
		private class Rule
		{
			public string Match;
			public string Replace;
			/// <summary>
			/// Left at its default of None unless set. The build loops read None as "use IgnoreCase
			/// and Singleline".
			/// </summary>
			public RegexOptions Options;
		}
		/// <summary>
		/// Group 2 must be exactly one non-digit character. A reference at the very end of the
		/// string, with nothing after it, is never matched and stays as text.
		/// </summary>
		private Regex decimalRefRegex = new Regex("\\&\\#(\\d+)([^\\d])", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// IgnoreCase lets both the "x" and the hex digits appear in upper or lower case. As with
		/// decimal, one character that is not a hex digit must follow.
		/// </summary>
		private Regex hexRefRegex = new Regex("\\&\\#x([\\da-f]+)([^\\da-f])", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Matches "&amp;#" followed by one or more zeros, then either ";" (group 2 stays empty) or
		/// another character that is neither a digit nor ";" (kept in group 2).
		/// </summary>
		private Regex zeroDecimalRefRegex = new Regex("\\&\\#0+(;|([^\\d;]))", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// The hex version of the zero-reference pattern, with hex digits in place of decimal
		/// digits in the excluded set.
		/// </summary>
		private Regex zeroHexRefRegex = new Regex("\\&\\#x0+(;|([^\\da-f;]))", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Turns one decimal reference into its character. A trailing ";" is dropped, and any other
		/// trailing character is put back after the decoded text. For example, "&amp;#65;" gives
		/// "A" and "&amp;#65 " gives "A ".
		/// </summary>
		private string DecodeCB(Match m)
		{
			string trailing = m.Groups[2].Value;
			if (trailing == ";")
			{
				trailing = "";
			}
			int code;
			// NumberStyles.None accepts only digits. A value too large for int makes TryParse
			// fail, and the whole match is returned unchanged.
			if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out code))
			{
				return m.Value;
			}
			// Codes above U+FFFF become a surrogate pair; codes beyond U+10FFFF are left as text.
			if (code > 0xFFFF)
			{
				return code <= 0x10FFFF ? char.ConvertFromUtf32(code) + trailing : m.Value;
			}
			// Values up to U+FFFF become one char, lone surrogate values included. Taking this
			// path keeps them away from ConvertFromUtf32, which would throw on them.
			return ((char)code) + trailing;
		}
		/// <summary>
		/// Same flow as DecodeCB, but the digits are parsed as hexadecimal.
		/// </summary>
		private string DecodeCBHex(Match m)
		{
			string trailing = m.Groups[2].Value;
			if (trailing == ";")
			{
				trailing = "";
			}
			int code;
			// HexNumber accepts up to eight hex digits into an int, and the high bit becomes the
			// sign. "FFFFFFFF" parses to -1, and nine or more significant digits make the parse
			// fail.
			if (!int.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
			{
				return m.Value;
			}
			// Negative results from high-bit values end up here too. They fail the code > 0 test,
			// so a reference like "&#xFFFFFFFF;" is returned as written.
			if (code > 0xFFFF || code < 0)
			{
				return code > 0 && code <= 0x10FFFF ? char.ConvertFromUtf32(code) + trailing : m.Value;
			}
			return ((char)code) + trailing;
		}
		/// <summary>
		/// The string must not be null, because Regex.Replace throws ArgumentNullException on null
		/// input. The four replacements and the null strip run in a fixed order, each one working
		/// on the previous result.
		/// </summary>
		public void PreProcess(ref string str)
		{
			// Each Replace is a single pass, so nested references decode one level only. For
			// example, "&#38;#60;" becomes "&#60;", not "<".
			str = this.decimalRefRegex.Replace(str, new MatchEvaluator(this.DecodeCB));
			// Runs after the decimal pass. If that pass turns an encoded ampersand into "&" just
			// before "#x…", the hex reference this creates is decoded here.
			str = this.hexRefRegex.Replace(str, new MatchEvaluator(this.DecodeCBHex));
			// Nulls are stripped after decoding, so a null produced by "&#0;" is removed as well.
			str = str.Replace("\0", "");
			// Runs after decoding, so it also removes zero references created by the decode step,
			// for example from "&#38;#0;".
			str = this.zeroDecimalRefRegex.Replace(str, "$2");
			// Both zero-reference passes replace with "$2". For the ";" form group 2 is empty, so
			// the reference is removed completely. Otherwise the trailing character is kept.
			str = this.zeroHexRefRegex.Replace(str, "$2");
		}
	}
}
