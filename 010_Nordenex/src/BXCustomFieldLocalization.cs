/*
 * Labels of a custom field in one language; serializable because BXCustomField stores the whole
 * collection of them serialized in one column.
 */
using System;

namespace Nordenex
{
	/// <summary>
	/// Labels of a custom field in one language.
	/// </summary>
	[Serializable]
	public class BXCustomFieldLocalization
	{
		private string languageId;

		public BXCustomFieldLocalization()
		{
		}

		public BXCustomFieldLocalization(string languageId)
		{
			this.languageId = languageId;
		}

		public string LanguageId
		{
			get { return languageId; }
			// The collection's string indexer overwrites this with the key the labels are stored
			// under.
			set { languageId = value; }
		}

		public string EditFormLabel { get; set; }

		public string ListColumnLabel { get; set; }

		public string ListFilterLabel { get; set; }
	}
}
