/*
 * Reduces uppercase English words to stems by stripping suffixes, and tests words against a
 * stop-word list. The constructor builds suffix tables and regex alternations from them. StemWord
 * first checks whole-word exceptions and marks consonant Y as lowercase y. It then computes the
 * r1Start and r2end boundaries and strips plural endings, -ed/-ing endings and three tiers of
 * derivational suffixes, each tier limited to a region, before a final E and LL cleanup. Stop
 * words are read once from an embedded resource into a sorted list that is searched by binary
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using Nordenex.Services.Text;

using System.Text.RegularExpressions;

namespace Nordenex.Search
{
	public class BXEnglishLanguageProvider : BXSearchLanguageProvider
	{
		private bool stopWordsPrepared;
		private List<string> stopWords;
		/// <summary>
		/// Lowercase y is not in this set, so a Y that StemWord marks as a consonant counts as a
		/// non-vowel.
		/// </summary>
		private string vowels;
		/// <summary>
		/// Maps each step-2 suffix to its replacement; its keys plus OGI and LI make up the step2
		/// pattern, so every other match has an entry here.
		/// </summary>
		private SortedDictionary<string, string> step2a;
		private string step2;
		private SortedDictionary<string, string> step3a;
		private string step3;
		private List<string> step4a;
		private string step4;
		private Dictionary<string, string> ex1;
		private List<string> ex2;
		private static List<string> stemExceptions;

		public override string Language
		{
			get
			{
				return "en";
			}
		}

		public override char[] UpperCaseAlphabet
		{
			get
			{
				// Apostrophe and backtick count as letters; StemWord turns backticks into
				// apostrophes.
				return @"ABCDEFGHIJKLMNOPQRSTUVWXYZ'`".ToCharArray();
			}
		}

		private static void LoadStemExceptions()
		{
			stemExceptions = new List<string>();
		}

		public BXEnglishLanguageProvider()
		{
			vowels = "AEIOUY";
			
			// StrInvLenComparer sorts the keys longest first, so the joined alternation lists
			// longer suffixes before shorter ones.
			step2a = new SortedDictionary<string, string>(StrInvLenComparer.Instance);
			step2a.Add("TIONAL", "TION");
			step2a.Add("ENCI", "ENCE");
			step2a.Add("ANCI", "ANCE");
			step2a.Add("ABLI", "ABLE");
			step2a.Add("ENTLI", "ENT");
			step2a.Add("IZER", "IZE");
			step2a.Add("IZATION", "IZE");
			step2a.Add("ATIONAL", "ATE");
			step2a.Add("ATION", "ATE");
			step2a.Add("ATOR", "ATE");
			step2a.Add("ALISM", "AL");
			step2a.Add("ALITI", "AL");
			step2a.Add("ALLI", "AL");
			step2a.Add("FULNESS", "FUL");
			step2a.Add("OUSLI", "OUS");
			step2a.Add("OUSNESS", "OUS");
			step2a.Add("IVENESS", "IVE");
			step2a.Add("IVITI", "IVE");
			step2a.Add("BILITI", "BLE");
			step2a.Add("BLI", "BLE");
			step2a.Add("FULLI", "FUL");
			step2a.Add("LESSLI", "LESS");
			
			step2 = "(" + BXStringUtility.Join("|", step2a.Keys) + "|OGI|LI)$";
			
			step3a = new SortedDictionary<string, string>(StrInvLenComparer.Instance);
			step3a.Add("TIONAL", "TION");
			step3a.Add("ATIONAL", "ATE");
			step3a.Add("ALIZE", "AL");
			step3a.Add("ICATE", "IC");
			step3a.Add("ICITI", "IC");
			step3a.Add("ICAL", "IC");
			step3a.Add("FUL", "");
			step3a.Add("NESS", "");
			
			step3 = "(" + BXStringUtility.Join("|", step3a.Keys) + "|ATIVE)$";
			
			step4a = new List<string>(new string[] 
			{
				"AL",
				"ANCE",
				"ENCE",
				"ER",
				"IC",
				"ABLE",
				"IBLE",
				"ANT", 
				"EMENT",
				"MENT",
				"ENT",
				"ISM",
				"ATE",
				"ITI",
				"OUS",
				"IVE",
				"IZE"
			});

			step4a.Sort(StrInvLenComparer.Instance);
			
			// ION is appended on its own because step 4 removes it only after an S or T.
			step4 = "(" + BXStringUtility.Join("|", step4a) + "|ION)$";
		
			ex1 = new Dictionary<string, string>();
			ex1.Add("SKIS", "SKI");
			ex1.Add("SKIES", "SKY");
			ex1.Add("DYING", "DIE");
			ex1.Add("LYING", "LIE");
			ex1.Add("TYING", "TIE");
			ex1.Add("IDLY", "IDL");
			ex1.Add("GENTLY", "GENTL");
			ex1.Add("UGLY", "UGLI");
			ex1.Add("EARLY", "EARLI");
			ex1.Add("ONLY", "ONLI");
			ex1.Add("SINGLY", "SINGL");
			ex1.Add("SKY", "SKY");
			ex1.Add("NEWS", "NEWS");
			ex1.Add("HOWE", "HOWE");
			ex1.Add("ATLAS", "ATLAS");
			ex1.Add("COSMOS", "COSMOS");
			ex1.Add("BIAS", "BIAS");
			ex1.Add("ANDES", "ANDES");
			
			ex2 = new List<string>(new string[] 
			{
				"INNING",
				"OUTING",
				"CANNING",
				"HERRING",
				"EARRING",
				"PROCEED",
				"EXCEED",
				"SUCCEED"
			});

			LoadStemExceptions();
		}

		public override string StemWord(string upperCaseWord)
		{
			string word = upperCaseWord;
			
			word = word.Replace('`', '\'');
			
			// Words of one or two characters come back unchanged apart from the backtick swap.
			if (word.Length <= 2)
			{
				return word;
			}

			// Whole-word exceptions return their fixed stem at once, e.g. SKIES gives SKY; this
			// lookup happens before a leading apostrophe is removed.
			if (ex1.ContainsKey(word))
			{
				return ex1[word];
			}
			
			if (word.StartsWith("'"))
				word = word.Substring(1);
				
			// A Y at the start of the word or after a vowel is lowercased to mark it as a
			// consonant; it becomes Y again on return.
			word = Regex.Replace(word, "^(Y)", "y");
			word = Regex.Replace(word, "([" + vowels + "])Y", "$1y");
			
			// r1Start is the index just past the first non-vowel that follows a vowel. Example:
			// for BEAUTIFUL the scan passes B, then E, A and U, then T, giving 5 (IFUL). The
			// prefixes COMMUN, GENER and ARSEN set the boundary directly.
			int r1Start = 0;
			
			if (word.StartsWith("COMMUN"))
			{
				r1Start = 6;
			}
			else if (word.StartsWith("GENER") || word.StartsWith("ARSEN"))
			{
				r1Start = 5;
			}
			else
			{
				while (r1Start < word.Length && vowels.IndexOf(word[r1Start]) == -1)
				{
					r1Start++;
				}
				
				while (r1Start < word.Length && vowels.IndexOf(word[r1Start]) != -1)
				{
					r1Start++;
				}
				
				if (r1Start < word.Length)
					r1Start++;
			}
			
			int r2end = r1Start;
			
			while (r2end < word.Length && vowels.IndexOf(word[r2end]) == -1)
			{
				r2end++;
			}
			
			while (r2end < word.Length && vowels.IndexOf(word[r2end]) != -1)
			{
				r2end++;
			}
			
			if (r2end < word.Length)
				r2end++;
			
			// Replace "'S'" and its variations with empty line
			word = Regex.Replace(word, "('S'|'S|')$", "");

			// Remove plural suffixes
			Match m = null;
			// US and SS match but have no case, which keeps them from losing an S.
			if ((m = Regex.Match(word, "(SSES|IED|IES|US|SS|S)$")).Success)
			{
				switch (m.Value)
				{
					case "SSES":
						word = word.Substring(0, word.Length - 4) + "SS";
						break;

					case "IED":
					case "IES":
						// More than one letter before the suffix gives I, otherwise IE: CRIES
						// becomes CRI, and TIES becomes TIE.
						if (m.Index > 1)
							word = word.Substring(0, m.Index) + "I";
						else
							word = word.Substring(0, m.Index) + "IE";
						break;

					case "S":
						// S is dropped only when a vowel appears before the letter that precedes
						// it: GAPS becomes GAP, while GAS stays.
						if (Regex.IsMatch(word, "([" + vowels + "].+)S$"))
				    		word = word.Substring(0, word.Length - 1);
						break;
				}
			}
			
			// These words are returned after the plural step with no further stripping.
			if (ex2.Contains(word))
				return word;
	    		
			if ((m = Regex.Match(word, "(EEDLY|INGLY|EDLY|ING|EED|ED)$")).Success)
			{
			  switch (m.Value)
				{
					case "EEDLY":
					case "EED":
						// EED and EEDLY become EE only when the suffix starts at or after r1Start.
						if (m.Index >= r1Start)
				   		word = word.Substring(0, m.Index) + "EE";
						break;
				   default:
						// Other suffixes are removed only if the part before them contains a
						// vowel; a marked y does not count.
						if (word.IndexOfAny(vowels.ToCharArray(), 0, m.Index) != -1)
						{
							word = word.Substring(0, m.Index);
			       
							if (Regex.IsMatch(word, "(AT|BL|IZ)$"))
							{
								word += 'E';
							}
							else if (Regex.IsMatch(word, "(BB|DD|FF|GG|MM|NN|PP|RR|TT)$"))
							{
								// A doubled final consonant loses one letter: HOPPING becomes
								// HOPP, then HOP.
								word = word.Substring(0, word.Length - 1);
							}
							else if (Regex.IsMatch(word, @"^(([^" + vowels + @"]+[" + vowels + @"][^WXy" + vowels + @"])|([" + vowels + @"][^" + vowels + @"]))$"))
							{
								// A short stem gets its E back: HOPING becomes HOP, which matches
								// non-vowel, vowel, non-vowel other than W, X or y, so it ends as
								// HOPE.
								word += 'E';
							}
						}
						break;
				}
			}
			
			// In a word longer than two letters, a final Y or y after a non-vowel becomes I: CRY
			// gives CRI.
			if (word.Length > 2 && "yY".IndexOf(word[word.Length - 1]) != -1)
			{
				if (vowels.IndexOf(word[word.Length - 2]) == -1)
					word = word.Substring(0, word.Length - 1) + "I";
			}
			
			m = Regex.Match(word, step2);
			// Step 2 suffixes count only when they start at or after r1Start; the regex takes the
			// match that starts furthest left, so ALLI wins over LI.
			if (m.Success && m.Index >= r1Start)
			{
				switch (m.Value)
				{
					case "OGI":
						if (m.Index > 0 && word[m.Index - 1] == 'L')
							word = word.Substring(0, m.Index) + "OG";
						break;
						
					case "LI":
						// LI is removed only after one of these letters.
						if (m.Index > 0 && "CDEGHKMNRT".IndexOf(word[m.Index - 1]) != -1)
							word = word.Substring(0, m.Index);
						break;
						
					default:
						word = word.Substring(0, m.Index) + step2a[m.Value];
						break;
				}
			}

			m = Regex.Match(word, step3);
			if (m.Success && m.Index >= r1Start)
			{
				switch (m.Value)
				{
					case "ATIVE":
						// ATIVE is removed only when it also starts at or after r2end.
						if (m.Index >= r2end)
							word = word.Substring(0, m.Index);
						break;
					
					default:
						word = word.Substring(0, m.Index) + step3a[m.Value];
						break;
				}
			}
			
			m = Regex.Match(word, step4);
			
			// Step 4 removes a suffix only when it starts at or after r2end; ION also needs an S
			// or T before it.
			if (m.Success && m.Index >= r2end)
			{
				switch (m.Value)
				{
					case "ION":
						if (m.Index > 0 && "ST".IndexOf(word[m.Index - 1]) != -1)
							word = word.Substring(0, m.Index);
						break;

					default:
						word = word.Substring(0, m.Index);
						break;
				}
			}
			
			if (word.EndsWith("E"))
			{
				// A final E is removed when it lies at or after r2end, or when it lies at or after
				// r1Start and does not follow a short syllable.
				if (r2end < word.Length || 
				    (r1Start < word.Length && !Regex.IsMatch(word, @"(([^" + vowels + @"][" + vowels + @"][^WXy" + vowels + @"])|(^[" + vowels + @"][^" + vowels + @"])).$")))
				{
					word = word.Substring(0, word.Length - 1);
				}
			}
			else if (word.EndsWith("LL") && r2end < word.Length)
			{
				// A final LL loses one L only when the last L lies at or after r2end.
				word = word.Substring(0, word.Length - 1);
			}
			
			// Turns every marked y back into Y so the result uses uppercase letters only.
			return word.Replace('y', 'Y');
		}

		public override bool IsStopWord(string upperCaseWord)
		{
			// The list is built on first use and kept for later calls.
			if (!stopWordsPrepared)
			{
				PrepareStopWords();
			}

			return stopWords.BinarySearch(upperCaseWord) >= 0;
		}

		private void PrepareStopWords()
		{
			stopWords = new List<string>();

			Assembly asm = Assembly.GetExecutingAssembly();

			// The resource is read as UTF-16 text; each non-empty line is trimmed and uppercased.
			using (StreamReader reader = new StreamReader(asm.GetManifestResourceStream(@"Nordenex.Search.en_stopwords.txt"), Encoding.Unicode))
			{
				while (!reader.EndOfStream)
				{
					string str = reader.ReadLine().Trim().ToUpperInvariant();
					if (!string.IsNullOrEmpty(str))
					{
						// Inserting at the complement of the BinarySearch result keeps the list
						// sorted and skips duplicates, which the BinarySearch in IsStopWord relies
						// on.
						int idx = stopWords.BinarySearch(str);
						if (idx < 0)
						{
							stopWords.Insert(~idx, str);
						}
					}
				}
			}

			stopWordsPrepared = true;
		}

		private class StrInvLenComparer : IComparer<string>
		{
			private static StrInvLenComparer instance;

			public static StrInvLenComparer Instance
			{
				get
				{
					if (instance == null)
					{
						instance = new StrInvLenComparer();
					}

					return instance;
				}
			}

			/// <summary>
			/// Puts longer strings first and, among strings of equal length, sorts them in
			/// descending CompareTo order.
			/// </summary>
			public int Compare(string x, string y)
			{
				int l = x.Length.CompareTo(y.Length);

				if (l != 0)
				{
					return -l;
				}

				return -x.CompareTo(y);
			}
		}
	}
}
