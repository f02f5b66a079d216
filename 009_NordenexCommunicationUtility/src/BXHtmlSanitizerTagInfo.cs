/*
 * Describes how the sanitizer treats one tag: its flags, its parameter rules, an optional custom
 * processor, and the tags allowed as its children and as its parents. Tag names in both sets go
 * into a nested case-insensitive set, which keeps a sorted, lowercased list and finds entries by
 * binary search. The parameter collection and both tag sets are created lazily, on the first read
 * of their properties.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Nordenex.Services.Text;
using Nordenex.Configuration;
using Nordenex.DataTypes;

namespace Nordenex.CommunicationUtility
{
	public class BXHtmlSanitizerTagInfo
	{
		#region Fields

		BXHtmlSanitizerTagFlags flags;
		BXHtmlSanitizerTagParameters parameters;
		/// <summary>
		/// These fields stay null until the matching property is read or the three-argument
		/// constructor adds a name, so code that reads the fields directly must allow for null.
		/// </summary>
		internal CaseInsensitiveSet allowedChildTags;
		internal CaseInsensitiveSet allowedParentTags;
		BXHtmlSanitizerTagProcess customProcessor;

		#endregion

		#region Class: CaseInsensitiveSet

		/// <summary>
		/// Ordering and lookup both use InvariantCultureIgnoreCase, so the lowercased copy lands
		/// where that comparer expects it. Example: adding "B", "a", then "b" leaves ["a", "b"].
		/// The third call finds "b" and inserts nothing, and Contains("A") is true.
		/// </summary>
		internal class CaseInsensitiveSet : ICollection<string>
		{
			public void Add(string item)
			{
				int idx = list.BinarySearch(item, StringComparer.InvariantCultureIgnoreCase);
				if (idx < 0)
					list.Insert(~idx, !string.IsNullOrEmpty(item)? item.ToLowerInvariant():item);
			}

			public void Clear()
			{
				list.Clear();
			}

			public bool Contains(string item)
			{
				int idx = list.BinarySearch(item, StringComparer.InvariantCultureIgnoreCase);
				return idx >= 0;
			}

			public void CopyTo(string[] array, int arrayIndex)
			{
				list.CopyTo(array, arrayIndex);
			}

			public int Count { get { return list.Count; } }
			public bool IsReadOnly { get { return false; } }

			/// <summary>
			/// Returns true only when a case-insensitive match was found and removed.
			/// </summary>
			public bool Remove(string item)
			{
				int idx = list.BinarySearch(item, StringComparer.InvariantCultureIgnoreCase);
				if (idx >= 0)
					list.RemoveAt(idx);

				return idx >= 0;
			}

			#region IEnumerable<string> Members

			public IEnumerator<string> GetEnumerator()
			{
				return list.GetEnumerator();
			}

			#endregion

			#region IEnumerable Members

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion


			List<string> list = new List<string>();
		}

		#endregion

		#region Constructors

		public BXHtmlSanitizerTagInfo() { }

		public BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags flags)
		{
			this.flags = flags;
		}
		
		/// <summary>
		/// A null collection is skipped. Names that differ only in case collapse to one lowercased
		/// entry.
		/// </summary>
		public BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags flags, IEnumerable<string> allowedChildTags, IEnumerable<string> allowedParentTags)
		{
			this.flags = flags;
			if( allowedChildTags != null)
				foreach(string tagName in allowedChildTags)
					AllowedChildTags.Add(tagName);

			if (allowedParentTags != null)
				foreach (string tagName in allowedParentTags)
					AllowedParentTags.Add(tagName);
		}
		#endregion

		#region Properties

		public BXHtmlSanitizerTagFlags Flags
		{
			get { return flags; }
			set { flags = value; }
		}
		public BXHtmlSanitizerTagProcess CustomProcessor
		{
			get { return customProcessor; }
			set { customProcessor = value; }
		}

		public BXHtmlSanitizerTagParameters Parameters
		{
			get { return parameters ?? (parameters = new BXHtmlSanitizerTagParameters()); }
			set { parameters = value; }
		}

		public ICollection<string> AllowedChildTags
		{
			get { return allowedChildTags ?? (allowedChildTags = new CaseInsensitiveSet()); }
		}

		public ICollection<string> AllowedParentTags
		{
			get { return allowedParentTags ?? (allowedParentTags = new CaseInsensitiveSet()); }
		}
		#endregion
	}
}
