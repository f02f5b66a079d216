/*
 * Keeps one search language provider per language code and routes word scanning, stemming and
 * stop-word checks to it. Providers are found and created once, when the static field is
 * initialised. BuildAlphabet defines which characters form words for a language, and ScanWords
 * uses it to split content into words with their offsets. StemWord and IsStopWord leave words
 * unchanged or not stopped when no provider exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Modules;

namespace Nordenex.Search
{
	public static class BXSearchLanguages
	{
		private static BXParamsBag<BXSearchLanguageProvider> languages = InitLanguages();

		private static BXParamsBag<BXSearchLanguageProvider> InitLanguages()
		{
			BXParamsBag<BXSearchLanguageProvider> langs = new BXParamsBag<BXSearchLanguageProvider>();

			// Each subclass found is created through its parameterless constructor; a null code is
			// skipped and, for a repeated code, the first provider found is kept.
			List<BXSearchLanguageProvider> langTypes = BXReflector.FindChildTypes(typeof(BXSearchLanguageProvider)).ConvertAll<BXSearchLanguageProvider>(delegate(Type type) { return (BXSearchLanguageProvider)Activator.CreateInstance(type); });
			foreach (BXSearchLanguageProvider language in langTypes)
			{
				if (language.Language != null 
                    && !(langs.ContainsKey(language.Language)))
				{
					langs.Add(language.Language, language);
				}
			}
			return langs;
		}

		/// <summary>
		/// Codes of the languages that have a provider; content is stemmed once in each.
		/// </summary>
		internal static IEnumerable<string> Languages
		{
			get { return languages.Keys; }
		}

		public static Dictionary<string, List<int>> ScanWords(string lang, string upperCaseContent)
		{
			Dictionary<string, List<int>> result = new Dictionary<string, List<int>>();
			if (string.IsNullOrEmpty(upperCaseContent))
				return result;

			List<char> Alphabet = BuildAlphabet(lang);
			char[] separators = Alphabet.ToArray();

			StringBuilder sword = new StringBuilder();
			List<int> l;

			// i advances only inside a word; on any other character the pending word is recorded
			// at its start offset and i jumps to the next word character. For "AB, CD" this gives
			// AB at 0 and CD at 4.
			for (int i = 0; i < upperCaseContent.Length; )
			{
				char ch = upperCaseContent[i];
				if (Alphabet.BinarySearch(ch) >= 0)
				{
					sword.Append(ch);
					i++;
				}
				else
				{
					if (sword.Length > 0)
					{
						string word = sword.ToString();
						if (!result.TryGetValue(word, out l))
							result[word] = l = new List<int>();

						l.Add(i - sword.Length);
						sword.Length = 0;
					}
					i = upperCaseContent.IndexOfAny(separators, i);
					if (i == -1)
						break;
				}
			}

			// A word running to the end of the content is recorded here, since the loop records
			// words only when it meets a non-word character.
			if (sword.Length > 0)
			{
				string word = sword.ToString();
				if (!result.ContainsKey(word))
					result.Add(word, new List<int>());
				l = result[word];

				l.Add(upperCaseContent.Length - sword.Length);
				sword.Length = 0;
			}

			return result;
		}

		public static string StemWord(string lang, string upperCaseWord)
		{
			if (!BXSearchModule.Options.UseStemming)
				return upperCaseWord;

			if (languages.ContainsKey(lang))
			{
				return languages[lang].StemWord(upperCaseWord);
			}
			return upperCaseWord;
		}

		public static bool IsStopWord(string lang, string upperCaseWord)
		{
			// Words shorter than three characters count as stop words in every language, with or
			// without a provider.
			if (upperCaseWord.Length < 3)
				return true;
			return (languages.ContainsKey(lang) && languages[lang].IsStopWord(upperCaseWord));
		}

		/// <summary>
		/// Latin letters, digits, the provider's alphabet and configured extra characters
		/// (whitespace skipped) are merged into one sorted list without duplicates, which ScanWords
		/// searches with BinarySearch.
		/// </summary>
		public static List<char> BuildAlphabet(string lang)
		{
			List<char> Alphabet = new List<char>();
			for (char ch = 'A'; ch <= 'Z'; ch++)
			{
				int index = Alphabet.BinarySearch(ch);
				if (index < 0)
					Alphabet.Insert(~index, ch);
			}
			for (char ch = '0'; ch <= '9'; ch++)
			{
				int index = Alphabet.BinarySearch(ch);
				if (index < 0)
					Alphabet.Insert(~index, ch);
			}

			if (languages.ContainsKey(lang))
			{
				foreach (char ch in languages[lang].UpperCaseAlphabet)
				{
					int index = Alphabet.BinarySearch(ch);
					if (index < 0)
						Alphabet.Insert(~index, ch);
				}
			}

			string spn = BXSearchModule.Options.StemmingWordChars;
			if (!string.IsNullOrEmpty(spn))
			{
				for (int i = 0; i < spn.Length; i++)
				{
					if (Char.IsWhiteSpace(spn[i])) continue;

					int index = Alphabet.BinarySearch(spn[i]);
					if (index < 0)
						Alphabet.Insert(~index, spn[i]);
				}
			}

			return Alphabet;
		}
	}
}
