/*
 * A set of CSS rule names, each with an optional terms filter, used as a rule filter. Process
 * admits a rule whose name is present and whose filter, if any, accepts the rule's terms. Names
 * compare ordinally ignoring case. The list stays sorted and free of duplicate names, so lookup,
 * add and remove all use binary search. The same entries are exposed as a collection of names and
 * as a collection of name/filter pairs.
 */
using System.Collections;
using System.Collections.Generic;
using System;

namespace Nordenex.CommunicationUtility
{
	internal class BXFilteredCssRulesCollection 
		: IBXCssRuleFilter, ICollection<string>, ICollection<KeyValuePair<string, BXCssTermsFilter>>
	{
		class Comparer : IComparer<KeyValuePair<string, BXCssTermsFilter>>
		{
			#region IComparer<KeyValuePair<string, BXCssTermsFilter>> Members

			public int Compare(KeyValuePair<string, BXCssTermsFilter> x, KeyValuePair<string, BXCssTermsFilter> y)
			{
				// Only the key is compared, so a probe pair with a null filter finds any entry of
				// that name.
				return StringComparer.OrdinalIgnoreCase.Compare(x.Key, y.Key);
			}

			#endregion
		}
		private static IComparer<KeyValuePair<string, BXCssTermsFilter>> comparer = new Comparer();

		/// <summary>
		/// Invariant: sorted by comparer, with no two keys equal ignoring case.
		/// </summary>
		List<KeyValuePair<string, BXCssTermsFilter>> rules;

		public BXFilteredCssRulesCollection()
		{
			rules = new List<KeyValuePair<string, BXCssTermsFilter>>();
		}

		/// <summary>
		/// Names given alone get a null filter, which admits the rule whatever its terms.
		/// </summary>
		public BXFilteredCssRulesCollection(IEnumerable<string> items)
			: this(ConvertEnumerable(items))
		{
		}

		public BXFilteredCssRulesCollection(IEnumerable<KeyValuePair<string, BXCssTermsFilter>> items)
		{
			rules = new List<KeyValuePair<string, BXCssTermsFilter>>(items);
			// After sorting, duplicate names are adjacent. The backward walk removes later ones
			// without shifting indices it has yet to visit. For example, ["b","a","A"] keeps one
			// of "a"/"A" plus "b". List.Sort is unstable, so which case variant survives is not
			// defined.
			rules.Sort(comparer);

			for (int i = rules.Count - 1; i > 0; i--)
				if (StringComparer.OrdinalIgnoreCase.Compare(rules[i].Key, rules[i - 1].Key) == 0)
					rules.RemoveAt(i);
		}

		private static IEnumerable<KeyValuePair<string, BXCssTermsFilter>>  ConvertEnumerable(IEnumerable<string> items)
		{
			// A null source yields an empty collection.
			if (items != null)
				foreach (string item in items)
					yield return new KeyValuePair<string, BXCssTermsFilter>(item, null);
		}

		#region ICollection<string> Members

		public void Add(string item, BXCssTermsFilter filter)
		{
			this.Add(new KeyValuePair<string, BXCssTermsFilter>(item, filter));
		}

		public void Add(string item)
		{
			var kv = new KeyValuePair<string,BXCssTermsFilter>(item, null);
			// When the name is missing, BinarySearch returns the complement of the insertion
			// point. For rules [a, c], adding "b" returns ~1, and ~idx inserts at 1, keeping the
			// order.
			int idx = rules.BinarySearch(kv, comparer);
			if (idx >= 0)
				throw new InvalidOperationException("Item is already in collection");
			rules.Insert(~idx, kv);
		}

		public void Clear()
		{
			rules.Clear();
		}

		public bool Contains(string item)
		{
			var kv = new KeyValuePair<string, BXCssTermsFilter>(item, null);
			return rules.BinarySearch(kv, comparer) >= 0;
		}

		/// <summary>
		/// There is no bounds check, so the array must hold Count items from arrayIndex, or an
		/// IndexOutOfRangeException is thrown partway.
		/// </summary>
		public void CopyTo(string[] array, int arrayIndex)
		{
			foreach (var item in rules)
				array[arrayIndex++] = item.Key;
		}

		public int Count
		{
			get 
			{
				return rules.Count;
			}
		}

		public bool IsReadOnly
		{
			get	
			{
				return false;
			}
		}

		/// <summary>
		/// Removes the entry with this name whatever its filter.
		/// </summary>
		public bool Remove(string item)
		{
			var kv = new KeyValuePair<string, BXCssTermsFilter>(item, null);
			int idx = rules.BinarySearch(kv, comparer);
			if (idx < 0)
				return false;

			rules.RemoveAt(idx);
			return true;
		}

		#endregion

		#region ICollectionEnumerable<string> Members

		IEnumerator<string> IEnumerable<string>.GetEnumerator()
		{
			foreach (var item in this.rules)
				yield return item.Key;
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// this.GetEnumerator binds to the public pair enumerator, so non-generic enumeration
		/// yields pairs, not names.
		/// </summary>
		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion

		#region IBXCssRuleFilter Members

		/// <summary>
		/// For example, entry ("color", null) admits any rule named "COLOR". An entry with a filter
		/// admits the rule only when that filter's Process accepts rule.Terms.
		/// </summary>
		public bool Process(BXCssRule rule)
		{
			KeyValuePair<string, BXCssTermsFilter> kv = new KeyValuePair<string, BXCssTermsFilter>(rule.Name, null);
			int idx = this.rules.BinarySearch(kv, comparer);
			if (idx >= 0)
			{
				kv = this.rules[idx];
				if (kv.Value == null || kv.Value.Process(rule.Terms))
					return true;
			}

			return false;
		}
		#endregion

		#region ICollection<KeyValuePair<string,BXCssTermsFilter>> Members

		public void Add(KeyValuePair<string, BXCssTermsFilter> item)
		{
			int idx = rules.BinarySearch(item, comparer);
			if (idx >= 0)
				throw new InvalidOperationException("Item with the same key is already in collection");
			rules.Insert(~idx, item);
		}

		public bool Contains(KeyValuePair<string, BXCssTermsFilter> item)
		{
			// A match needs the same name and a filter equal under ==.
			int idx = rules.BinarySearch(item, comparer);
			if (idx >= 0)
				if (rules[idx].Value == item.Value)
					return true;

			return false;
		}

		/// <summary>
		/// Pairs are copied in sorted order.
		/// </summary>
		public void CopyTo(KeyValuePair<string, BXCssTermsFilter>[] array, int arrayIndex)
		{
			rules.CopyTo(array, arrayIndex);
		}

		public bool Remove(KeyValuePair<string, BXCssTermsFilter> item)
		{
			int idx = rules.BinarySearch(item, comparer);
			// Nothing is removed when the name matches but the filter differs.
			if (idx < 0 || rules[idx].Value != item.Value)
				return false;

			rules.RemoveAt(idx);
			return true;
		}

		public IEnumerator<KeyValuePair<string, BXCssTermsFilter>> GetEnumerator()
		{
			return this.rules.GetEnumerator();
		}

		#endregion
	}
}
