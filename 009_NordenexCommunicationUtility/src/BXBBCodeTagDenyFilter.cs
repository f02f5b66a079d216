using System;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a BBCode tag filter that denies the listed tags.
	/// </summary>
	public class BXBBCodeTagDenyFilter : IBXBBCodeTagFilter
	{
		private string[] tagNames;

		/// <summary>
		/// Creates new BXBBCodeTagDenyFilter instance.
		/// </summary>
		/// <param name="tagNames">Lower-cased names of the denied tags.</param>
		public BXBBCodeTagDenyFilter(params string[] tagNames)
		{
			this.tagNames = tagNames ?? new string[0];
		}

		/// <summary>
		/// Checks whether the tag should be processed further.
		/// </summary>
		/// <param name="tagNameLowerCase">Tag name, should be lower-cased.</param>
		/// <returns>False if the tag is one of the denied tags, true otherwise.</returns>
		public bool CheckTag(string tagNameLowerCase)
		{
			return Array.IndexOf<string>(this.tagNames, tagNameLowerCase) == -1;
		}
	}
}
