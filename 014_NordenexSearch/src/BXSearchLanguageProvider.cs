/*
 * Per-language contract: a language code, an uppercase alphabet, and stemming and stop-word checks
 * on uppercase words.
 */
namespace Nordenex.Search
{
	public abstract class BXSearchLanguageProvider
	{
		public abstract string Language
		{
			get;
		}

		public abstract char[] UpperCaseAlphabet
		{
			get;
		}

		public abstract string StemWord(string upperCaseWord);

		public abstract bool IsStopWord(string upperCaseWord);
	}
}
