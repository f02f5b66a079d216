/*
 * Reduces upper-case Russian words to stems and answers stop-word lookups for the search language
 * registry. The constructor builds compiled regexes from suffix lists, each alternation reversed
 * so that it can be anchored at the start of the reversed word tail. StemWord keeps the part up to
 * the first vowel and strips one suffix group from the reversed remainder. It tries perfective
 * gerund, adjectival, verb and noun patterns in turn, then applies the ОСТЬ, ЕЙШ and НН/Ь cleanup
 * steps. Stop words are loaded lazily from an embedded resource on the first lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using Nordenex;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	public class BXRussianLanguageProvider : BXSearchLanguageProvider
	{
		public override string Language
		{
			get
			{
				return "ru";
			}
		}

		/// <summary>
		/// Returns a new array on each call; BuildAlphabet merges it into the set of characters
		/// that make up words.
		/// </summary>
		public override char[] UpperCaseAlphabet
		{
			get
			{
				return "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ".ToCharArray();
			}
		}

		/// <summary>
		/// Set only after stopWords is fully built, so IsStopWord loads the list once per instance.
		/// </summary>
		private bool stopWordsPrepared = false;
		private List<string> stopWords;

		private string vowels;
		private Regex perfectiveGerund;
		private List<string> reflexive;
		List<string> adjective;
		List<string> participleGr1;
		List<string> participleGr2;
		List<string> adjectivalGr1;
		List<string> adjectivalGr2;
		private Regex adjectival1;
		private Regex adjectival2;
		List<string> verbGr1a;
		List<string> verbGr1b;
		private Regex verb1;
		List<string> verbGr2;
		private Regex verb2;
		private Regex noun;
		/// <summary>
		/// Shared by all instances and kept sorted so StemWord can test it with BinarySearch; a
		/// word found here is returned unstemmed.
		/// </summary>
		private static List<string> stemExceptions;

		/// <summary>
		/// Rebuilds the list on every constructor call; sorted insertion keeps the order
		/// BinarySearch needs and drops duplicates.
		/// </summary>
		private static void LoadStemExceptions()
		{
			stemExceptions = new List<string>();
			foreach (string waste in new string[]{"БЕЗЕ", "БЫЛЬ", "МЕНЮ", "ГРАНАТ", "ГРАНИТ"})
			{
				int index = stemExceptions.BinarySearch(waste);
				if (index < 0)
					stemExceptions.Insert(~index, waste);
			}
		}

		public BXRussianLanguageProvider()
		{
			// Used both to split off the untouched prefix in StemWord and to find the start
			// position in the ОСТЬ step.
			vowels = "АЕИОУЫЭЮЯ";
			// Шаблоны для группы PERFECTIVEGERUND
			perfectiveGerund = new Regex("^(" + BXStringUtility.Reverse("АВ|ЯВ|ИВ|ЫВ|АВШИ|ЯВШИ|ИВШИ|ЫВШИ|АВШИСЬ|ЯВШИСЬ|ИВШИСЬ|ЫВШИСЬ") + ")", RegexOptions.Compiled);
			// Шаблоны для группы REFLEXIVE
			reflexive = new List<string>(new string[] { "СЯ", "СЬ" });
			// Шаблоны для группы ADJECTIVAL
			adjective = new List<string>(new string[] { "ЕЕ", "ИЕ", "ЫЕ", "ОЕ", "ИМИ", "ЫМИ", "ЕЙ", "ИЙ", "ЫЙ", "ОЙ", "ЕМ", "ИМ", "ЫМ", "ОМ", "ЕГО", "ОГО", "ЕМУ", "ОМУ", "ИХ", "ЫХ", "УЮ", "ЮЮ", "АЯ", "ЯЯ", "ОЮ", "ЕЮ" });
			// Group 1 endings only count when preceded by А or Я, which adjectival1 enforces;
			// group 2 endings stand on their own.
			participleGr1 = new List<string>(new string[] { "ЕМ", "НН", "ВШ", "ЮЩ", "Щ" });
			participleGr2 = new List<string>(new string[] { "ИВШ", "ЫВШ", "УЮЩ" });

			adjectivalGr1 = new List<string>();	// Склоняются и как причастия и как прилагательные
			adjectivalGr2 = new List<string>();	// Склоняются только как прилагательные

			// Every adjective ending is joined to every participle ending, e.g. ВШ + ИЙ gives ВШИЙ
			// in group 1.
			foreach (string suffix1 in adjective)
			{
				foreach (string suffix in participleGr1)
				{
					adjectivalGr1.Add(suffix + suffix1);
				}

				foreach (string suffix in participleGr2)
				{
					adjectivalGr2.Add(suffix + suffix1);
				}
			}

			adjectivalGr1.Sort(StrLenComparison);
			// Reversing the joined string reverses both each suffix and the order of alternatives,
			// so the ascending-length sort makes the regex try the longest suffix first; the
			// trailing [АЯ] group must come just before the suffix in the word.
			adjectival1 = new Regex("^(" + BXStringUtility.Reverse(string.Join("|", adjectivalGr1.ToArray())) + ")([АЯ])", RegexOptions.Compiled);
			// Plain adjective endings join group 2 so one regex covers both the group 2 participle
			// forms and plain adjectives.
			adjectivalGr2.AddRange(adjective);
			adjectivalGr2.Sort(StrLenComparison);
			adjectival2 = new Regex("^(" + BXStringUtility.Reverse(string.Join("|", adjectivalGr2.ToArray())) + ")", RegexOptions.Compiled);
			// Шаблоны для групп VERB, VERB1, VERB2
			verbGr1a = new List<string>(new string[] { "АЛА", "АНА", "АЕТЕ", "АЙТЕ", "АЛИ", "АЙ", "АЛ", "АЕМ", "АН", "АЛО", "АНО", "АЕТ", "АЮТ", "АНЫ", "АТЬ", "АЕШЬ", "АННО" });
			verbGr1b = new List<string>(new string[] { "ЯЛА", "ЯНА", "ЯЕТЕ", "ЯЙТЕ", "ЯЛИ", "ЯЙ", "ЯЛ", "ЯЕМ", "ЯН", "ЯЛО", "ЯНО", "ЯЕТ", "ЯЮТ", "ЯНЫ", "ЯТЬ", "ЯЕШЬ", "ЯННО" });
			// Same shape as adjectival1: the suffix must be preceded by А or Я, and that letter is
			// kept.
			verb1 = new Regex("^(" + BXStringUtility.Reverse("Н|Л|Й|ТЬ|НЫ|ЮТ|ЕТ|НО|ЛО|ЕМ|ЛИ|НА|ЛА|ЕШЬ|ЙТЕ|ЕТЕ|ННО") + ")([АЯ])", RegexOptions.Compiled);

			verbGr2 = new List<string>(new string[] { "ИЛА", "ЫЛА", "ЕНА", "ЕЙТЕ", "УЙТЕ", "ИТЕ", "ИЛИ", "ЫЛИ", "ЕЙ", "УЙ", "ИЛ", "ЫЛ", "ИМ", "ЫМ", "ЕН", "ИЛО", "ЫЛО", "ЕНО", "ЯТ", "УЕТ", "УЮТ", "ИТ", "ЫТ", "ЕНЫ", "ИТЬ", "ЫТЬ", "ИШЬ", "УЮ", "Ю" });
			verbGr2.Sort(StrLenComparison);
			verb2 = new Regex("^(" + BXStringUtility.Reverse(string.Join("|", verbGr2.ToArray())) + ")", RegexOptions.Compiled);

			// Шаблоны для группы NOUN
			noun = new Regex("^(" + BXStringUtility.Reverse("А|Я|Е|И|Й|О|У|Ы|Ь|Ю|ЕВ|ОВ|ИЕ|ЬЕ|ЕИ|ИИ|ИЕЙ|ЕЙ|ОЙ|ИЙ|ЯМ|ЕМ|АМ|ОМ|АХ|ЯХ|ИЮ|ЬЮ|ИЯ|ЬЯ|ЯМИ|АМИ|ИЯМ|ИЕМ|ИЯХ|ИЯМИ") + ")", RegexOptions.Compiled);

			LoadStemExceptions();
		}

		public override string StemWord(string upperCaseWord)
		{
			string S = upperCaseWord;
			// Ё is folded to Е before the exception lookup and all matching, since none of the
			// patterns contain Ё.
			S = S.Replace('Ё', 'Е');

			if (stemExceptions.BinarySearch(S) >= 0)
				return S;

			string RV;

			// S becomes the prefix through the first vowel and RV the reversed rest; a word with
			// no vowel, or whose only vowel is its last letter, is returned as is.
			Match match = Regex.Match(S, "^(.*?[" + vowels + "])(.+)$");
			if (match.Success)
			{
				RV = BXStringUtility.Reverse(match.Groups[2].Value);
				S = match.Groups[1].Value;
			}
			else
			{
				return S; // nothing to stem
			}

			// Stemming goes on in RV part

			match = perfectiveGerund.Match(RV);
			if (match.Success)
			{
				// A leading А or Я in the match is the letter before the suffix and is kept.
				// Example: ПРОЧИТАВШИ splits into ПРО and reversed ИШВАТИЧ, ИШВА matches, three
				// letters go, and the result is ПРОЧИТА.
				RV = RV.Substring((match.Value.EndsWith("А") || match.Value.EndsWith("Я")) ? match.Length - 1 : match.Length);
			}
			else
			{
				// try single reflexive
				RV = Regex.Replace(RV, "^(ЯС|ЬС)", string.Empty);

				// try adjectival (may be participle)
				match = adjectival1.Match(RV);
				if (match.Success)
				{
					// Only the ending group is removed; the А or Я before it stays in the stem.
					RV = RV.Substring(match.Groups[1].Length);
				}
				else
				{
					match = adjectival2.Match(RV);
					if (match.Success)
					{
						RV = RV.Substring(match.Length);
					}
					else
					{
						match = verb1.Match(RV);
						if (match.Success)
						{
							RV = RV.Substring(match.Groups[1].Length);
						}
						else
						{
							// try simple verb
							match = verb2.Match(RV);
							if (match.Success)
							{
								RV = RV.Substring(match.Length);
							}
							else
							{
								//try noun
								RV = noun.Replace(RV, string.Empty);
							}
						}
					}
				}
			}

			string result;

			// A final И left after suffix removal is dropped.
			if (RV.StartsWith("И"))
			{
				result = BXStringUtility.Reverse(RV.Substring(1));
			}
			else
			{
				result = BXStringUtility.Reverse(RV);
			}

			int start;
			int end;

			// Find R1 and R2
			if ((match = Regex.Match(result, "(ОСТЬ|ОСТ)$")).Success)
			{
				start = 0;
				end = result.Length;
				// start skips leading vowels and one letter, then consonants, then vowels, then
				// one more letter; the suffix is cut only if it lies wholly after start. For ДОСТ
				// start ends at 3, so with length 4 nothing is cut.
				while (start < end && vowels.IndexOf(result[start]) != -1)
				{
					start++;
				}
				if (start < end) start++;

				for (; start < end && vowels.IndexOf(result[start]) == -1; start++)
				{
				}

				for (; start < end && vowels.IndexOf(result[start]) != -1; start++)
				{
				}

				if (start < end) start++;

				// Step 1:
				if (result.EndsWith("ОСТЬ") && end >= start + 4)
				{
					result = result.Substring(0, end - 4);
				}
				else if (result.EndsWith("ОСТ") && end >= start + 3)
				{
					result = result.Substring(0, end - 3);
				}
			}

			// Step 2:
			result = Regex.Replace(result, "(ЕЙШЕ|ЕЙШ)$", string.Empty);

			// Step 3:
			string temp = Regex.Replace(result, "НН$", "Н");
			// НН is collapsed to Н, and only when that changes nothing is a trailing Ь removed, so
			// at most one of the two applies.
			if (temp == result)
				result = Regex.Replace(result, "Ь$", string.Empty);
			else
				result = temp;

			// The prefix split off through the first vowel is reattached unchanged.
			return S + result;
		}

		public override bool IsStopWord(string upperCaseWord)
		{
			if (!stopWordsPrepared)
				PrepareStopWords();
			return stopWords.BinarySearch(upperCaseWord) >= 0;
		}

		private void PrepareStopWords()
		{
			stopWords = new List<string>();

			Assembly assembly = Assembly.GetExecutingAssembly();
			// Encoding.Unicode reads the resource as UTF-16; lines are trimmed and upper-cased
			// invariantly, blanks are skipped and sorted insertion drops duplicates.
			using (StreamReader source = new StreamReader(assembly.GetManifestResourceStream("Nordenex.Search.ru_stopwords.txt"), Encoding.Unicode))
			{
				while (!source.EndOfStream)
				{
					string sLine = source.ReadLine().Trim().ToUpperInvariant();
					if (!string.IsNullOrEmpty(sLine))
					{
						int index = stopWords.BinarySearch(sLine);
						if (index < 0)
							stopWords.Insert(~index, sLine);
					}
				}
			}

			stopWordsPrepared = true;
		}

		/// <summary>
		/// Orders by length ascending, then by string order; the constructor relies on this so
		/// reversed alternations try longer suffixes first.
		/// </summary>
		private static int StrLenComparison(string x, string y)
		{
			int res = x.Length.CompareTo(y.Length);
			if (res != 0)
				return res;
			else
				return x.CompareTo(y);
		}
	}
}
