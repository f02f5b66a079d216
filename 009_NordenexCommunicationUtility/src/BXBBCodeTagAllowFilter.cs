using System;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a BBCode tag filter that allows only the listed tags.
	/// </summary>
	public class BXBBCodeTagAllowFilter : IBXBBCodeTagFilter
	{
		private string[] tagNames;

		/// <summary>
		/// Creates new BXBBCodeTagAllowFilter instance.
		/// </summary>
		/// <param name="tagNames">Lower-cased names of the allowed tags.</param>
		public BXBBCodeTagAllowFilter(params string[] tagNames)
		{
			this.tagNames = tagNames ?? new string[0];
		}

		/// <summary>
		/// Checks whether the tag should be processed further.
		/// </summary>
		/// <param name="tagNameLowerCase">Tag name, should be lower-cased.</param>
		/// <returns>True if the tag is one of the allowed tags, false otherwise.</returns>
		public bool CheckTag(string tagNameLowerCase)
		{
			return Array.IndexOf<string>(this.tagNames, tagNameLowerCase) != -1;
		}
	}
}
