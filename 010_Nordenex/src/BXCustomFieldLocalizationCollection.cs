using System;
using System.Collections.Generic;

namespace Nordenex
{
	/// <summary>
	/// The labels of a custom field, one entry per language id; language ids match ignoring case.
	/// </summary>
	[Serializable]
	public class BXCustomFieldLocalizationCollection : List<BXCustomFieldLocalization>
	{
		/// <summary>
		/// Gets the labels of the language, or null. Setting replaces the labels of that language.
		/// </summary>
		public BXCustomFieldLocalization this[string languageId]
		{
			get
			{
				return Find(delegate(BXCustomFieldLocalization x) { return string.Equals(x.LanguageId, languageId, StringComparison.OrdinalIgnoreCase); });
			}
			set
			{
				RemoveAll(delegate(BXCustomFieldLocalization x) { return string.Equals(x.LanguageId, languageId, StringComparison.OrdinalIgnoreCase); });
				if (value != null)
				{
					value.LanguageId = languageId;
					Add(value);
				}
			}
		}
	}
}
